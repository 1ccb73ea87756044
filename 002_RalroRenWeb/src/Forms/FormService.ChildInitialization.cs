/*
 * Runs a child table's foninitialize Pascal hook the first time its list is opened within a form
 * lease, and returns the table's buttons plus any messages the script produced.
 * InitializeChildAsync finds the child table in the layout and returns early for adapters, offsets
 * or sources that need no script. It then checks that the form XML still matches the lease's plan
 * and prepares the script. A fingerprint stored with the lease's child list lets repeat calls
 * reuse earlier state. The hook runs inside one database mutation, and the resulting list state
 * and any selection parent context are then committed back to the lease.
 */
using System.Data;
using System.Xml.Linq;

using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    internal async Task<ChildInitialization> InitializeChildAsync(
        FormSessions.Lease lease, RalroRen.Web.Licensing.LicenseStatus? license, SourceChildPreviewRequest request,
        CancellationToken ct, bool continueWithRead = false)
    {
        // Disposed at method exit, so the measurement spans every return and throw below.
        using var trace = RalroRen.Web.Diagnostics.OperationTrace.Measure("form.child-initialize");
        var scope = lease.Scope;
        var parentId = scope.RecordId;
        var key = scope.FormKey;
        var module = scope.Module;
        RequireProgramAccess(lease.Plan.Form, license);
        var source = lease.Plan.Layout.ShowTables
            .SingleOrDefault(table => table.SourceIdentity == request.SourceIdentity)
            ?? throw new ApiException(404, "child_table_missing", "Nie znaleziono tabeli podrzędnej.");
        RalroRen.Web.Diagnostics.OperationTrace.Form(module, key);
        RalroRen.Web.Diagnostics.OperationTrace.Source(source.Name);
        // A source-read table only counts here for an unsaved parent (record id "0") whose parent
        // link has a draft read and whose draft already holds that table.
        var hasRelatedSource = source.Adapter == "source-read"
            && parentId == "0"
            && source.ParentLink?.DraftRead != null
            && SourceFormDraft.Get(lease.Context)?.Table(source) != null;
        // Every other adapter answers with no buttons and no messages.
        if (source.Adapter != "source-records"
            && source.Adapter is not ("source-context" or "source-query")
            && !hasRelatedSource)
        {
            return new([], []);
        }
        // Pages after the first never rerun the script; they only rebuild the buttons, so the hook
        // can run only at offset zero.
        if (request.Offset != 0)
        {
            return new(InitializedButtons(lease, source), []);
        }
        var scripts = source.Source?.Elements("script").ToArray() ?? [];
        if (scripts.Length == 0)
        {
            return new([], []);
        }
        var file = SourceChildMenuActions.Script(source);
        if (string.IsNullOrEmpty(file))
        {
            throw new ApiException(422, "child_initialize_script",
                $"foninitialize wymaga jednego jawnego skryptu src tabeli: {source.Name}");
        }
        using var read = RalroRen.Web.Diagnostics.OperationTrace.Measure("form.child-initialize-source");
        // The lease keeps the XML it was opened with; any difference from the XML read now ends in
        // 409 instead of running a script against a stale layout.
        if (!XNode.DeepEquals(lease.Plan.Source, _catalog.ReadFormConfig(lease.Plan.Form)))
        {
            throw new ApiException(409, "child_initialize_changed",
                "XML otwartego formularza zmienił się. Otwórz formularz ponownie.");
        }
        var path = _catalog.ResolveScript(module, file);
        // A missing script file becomes a warning message rather than an error.
        if (!ModuleFiles.Exists(path))
        {
            return NoSource($"Tabela {source.Name}: nie znaleziono skryptu „{file}” (moduł {module}). Sprawdź ścieżkę src w XML.");
        }
        var prepared = _childPascal.Prepare(path, ["foninitialize"]);
        // When the only diagnostics are missing sources, the user gets that explanation as a
        // warning instead of an exception.
        if (PascalMissingSource.OnlyMissing(prepared.Analysis.Diagnostics))
        {
            return NoSource($"Tabela {source.Name} (moduł {module}): {PascalMissingSource.Message(
                prepared.Analysis.Diagnostics)}");
        }
        // The fingerprint is built from the table and the prepared script, so a changed script or
        // XML yields a different value.
        var fingerprint = ChildScriptFingerprint(source, prepared);
        var existing = lease.ChildList(source.SourceIdentity);
        // An existing child list with the same fingerprint is reused without rerunning the hook; a
        // different one ends in 409.
        if (existing is not null)
        {
            if (existing.Fingerprint != fingerprint)
            {
                throw new ApiException(409, "child_initialize_changed",
                    $"Skrypt lub XML zainicjalizowanej tabeli zmienił się. Otwórz formularz ponownie: {source.Name}");
            }
            return new(InitializedButtons(lease, source), []);
        }
        var search = prepared.DescribeHookSearch("foninitialize");
        // When the hook search stops at incomplete uses, the hook cannot be checked, so the call
        // fails with that search attached.
        if (search?.Status == "incomplete-uses")
        {
            throw new ApiException(422, "child_initialize_source",
                $"Nie można sprawdzić foninitialize w {file} i jego uses.", new PascalRuntimeException([
                    new PascalDiagnostic("child_initialize_source", $"Niepełne źródła inicjalizacji tabeli: {source.Name}")
                    {
                        SourceSearch = search
                    }
                ]));
        }
        // The list context starts with no values, record "0", the child table and "List" mode.
        var context = new PascalExecutionContext(new Dictionary<string, string>(), "0",
            source.ParentLink!.ChildTable, "List")
        {
            LoginIdentity = new PascalLoginIdentity(scope.UserId, scope.BranchId),
            LocalNow = lease.Context.LocalNow,
            Cancellation = ct
        };
            SourceNavigationFormIdentity.BindParentValue(context, lease.Context);
        var state = new ChildListState(fingerprint, context);
        PascalExecutionContext? selectionParentContext = null;
        if (prepared.HookSignatures.ContainsKey("foninitialize"))
        {
            using var hook = RalroRen.Web.Diagnostics.OperationTrace.Measure("form.child-initialize-hook");
            ChildMenuSource(lease, request.SourceIdentity, true, false, lease.Plan.Layout);
            ReceiveRelatedValues(lease, request.Values);
            // Only a dk_dokumenty child whose list script resolves to lista_dok.pas in 03_magazyn
            // runs under Serializable isolation; all others use ReadCommitted.
            var warehouse = source.ParentLink.ChildTable == "dk_dokumenty"
                && NavigationCatalog.ReadListScript(module, file) is
                    { Module: "03_magazyn", File: "lista_dok.pas" };
            // The script runs once inside one transaction; every write it makes is checked and
            // audited there (ChildInitializationRun).
            var run = new ChildInitializationRun
            {
                warehouse = warehouse,
                initialization = new ChildInitializationScope
                {
                    request = request, lease = lease, source = source, service = this, module = module, key = key,
                    file = file, license = license!, parentId = parentId, scope = scope, context = context,
                    script = prepared, state = state
                }
            };
            await _database.MutateAsync(_configuration, run.InitializeAsync, true, ct,
                warehouse ? IsolationLevel.Serializable : IsolationLevel.ReadCommitted);
            selectionParentContext = run.initialization.selectionParentContext;
        }
        // The state is stored even when the script has no hook, so the next call finds an existing
        // list with a matching fingerprint.
        lease.CommitChildList(source.SourceIdentity, state);
        if (selectionParentContext is not null)
        {
            lease.Commit(selectionParentContext, null, null);
        }
        if (continueWithRead && prepared.HookSignatures.ContainsKey("foninitialize"))
        {
            // Only when the hook ran and the caller asked to continue with a read.
            lease.RestoreWorkingContext();
        }
        return new(InitializedButtons(lease, source), [.. context.Messages]);
    }

    // A child table whose script sources are missing initializes to nothing and tells the user why.
    private static ChildInitialization NoSource(string message) =>
        new([], [new Pascal.PascalMessage("warning", message)]);
}
