using System.Data.Common;
using System.Runtime.CompilerServices;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Forms;

/// <summary>
/// Document relations (dk_rel_dokumenty rows) that point at the private rows of an unsaved
/// multi-table form. They carry the draft's private relation id in id_dol and one of the draft's
/// child tables in tabela_dol, travel with the draft like its rows, and move to the saved header
/// together with the child table they name.
/// </summary>
internal static class SourceDraftRelations
{
    internal const string Table = "dk_rel_dokumenty";
    internal const string Field = "id_dol";

    /// <summary>
    /// Ids materialized for one draft in one transaction. A second materialization inside the same
    /// transaction reuses them instead of inserting the rows twice.
    /// </summary>
    private static readonly ConditionalWeakTable<DbTransaction, Dictionary<string, IReadOnlyList<long>>> Prepared = new();

    internal static SourceDocumentDraft Empty(SourceFormDraft draft)
        => new(draft.ParentTable, Table, draft.RelationId, Array.Empty<Dictionary<string, string>>())
        {
            NamedOwnerModule = draft.Module, NamedRelationField = Field
        };

    /// <summary>
    /// The relation rows must belong to this draft: same parent table, module and private id, the
    /// relation table keyed by id_dol, and only the child tables the draft binds.
    /// </summary>
    internal static void Validate(SourceFormDraft draft)
    {
        if (draft.Relations is not { } relations) return;
        var tables = References(draft);
        if (relations.ChildTable != Table || relations.RelationField != Field
            || relations.ParentTable != draft.ParentTable || relations.RelationId != draft.RelationId
            || relations.NamedOwnerModule != draft.Module || relations.Rows.Count > 200
            || relations.Rows.Any(row => row.ContainsKey("id")
                || !row.TryGetValue("tabela_dol", out var table) || table is null
                || !tables.Contains(table, StringComparer.OrdinalIgnoreCase)))
            throw SourceFormDraft.Failure("Niepoprawne powiązania prywatnych pozycji formularza.");
    }

    internal static IReadOnlyList<long>? PreparedIds(SourceFormDraft draft, DbTransaction tx)
        => Prepared.TryGetValue(tx, out var drafts) && drafts.TryGetValue(Key(draft), out var ids) ? ids : null;

    internal static void RecordIds(SourceFormDraft draft, DbTransaction tx, IReadOnlyList<long> ids)
        => Prepared.GetOrCreateValue(tx)[Key(draft)] = ids.ToArray();

    /// <summary>
    /// Writes the captured relation rows back under the private id before the child rows are
    /// inserted. A leftover relation with the same private id would merge into this document.
    /// </summary>
    internal static async Task BeginAsync(SourceFormDraft draft, DbConnection c, DbTransaction tx,
        ConnectionInfo info, CancellationToken ct, Func<Task>? beforeInsert)
    {
        if (draft.Relations is not { Rows.Count: > 0 } relations) return;
        if (await CountAsync(draft, c, tx, info, ct) != 0)
            throw SourceFormDraft.Failure("Prywatny numer powiązań jest już używany. Otwórz formularz ponownie.");
        await relations.MaterializeAsync(c, tx, info, ct, beforeInsert, null, References(draft));
    }

    /// <summary>
    /// After the rows are materialized, exactly the draft's relations must stand under its
    /// private id; anything else means another writer touched them and the transaction is
    /// rejected.
    /// </summary>
    internal static async Task RequireRestoredAsync(SourceFormDraft draft, DbConnection c, DbTransaction tx,
        ConnectionInfo info, CancellationToken ct)
    {
        if (await CountAsync(draft, c, tx, info, ct) != (draft.Relations?.Rows.Count ?? 0))
            throw SourceFormDraft.Failure("Powiązania prywatnych pozycji zmieniły się. Operację wycofano.");
    }

    /// <summary>
    /// Reads the relations that now point at the draft's private id, or null when there are none.
    /// </summary>
    internal static async Task<SourceDocumentDraft?> CaptureAsync(SourceFormDraft draft, DbConnection c,
        DbTransaction tx, ConnectionInfo info, CancellationToken ct)
    {
        var captured = await (draft.Relations ?? Empty(draft)).CaptureLikeAsync(c, tx, info, ct, null, References(draft));
        return captured.Rows.Count == 0 ? null : captured with { NativeIds = null, RowKeys = null };
    }

    /// <summary>
    /// Moves the relations naming one child table from the private id to the saved header.
    /// </summary>
    internal static async Task PromoteAsync(SourceFormDraft draft, string childTable, DbConnection c,
        DbTransaction tx, ConnectionInfo info, long saved, CancellationToken ct)
    {
        if (draft.Relations is not { Rows.Count: > 0 } relations) return;
        if (saved <= 0) throw SourceFormDraft.Failure("Brak zapisanego nagłówka dokumentu.");
        await using DbCommand command = DatabaseSession.Command(c, tx,
            "UPDATE " + DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(Table)
            + " SET " + Field + "=@saved WHERE " + Field + "=@draft");
        command.CommandText += SourceDocumentDraft.ReferenceFilter(command, [childTable]);
        BusinessDb.AddWithValue(command.Parameters, "@saved", saved);
        BusinessDb.AddWithValue(command.Parameters, "@draft", draft.RelationId);
        var expected = relations.Rows.Count(row => string.Equals(row["tabela_dol"], childTable, StringComparison.OrdinalIgnoreCase));
        if (await command.ExecuteNonQueryAsync(ct) != expected)
            throw SourceFormDraft.Failure("Liczba powiązań zmieniła się podczas zapisu. Wycofano cały dokument.");
    }

    private static async Task<long> CountAsync(SourceFormDraft draft, DbConnection c, DbTransaction tx,
        ConnectionInfo info, CancellationToken ct)
    {
        await using DbCommand command = DatabaseSession.Command(c, tx,
            "SELECT COUNT(*) FROM " + DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(Table)
            + " WHERE " + Field + "=@draft");
        command.CommandText += SourceDocumentDraft.ReferenceFilter(command, References(draft));
        BusinessDb.AddWithValue(command.Parameters, "@draft", draft.RelationId);
        return Convert.ToInt64(await command.ExecuteScalarAsync(ct), System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string[] References(SourceFormDraft draft)
        => draft.Tables.Select(table => table.ChildTable).ToArray();

    private static string Key(SourceFormDraft draft)
        => draft.Module + "\n" + draft.FormKey + "\n" + draft.RelationId.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
