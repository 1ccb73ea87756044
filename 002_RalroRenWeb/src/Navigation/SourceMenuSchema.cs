/*
 * Gates a historical column-type repair behind user confirmation and a two-step handshake. Bind
 * installs a repair callback on the host's database. The callback plans the changes, asks the
 * user, arms the approved plan with a fingerprint, then suspends until the schema rebuild resumes
 * it. ApplyAsync consumes the armed plan and re-plans inside a fresh transaction. It refuses if
 * the fingerprint has drifted and records any failure for the suspended callback to rethrow. Both
 * halves share _ready, _failure and Applied, and ApplyAsync throws 409 unless a plan is armed.
 */
using System.Data.Common;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Forms;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Schema;
namespace RalroRen.Web.Navigation;
/// <summary>Arms and applies one exact historical-schema repair request; it cannot repair other layouts.</summary>
internal sealed class SourceMenuSchema
{
    private Request? _ready;
    /// <summary>
    /// Holds an error from ApplyAsync for the waiting callback to rethrow; cancellation is never
    /// stored here.
    /// </summary>
    private Exception? _failure;
    /// <summary>
    /// ApplyAsync sets this once it finishes, even when it stored a failure; the callback resets it
    /// before waiting and after resuming.
    /// </summary>
    internal bool Applied { get; private set; }
    internal void Bind(NavigationPascalHost host, SourceListInputFlow flow, DbConnection c, DbTransaction? tx, ConnectionInfo info, Func<string, Task> authorize, CancellationToken ct,
        Func<bool>? additionalWrites = null)
    {
        host.Database.MenuColumnRepair = async (table, columns) =>
        {
            // A schema change is refused once data was written in this operation, because ALTER
            // TABLE cannot roll back together with the form's data.
            if (host.Wrote || additionalWrites?.Invoke() == true)
                throw new ApiException(422, "menu_schema_after_write", "Zmiana struktury wymaga osobnej operacji bez wcześniejszego zapisu danych. Zmiany wycofano.");
            await authorize(table);
            var changes = await SourceHistoricalColumnRepair.PlanAsync(c, tx, info, table, columns, ct);
            // With nothing to change, the callback returns without prompting or arming a plan.
            if (changes.Count == 0) return;
            // Joins the hash of the planned changes with the hash of the live column definitions,
            // as "AB12…:CD34…", so ApplyAsync can detect drift in either one.
            var fingerprint = Fingerprint(changes) + ":" + await DefinitionFingerprint(c, tx, info, table, columns.Keys.ToArray(), ct);
            var text = string.Join("\n", changes.Select(change => change.Field + " → " + change.Target));
            // Because CloseValue is "7", closing the box counts the same as choosing the cancel
            // option.
            var answer = await flow.Wait(new NavigationInput("Zmiana struktury: " + table,
                "Polecenie Pascala zmieni typy poniższych kolumn. To osobna migracja struktury; ALTER TABLE nie podlega cofnięciu razem z danymi formularza.\n\n" + text,
                "", [new NavigationInputOption("6", "Wykonaj migrację"), new NavigationInputOption("7", "Anuluj")]) { Kind = "messagebox", MessageIcon = "question", CloseValue = "7" });
            if (answer != "6") throw new SourceMenuInputCancelled();
            // ToDictionary builds a new dictionary with case-insensitive keys, so the armed plan
            // keeps its own column map.
            _ready = new(table, columns.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase), fingerprint);
            _failure = null;
            Applied = false;
            // ApplyAsync reads _ready and may set _failure while this await is pending.
            await flow.WaitSchemaRebuild();
            var failure = _failure;
            // The plan is disarmed before any rethrow, so a later ApplyAsync gets 409 instead of
            // reapplying it.
            _ready = null;
            _failure = null;
            Applied = false;
            // Capture rethrows the stored exception with its original stack trace.
            if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        };
    }
    internal async Task ApplyAsync(DatabaseSession database, IConfiguration configuration,
        Func<DbConnection, DbTransaction?, ConnectionInfo, string, CancellationToken, Task> authorize,
        CancellationToken ct)
    {
        var request = _ready ?? throw new ApiException(409, "menu_schema_expired", "Brak zatwierdzonego planu migracji.");
        try
        {
        // The repair opens its own transactions, so the call itself runs without one.
        await database.MutateAsync(configuration, async (c, _, info, token) =>
        {
            // The repair calls this check inside its own transaction. It re-authorizes, re-plans
            // and compares the fingerprint with the approved one.
            var result = await SourceHistoricalColumnRepair.ApplyAsync(c, info, request.Table, request.Columns, async cancel =>
            {
                var tx = await c.BeginTransactionAsync(cancel);
                try
                {
                    await authorize(c, tx, info, request.Table, cancel);
                    var changes = await SourceHistoricalColumnRepair.PlanAsync(c, tx, info, request.Table, request.Columns, cancel);
                    var current = Fingerprint(changes) + ":" + await DefinitionFingerprint(c, tx, info, request.Table, request.Columns.Keys.ToArray(), cancel);
                    // On a mismatch the transaction is never committed, and the finally block
                    // disposes it.
                    if (current != request.Fingerprint) throw new ApiException(409, "menu_schema_changed", "Struktura zmieniła się od zatwierdzenia planu. Otwórz polecenie ponownie.");
                    await tx.CommitAsync(cancel);
                }
                finally { await tx.DisposeAsync(); }
            }, token);
            return result;
        }, false, ct);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            // The error is stored instead of thrown so the suspended callback surfaces it.
            // OperationCanceledException propagates and skips setting Applied.
            _failure = failure;
        }
        Applied = true;
    }
    private static string Fingerprint(IReadOnlyList<SourceHistoricalColumnRepair.Change> changes) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(changes))));
    private static async Task<string> DefinitionFingerprint(DbConnection c, DbTransaction? tx, ConnectionInfo info, string table, IReadOnlyList<string> fields, CancellationToken ct)
    {
        // Adds one parameter, @f0, @f1 and so on, per field. Ordering by ORDINAL_POSITION keeps
        // the hash stable for the same definitions.
        await using var command = DatabaseSession.Command(c, tx, """
            SELECT COLUMN_NAME,COLUMN_TYPE,IS_NULLABLE,COLUMN_DEFAULT,EXTRA,CHARACTER_SET_NAME,COLLATION_NAME,GENERATION_EXPRESSION FROM information_schema.COLUMNS WHERE TABLE_SCHEMA=@db AND TABLE_NAME=@table AND COLUMN_NAME IN (
            """ + string.Join(',', fields.Select((_, i) => "@f" + i)) + ") ORDER BY ORDINAL_POSITION");
        BusinessDb.AddWithValue(command.Parameters, "@db", info.Database);
        BusinessDb.AddWithValue(command.Parameters, "@table", table);
        for (int i = 0; i < fields.Count; i++) BusinessDb.AddWithValue(command.Parameters, "@f" + i, fields[i]);
        var rows = new List<string[]>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => FormService.StoredValue(reader, i)).ToArray());
        // Hashes the JSON of every row's stored values, so any change to type, nullability,
        // default, charset or collation alters the result.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(rows))));
    }
    /// <summary>
    /// An approved plan: the table, the target column types and the fingerprint taken when the user
    /// confirmed.
    /// </summary>
    private sealed record Request(string Table, IReadOnlyDictionary<string, string> Columns, string Fingerprint);
}
