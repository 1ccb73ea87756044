/*
 * Recognises two maintenance options on a desktop maintenance form by reading the form's runtime
 * XML and parsing its single Pascal script, accepting them only when the script has one exact
 * shape. ReadOption is the shared first step: it locates the option checkbox in the dk_konserwacja
 * table, parses the script's save hook and hashes the module, table XML and script text. Read and
 * ReadDefaults then pattern-match the hook's guarded block and return a record with the caption, a
 * source location and that hash. Any mismatch throws the 422 ApiException built by Invalid rather
 * than returning partial data.
 */
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;
using System.Security.Cryptography;
using System.Text;

namespace RalroRen.Web.Forms;

/// <summary>
/// Result of Read: the checkbox caption, the table literal offered by the input prompt, a location
/// string and a fingerprint that changes whenever the module name, table XML or script text
/// changes.
/// </summary>
internal sealed record SourceMaintenanceTableRebuild(
    string Caption,
    string DefaultTable,
    string Location,
    string Fingerprint)
{
    private const string Option = "kon_rebuildtable";
    private const string Hook = "fonsavebefore";
    internal const string QuickRoutine = "szybkakonserwacja";
    /// <summary>
    /// Returns null when any precondition fails, when the runtime source is missing, or when zero
    /// or two matching buttons exist; Take(2) is enough to tell a duplicate from a single match.
    /// </summary>
    internal static string QuickCaption(XmlForm form)
    {
        if (!SourceWarehouseForeignKey.Form(form) || form.Scripts.Count != 1 ||
            !Same(Path.GetFileName(form.Scripts[0]), "konserwacja.pas")) return null;
        var button = form.RuntimeSource?.Descendants("table")
            .Where(node => (string)node.Attribute("name") == "dk_konserwacja")
            .SelectMany(node => node.Elements("form").Elements("buttons").Elements("button"))
            .Where(button => (string)button.Attribute("name") == "xbtn3" &&
                Same((string)button.Attribute("onclick") ?? "", QuickRoutine))
            .Take(2).ToArray();
        return button is { Length: 1 } ? (string)button[0].Attribute("caption") : null;
    }
    /// <summary>
    /// Maps each non-cloud checkbox name to its submitted value, case-insensitively; e.g.
    /// checkboxes kon_a and kon_b with values {kon_a:"1", x:"y"} give {kon_a:"1", kon_b:null}, so
    /// unknown keys are dropped and missing ones become null.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> DesktopSaveValues(
        XmlForm form,
        IReadOnlyDictionary<string, string> values)
    {
        var names = form.RuntimeSource.Descendants("table")
            .Where(node => (string)node.Attribute("name") == "dk_konserwacja")
            .Elements("field")
            .Where(field => (string)field.Attribute("mtype") == "checkbox" &&
                !Same((string)field.Attribute("ifcloud") ?? "", "true"))
            .Select(field => (string)field.Attribute("name"))
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase);
        return names.ToDictionary(name => name, name => values.GetValueOrDefault(name),
            StringComparer.OrdinalIgnoreCase);
    }

    internal static SourceMaintenanceTableRebuild Read(XmlForm form)
    {
        // The third element is the fingerprint from ReadOption.
        var (caption, save, fields) = ReadOption(form, Option);
        // Only top-level statements of the hook are searched, and a second matching guard makes
        // the source ambiguous and is rejected.
        var guard = save.Statements.OfType<Conditional>()
            .Where(statement => IsGuard(statement.Condition, Option))
            .Take(2).ToArray();
        // Accepted shape, ignoring empty statements: x := MyInputBox(a, b, 'table');
        // RebuildStructure(0, x); with the same variable on both sides, no else branch and a table
        // literal that is a valid identifier.
        if (guard is not { Length: 1 } || guard[0].Else != null ||
            guard[0].Then is not Block body || body.Statements
                .Where(statement => statement is not EmptyStatement)
                .ToArray() is not [Assignment {Identifier: var result, Value: Call {Identifier: var prompt, Arguments: [_, _, Literal {Value: string table}] } } call, var invocation] ||
            !Same(prompt, "MyInputBox") || !FormCatalog.ValidIdentifier(table) ||
            CallOf(invocation) is not { Identifier: var rebuilder,
                Arguments: [Literal {Value: decimal clearMode}, Name {Identifier: var alternative}] } remove ||
            !Same(rebuilder, "RebuildStructure") || clearMode != 0 ||
            !Same(result, alternative))
            throw Invalid("Źródło musi przekazywać nazwę z pytania bezpośrednio do RebuildStructure(0, tabela).");
        // The line recorded is that of the RebuildStructure call, e.g. "Mod / konserwacja.pas:42 ·
        // fonsavebefore".
        return new SourceMaintenanceTableRebuild(caption, table,
            $"{form.Module} / {form.ScriptNames[0]}:{remove.At.Line} · {Hook}", fields);
    }

    internal static DefaultsOption ReadDefaults(XmlForm form)
    {
        var (caption, save, source) = ReadOption(form, "kon_statusy");
        var guards = save.Statements.OfType<Conditional>()
            .Where(statement => IsGuard(statement.Condition, "kon_statusy")).Take(2).ToArray();
        // List patterns fix the order: reset for orders, then quotes, then tasks, then
        // przywrocFormyStatusy(''); reordering or an extra statement throws.
        if (guards is not { Length: 1 } || guards[0].Else != null ||
            guards[0].Then is not Block body || body.Statements
                .Where(statement => statement is not EmptyStatement).ToArray() is not
               [Conditional statusOrder, Conditional statusQuote, Conditional statusTask,
                var invocation] ||
            !IsStatusReset(statusOrder, "dk_zamowienia", "dk_statusy_zam") ||
            !IsStatusReset(statusQuote, "dk_oferty", "dk_statusy_ofe") ||
            !IsStatusReset(statusTask, "dk_sprawy", "dk_statusy_spr") ||
            CallOf(invocation) is not
                { Identifier: var helper, Arguments: [Literal { Value: "" }] } ||
            !Same(helper, "przywrocFormyStatusy"))
            throw Invalid("Nie można potwierdzić źródłowego zakresu przywracania statusów.");
        // The helper is looked up in functions_wspolne.pas beside the maintenance script.
        var functions = Path.Combine(Path.GetDirectoryName(form.Scripts[0])!, "functions_wspolne.pas");
        var program = ReadProgram(functions, out var functionText);
        // The helper body must be exactly Result := '' followed by one reset whose owner and
        // cleared table are both dk_forma_platnosci.
        if (!Same(program.UnitName, "functions_wspolne") ||
            !program.Routines.TryGetValue(helper, out var routine) ||
            routine.Diagnostics.Count != 0 ||
            routine.Body is not Block functionBody ||
            functionBody.Statements.Where(statement => statement is not EmptyStatement)
                .ToArray() is not [Assignment {Identifier: var result, Value: Literal { Value: "" }},
                Conditional paymentForm] ||
            !Same(result, "Result") ||
            !IsStatusReset(paymentForm, "dk_forma_platnosci", "dk_forma_platnosci"))
            throw Invalid("Nie można potwierdzić źródłowej funkcji przywracania form płatności.");
        // Chaining the option fingerprint with the helper text means edits to either file change
        // the result; Targets repeats the four pairs verified above, in the same order.
        return new DefaultsOption(caption,
            $"{form.Module} / {form.ScriptNames[0]}:{guards[0].At.Line} · {Hook}",
            Digest(source + "\n" + functionText), [
                ("dk_zamowienia", "dk_statusy_zam"),
                ("dk_oferty", "dk_statusy_ofe"),
                ("dk_sprawy", "dk_statusy_spr"),
                ("dk_forma_platnosci", "dk_forma_platnosci")]);
    }

    internal sealed record DefaultsOption(
        string Caption,
        string Location,
        string Fingerprint,
        IReadOnlyList<(string Owner, string Table)> Targets);

    /// <summary>
    /// Matches: if BinDB.TableExists('owner') then begin BinDB.ExecSQL('DELETE FROM table');
    /// RebuildStructure(0, 'owner') end. Routine names and the trimmed SQL compare
    /// case-insensitively, so ' delete from x ' passes, but both owner literals must equal owner
    /// exactly.
    /// </summary>
    private static bool IsStatusReset(Conditional source, string owner, string table) =>
        source.Else == null && source.Condition is Call {
            Identifier: var exists, Arguments: [Literal { Value: string tested }] } &&
        source.Then is Block statusDropBlock &&
        Same(exists, "BinDB.TableExists") && tested == owner &&
        statusDropBlock.Statements.Where(statement => statement is not EmptyStatement)
            .ToArray() is [var dropStatement, var rebuildStatement] &&
        CallOf(dropStatement) is { Identifier: var statusDrop,
            Arguments: [Literal { Value: string commandObject }] } &&
        Same(statusDrop, "BinDB.ExecSQL") && Same(commandObject.Trim(), "DELETE FROM " + table) &&
        CallOf(rebuildStatement) is { Identifier: var statusRebuild,
            Arguments: [Literal { Value: decimal keepRows }, Literal { Value: string rebuildTable }] } &&
        Same(statusRebuild, "RebuildStructure") && keepRows == 0 && rebuildTable == owner;

    private static (string Caption, Block Body, string Fingerprint) ReadOption(
        XmlForm form, string option)
    {
        if (!SourceWarehouseForeignKey.Form(form) || form.RuntimeSource == null || form.Scripts.Count != 1)
            throw Invalid("Brakuje opcji konserwacji " + option + ".");
        // Take(2) with the length check rejects a form carrying two dk_konserwacja tables.
        var table = form.RuntimeSource.Descendants("table")
            .Where(node => (string)node.Attribute("name") == "dk_konserwacja").Take(2).ToArray();
        if (table is not { Length: 1 })
            throw Invalid("Brakuje opcji konserwacji " + option + ".");
        var fields = table[0].Elements("field")
            .Where(node => (string)node.Attribute("name") == option).Take(2).ToArray();
        // The option must be a single checkbox with a non-empty caption; ifcloud is compared to
        // "true" exactly, so other casings are not treated as cloud-only here.
        if (fields is not { Length: 1 } || (string)fields[0].Attribute("mtype") != "checkbox" ||
            (string)fields[0].Attribute("ifcloud") == "true" ||
            string.IsNullOrEmpty((string)fields[0].Attribute("caption")))
            throw Invalid("Brakuje opcji konserwacji " + option + ".");
        var caption = (string)fields[0].Attribute("caption")!;
        var program = ReadProgram(form.Scripts[0], out var source);
        // Both whole-program and hook diagnostics must be empty before the hook body is trusted
        // for matching.
        if (!Same(program.UnitName, "konserwacja") || program.Diagnostics.Count != 0 ||
            !program.Routines.TryGetValue(Hook, out var routine) ||
            routine.Diagnostics.Count != 0 || routine.Body is not Block save)
            throw Invalid("Brakuje poprawnego zdarzenia zapisu konserwacji.");
        // DisableFormatting hashes the table element without added indentation, so only its actual
        // content, not serializer layout, affects the fingerprint.
        var fingerprint = Digest(form.Module + "\n" +
            table[0].ToString(SaveOptions.DisableFormatting) + "\n" + source);
        return (caption, save, fingerprint);
    }

    private static ParsedProgram ReadProgram(string path, out string text)
    {
        try
        {
            // The 2,000,000 size limit is passed to ModuleFiles.ReadText.
            text = ModuleFiles.ReadText(path, 2_000_000, false);
            return new PascalParser(PascalLexer.Read(text, path)).ParseProgram();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            SyntaxFailure)
        {
            throw Invalid("Nie można odczytać skryptu " + Path.GetFileName(path) + ".");
        }
    }

    /// <summary>
    /// Produces 64 upper-case hex characters.
    /// </summary>
    private static string Digest(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Only GetValue('option', '', False) = '1' with the call on the left matches; the reversed
    /// comparison or other arguments do not, and the option name is case-sensitive while the
    /// routine name is not.
    /// </summary>
    private static bool IsGuard(Expression condition, string option) =>
        condition is Binary { Operator: "=",
            Left: Call { Identifier: var method, Arguments: [Literal {Value: string checkbox}, Literal {Value: ""}, Literal {Value: false}] },
            Right: Literal {Value: "1"} } && Same(method, "GetValue") && checkbox == option;

    /// <summary>
    /// Returns null for any other statement kind, so the callers' property patterns simply fail to
    /// match.
    /// </summary>
    private static Call CallOf(Statement statement) => statement switch
    {
        Invocation { Call: var call } => call,
        ExpressionInvocation { Expression: Call call } => call,
        _ => null,
    };

    /// <summary>
    /// left must not be null, which is why attribute reads are coalesced with ?? "" before calling
    /// this.
    /// </summary>
    private static bool Same(string left, string right) =>
        left.Equals(right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every rejection shares status 422 and one error code, with a fixed hint appended to the
    /// detail.
    /// </summary>
    internal static ApiException Invalid(string detail) => new(422,
        "schema_rebuild_maintenance_source", detail +
        " Sprawdź dk_konserwacja i konserwacja.pas.");
}
