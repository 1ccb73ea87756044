/*
 * Turns the arguments of a Pascal attachment-editor call into a checked record of attachment id,
 * attachment table and owner table. That record is wrapped as an attachment-editor question. A
 * grant record pairs the editor with its session scope, a validation callback and the write
 * coordinator.
 */
using RalroRen.Web.Database;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RalroRen.Web.Forms;

internal sealed record SourceAttachmentEditor(string AttachmentId, string Table, string OwnerTable)
{
    internal string? ContractorToken { get; init; }
    internal static SourceAttachmentEditor Read(IReadOnlyList<object> args, string ownerTable)
    {
        // Returns the argument as invariant text, "" for a null argument, or the fallback when the
        // argument is absent.
        string S(int index, string fallback) => index < args.Count
            ? Convert.ToString(args[index], CultureInfo.InvariantCulture) ?? ""
            : fallback;
        var id = S(0, "0");
        if (id.Length == 0) id = "0";
        // NumberStyles.None forbids signs and whitespace; 0 means adding a new file, and "007" is
        // stored as "7".
        if (!long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) || parsed < 0)
            throw new ApiException(422, "attachment_editor_id", "Podaj poprawne ID załącznika albo 0, aby dodać plik.");
        var table = S(1, "");
        if (table.Length == 0) table = ownerTable;
        // Both names must be identifiers of 1 to 64 characters that start with a letter or
        // underscore.
        foreach (var name in new[] { table, ownerTable })
            if (!Regex.IsMatch(name, @"\A[A-Za-z_][A-Za-z0-9_]{0,63}\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking))
                throw new ApiException(422, "attachment_editor_table", "Źródłowa funkcja wskazała nieprawidłową tabelę załączników.");
        return new SourceAttachmentEditor(parsed.ToString(CultureInfo.InvariantCulture), table, ownerTable);
    }

    internal NativeSourceQuestion Question(Pascal.PascalHostCallSite site) => new("Załącznik", "Załącznik", site)
    {
        InputType = "attachment-editor",
        AttachmentEditor = this
    };
}

internal sealed record SourceAttachmentEditorGrant(
    SourceAttachmentEditor Editor,
    FormSessionScope Owner,
    Action Validate,
    SourceAttachmentEditorWrite Write);
