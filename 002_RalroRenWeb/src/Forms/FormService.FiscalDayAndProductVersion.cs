/*
 * Answers checks and lookups for a form session, all on the caller's connection and optional
 * transaction. It finds the one fiscal day that a receipt's report history records for a fiscal
 * number. It loads and locks the open child work cards under a parent record. It also confirms
 * that a leased form session still matches the current record, form definition, layout and program
 * permissions for a prompt's field, controls and table.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using System.Data.Common;
using System.Xml.Linq;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Returns a day only when every readable matching history entry for the receipt gives the same
    /// day; no access, missing columns, no match, or two different days all give null.
    /// </summary>
    private async Task<DateOnly?> EligibleSourceFiscalDayAsync(DbConnection connection,
        DbTransaction? transaction, string databaseName, string receiptId,
        int fiscalNumber, CancellationToken ct)
    {
        // MariaDB REGEXP is byte-based. Casting one binary operand to latin1
        // makes it compare bytes rather than passing raw entry bytes through
        // a client driver that may cast a UTF-8 string literal.
        try
        {
            _database.RequireTableReadAccess("dk_reports");
            await _database.RequireTableAllowedAsync("dk_reports", ct, true);
        }
        catch (ApiException ex) when (ex.Code is "table_read_forbidden"
            or "module_access_denied" or "program_table_restricted")
        {
            // Lacking rights to the report table counts as having no source day rather than as an
            // error.
            return null;
        }
        const string schemaSql = """
            SELECT COUNT(*) FROM information_schema.columns WHERE table_schema=@database AND table_name='dk_reports'
                AND column_name IN ('id','tabela','idr','opis')
            """;
        await using (var schema = DatabaseSession.Command(connection, transaction, schemaSql))
        {
            BusinessDb.AddWithValue(schema.Parameters, "@database", databaseName);
            // All four queried columns must exist; with fewer, the table is treated as unusable
            // and null is returned before the main query runs.
            if (Convert.ToInt32(await schema.ExecuteScalarAsync(ct),
                System.Globalization.CultureInfo.InvariantCulture) != 4) return null;
        }
        await using var command = DatabaseSession.Command(connection, transaction,
            $"""
            SELECT opis FROM {DatabaseSession.Identifier(databaseName)}.`dk_reports`
            WHERE tabela='dk_faktury' AND idr=@receipt AND OCTET_LENGTH(opis)<=192
                AND CONVERT(opis USING latin1) COLLATE latin1_bin
                    REGEXP (CONVERT(@fiscalEntry USING latin1) COLLATE latin1_bin)
            """);
        BusinessDb.AddWithValue(command.Parameters, "@receipt", receiptId);
        // Example: fiscal number 42 matches an entry such as 'dokumentu: nr 0042, dnia: ' because
        // leading non-digits and zeros are allowed, but not 420, since a non-digit must follow the
        // number.
        BusinessDb.AddWithValue(command.Parameters, "@fiscalEntry",
            $"::Fiskalizacja dokumentu: [^0-9]*0*{fiscalNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)}[^0-9]+dnia: ");
        DateOnly? found = null;
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            string text;
            try
            {
                text = SqlTextValue.Value(reader.GetValue(0), "dk_reports.opis",
                    "database_text_encoding");
            }
            // A corrupt history entry must not break the receipts list.
            catch (ApiException ex) when (ex.Code == "database_text_encoding")
            {
                continue;
            }
            // The SQL regex only preselects rows; HistoryDay reads the actual day, and rows it
            // cannot parse are skipped.
            var parsed = SourceFiscalCopy.HistoryDay(text, fiscalNumber);
            if (parsed is not { } day) continue;
            // Conflicting days make the source ambiguous, so no day is returned at all.
            if (found is { } previous && previous != day) return null;
            found = day;
        }
        return found;
    }

    private async Task<IReadOnlyList<string[]>> LoadChildrenAsync(DbConnection c, DbTransaction? tx,
        ConnectionInfo info, string parentId, CancellationToken ct)
    {
        // LIMIT 201 fetches one row past the cap so the loop can tell more than 200 rows from
        // exactly 200; FOR UPDATE locks the rows read for the rest of the caller's transaction.
        const string childSql = """
            SELECT id,czas_h,czas,data_od,data_do,row_status FROM [db:fields].`dk_karta_pracy` WHERE idr=@id AND tabela='dk_rejestr_zgloszen' AND (czas_h='' OR czas_h IS NULL) ORDER BY id LIMIT 201 FOR UPDATE
            """;
        await using (var command = DatabaseSession.Command(c, tx,
            childSql.Replace("[db:fields]", DatabaseSession.Identifier(info.Database), StringComparison.Ordinal)))
        {
            BusinessDb.AddWithValue(command.Parameters, "@id", parentId);
            var children = new List<string[]>();
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // Bound the current in-memory object graph.
                if (children.Count >= 200)
                    throw new ApiException(422, "child_afteradd_limit", "Pytanie o czas obejmuje więcej niż 200 wcześniejszych kart pracy.");
                // Each row becomes six strings in SELECT order: id, czas_h, czas, data_od,
                // data_do, row_status.
                children.Add(Enumerable.Range(0, reader.FieldCount)
                    .Select(i => SqlTextValue.Value(reader.GetValue(i), "dk_karta_pracy." + reader.GetName(i))).ToArray());
            }
            return children;
        }
    }

    internal async Task RequireProductRecordVersionAsync(DbConnection c,
        DbTransaction? tx, ConnectionInfo info, FormSessions.Lease lease,
        LicenseStatus? license, PascalExecutionContext context, SourceAutoHints.Prompt prompt,
        CancellationToken ct)
    {
        await _database.RequireFormScopeAsync(c, tx, info,
            lease.Scope.Module, lease.Scope.FormKey, lease.Scope.RecordId, lease.Scope, ct);
        // The record version is checked only after the scope check has passed.
        await RequireProductRecordVersion(c, tx, info.Database, lease, ct);
        await SourceAdditionalFields.VerifyAsync(lease.Plan.Form, c, tx, info, ct);
        var form = _catalog.ReadFormConfig(lease.Plan.Form);
        var latest = LegacyFormLayoutCatalog.Parse(
            form, lease.Plan.Form.Module, lease.Plan.Form.Table, lease.Plan.Form.Variant);
        // The table element in the current form config must equal the one stored in the lease
        // plan. Single throws if the config has no table, or several tables, with this name and
        // variant, where a missing idname counts as 'default'.
        if (!XNode.DeepEquals(
            form.Descendants("tables").Elements("table")
                .Single(e => (string?)e.Attribute("name") == lease.Plan.Form.Table &&
                    ((string?)e.Attribute("idname") ?? "default") == lease.Plan.Form.Variant),
            lease.Plan.SourceTable))
            throw new ApiException(409, "source_hint_definition_changed",
                "Formularz zmienił się. Otwórz go ponownie.");
        if (license is not null)
        {
            var navigation = await _database.GetNavigationPermissionContextAsync(c, tx, info, ct,
                LegacyFormLayoutService.RequiredConditions(latest),
                lease.Plan.Form.Table);
            // With a license, the layout is narrowed to the navigation permissions and to the
            // field values held by the Pascal context.
            latest = LegacyFormLayoutService.ResolveContext(latest, license,
                navigation with { FieldValues = context.Values });
        }
        SourceAutoHints.RequireField(lease.Plan.Form, latest, context, prompt.Field);
        // Every single-digit key among the context values is also checked as a control.
        foreach (var one in context.Values.Where(pair => pair.Key.Length == 1 &&
            pair.Key.All(char.IsAsciiDigit)))
            SourceAutoHints.RequireControl(lease.Plan.Form, latest, context, one.Key);
        // Program access is checked only when the prompt names a table.
        if (prompt.Table.Length > 0)
            SourceFormProgramAccess.Require(_configuration, _programs, license, lease.Plan.Form.Module,
                new[] { prompt.Table });
    }
}
