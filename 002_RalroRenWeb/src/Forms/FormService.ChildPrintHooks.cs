/*
 * Handles child tables of an open form: printing labels from child rows, opening a source map for
 * selected child rows, applying a pending child-table schema rebuild, running a child list's
 * Pascal print hooks, and issuing tokens for pending child read questions. Each operation works
 * under a session lease and checks licence and program access before any database work. Database
 * steps run inside `_database.QueryAsync` callbacks, and the form scope is checked again there
 * before results are published. Pending schema plans live in `_childSourcePending`. Pending read
 * questions live in `_childReadPending`, guarded by `_childReadInputGate`.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Caching.Memory;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Programs;
using IO = System.IO;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Builds a label print for the selected child rows. It validates the action and the request,
    /// resolves the tables the print depends on and checks program access for them, and prepares a
    /// Pascal hook when the source has a script. It then runs the print inside a database
    /// transaction and publishes the resulting print job.
    /// </summary>
    private async Task<NavigationContextResult> ChildLabelsAsync(
        FormSessions.Lease lease,
        LegacyFormShowTable source,
        NavigationContextAction action,
        ChildContextRequest request,
        RalroRen.Web.Licensing.LicenseStatus license,
        CancellationToken ct
    )
    {
        // Default label size used when the request carries no options, and again when a non-sheet
        // document is published.
        int defaultWidth = 68;
        int defaultHeight = 38;
        if (!action.Supported || !action.Visible || !SourceChildLabels.Supports(source, action))
            throw new ApiException(422, "child_labels_source", "Ta opcja etykiet wymaga źródłowego zapytania i szablonu drukarki etykiet.");
        // Labels accept only the selection; any value, input, answer or dialog token means the
        // request belongs to another flow and is refused with 400.
        if (request.Values != null || request.InputToken != null || request.Answer != null || request.DialogToken != null)
            throw new ApiException(400, "child_labels_request", "Wydruk przyjmuje tylko zaznaczone pozycje otwartej tabeli.");
        FormSessionScope scope = lease.Scope;
        LegacyParentLink link = source.ParentLink;
        string childTable = link.ChildTable;
        NavigationEnvelope envelope = action.Envelope!;
        bool sheet = action.PrintFormat == "sheet";
        // Without options the print uses a 68 by 38 label, one column and no skipped positions.
        ChildLabelOptions options = request.LabelOptions ?? new(defaultWidth, defaultHeight, 1, 0);
        if (sheet)
            NavigationListActionService.ValidateLabelDimensions(new(request.SelectedIds, options.Width, options.Height, options.Columns, options.Skip, 1, "sheet", null, null, false, null));
        // Sheet prints use no summary query. Other prints take their query from the envelope, and
        // its tables become dependencies.
        SourceSummarySql? query = sheet ? null : SourceChildLabels.Query(envelope);
        // Query tables plus the child table, deduplicated ignoring case; for example
        // ["Towary","towary"] and child "towary" give just ["Towary"].
        string[] dependencies = [.. (query?.Tables ?? []).Append(childTable).Distinct(StringComparer.OrdinalIgnoreCase)];
        SourceFormProgramAccess.Require(_configuration, _programs, license, scope.Module, dependencies);
        PascalPreparedScript? printHook = null;
        string? script = SourceChildMenuActions.Script(source);
        if (!string.IsNullOrEmpty(script))
        {
            var printRuntime = _pascal.WithHostCapabilities(NavigationPascalHost.Capabilities);
            // A sheet print calls the function named in the envelope, while other prints look for
            // the fixed fOnBeforeLabel hook.
            string hook = sheet ? envelope.Function : "fOnBeforeLabel";
            if (!FormCatalog.ValidIdentifier(hook)) throw new ApiException(422, "labels_function", "Niepoprawna funkcja etykiet w XML.");
            var prepared = printRuntime.Prepare(_forms.ResolveScript(scope.Module, script), [hook]);
            // A sheet needs the hook to exist, take the expected label arguments and pass
            // analysis. A non-sheet print is refused when the script declares fOnBeforeLabel or
            // its import search reports problems, because that print does not run the hook.
            if (sheet)
            {
                if (!prepared.HookSignatures.TryGetValue(hook, out var signature))
                    throw new ApiException(422, "child_labels_hook", "Skrypt podtabeli nie udostępnia funkcji etykiet " + hook + ".");
                NavigationListActionService.RequireLabelHookArguments(signature, false);
                printHook = prepared.ForHooks([hook]);
                if (!printHook.Analysis.IsSupported)
                    throw new PascalRuntimeException(printHook.Analysis.Diagnostics);
            }
            else if (prepared.HookSignatures.ContainsKey(hook) || prepared.DescribeHookSearch(hook).ImportProblems.Count > 0)
                throw new ApiException(422, "child_labels_hook", "Ten wydruk wymaga obsługi źródłowego hooka fOnBeforeLabel lub jego uses.");
        }
        var print = new ChildLabelsPrint
        {
            service = this, lease = lease, source = source, action = action, request = request, license = license, scope = scope,
            table = childTable, envelope = envelope, options = options, query = query, dependencies = dependencies, previewScript = printHook,
        };
        // The print runs inside the query callback so that all of its reads share one connection
        // and transaction; the tuple carries the host, the cancel flag and the messages.
        var (printHost, cancelled, messages) = await _database.QueryAsync((connection, transaction, info, token) =>
            print.PrintAsync(connection, transaction!, info, token), ct);
        return new NavigationContextResult(true, false, messages)
        {
            Cancelled = cancelled,
            PrintDocument = sheet ? printHost.Publish(_printJobs)
                : printHost.Publish(_printJobs, defaultWidth, defaultHeight)
        };
    }
    /// <summary>
    /// Resolves map addresses for selected child rows and registers them as an external browser
    /// document under the form scope.
    /// </summary>
    public async Task<NativeListResult> MapChildAsync(string module, string key, string parentId, ChildMapRequest request, CancellationToken ct)
    {
        ValidateId(parentId, false);
        // The selection must hold 1 to 200 ids with no ordinal duplicates and each id valid; for
        // example ["5","5"] fails on the distinct count.
        if (request.SelectedIds is not { Count: >= 1 and <= 200 } selected
            || selected.Distinct(StringComparer.Ordinal).Count() != selected.Count
            || selected.Any(id => !SourceGroups.ValidId(id)))
            throw new ApiException(400, "list_selection_invalid", "Zaznacz od 1 do 200 konkretnych rekordów.");
        var license = await RequireLicense(ct);
        var statusBefore = await _database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(statusBefore, module, key, parentId);
        var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        try
        {
            // Related values are taken into the lease first, so the later context merge sees them.
            ReceiveRelatedValues(lease, request.Values);
            RequireProgramAccess(lease.Plan.Form, license);
            LegacyFormShowTable source = ChildMenuSource(lease, request.SourceIdentity, true);
            IReadOnlyList<SourceNavigationMap> maps = source.Source == null ? [] : SourceNavigationMaps.Read(source.Source);
            if (maps.Count == 0)
                throw new ApiException(422, "list_map_source", "Ta tabela nie deklaruje źródłowej mapy.");
            LegacyParentLink link = source.ParentLink;
            // Inside the transaction the order is: load parent values, overlay the lease context,
            // check each selected row against the parent, then resolve addresses.
            return await _database.QueryAsync(async (connection, transaction, info, token) =>
            {
                var stored = await ChildParentAsync(lease, source, connection, transaction, info, token);
                // Context values win over stored parent values for the same key.
                foreach (var value in lease.Context.Values) stored[value.Key] = value.Value;
                foreach (string id in request.SelectedIds)
                    await RequireChildRowAsync(source, parentId, id, stored, connection, transaction, info, token);
                var item = new NavigationItem(module, "child", source.Name, source.Caption, link.ChildTable, "", null, false, true, null,
                    [], new Dictionary<string, string>(), [], [], [], "") { SourceMaps = maps };
                var addresses = await _database.SourceMapAddressesAsync(connection, transaction, info, item, request.SelectedIds, token);
                // The source is read again after the addresses are resolved; if its XML text
                // differs from the first read, the request fails with 409 rather than publish
                // addresses for a changed map.
                var current = ChildMenuSource(lease, request.SourceIdentity, true);
                if (current.Source?.ToString() != source.Source?.ToString())
                    throw new ApiException(409, "list_map_source_changed", "Źródło mapy zmieniło się. Otwórz tabelę ponownie.");
                await _database.RequireFormScopeAsync(connection, transaction, info, module, key, parentId, scope, token);
                SourceBrowserDocument document = _sourceBrowsers.AddExternal(SourceNavigationMaps.Url(addresses), scope);
                return new NativeListResult(request.SelectedIds.Count, null) { ExternalUrls = [document] };
            }, ct);
        }
        finally { lease.Dispose(); }
    }
    /// <summary>
    /// Applies a pending schema rebuild plan for a child table while holding the session that
    /// requested it.
    /// </summary>
    private async Task ApplyChildSchemaAsync(SourceMenuSchemaWork work, CancellationToken ct)
    {
        // A missing token means the plan has expired or was removed and gives 409.
        var pending = _childSourcePending.GetValueOrDefault(work.Token) ?? throw new ApiException(409, "child_context_expired", "Wygasł plan migracji.");
        // The work must carry the same schema object as the plan, which must be a schema-rebuild
        // with a live flow.
        if (!ReferenceEquals(pending.Schema, work.Schema) || pending.InputKind != "schema-rebuild" || pending.Flow == null)
            throw new ApiException(409, "menu_schema_scope", "Plan nie należy do tej operacji.");
        // Either the request token or the flow's own cancellation stops the apply.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, pending.Flow.Context.Cancellation);
        try
        {
            using var lease = await _sessions.AcquireAsync(pending.Session, pending.Scope, cancellation.Token);
            await work.Schema.ApplyAsync(_database, _configuration, async (connection, transaction, info, objectName, token) =>
            {
                // The child table is repaired only for the open form's scope and its selected programs.
                await _database.RequireFormScopeAsync(connection, transaction, info, lease.Scope.Module, lease.Scope.FormKey,
                    lease.Scope.RecordId, lease.Scope, token);
                // Licence and program access are checked again for each object the schema touches;
                // a null module is passed as an empty string.
                SourceFormProgramAccess.Require(_configuration, _programs, await RequireLicense(token), lease.Scope.Module ?? "", objectName);
            }, cancellation.Token);
            return;
        }
        catch { if (_childSourcePending.TryRemove(work.Token, out _)) pending.Flow.Dispose(); throw; }
    }
    /// <summary>
    /// Runs the child list's own Pascal print hooks in the order fonprintbefore, fonprint,
    /// fonlistprint. It returns a cancel flag and, when a hook produced a preview, the print host;
    /// the HTML slot is always null.
    /// </summary>
    private (bool Cancelled, SourcePrintHost? SourcePrintHost, string? Html) RunChildPrintHooks(
        FormSessions.Lease lease,
        LegacyFormShowTable source,
        NavigationPrintTemplate? template,
        string? selectedId,
        RowPreview data,
        IReadOnlyList<int> rowIndexes,
        IReadOnlyList<string> columns,
        int idIndex,
        DbConnection connection,
        DbTransaction? transaction,
        ConnectionInfo info,
        RalroRen.Web.Licensing.LicenseStatus license,
        CancellationToken token)
    {
        // A missing template counts as "#SYSTEM#"; only a non-empty name other than that, in any
        // case, is an explicit template.
        string templateName = template?.File ?? "#SYSTEM#";
        bool explicitTemplate = templateName.Length > 0 && !templateName.Equals("#SYSTEM#", StringComparison.OrdinalIgnoreCase);
        // Print events declared in XML attributes, query attributes or event elements (direct or
        // under events) are refused, since only script hooks run here.
        if (source.Attributes.Keys.Concat(source.QueryAttributes.Keys).Any(IsXmlPrintAction) ||
            source.Source?.Elements("event").Concat(source.Source.Elements("events").Elements("event")).Any(element => IsXmlPrintAction((string?)element.Attribute("action"))) == true)
            return Reject("child_print_xml_event", "Podtabela „" + source.Caption + "” deklaruje zdarzenie XML wydruku.");

        var sourceRuntime = _pascal.WithHostCapabilities(NavigationPascalHost.Capabilities);
        string[] listHooks = ["fonprintbefore", "fonprint", "fonlistprint"];
        var scripts = (source.Source?.Elements("script") ?? []).Select(element => (string?)element.Attribute("src")).Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => sourceRuntime.Prepare(_forms.ResolveScript(lease.Scope.Module, path!), listHooks)).ToArray();
        // Form-level print hooks for this child; for example Name "Poz" and Target "poz" give
        // "fPoz_Print" and "ftblPoz_Print", because "ftblpoz_Print" is removed as a
        // case-insensitive duplicate.
        string[] parentHooks = new[] { "f" + source.Name + "_Print", "ftbl" + source.Name + "_Print", "ftbl" + source.Target + "_Print" }.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Form scripts are reloaded only when the plan has any, so a form without scripts skips
        // the reload.
        var reloadedScripts = lease.Plan.Scripts.Count == 0 ? Array.Empty<FormPreparedScript>() : lease.Plan.ReloadSources().Scripts;
        var parent = reloadedScripts.Where(script => parentHooks.Any(hook => Declares(script, hook))).ToArray();
        if (parent.Length > 0)
            return Reject("child_print_parent_hook", "Podtabela „" + source.Caption + "” wymaga zdarzenia wydruku formularza: " + string.Join(", ", parent.SelectMany(script => parentHooks.Where(hook => Declares(script, hook)))) + ".");

        var hooks = new List<(string Name, PascalPreparedScript Script)>();
        foreach (string name in listHooks)
        {
            // fonprint runs only for an explicit template.
            if (name == "fonprint" && !explicitTemplate) continue;
            var candidates = scripts.Where(script => script.DeclaredRoutines.Any(routine => routine.Name.Equals(name, StringComparison.OrdinalIgnoreCase))).ToArray();
            // Two child scripts declaring the same hook make the choice ambiguous, so the print is
            // refused rather than picking one.
            if (candidates.Length > 1)
                throw new ApiException(422, "child_print_hook_ambiguous", "Więcej niż jeden skrypt podtabeli deklaruje " + name + ".");
            if (candidates.Length == 1) hooks.Add((name, candidates[0].ForHooks([name])));
        }
        if (hooks.Count == 0) return (false, null, null);

        // Ids come from the id column of each printed row; without an id column the list is empty.
        string[] jobIds = idIndex < 0 ? [] : rowIndexes.Select(index => (string)data.Rows[index][idIndex]!).ToArray();
        // Each id must round-trip as a nonzero long, so "-7" passes while "0042", "+5" and "0"
        // fail.
        if (jobIds.Any(id => !long.TryParse(id, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long value) || value == 0 ||
            value.ToString(CultureInfo.InvariantCulture) != id))
            throw new ApiException(422, "child_print_hook_identity", "Zdarzenie wydruku wymaga liczbowego identyfikatora pozycji podtabeli.");
        string[] selected = selectedId == null ? [] : [selectedId];
        // A chosen row must map to exactly one printed row.
        if (selectedId != null && jobIds.Length != 1)
            throw new ApiException(422, "child_print_hook_identity", "Wybrana pozycja wydruku nie ma jednoznacznego identyfikatora.");
        string childTable = source.ParentLink.ChildTable;
        var context = new PascalExecutionContext(new Dictionary<string, string>(), lease.Scope.RecordId, childTable, "List")
        { LoginIdentity = new PascalLoginIdentity(lease.Scope.UserId, lease.Scope.BranchId), EntryFailureObserver = ErrorPascalInvocations.Attach, Cancellation = token };
        var print = new SourcePrintHost(_forms, lease.Plan.Form, new PascalDatabaseHost(connection, transaction, info, context, false, token), context, _configuration);
        // The host sees only the selection and at most 200 source rows, has no source database
        // access, and may call only functions in ChildPrintFunctions.
        var host = new NavigationPascalHost(context, connection, transaction, info, selected, false, token, configuration: _configuration, license: license, maximumSourceRows: 200)
        {
            Printing = print,
            SourceDatabaseAllowed = false,
            AllowsSourceFunction = name => ChildPrintFunctions.Contains(name)
        };
        // The host is assigned after construction because it takes the context itself.
        context.Host = host;
        host.BindPrintSelection(selectedId);
        if (selectedId != null)
        {
            int rowIndex = rowIndexes[0];
            // For a single chosen row the data is cut to that row, and its cell text is renumbered
            // to row 0 to match the one-row copy.
            var single = data with
            {
                Rows = new[] { data.Rows[rowIndex] },
                CellText = data.CellText.Where(cell => cell.Row == rowIndex).Select(cell => cell with { Row = 0 }).ToArray()
            };
            // The snapshot columns start with id, followed by the others without a second id
            // column.
            var cells = SourceListCellSnapshot.Capture(single, ["id", .. columns.Where(column => !column.Equals("id", StringComparison.OrdinalIgnoreCase))],
                token, selectedId.StartsWith('-') ? new HashSet<string>(selected, StringComparer.Ordinal) : null, false);
            host.BindSelectionCells((id, ordinal) => cells.Read(id, ordinal));
        }

        // With no ids the filter is "1=0", which matches no rows; otherwise it is an IN list of
        // the distinct checked ids.
        string idList = jobIds.Length == 0 ? "1=0" : "`id` IN (" + string.Join(',', jobIds.Distinct(StringComparer.Ordinal)) + ")";
        foreach (var item in hooks)
        {
            var prepared = item.Script;
            if (!prepared.Analysis.IsSupported) throw new PascalRuntimeException(prepared.Analysis.Diagnostics);
            var signature = prepared.HookSignatures[item.Name];
            // Arguments each hook may receive, trimmed below to the count the hook declares; for
            // example fonprint with two parameters gets only the template name and the id list.
            string[] owned = item.Name switch
            {
                "fonprintbefore" => [templateName, idList, "", selectedId ?? "", childTable],
                "fonprint" => [templateName, idList, "", selectedId ?? ""],
                _ => [templateName, idList]
            };
            // Hooks wanting more arguments than offered, by-reference parameters, or database
            // variables are refused.
            if (signature.ArgumentCount > owned.Length || signature.Parameters.Any(parameter => parameter.ByReference) ||
                prepared.DatabaseVariableKeys.Count > 0 || prepared.RequiresDynamicDatabaseVariables)
                throw new ApiException(422, "child_print_hook_arguments", "Nieobsługiwane argumenty lub zmienne zdarzenia podtabeli: " + item.Name + ".");
            // The hook result is awaited synchronously through Result.
            string? result = prepared.Execute(item.Name, context, owned.Take(signature.ArgumentCount).Cast<object?>().ToArray()).Result;
            // Any result beginning with "false", in any case, stops the hooks.
            if (result.StartsWith("false", StringComparison.OrdinalIgnoreCase))
            {
                // When a later hook answers false after a preview already exists, the loop stops
                // but the preview is still returned; fonprintbefore or no preview means cancel.
                if (item.Name is not "fonprintbefore" && print.HasPreview) break;
                return (true, null, null);
            }
        }
        // Without a preview the hooks ran but nothing is returned to show.
        if (!print.HasPreview) return (false, null, null);
        print.PreparePreview();
        return (false, print, null);

        static bool Declares(FormPreparedScript script, string routine) =>
            script.Script.DeclaredRoutines.Any(declared => declared.Name.Equals(routine, StringComparison.OrdinalIgnoreCase));
        // Print events are the XML actions and attributes whose name starts with "onprint".
        static bool IsXmlPrintAction(string? name) => (name ?? "").StartsWith("onprint", StringComparison.OrdinalIgnoreCase);
        (bool Cancelled, SourcePrintHost? SourcePrintHost, string? Html) Reject(string reason, string diagnostic)
        {
            // Always throws; the tuple return type lets callers write return Reject(...).
            throw new ApiException(422, reason, diagnostic);
        }
    }
    /// <summary>
    /// Stores a pending read question under a new token. The cap and the insert share one lock, so
    /// no more than 64 entries can be stored this way.
    /// </summary>
    private string IssueChildReadInput(ChildReadPending pending)
    {
        lock (_childReadInputGate)
        {
            if (_childReadPending.Count >= 64) throw new ApiException(429, "child_context_limit", "Zamknij wcześniejsze pytania tabeli.");
            // The token is 24 random bytes written as 48 hex characters.
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            _childReadPending[token] = pending;
            return token;
        }
    }
}
