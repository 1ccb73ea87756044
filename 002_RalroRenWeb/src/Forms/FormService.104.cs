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
    /// <summary>
    /// Opens a shop file when Text and Revision are both null, and writes it when both are set; a
    /// request with only one of the two is rejected.
    /// </summary>
    public async Task<ShopFileSnapshot> EditShopFileAsync(string module, string key, string parentId,
        ShopFileEditRequest request, AttachmentFtp ftp, CancellationToken ct)
    {
        ValidateId(parentId, false);
        ValidateId(request.RecordId, false);
        // The revision read at open time must come back with the text so the file server can spot
        // a file that changed in between; a write without it is refused.
        if ((request.Text == null) != (request.Revision == null))
        {
            throw new ApiException(400, "shop_file_request", "Otwórz ponownie plik sklepu przed zapisem.");
        }
        var write = request.Text != null;
        var license = await RequireLicense(ct);
        var status = await _database.GetStatusSnapshotAsync(ct);
        var scope = FormSessionScope.From(status, module, key, parentId);
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        RequireProgramAccess(lease.Plan.Form, license);
        // Even a read needs a writable form and a user whose role is 0, so the editor is never
        // opened from a read-only context.
        if (license?.ReadOnly == true
            || IsReadOnlyForm(lease.Context)
            || status.ApplicationSession?.User.Role != 0)
        {
            throw ReadOnlyFormFailure();
        }
        var source = ChildMenuSource(lease, request.SourceIdentity, false, false, null);
        if (!SourceTableEdit.ShopFile(module, source, request.DoubleClick))
        {
            throw new ApiException(403, "shop_file_source", "Ta pozycja XML nie otwiera edytora pliku sklepu.");
        }
        // The linked token also stops the operation when the session's source continuation is
        // cancelled, not just when the request is aborted.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, lease.SourceContinuationCancellation);
        var token = cancellation.Token;
        if (write)
        {
            // Writes are serialized through one semaphore while reads skip it; the finally block
            // releases only when this call acquired it, so the count stays balanced if the wait
            // throws.
            await _shopFileWrite.WaitAsync(token);
        }
        try
        {
            var (path, settings) = await _database.QueryAsync<(string, AttachmentSettings)>(
                (c, tx, info, queryCt) => ReadShopFileTargetAsync(c, tx, info, lease, source, parentId, request, queryCt),
                token);
            return await ftp.EditShopFileAsync(settings, path, request.Revision, request.Text, token);
        }
        finally
        {
            if (write)
            {
                _shopFileWrite.Release();
            }
        }
    }

    /// <summary>
    /// Runs the foninitialize hook of a child table once per lease; later calls return the stored
    /// buttons, provided the script fingerprint still matches.
    /// </summary>
    internal async Task<ChildInitialization> InitializeChildAsync(
        FormSessions.Lease lease, RalroRen.Web.Licensing.LicenseStatus? license, SourceChildPreviewRequest request,
        CancellationToken ct, bool continueWithRead = false)
    {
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
        var hasRelatedSource = source.Adapter == "source-read"
            && parentId == "0"
            && source.ParentLink?.DraftRead != null
            && SourceFormDraft.Get(lease.Context)?.Table(source) != null;
        // A source-read table takes part only for a new parent record (id "0") whose draft already
        // holds rows for it; other adapters get empty buttons and no messages.
        if (source.Adapter != "source-records"
            && source.Adapter is not ("source-context" or "source-query")
            && !hasRelatedSource)
        {
            return new([], []);
        }
        // Only the first page initializes, and later pages just rebuild the buttons.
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
        // The form XML is read again and compared with the XML captured in the plan, so a script
        // is never run against a layout that changed on disk after the form was opened.
        if (!XNode.DeepEquals(lease.Plan.Source, ran.ReadFormConfig(lease.Plan.Form)))
        {
            throw new ApiException(409, "child_initialize_changed",
                "XML otwartego formularza zmienił się. Otwórz formularz ponownie.");
        }
        var path = ran.ResolveScript(module, file);
        if (!ModuleFiles.Exists(path))
        {
            return NoSource($"Tabela {source.Name}: nie znaleziono skryptu „{file}” (moduł {module}). Sprawdź ścieżkę src w XML.");
        }
        var prepared = _childPascal.Prepare(path, ["foninitialize"]);
        // A script that lacks only some sources gives a soft NoSource result; other diagnostics
        // fall through to the checks below.
        if (PascalMissingSource.OnlyMissing(prepared.Analysis.Diagnostics))
        {
            return NoSource($"Tabela {source.Name} (moduł {module}): {PascalMissingSource.Message(
                prepared.Analysis.Diagnostics)}");
        }
        var fingerprint = ChildScriptFingerprint(source, prepared);
        // An existing child list with a different fingerprint means the script or XML changed
        // since initialization, so the form has to be reopened instead of being quietly re-run.
        var existing = lease.ChildList(source.SourceIdentity);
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
            // The warehouse document list of 03_magazyn runs under Serializable isolation; all
            // other child tables use ReadCommitted.
            var warehouse = source.ParentLink.ChildTable == "dk_dokumenty"
                && NavigationCatalog.ReadListScript(module, file) is
                    { Module: "03_magazyn", File: "lista_dok.pas" };
            await _database.MutateAsync<bool>(_mutationScope, async (c, tx, info, ct) =>
            {
                await _childPascal.ExecuteReadAsync(prepared, _moduleConfig.ScriptRoot,
                    new ChildPascalExecution(c, tx, info, context, _mail, _printing,
                        _devices, _media, _volumes, _symbols, _invoiceInsertSymbols,
                        lease.Plan, state, _licensedModuleCache,
                        null, SourceNavigationFormIdentity.Note(lease.Context))
                    {
                        Imports = _childImports,
                        SourceCache = _childSource
                    }, ct: ct);
                // The working context is committed inside the transaction and cloned there, so the
                // snapshot matches what the hook wrote before the commit.
                lease.Commit(context, null, null);
                selectionParentContext = lease.Context.Clone();
                return false;
            }, autoCommit: true, ct: ct, isolation: warehouse
                ? IsolationLevel.Serializable
                : IsolationLevel.ReadCommitted);
        }
        // The child list is stored even when the hook is absent, so later calls take the
        // fingerprint path.
        lease.CommitChildList(source.SourceIdentity, state);
        if (selectionParentContext is not null)
        {
            // This repeats the commit of the clone made inside the transaction, so the lease ends
            // on the post-hook context after CommitChildList.
            lease.Commit(selectionParentContext, null, null);
        }
        // With continueWithRead the working context is restored so the read that follows starts
        // from it and not from the hook's selection state.
        if (continueWithRead && prepared.HookSignatures.ContainsKey("foninitialize"))
        {
            lease.RestoreWorkingContext();
        }
        return new(InitializedButtons(lease, source), [.. context.Messages]);
    }

    // A child table whose script sources are missing initializes to nothing and tells the user why.
    private static ChildInitialization NoSource(string message) =>
        new([], [new Pascal.PascalMessage("warning", message)]);
}
