/*
 * Saves a stock document's source draft across a pause and writes it back unchanged later.
 * CaptureAsync reads the draft rows and a fingerprint of the child table's columns inside the
 * caller's transaction, and the constructor rejects drafts that are too large or inconsistent.
 * RestoreAsync rechecks the kind of document and the fingerprint, refuses if any draft id already
 * exists, and then materializes the draft. Each refusal is a 409 ApiException.
 */
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

sealed class NavigationStockSnapshot
{
    private readonly SourceDocumentDraft _draft;
    private readonly string _schema;
    internal NavigationStockDocument.Contract Contract { get; }
    internal long RelationId => _draft.RelationId;
    internal bool Opened { get; }
    internal string? Defaults { get; }
    private NavigationStockSnapshot(NavigationStockDocument stock, SourceDocumentDraft draft, string schema, string? defaults)
    {
        Contract = stock.SourceContract;
        _draft = draft;
        _schema = schema;
        Opened = stock.Opened;
        Defaults = defaults;
        var ids = new HashSet<long>();
        // The caps are 200 rows, 1,000,000 characters of serialized draft and 64000 characters of
        // defaults. A null defaults value passes.
        if (draft.Rows.Count > 200 || JsonSerializer.Serialize(draft).Length > 1000000 || defaults?.Length > 64000) throw Failure("Szkic przekracza limit pamięci kontynuacji.");
        foreach (var row in draft.Rows)
        {
            // Each id must be plain digits (NumberStyles.None allows no sign or whitespace), above
            // zero and unique. Its id_dokumentu must equal the relation id as an invariant decimal
            // string. This is what lets the long.Parse calls in RestoreAsync succeed.
            if (!(long.TryParse(row.GetValueOrDefault("id"), NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0 &&
                ids.Add(id) && row.GetValueOrDefault("id_dokumentu") == RelationId.ToString(CultureInfo.InvariantCulture)))
                throw Failure("Nie można potwierdzić tożsamości pozycji szkicu.");
        }
    }
    internal static async Task<NavigationStockSnapshot> CaptureAsync(NavigationStockDocument stock, DbConnection c, DbTransaction tx, ConnectionInfo info, string? defaults, CancellationToken ct)
    {
        var draft = await SourceDocumentDraft.CaptureAsync(c, tx, info, stock.RelationId, ct, stock.ParentTable, stock.Variant, true);
        return new(stock, draft, await SchemaAsync(c, tx, info, stock.ChildTable, ct), defaults);
    }
    internal async Task RestoreAsync(NavigationStockDocument stock, DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken ct)
    {
        if (stock.SourceContract != Contract || stock.RelationId != RelationId) throw Failure("Zmienił się rodzaj wznowionego dokumentu.");
        if (await SchemaAsync(c, tx, info, stock.ChildTable, ct) != _schema) throw Failure("Struktura pozycji zmieniła się podczas oczekiwania. Uruchom opcję ponownie.");
        // An empty draft skips the collision query, which would otherwise have an empty IN ()
        // list.
        if (_draft.Rows.Count > 0)
        {
            // Each row gets one placeholder, so three rows give IN (@id0,@id1,@id2). LIMIT 1 is
            // enough because a single existing id already aborts the restore.
            await using var collision = DatabaseSession.Command(c, tx, "SELECT id FROM " + DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(stock.ChildTable) + " WHERE id IN (" + string.Join(',', _draft.Rows.Select((_, i) => "@id" + i)) + ") LIMIT 1 FOR UPDATE");
            for (var i = 0; i < _draft.Rows.Count; i++) BusinessDb.AddWithValue(collision.Parameters, "@id" + i, long.Parse(_draft.Rows[i]["id"], CultureInfo.InvariantCulture));
            if (await collision.ExecuteScalarAsync(ct) is not null) throw Failure("Identyfikator pozycji szkicu został zajęty. Uruchom opcję ponownie.");
            await _draft.MaterializeAsync(c, tx, info, ct);
        }
        // These assignments run even for an empty draft.
        stock.Opened = Opened;
        stock.OpenedVariant = _draft.Variant;
    }
    private static async Task<string> SchemaAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, string table, CancellationToken ct)
    {
        // Reading the columns in ordinal order means an unchanged layout always hashes the same. A
        // change in a column's name, type, nullability, default, extra or generation expression
        // changes the hash.
        await using var cmd = DatabaseSession.Command(c, tx, "SELECT COLUMN_NAME,COLUMN_TYPE,IS_NULLABLE,COLUMN_DEFAULT,EXTRA,GENERATION_EXPRESSION FROM information_schema.COLUMNS WHERE TABLE_SCHEMA=@db AND TABLE_NAME=@table ORDER BY ORDINAL_POSITION");
        BusinessDb.AddWithValue(cmd.Parameters, "@db", info.Database);
        BusinessDb.AddWithValue(cmd.Parameters, "@table", table);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var rows = new List<string[]>();
        while (await reader.ReadAsync(ct)) rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => FormService.StoredValue(reader, i)).ToArray());
        if (rows.Count == 0) throw Failure("Brakuje tabeli pozycji szkicu.");
        // The JSON rows are hashed with SHA-256 and hex-encoded. RestoreAsync compares the
        // resulting strings exactly.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(rows))));
    }
    private static ApiException Failure(string message) => new(409, "stock_document_continuation", message);
}
