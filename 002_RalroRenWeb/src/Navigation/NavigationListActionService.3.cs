using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    public async Task<NavigationInlineResult> InlineAsync(
        string module, string menu, string item, NavigationInlineRequest request, CancellationToken ct)
    {
        // The round trip back to text rejects any id that parses but is not written in canonical
        // form. For example, "007" parses to 7, but "7" != "007", so it fails. NumberStyles.None
        // already refuses signs and whitespace. Version must be 64 uppercase hex characters when
        // present.
        if (!FormCatalog.ValidIdentifier(module)
            || !long.TryParse(request.RecordId, NumberStyles.None, CultureInfo.InvariantCulture, out var key)
            || key <= 0 || key.ToString(CultureInfo.InvariantCulture) != request.RecordId
            || request.Value?.Length > 32768
            || (request.Version is not null && !Regex.IsMatch(request.Version, "^[A-F0-9]{64}$")))
            throw new ApiException(400, "inline_input", "Niepoprawne dane edycji komórki.");
        ModuleSourcePaths.Configure(configuration);
        var sourceFile = Path.Combine(configuration["MergedModulesPath"]!, module, "menu.xml");
        // The source is fingerprinted before and after the list definition is read. If the file
        // changed in between, the request fails with 409 rather than editing with a field set that
        // no longer matches menu.xml.
        var sourceHash = ModuleXmlIncludes.Fingerprint(sourceFile);
        var list = catalog.GetCurrent(module, menu, item);
        if (ModuleXmlIncludes.Fingerprint(sourceFile) != sourceHash)
            throw new ApiException(409, "inline_source_changed", "Źródło listy zmieniło się podczas odczytu.");
        var field = list.Fields.SingleOrDefault(value => string.Equals(value.Name, request.Field, StringComparison.Ordinal));
        if (!list.Supported || list.NavigateOnly || !FormCatalog.ValidIdentifier(list.Table)
            || list.Table.StartsWith("view_", StringComparison.OrdinalIgnoreCase)
            || !list.Actions.Contains("edit", StringComparer.Ordinal) || field is null || !SourceInlinePolicy.Editable(field))
            throw new ApiException(403, "inline_disabled", "Źródłowy XML nie udostępnia edycji tej komórki.");
        await licenses.RequireWriteAsync(ct);
        var actionLicense = await licenses.StatusAsync(ct);
        SourceFormProgramAccess.Require(configuration, programs, actionLicense, module, list.Table);
        var current = FormSessionScope.From(await database.GetStatusAsync(ct), module, menu + "/" + item, "List");
        // This synthetic "$inline" action carries the field's own conditions, so the shared list
        // operation applies them to the edited row.
        var action = new NavigationContextAction("$inline", "Edycja komórki", null, true, true, null, field.Conditions);
        return await database.ListScriptOperationAsync(configuration, list, action, new[] { request.RecordId },
            request.Panels, current, (connection, transaction, info, scope, token) => forms.InlineEditAsync(key, field,
                request.Value, request.Reason, request.Version, connection, transaction, info, scope, token),
            ct, false, true,
            field.FieldRules.Unique ? System.Data.IsolationLevel.Serializable : System.Data.IsolationLevel.ReadCommitted);
    }

    private static bool InvoiceAdvanceGroupAction(
        NavigationItem? list,
        NavigationContextAction? action)
        => list is not null
           && list.Module == "04_faktury"
           && list.Table == "dk_faktury"
           && list.Variant == "idsprzedazowa"
           && action is not null
           && action.Kind == "pascal"
           && !action.Toolbar
           && (action.Key == "m1/napraw2" && action.Handler == "powiazZaliczkiid_faktury_zal"
               || action.Key == "m1/napraw3" && action.Handler == "rozlaczZaliczkiid_faktury_zal");

    private async Task<NavigationContextResult> ChangeInvoiceAdvanceGroupAsync(
        NavigationItem list,
        NavigationContextAction action,
        NavigationContextRequest request,
        FormSessionScope scope,
        Func<NavigationItem> readCurrent,
        SourceThreadListWindow? window,
        Pending? confirmed,
        CancellationToken ct)
    {
        // m1/napraw2 links the advance group, and m1/napraw3 unlinks it. Error codes are derived
        // from that choice.
        var link = action.Key == "m1/napraw2";
        var code = link ? "invoice_advance_link" : "invoice_advance_unlink";
        // Between 1 and 5 documents may be selected. Anything else is a validation error, not a
        // failure.
        if (request.SelectedIds.Count is < 1 or > 5)
            throw new ApiException(422, code + "_selection",
                "Wybierz od 1 do 5 dokumentów tego samego rozliczenia.") { IsValidation = true };
        if (forms is null)
            throw new ApiException(422, code + "_source", "Brakuje obsługi formularzy rozliczenia zaliczek.");
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            ct, window?.Collector.Cancellation ?? database.SourceContinuationCancellation);
        var changed = await database.ListScriptOperationAsync(configuration, list, action,
            request.SelectedIds, request.Panels, scope, async (connection, transaction, info, current, token) =>
            {
                database.RequireCurrentSourceListWindow(list, window);
                // The source list and its script signature are re-checked inside the transaction.
                // A definition that changed after confirmation invalidates it.
                if (!NavigationCatalog.SameSource(list, readCurrent()))
                    throw InvalidConfirmation();
                var license = await licenses.StatusAsync(token);
                var plan = PrepareScript(list, action.Handler, license);
                RequireConfirmationSources(confirmed, plan.SourceHashes);
                // The handler must come from dk_faktury_list in faktury_list.pas and take exactly
                // one argument. Otherwise the operation stops before touching data.
                if (!plan.HookSignatures.TryGetValue(action.Handler, out var signature) || signature is null
                    || signature.UnitName != "dk_faktury_list" || signature.ArgumentCount != 1
                    || !string.Equals(Path.GetFileName(signature.SourcePath), "faktury_list.pas", StringComparison.OrdinalIgnoreCase))
                    throw new ApiException(422, code + "_source",
                        "Definicja ręcznej zmiany grupy zaliczek wymaga ponownego sprawdzenia.");
                await database.RequireAdministrationIdentityAsync(connection, transaction, info, token, true);
                if (request.SourceRows is not null)
                    await database.RequireSourceListRowsAsync(connection, transaction, info, list, request.SourceRows,
                        request.Panels, license, token);
                return await forms!.ChangeAdvanceGroupAsync(request.SelectedIds, link, connection, transaction,
                    info, current, license, token);
            }, lifetime.Token, isolationLevel: IsolationLevel.ReadCommitted);
        // A count of 0 is reported as info, meaning the documents were already in the requested
        // state, not as an error.
        return link
            ? new(true, changed > 0, new[] { changed > 0
                ? new PascalMessage("success", $"Powiązano dokumenty rozliczenia: {changed}.")
                : new PascalMessage("info", "Zaznaczone dokumenty należą już do tej samej grupy zaliczek.") })
            : new(true, changed > 0, new[] { changed > 0
                ? new PascalMessage("success", $"Rozłączono zaliczki: {changed}.")
                : new PascalMessage("info", "Zaznaczone zaliczki są już rozłączone.") });
    }

    internal static bool InvoiceRestoreAction(NavigationItem list, NavigationContextAction? action)
        => InvoiceRestoreAction(list.Module, list.Menu, list.Name, list.Table, list.Variant, action);

    internal static bool InvoiceRestoreAction(string module, string menu, string item, string table,
        string variant, NavigationContextAction? action)
        => module == "04_faktury" && menu == "menu1" && item == "item7" && table == "dk_faktury"
           && variant == "idzakupowa" && action is not null
           && action.Key == "menu1/importFak1" && action.Kind == "pascal" && action.Supported
           && !action.Toolbar
           && action.Handler.Equals("fimportFakturyAsystent", StringComparison.OrdinalIgnoreCase);

    private async Task<NavigationContextResult> RestoreInvoiceXmlAsync(NavigationItem list,
        NavigationContextAction action, NavigationContextRequest request, FormSessionScope scope,
        PascalPreparedScript plan, Func<NavigationItem> readCurrent, SourceThreadListWindow? window,
        CancellationToken ct)
    {
        var license = await licenses.StatusAsync(ct);
        SourceFormProgramAccess.Require(configuration, programs, license, list.Module, "dk_faktury");
        Pending? upload = null;
        if (request.InputToken is { } inputId)
        {
            // A staged file answer must belong to a pending file input without a flow, match the
            // staged answer, and be one of that input's files. An answer without a token is
            // rejected.
            if (!_pending.TryGetValue(inputId, out var p) || p.InputKind != "file" || p.Flow is not null
                || (request.Answer is not null && (request.Answer != p.StagedAnswer
                    || !p.Files.Contains(request.Answer))))
                throw InvalidConfirmation();
            // Answer is cleared so the request compares with the one stored when the input was
            // issued, which was also stored without an answer.
            upload = TakeActionConfirmation(inputId, p, list, request with { Answer = null }, scope,
                window?.Token);
        }
        else if (request.Answer is not null) throw InvalidConfirmation();
        try
        {
            RequireConfirmationSources(upload, plan.SourceHashes);
            // A returned file token without an answer means the user closed the file dialog, so
            // the result is a cancellation.
            if (upload is not null && request.Answer is null)
                return new(true, false, Array.Empty<PascalMessage>()) { Cancelled = true };
            using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
                ct, window?.Collector.Cancellation ?? database.SourceContinuationCancellation);
            var imported = await database.ListScriptOperationAsync(configuration, list, action,
                request.SelectedIds, request.Panels, scope, (connection, transaction, info, current, token)
                    => upload is null ? Task.FromResult(0) : DatabaseSession.RestoreInvoiceXmlAsync(
                        _listFiles.Read(upload.FileSession, scope, request.Answer ?? throw InvalidConfirmation()),
                        connection, transaction, info.Database, token),
                lifetime.Token, isolationLevel: IsolationLevel.ReadCommitted);
            if (upload is not null)
                return new(true, true, new[] { new PascalMessage("info",
                    $"Zaimportowano faktury zakupu: {imported}.") });
            // Without an upload, the method does not import. It issues a file input that expires
            // in 5 minutes and has its own file session.
            var input = new NavigationInput("Import faktury XML (Asystent 1:1)", "Wybierz plik XML faktur zakupu. Import zachowa identyfikatory faktur i pozycji.", "", Array.Empty<NavigationInputOption>())
            { Kind = "file" };
            var token = IssueInput(new(request with { Answer = null }, list, scope, plan.SourceHashes,
                Array.Empty<string>(), DateTimeOffset.UtcNow.AddMinutes(5))
            { FileSession = Guid.NewGuid().ToString("N"), InputKind = "file",
                ThreadWindowBinding = window?.Token });
            return new(false, false, Array.Empty<PascalMessage>(), input, token);
        }
        finally { if (upload is not null) _listFiles.Release(upload.FileSession); }
    }

    public Task<NavigationLabelsResult> LabelsAsync(string module, string menu, string item, NavigationLabelsRequest request,
        FormCatalog forms, PrintJobStore jobs, CancellationToken ct = default)
    {
        // A null request passes this point and the license check. It is rejected later by
        // ValidateLabels with labels_selection.
        if (request is not null && request.Format is not "sheet" and not "dedicated")
            throw new ApiException(400, "labels_format", "Niepoprawny format etykiet.");
        SourcePrintLicense.Require(new SourcePrintLicenseRequirement(module, "dk_magazyn"
            + (request?.Format is "dedicated" ? "|dk_magazynlabel" : ""),
            "printing.labels" + (request?.Format is "dedicated" ? ",printing.dedicated" : "")));
        return SourcePrintRunner.RunAsync(this, module, menu, item, request, ct, async () =>
        {
            var list = catalog.GetCurrent(module, menu, item);
            // A dk_magazyn list is always built-in. A dk_magazynlabel list is built-in only when
            // its label template XML is readable.
            SourcePrintCapability supported = list.Table == "dk_magazyn" ? SourcePrintCapability.SupportedBuiltIn
                : list.Table == "dk_magazynlabel" && SourceLabelTemplate.CanRead(list.Module) ? SourcePrintCapability.SupportedBuiltIn
                : !SourceLabelTemplate.CanRead(list.Module) ? SourcePrintCapability.UnsupportedMissingXml
                : SourcePrintCapability.UnsupportedMissingXmlAndScript;
            var runMode = SourcePrintScripts.RequestModeStrict(request?.PrintScript);
            if (runMode is not (SourcePrintScriptMode.Available or SourcePrintScriptMode.Force))
                supported = SourcePrintScripts.Phase3WithoutScriptCapability(supported, list);
            if (!list.Supported || list.NavigateOnly || !FormCatalog.ValidIdentifier(list.Table)
                || list.Table.StartsWith("view_", StringComparison.OrdinalIgnoreCase) || list.SourceRoot != null
                || supported == SourcePrintCapability.UnsupportedMissingXmlAndScript)
                throw new ApiException(403, "labels_disabled", "To źródło nie obsługuje tego formatu etykiet.");
            // This maps the script mode requested by the client to the one used for the actual
            // run. Available and Force both run without the script, Exclude becomes Require, and
            // any other mode passes through unchanged.
            request = request! with { PrintScript = runMode switch
            {
                SourcePrintScriptMode.Available => SourcePrintScriptMode.Exclude,
                SourcePrintScriptMode.Exclude => SourcePrintScriptMode.Require,
                SourcePrintScriptMode.Force => SourcePrintScriptMode.Exclude,
                var value => value,
            }, PhaseTwoOnly = false, Phase3OptionsResolved = true };
            ValidateLabels(request);
            return await RunPreviewPrintAsync(module, menu, item, new NavigationPreviewPrintRequest(new NavigationPreviewRequest(
                NavigationPreviewModes.Table, request.Panels, request.SelectedIds, Array.Empty<string>(),
                    Array.Empty<NavigationFormFilter>(), null),
                true, request.Copies), forms, jobs, ct);
        }).WrapLabelApiErrorAsync();
    }

    /// <summary>
    /// A row break is flagged when index is a multiple of columns. With 3 columns, indexes 0, 3 and
    /// 6 start new rows. width is written both as "width" and as "wd".
    /// </summary>
    internal static XElement LabelPosition(int index, decimal width, decimal height, int columns, bool hidden = false)
        => new("pozycja", new XAttribute("lp", index), new XAttribute("width", width), new XAttribute("height", height),
            new XAttribute("wd", width), new XAttribute("break", index % columns == 0 ? "true" : "false"),
            new XAttribute("visible", hidden ? "hidden" : "visible"));

    internal static string DedicatedLabelContent(SourcePrintHost print, NavigationEnvelope envelope, XElement position, string table)
    {
        if (envelope.LabelTemplate.Length > 0)
        {
            var template = envelope.LabelTemplate;
            return print.RenderXml(new XElement("data", new XElement("lista", new XElement("pozycje", new XElement(position)))).ToString(), template);
        }
        // Without a label template, the address is built from the decoded row values and
        // HTML-encoded again for output. Keys are case-insensitive.
        var values = position.Element("row")!.Elements().ToDictionary(e => e.Name.LocalName, e => WebUtility.HtmlDecode(e.Value),
            StringComparer.OrdinalIgnoreCase);
        return "<div style='white-space:pre-wrap'>" + WebUtility.HtmlEncode(SourceObjectCommands.EnvelopeAddress(
            envelope.Template, new(values, "0", table, "List"), true, false)) + "</div>";
    }

    public static void ValidateLabels(NavigationLabelsRequest request)
    {
        // Ids must number 1 to 200, be distinct under ordinal comparison, and be canonical
        // positive integers by the same round-trip rule used for inline edits.
        if (request is null || request.SelectedIds is null || request.SelectedIds.Count is < 1 or > 200
            || request.SelectedIds.Distinct(StringComparer.Ordinal).Count() != request.SelectedIds.Count
            || request.SelectedIds.Any(id => !long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var key)
                || key <= 0 || key.ToString(CultureInfo.InvariantCulture) != id))
            throw new ApiException(400, "labels_selection", "Zaznacz od 1 do 200 rekordów.");
        ValidateLabelDimensions(request);
    }

    internal static void ValidateLabelDimensions(NavigationLabelsRequest request)
    {
        // The total label count is (rows or ids) * copies + skip, capped at 2000. For example, 50
        // ids * 40 copies + 1 skip = 2001, which is rejected. The long cast keeps the product from
        // overflowing int. On an A4 sheet, width * columns must fit 190 mm, so 4 columns of 50 mm
        // (200) fail. The dedicated format allows only 1 column and 0 skip.
        if (request.Width is < 10 or > 200 || request.Height is < 10 or > 285
            || request.Columns is < 1 or > 10 || request.Skip is < 0 or > 200
            || request.Copies is < 1 or > 100 || request.Format is not ("sheet" or "dedicated")
            || (long)(request.SourceRows?.Count ?? request.SelectedIds.Count) * request.Copies + request.Skip > 2000
            || request.Format == "sheet" && request.Width * request.Columns > 190
            || request.Format == "dedicated" && (request.Columns != 1 || request.Skip != 0))
            throw new ApiException(400, "labels_dimensions", "Sprawdź wymiary, kolumny i liczbę kopii. Arkusz A4: szerokość do 190 mm. Limit 2000 etykiet; drukarka etykiet: 1 kolumna, bez pustych miejsc.");
    }

    internal static void RequireLabelCallbackSelection(
        PascalHookSignature signature,
        IReadOnlyList<SourceListRow>? rows)
    {
        // drukujEtykiety looks up the product by the stock-item key. Rows whose native and
        // physical ids differ would print the wrong product, so they are refused.
        if (signature.UnitName.Equals("indexmaterialow_fnc", StringComparison.OrdinalIgnoreCase)
            && signature.Name.Equals("drukujEtykiety", StringComparison.OrdinalIgnoreCase)
            && rows is not null
            && rows.Any(row => row.NativeId != row.PhysicalId))
            throw new ApiException(422, "labels_product_key_mismatch",
                "Skrypt drukujEtykiety szuka produktu po kluczu pozycji magazynowej. Wydruk wymaga poprawienia klucza w źródle PAS/XML.");
    }

    internal static void RequireLabelHookArguments(PascalHookSignature signature, bool dedicated)
    {
        // The sheet hook takes exactly four by-value arguments: two integers followed by two
        // strings. The dedicated hook takes one by-value string. Any by-reference parameter is
        // refused for both.
        var valid = !signature.Parameters.Any(p => p.ByReference) && (!dedicated
            ? (signature.ArgumentCount == 4
                && signature.Parameters.Take(2).All(p => p.Type.Equals("integer", StringComparison.OrdinalIgnoreCase))
                && signature.Parameters.Skip(2).All(p => p.Type.Equals("string", StringComparison.OrdinalIgnoreCase)))
            : signature.ArgumentCount == 1 && signature.Parameters[0].Type.Equals("string", StringComparison.OrdinalIgnoreCase));
        if (!valid)
            throw new ApiException(422, "labels_function_arguments", "Funkcja etykiet wymaga innego kontraktu argumentów.");
    }

    internal static bool SimpleEnvelopeQuery(string query, string table, string fieldId = "id")
    {
        var name = Regex.Escape(table);
        var source = $"(?:{name}|`{name}`)";
        // Only a single-table SELECT filtered by one column equal to the :fieldId: placeholder
        // matches. The table may be backtick-quoted, with an optional table prefix on the column.
        // \A and \z anchor the entire text.
        return Regex.IsMatch(query, @"\A\s*SELECT\s+[a-z0-9_.* ,`\s]+\s+FROM\s+" + source
            + @"\s+WHERE\s+(?:" + source + @"\s*\.\s*)?`?[a-z_][a-z0-9_]*`?\s*=\s*:" + Regex.Escape(fieldId) + @":\s*\z",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private IReadOnlyList<Dictionary<string, string>> ReadEnvelopeRows(PascalDatabaseHost sql, NavigationEnvelope envelope,
        string table, IReadOnlyList<string> ids)
    {
        var select = SourceChildLabels.Query(envelope); sql.ValidateReadDependencies(select.Sql);
        foreach (var referencedTable in select.Tables)
        {
            // Every table referenced by the compiled address query must be allowed and readable
            // before any row is fetched. The check runs synchronously because this method is not
            // async.
            database.RequireTableAllowedAsync(referencedTable, sql.Cancellation, true).GetAwaiter().GetResult();
            database.RequireTableReadAccess(referencedTable);
        }
        var rows = new List<Dictionary<string, string>>();
        foreach (var email in ids)
        {
            var value = email;
            // When the envelope uses a field other than "id", the address key is read from that
            // column of the selected record. The value must be a positive integer, and is
            // re-serialized in canonical form before the address query. A missing record yields ""
            // and therefore fails the parse.
            if (envelope.FieldId != "id")
            {
                var target = sql.QueryParameters($"SELECT `{envelope.FieldId}` FROM `{table}` WHERE id=@labelId", 0, 0,
                    ("@labelId", email));
                try
                {
                    value = target.End ? "" : target.Cell(0);
                }
                finally
                {
                    // The cursor is freed in finally, so a failed read or parse does not leave it
                    // open.
                    target.InvokeMember("Free");
                }
                if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var related) || related <= 0)
                    throw new ApiException(422, "labels_fieldid", "Pole fieldid nie zawiera poprawnego identyfikatora powiązanego adresu.");
                value = related.ToString(CultureInfo.InvariantCulture);
            }
            var row = sql.QueryParameters(select.Sql, 201, 0, ("@labelKey", (object?)long.Parse(value, CultureInfo.InvariantCulture)));
            try
            {
                if (row.End) throw new ApiException(409, "labels_record_missing", "Nie znaleziono adresu zaznaczonego rekordu.");
                // Column names are matched case-insensitively. This lets later rows be compared
                // with first[...] regardless of the letter case the driver reports.
                var first = row.Columns.Select((name, i) => (Name: name, Value: row.Cell(i))).ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
                row.InvokeMember("Next");
                // The first row was already read and advanced past, so the count starts at 2.
                // Extra rows are accepted only if every column equals the first row. More than 200
                // matches, or any differing value, fails the whole label run.
                for (var total = 2; !row.End; total++)
                {
                    var values = row.Columns.Select((name, i) => (Name: name, Value: row.Cell(i))).ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
                    if (total > 200 || values.Any(pair => first[pair.Key] != pair.Value))
                        throw new ApiException(422, "labels_query_rows", "Zapytanie wydruku zwróciło różne dane dla tego klucza lub przekroczyło limit 200 dopasowań.");
                    row.InvokeMember("Next");
                }
                rows.Add(first);
            }
            finally
            {
                row.InvokeMember("Free");
            }
        }
        return rows;
    }
}
