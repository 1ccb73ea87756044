/*
 * Builds the output of a source export and reads the fiscal-receipt copy of a document. ExportRun
 * runs an export script in a restricted Pascal host over a forked copy of the source buffers. It
 * derives a file name from the optional fbeforerun hook and then requires frun to call OpenForm
 * exactly once, which records the form command and its defaults. ReadSourceFiscalCopy checks
 * access and the document version, then finds the linked receipt row in the same table. From that
 * row it builds the copy message, resolving the fiscal day only when the fiscal number carries no
 * date.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed partial class ExportRun
    {
        public FormService owner = null!;
        public SourceExportRequest request = null!;
        public SourceExportDefinition definition = null!;
        public PascalPreparedScript prepared = null!;
        public LicenseStatus? license;
        public SourceRuntimeBuffers staged = null!;
        public FormOpenCommand? command;
        public IReadOnlyDictionary<string, string>? defaults;

        internal async Task<bool> RunAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info,
            CancellationToken token)
        {
            PascalExecutionContext context = new(new Dictionary<string, string>(), "0",
                request.Tables![0], "Export")
            {
                LoginIdentity = new(request.Scope!.UserId, request.Scope.BranchId),
                Cancellation = token,
                EntryFailureObserver = ErrorPascalInvocations.Attach
            };
            // The script writes into a fork rather than the shared buffers.
            staged = owner._database.SourceBuffers.Fork();
            // Only these source functions may be called during an export, and the names match
            // case-insensitively.
            HashSet<string> exportSource = new(new[]
            {
                "OpenForm", "SetBuffer", "GetBuffer", "SetBA", "GetBA", "ifcloud", "GetDate",
                "GenDate", "MonthOf", "YearOf", "StrToDateTimeDef", "StrToDateDef", "DateTimeToStr",
                "FormatDateTime", "FirmaInfo", "GetValueFromTable", "LoginUserID", "LoginUserOddzial",
                "LoginUserStatus"
            }, StringComparer.OrdinalIgnoreCase);
            NavigationPascalHost host = new(context, c, tx, info, Array.Empty<string>(),
                false, token, null, null, owner._configuration, license)
            {
                Buffers = staged,
                AllowsSourceFunction = exportSource.Contains
            };
            host.OpenVirtualForm = OpenCatalogForm;
            context.Host = host;
            // Source variables are loaded only when the prepared script uses database variables.
            if (prepared.DatabaseVariableKeys.Count > 0 || prepared.RequiresDynamicDatabaseVariables)
                host.PopulateSourceVariables();
            // Each requested table ends up on its own CRLF-terminated line, for example ["a","b"]
            // gives "a\r\nb\r\n".
            string records = string.Join("\r\n", request.Tables!) + "\r\n";
            // The default name uses the server's local date, and fbeforerun, when declared,
            // replaces it entirely. That hook runs synchronously by blocking on Result.
            string raw = "eksport-" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (prepared.ContainsHookDeclaration("fbeforerun"))
                raw = prepared.ForHooks("fbeforerun").Execute("fbeforerun", context, "", records)
                    .Result;
            // The name is cut to a single safe file-name token: invalid path characters, ';', CR
            // and LF are dropped, then it is truncated to 120 characters. For example "raport;Q1"
            // with extension "csv" becomes "raportQ1.csv".
            raw = new([.. raw.Where(ch => !Path.GetInvalidFileNameChars().Contains(ch) &&
                ch != ';' && ch != '\r' && ch != '\n').Take(120)]);
            if (raw.Length == 0) raw = "eksport";
            if (!raw.EndsWith("." + definition.Extension, StringComparison.OrdinalIgnoreCase))
                raw += "." + definition.Extension;
            // The cleaned name and the table list are passed to frun as its two arguments.
            PascalExecutionResult result = await prepared.ForHooks("frun")
                .ExecuteAsync("frun", context, raw, records);
            // The export succeeds only when frun exists and opened a form through OpenCatalogForm,
            // which sets command.
            if (!result.HookFound || command == null)
                throw new ApiException(422, "export_run", "Skrypt " + definition.Script +
                    " nie otworzył konfiguracji. Funkcja frun wymaga adaptera dla zwróconego wyniku.");
            RequireCompletedNativeDatabase(context);
            return true;

            // This is the script's OpenForm. It rejects a second call, an argument count outside
            // 4–16, a non-empty fifth argument, and any non-modal or non-default options.
            object? OpenCatalogForm(IReadOnlyList<object?> arguments)
            {
                if (command != null || arguments.Count is < 4 or > 16 || Raw(arguments, 4) != "" ||
                    Raw(arguments, 5) is not ("" or "false") || Raw(arguments, 6) is not ("" or "modal"))
                    throw new ApiException(422, "export_open_options",
                        "Nieobsługiwane opcje OpenForm w " + definition.Script + ".");
                string table = Raw(arguments, 0),
                    layout = Raw(arguments, 1) == "" ? "default" : Raw(arguments, 1);
                string record = SourceFormOpenArguments.NormalizeRecordId(Raw(arguments, 2));
                ValidateId(record, true);
                // Forms of type "ac" are never chosen as export targets.
                XmlForm target = owner._catalog.ResolveTableForm(table, layout, "exports",
                    form => form.Type != "ac") ??
                    throw new ApiException(422, "export_open_target",
                        "Brak formularza " + table + ":" + layout + " wskazanego przez " + definition.Script + ".");
                owner.RequireProgramAccess(target, license);
                // The scope check is awaited synchronously because the script callback is not
                // async.
                owner._database.RequireFormScopeAsync(c, tx, info, target.Module, target.Key, record, null, token)
                    .GetAwaiter().GetResult();
                defaults = SourceContextRelation.Defaults(Raw(arguments, 3), "0", new Dictionary<string, string>(), false);
                command = new(target.Module, target.Key, record, target.Caption);
                // The script receives 0 as OpenForm's return value.
                return 0m;
            }
        }
    }

    async Task<PascalMessage> ReadSourceFiscalCopy(FormSessions.Lease lease, FormSessionScope scope,
        DbConnection c, DbTransaction? tx, ConnectionInfo info, CancellationToken token)
    {
        XmlForm form = lease.Plan.Form;
        await _access.RequireFormScopeAsync(c, tx, info, scope.Module, scope.FormKey, scope.RecordId,
            scope, token);
        await RequireSourceViewContextAsync(lease.Context, form, c, tx, info, token);
        _access.RequireTableReadAccess(form.Table);
        // The master row is read with the key column from the lease context, and a missing row
        // becomes a 404.
        Dictionary<string, string> masterValues = await ReadRecord(c, tx, info.Database, form.Table,
            scope.RecordId, false, token, PhysicalKeyName(lease.Context)) ??
            throw new ApiException(404, "record_missing", "Rekord już nie istnieje.");
        // A version differing from the one captured when the form opened means another edit
        // happened, so a 409 is raised.
        if (Version(masterValues) != lease.Version)
            throw new ApiException(409, "record_changed",
                "Dokument zmienił się od otwarcia. Otwórz go ponownie.");
        // Only live rows qualify: id_dt must be 0 and row_status must be empty, 0 or 1.
        if (masterValues.GetValueOrDefault("id_dt") != "0" ||
            masterValues.GetValueOrDefault("row_status") is not (null or "" or "0" or "1"))
            return SourceFiscalCopy.MissingReceipt();
        // A row with id_dl 4 is itself the receipt, and any other row points to its receipt
        // through id_paragon_fkt. An invoice pointing to itself is treated as having no receipt.
        bool isReceipt = masterValues.GetValueOrDefault("id_dl") == "4";
        string receiptId = isReceipt ? scope.RecordId : masterValues.GetValueOrDefault("id_paragon_fkt") ?? "";
        if (!SourceListRow.ValidPhysical(receiptId) || !isReceipt && receiptId == scope.RecordId)
            return SourceFiscalCopy.MissingReceipt();
        string receiptTable = DatabaseSession.Identifier(info.Database) + "." +
            DatabaseSession.Identifier(form.Table);
        // For an invoice, the receipt must share its branch (the null-safe <=> compare). It must
        // also either name this invoice back, or be an unlinked return (paragon_zwrot=1) that no
        // other live invoice references.
        string exclusion = isReceipt ? "" :
            " AND receipt.id_oddzial <=> @branch\n" +
            "  AND (BINARY receipt.id_paragon_fkt=@invoice OR\n    " +
            "(COALESCE(receipt.id_paragon_fkt,'') IN ('','0') AND receipt.paragon_zwrot=1 AND " +
            "NOT EXISTS (\n      SELECT 1 FROM " + receiptTable + " AS other_invoice\n      " +
            "WHERE other_invoice.id_paragon_fkt=@receipt AND " +
            "BINARY other_invoice.id_paragon_fkt=@receipt\n        " +
            "AND other_invoice.id<>@invoice\n        " +
            "AND other_invoice.id_dt=0 AND other_invoice.id_dl=0 AND " +
            "COALESCE(other_invoice.row_status,0) IN (0,1)\n    )))";
        await using DbCommand receipt = DatabaseSession.Command(c, tx,
            "SELECT receipt.paragon_opis,receipt.data_dokumentu FROM " + receiptTable + " AS receipt" +
            "\nWHERE receipt.id=@receipt AND receipt.id_dt=0 AND receipt.id_dl=4 AND " +
            "COALESCE(receipt.row_status,0) IN (0,1)" + exclusion);
        BusinessDb.AddWithValue(receipt.Parameters, "@receipt", receiptId);
        // These parameters exist only in the invoice variant of the query.
        if (!isReceipt)
        {
            BusinessDb.AddWithValue(receipt.Parameters, "@branch", masterValues.GetValueOrDefault("id_oddzial"));
            BusinessDb.AddWithValue(receipt.Parameters, "@invoice", scope.RecordId);
        }
        string? number, text;
        await using (DbDataReader row = await receipt.ExecuteReaderAsync(token))
        {
            if (!await row.ReadAsync(token)) return SourceFiscalCopy.MissingReceipt();
            // When the fiscal description cannot be decoded, the number becomes null and the error
            // is not raised.
            try { number = SqlTextValue.Value(row.GetValue(0), "dk_faktury.paragon_opis",
                "database_text_encoding"); }
            catch (ApiException missing) when (missing.Code == "database_text_encoding") { number = null; }
            text = StoredValue(row, 1);
        }
        // The eligible day is looked up only when the fiscal number parses and carries no date of
        // its own. Otherwise day stays null.
        DateOnly? day = SourceFiscalCopy.TryFiscalNumber(number, out int fiscalNumber, out _,
            out DateOnly? fiscalDate) && !fiscalDate.HasValue
            ? await EligibleSourceFiscalDayAsync(c, tx, info.Database, receiptId, fiscalNumber, token)
            : null;
        return SourceFiscalCopy.Message(number, text, day);
    }
}
