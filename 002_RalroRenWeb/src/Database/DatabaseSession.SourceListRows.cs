/*
 * Checks that rows a user picked in a navigation list still exist and are still visible, and
 * queues planner reminder e-mails through the cron Pascal script. RequireSourceListRowsAsync
 * resolves the list's source projection against the live schema and builds one SELECT that ANDs
 * the list, panel and group predicates with a match on each picked row. It fails with an
 * ApiException unless exactly the requested keys come back, each once. SourceListNumeric and
 * SourceListNativeValue turn native key values into strings, and other code may reuse them.
 * QueueSourcePlannerEmailsAsync locks a batch of due planner tasks, renders and sends each one
 * through cron.pas routines, then stamps the task inside the same transaction.
 */
using System.Buffers.Text;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using FirebirdSql.Data.FirebirdClient;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;
using Microsoft.Extensions.Configuration;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Thrown when the rows read back differ from the requested selection, either by an unexpected
    /// key or by a missing one.
    /// </summary>
    private static ApiException ChangedException() => new(409, "list_rows_changed",
        "Zaznaczone wiersze listy zmieniły się. Odśwież listę i wybierz je ponownie.");

    /// <summary>
    /// Runs in the caller's transaction and returns whether the native key column is numeric.
    /// lockRows appends FOR UPDATE. resolvedIdentity receives the identity and whether the key
    /// column reads as string. expectedOwnerColumn makes the call fail when the owner column now
    /// resolves differently.
    /// </summary>
    internal async Task<bool> RequireSourceListRowsAsync(
        DbConnection c,
        DbTransaction tx,
        ConnectionInfo info,
        NavigationItem list,
        IReadOnlyList<SourceListRow> rows,
        IReadOnlyDictionary<string, NavigationPanelValue>? panels,
        LicenseStatus license,
        CancellationToken ct,
        bool lockRows = false,
        Action<SourceListIdentity, bool>? resolvedIdentity = null,
        bool allowAlternateOwner = false,
        string? expectedOwnerColumn = null)
    {
        var source = list.SourceProjection ?? throw NativeRowsUnavailable();
        var identity = source.NativeIdentity ?? throw NativeRowsUnavailable();
        var app = _applicationSession ?? throw new ApiException(401, "navigation_login_required", "Zaloguj się do aplikacji.");
        var requirements = NavigationReadRequirements.Conditions(list);
        var schema = await ReadChildCatalogAsync(c, tx, info.Database, requirements,
            source.Query.Tables.Append(list.Table), ct);
        var permissions = await ReadNavigationPermissionContextAsync(c, tx, info.Database, schema, app.User.Id, ct,
            requirements, list.Table, false, null, false, new HashSet<string> { list.Table });
        // Columns of fields whose conditions reject the user under the current license and
        // permissions. Exposed uses them to decide whether the row key is hidden.
        var denied = list.Fields.Where(field =>
            NavigationConditions.Rejection(field.Conditions, license,
                permissions with { CurrentTable = list.Table }) != null)
            .Select(field => field.DataColumn ?? field.PhysicalColumn ?? field.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var columns = await ReadUtilityColumnsAsync(c, tx, info.Database, list.Table, ct);
        if (!allowAlternateOwner) RequireLegacyNavigationOwner(columns);
        var ownerColumn = NavigationOwnerColumn(list, columns,
            permissions.BranchRestricted || permissions.BranchLimitedProfile);
        // The comparison ignores case. A mismatch means the key chosen when a print was prepared
        // no longer matches the key resolved now.
        if (expectedOwnerColumn != null &&
            !ownerColumn.Equals(expectedOwnerColumn, StringComparison.OrdinalIgnoreCase))
        {
            throw new ApiException(409, "list_print_identity_changed",
                "Klucz główny listy zmienił się podczas przygotowania wydruku.");
        }
        await RequireAlternateJoinedKeyAsync(c, tx, info, list, ownerColumn, columns, ct);
        // The projection is re-resolved against the table's actual columns, and the identity is
        // read again so the key expression matches this schema.
        source = source.ResolveSchema(columns.Keys.ToArray());
        identity = source.NativeIdentity!;
        if (!identity.Exposed(list, denied, ownerColumn))
        {
            throw new ApiException(403, "list_row_key_hidden",
                "Klucz wiersza nie jest dostępny w bieżących warunkach listy. Odśwież listę.");
        }
        var joinSchema = await ReadChildCatalogAsync(c, tx, info.Database,
            [], source.Query.Tables, ct);
        var runtime = source.ForSchema(columns.Keys,
            joinSchema.Select(table => table.Name).ToHashSet(StringComparer.OrdinalIgnoreCase));
        SourceListIdentity.RequireOwnerOutput(runtime.Item1, ownerColumn);
        // Every table the runtime query touches is checked. The flag tells whether the table is
        // one of the primary tables.
        foreach (var table in runtime.Item1.Tables)
        {
            await RequireTableAllowedAsync(table, ct, runtime.Item1.PrimaryTables.Contains(table));
        }
        // One clock value feeds the list predicate, the panel predicate (its date part) and the
        // filter binding, so all of them judge the rows at the same instant.
        var now = DateTime.Now;
        var listPredicate = await SourceListPredicateAsync(
            c, tx, info, list, app.User.Id, now, [.. columns.Keys], ct, permissions, true, ownerColumn);
        var panelPredicate = await SourcePanelPredicateAsync(
            list,
            panels?.Where(p => p.Key != "source-groups/group").ToDictionary(p => p.Key, p => p.Value),
            [.. columns.Keys], app.User.Id, license, permissions, now.Date, ct, true, false, ownerColumn);
        var predicate = CombineNavigationPredicates(listPredicate, panelPredicate);
        var groupPredicate = await SourceGroups.FilterAsync(
            c, tx, info, this, list, panels, ct, null, false);
        // An empty list or panel predicate leaves the group SQL alone. Otherwise both are
        // parenthesised and ANDed, and the parameters are concatenated.
        if (groupPredicate.Sql.Length > 0)
        {
            predicate = new NavigationPredicatePlan(
                predicate.Sql.Length == 0 ? groupPredicate.Sql : "(" + predicate.Sql + ") AND (" + groupPredicate.Sql + ")",
                predicate.Parameters.Concat(groupPredicate.Parameters).ToArray(),
                predicate.Columns);
        }
        var filter = SourceListFilter.Bind(runtime.Item1, app.User.Id, now, permissions);

        var physical = Identifier(list.Table) + "." + Identifier(ownerColumn);
        var native = string.Join('.', identity.Expression.Split('.').Select(Identifier));
        // Each row matches on both the physical owner column and the native key. Parameter names
        // are indexed by position: two rows give @rowPhysical0, @rowNative0, @rowPhysical1 and
        // @rowNative1.
        var rowMatches = rows.Select((row, index) =>
            "(" + physical + "=@rowPhysical" + index + " AND " +
            SourceListIdentity.KeyMatch(native, "@rowNative" + index, row.NativeId) + ")");
        // The limit is one more than the number of requested rows, so 3 rows give LIMIT 4. An
        // extra match then still reaches the loop and is reported instead of being cut off.
        var final = filter.Sql + " WHERE " +
            (predicate.Sql.Length == 0 ? "" : "(" + predicate.Sql + ") AND ") +
            "(" + string.Join(" OR ", rowMatches) + ") LIMIT " + (rows.Count + 1).ToString(CultureInfo.InvariantCulture) +
            (lockRows ? " FOR UPDATE" : "");
        // The outer query reads the owner column and the native row key from the filtered source,
        // aliased as the list table.
        await using var command = CreateCommand(c, tx,
            "SELECT " + Identifier(ownerColumn) + "," + Identifier("__g5_native_row_key") +
            " FROM (" + final + ") AS " + Identifier(list.Table));
        foreach (var (name, value) in filter.Parameters)
            BusinessDb.AddWithValue(command.Parameters, name, value);
        foreach (var parameter in predicate.Parameters)
            BusinessDb.AddWithValue(command.Parameters, parameter.Name, parameter.Value ?? DBNull.Value);
        for (var index = 0; index < rows.Count; index++)
        {
            BusinessDb.AddWithValue(command.Parameters, "@rowPhysical" + index, rows[index].PhysicalId);
            BusinessDb.AddWithValue(command.Parameters, "@rowNative" + index, rows[index].NativeId);
        }
        // Keys are compared ordinally. Rows read back are built the same way as the caller's rows,
        // so their Key values are comparable.
        var expectedKeys = rows.Select(row => row.Key).ToHashSet(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        await using var reader = await command.ExecuteReaderAsync(ct);
        // The key column's type decides numeric formatting, and binary keys are refused before any
        // row is read.
        var nativeType = reader.GetFieldType(1);
        var numeric = SourceListNumeric(nativeType);
        if (nativeType == typeof(byte[]))
            throw NativeRowsUnavailable();
        // The callback fires before any row is read, so it also runs when the check later fails.
        resolvedIdentity?.Invoke(identity, nativeType == typeof(string));
        while (await reader.ReadAsync(ct))
        {
            var row = new SourceListRow(
                Convert.ToString(FormatCell(reader.GetValue(0)), CultureInfo.InvariantCulture) ?? "",
                SourceListNativeValue(reader, 1, numeric));
            if (!expectedKeys.Contains(row.Key))
                throw ChangedException();
            // The same key appearing twice means the join produced several rows for one selection.
            if (!seen.Add(row.Key))
            {
                throw new ApiException(422, "list_row_selection_ambiguous",
                    "Źródłowy klucz wskazuje kilka różnych wierszy tego samego złączenia. Wymagany jest jednoznaczny fieldid.");
            }
        }
        // Reached only when every returned key was expected and unique. Any requested key that did
        // not come back still counts as a change.
        if (!seen.SetEquals(expectedKeys)) throw ChangedException();
        return numeric;
    }

    /// <summary>
    /// Integer, decimal and floating-point types count as numeric. Strings, dates and every other
    /// type do not.
    /// </summary>
    internal static bool SourceListNumeric(Type type) =>
        type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) || type == typeof(ushort) ||
        type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong) ||
        type == typeof(decimal) || type == typeof(float) || type == typeof(double);

    /// <summary>
    /// Decimals go through BusinessDb.DecimalText and other values are formatted with the invariant
    /// culture. A NULL key becomes "0" for numeric columns and an empty string otherwise.
    /// </summary>
    internal static string SourceListNativeValue(DbDataReader reader, int ordinal, bool numeric)
    {
        if (!reader.IsDBNull(ordinal))
        {
            return reader.GetFieldType(ordinal) == typeof(decimal)
                ? BusinessDb.DecimalText(reader, ordinal)
                : Convert.ToString(FormatCell(reader.GetValue(ordinal)), CultureInfo.InvariantCulture) ?? "";
        }
        return numeric ? "0" : "";
    }

    private static ApiException NativeRowsUnavailable() => new(422,
        "list_row_selection_unavailable",
        "Ta lista nie udostępnia planu niestandardowych kluczy wierszy.");

    private static ApiException MapSchema() =>
        new(422, "list_map_schema",
            "Źródłowa mapa nie zwraca jednoznacznych tekstowych pól adresu albo wymaga brakujących kolumn.");
    /// <summary>
    /// The availability check below requires this catalog to be registered first.
    /// </summary>
    internal void RegisterSourcePlannerCronCatalog(FormCatalog catalog) =>
        _sourcePlannerCronCatalog = catalog;

    /// <summary>
    /// All of these must hold: a catalog is registered, startup is set, the configuration enables
    /// the module, and the program list contains it. A missing program list counts as containing
    /// it.
    /// </summary>
    private bool SourcePlannerCronAvailable() => _sourcePlannerCronCatalog != null &&
        _startup != null &&
        _schemaConfiguration is IConfiguration configuration &&
        ProgramSelection.ConfiguredModule(configuration, "02_zaplanowane_zadania_valvonia") &&
        (_programs?.ContainsModule("02_zaplanowane_zadania_valvonia") ?? true);

    /// <summary>
    /// Fails with 422 unless the prepared script exposes the routine with the exact argument count
    /// and from the given unit. The unit name is compared without regard to case.
    /// </summary>
    private static void RequirePlannerCronRoutine(
        PascalPreparedScript script, string routine, string unit, int arguments)
    {
        if (!script.HookSignatures.TryGetValue(routine, out var signature) ||
            signature.ArgumentCount != arguments ||
            !signature.UnitName.Equals(unit, StringComparison.OrdinalIgnoreCase))
        {
            throw new ApiException(422, "source_cron_callback",
                "Nie znaleziono funkcji przypomnienia w bieżącym cron.pas i jego uses: " + routine + ".");
        }
    }

    /// <summary>
    /// Handles at most 10 due tasks per call, locked with FOR UPDATE. Each sent reminder has its
    /// status_email stamped and its contract updated inside the caller's transaction.
    /// </summary>
    private async Task QueueSourcePlannerEmailsAsync(
        DbConnection c, DbTransaction tx, ConnectionInfo info,
        FormSessionScope owner, DateTime now,
        Func<string, (PascalExecutionContext Context, InvoiceFormPascalHost Host)> createHost,
        Action<PascalExecutionContext> keepToasts, CancellationToken ct)
    {
        var schema = await WorkspaceSchema(c, tx, info, GooglePlanner,
            ["id", "tytul", "d_email", "status", "auto_email",
                "na_koniec_email", "email_przed", "status_email"], ct, true);
        // Schemas name the start and end columns differently, so the code uses data_od/data_do
        // when present and falls back to termin_start/termin_koniec.
        var start = schema.ContainsKey("data_od") ? "data_od" : "termin_start";
        var end = schema.ContainsKey("data_do") ? "data_do" : "termin_koniec";
        // A reminder counts from the task's end when na_koniec_email is 1 and from its start
        // otherwise.
        var effective = "CASE WHEN COALESCE(na_koniec_email,0)=1 " +
            "THEN (" + end + ") ELSE (" + start + ") END";
        // When the table has row_status, rows with a negative value are skipped.
        var deleted = schema.ContainsKey("row_status")
            ? " AND COALESCE(row_status,0)>=0" : "";
        var plannerTable = Qualified(info.Database, GooglePlanner);
        // A task is due once clock plus email_przed minutes is past its effective time and its end
        // has not passed. For example, with a 10:00 start and 30 minutes, 9:40 gives 10:10 and
        // selects it, while 9:20 gives 9:50 and does not.
        await using var read = Command(c, tx,
            $"""
SELECT id,tytul,d_email,COALESCE(na_koniec_email,0)
FROM {plannerTable}
WHERE auto_email=1 AND status NOT IN (1,2) AND COALESCE(na_koniec_email,0) IN (0,1)
  AND LENGTH(TRIM(d_email))>0 AND (status_email IS NULL OR status_email<@neverSent)
  AND ({end})>=@clock AND DATE_ADD(@clock,INTERVAL COALESCE(email_przed,0) MINUTE)>({effective}){deleted}
ORDER BY ({effective}),id LIMIT 10 FOR UPDATE
""");
        BusinessDb.AddWithValue(read.Parameters, "@clock", now);
        // The cutoff is converted to suit the status_email column type, so an unsent marker
        // compares correctly.
        BusinessDb.AddWithValue(read.Parameters, "@neverSent",
            PlannerMailStatusDate(schema["status_email"], new DateTime(1981, 1, 1)));
        var tasks = new List<PlannerEmail>();
        await using (var rows = await read.ExecuteReaderAsync(ct))
        {
            while (await rows.ReadAsync(ct)) tasks.Add(new PlannerEmail(rows.GetInt64(0),
                LoginText(rows[1]), LoginText(rows[2]), rows.GetInt32(3) == 1));
        }
        // With nothing due, the script is never prepared.
        if (tasks.Count == 0) return;
        // The script is prepared once for the whole batch, and the three routines it uses are
        // checked before any mail is sent.
        var script = _startup!.PrepareList("modules", "cron.pas", InvoiceFormPascalHost.Capabilities,
            "FonprintZadania", "SendMail2", "StyleCSS");
        RequirePlannerCronRoutine(script, "FonprintZadania", "functions_zadania", 1);
        RequirePlannerCronRoutine(script, "SendMail2", "functions_email", 6);
        RequirePlannerCronRoutine(script, "StyleCSS", "function_print", 0);
        string? mailbox = null;
        foreach (var task in tasks)
        {
            var id = task.Id.ToString(CultureInfo.InvariantCulture);
            // The permission check fails per task and throws, which stops the remaining tasks in
            // the batch.
            if (!await CheckPascalPermissionAsync(c, tx, info, 2,
                    GooglePlanner, id, ct))
            {
                throw new ApiException(403, "source_cron_access",
                    "Brak prawa zmiany zadania przypomnienia.");
            }
            var (context, host) = createHost(id);
            host.Database.RestrictPlannerReminderMail();
            // The mailbox is looked up only for the first task and reused afterwards. An empty
            // company address therefore exits the loop before any mail is sent.
            if (mailbox == null)
            {
                var company = host.Database.ReadInfo("dk_company", "email").Trim();
                if (company.Length == 0) break;
                var privateFilter = host.Database.Columns("dk_mailbox").ContainsKey("prywatne")
                    ? " AND (COALESCE(prywatne,0)=0 OR id_opiekun=@user)" : "";
                // The query picks an active mailbox with the company address that belongs to the
                // user or to nobody. Private mailboxes of others are excluded when that column
                // exists. The user's own mailbox comes first, then the lowest id, and no match
                // gives "0".
                var mailboxFetch = host.Database.QueryParameters(
                    "SELECT id FROM dk_mailbox WHERE email=@company AND aktywne=1\n" +
                    "AND (id_opiekun=@user OR COALESCE(id_opiekun,0)=0)" + privateFilter +
                    " ORDER BY (id_opiekun=@user) DESC,id LIMIT 1", 1, 0,
                    [("@company", (object)company), ("@user", (object)owner.UserId)]);
                // The query object is freed even when reading its cell throws.
                try { mailbox = mailboxFetch.End ? "0" : mailboxFetch.Cell(0); }
                finally { mailboxFetch.InvokeMember("Free"); }
            }
            var css = (await script.ExecuteAsync("StyleCSS", context)).Result;
            var html = (await script.ExecuteAsync("FonprintZadania", context, "#" + id)).Result;
            // An empty result or the text "false" from the template counts as no content.
            if (html.Length == 0 || html.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                throw new ApiException(422, "source_cron_mail_template",
                    "Szablon przypomnienia nie zwrócił treści.");
            }
            var subject = (task.AtEnd ? "Zakończenie ID: " : "Rozpoczęcie ID: ") + id + " " + task.Title;
            var result = (await script.ExecuteAsync("SendMail2", context,
                mailbox, task.Address, subject, css + html, false, "")).Result;
            FormService.RequireCompletedNativeDatabase(context);
            keepToasts(context);
            // Only a positive integer result counts as queued. Any other result leaves
            // status_email unchanged, so the task can be picked up again.
            if (long.TryParse(result, NumberStyles.None, CultureInfo.InvariantCulture, out var mailId)
                && mailId > 0)
            {
                // The id returned by the script must be the one the host recorded for this
                // operation.
                if (host.Database.LastQueuedSourceMailId != mailId)
                {
                    throw new ApiException(409, "source_cron_mail_receipt",
                        "Przypomnienie nie potwierdziło ID zapisanego przez tę operację.");
                }
                await using var update = Command(c, tx,
                    "UPDATE " + plannerTable + " SET status_email=@stamp WHERE id=@id");
                BusinessDb.AddWithValue(update.Parameters, "@stamp",
                    PlannerMailStatusDate(schema["status_email"], now));
                BusinessDb.AddWithValue(update.Parameters, "@id", task.Id);
                // Exactly one row must change; any other count means the task changed or vanished
                // under the lock.
                if (await update.ExecuteNonQueryAsync(ct) != 1)
                {
                    throw new ApiException(409, "source_cron_task_changed",
                        "Nie potwierdzono statusu przypomnienia zadania.");
                }
                host.Database.AddToReport(GooglePlanner, id,
                    "Zapisano przypomnienie e-mail w kolejce. ID wiadomości: " +
                    mailId.ToString(CultureInfo.InvariantCulture));
                await UpdateSourcePlannerEmailContractAsync(
                    c, tx, info, task.Id, now, ct);
            }
        }
    }
}
