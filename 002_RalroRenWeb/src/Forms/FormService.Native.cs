/*
 * Runs a native field action on a leased form session, such as a registry lookup, an external
 * link, a file open or an ODT upload. The request is checked first. The client's changed values
 * are applied to a clone of the session context, and the field's search hook then runs inside a
 * database transaction and may veto the action. The resulting outcome kind decides whether a
 * registry step with an optional import transaction follows, whether an external URL is built, or
 * whether an upload is staged. The clone is committed to the lease only after all of these steps
 * succeed, and the lease is released on every path.
 */
using System.Data;
using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    public async Task<NativeFieldActionResult> NativeFieldActionAsync(
        string module,
        string key,
        string? id,
        NativeFieldActionRequest request,
        SourceRegistryClient? registry,
        CancellationToken ct
    )
    {
        // A missing values map or an invalid field name is rejected before anything is leased,
        // because the field name is later joined into hook names.
        if (request?.Values is null || !FormCatalog.ValidIdentifier(request.Field))
            throw new ApiException(400, "field_action_request", "Nieprawidłowe żądanie przycisku pola.");
        // allowNew accepts a new-record id, and a null id is later passed on as "0".
        ValidateId(id, allowNew: true);
        LicenseStatus? license = await RequireLicense(ct).ConfigureAwait(false);
        var databaseStatus = await _database.GetStatusAsync(ct).ConfigureAwait(false);
        var scope = FormSessionScope.From(databaseStatus, module, key, id);
        // The session lease is disposed in the finally block, whichever way the method exits.
        var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct).ConfigureAwait(false);
        try
        {
            // The related parent's lease, if any, is held for the whole action and released when
            // the try block ends, before the session lease is disposed.
            using var parentLease = await AcquireRelatedParentAsync(lease.Parent, ct).ConfigureAwait(false);
            _modalFlows.RequireIdle(request.SessionId);
            // In developer mode the form sources are reloaded into the lease before the plan is
            // used.
            if (_licenses?.DeveloperEnabled == true)
                lease.ReloadSources();
            RequireProgramAccess(lease.Plan.Form, license);
            // A form that is not natively hosted, an unsupported form, a read-only form and a
            // read-only license all produce the same unavailable error.
            if (!lease.Plan.NativeHost || !lease.Plan.Supported || IsReadOnlyForm(lease.Context) || license?.ReadOnly == true)
                throw SourceNativeFieldActions.Unavailable();
            ValidateRequest(lease.Plan.Form, request.Values);
            FormLifecyclePlan.NormalizeSourceInput(lease.Plan.Form, request.Values);
            ValidateNativePolicy(lease.Plan.Form, lease.Context, request.Values, null, false);
            ValidateNativeInput(lease.Plan.Form, request.Values);
            SourceControlEnabled.RequireField(lease.Context, request.Field);
            var definition = SourceNativeFieldActions.Read(lease.Plan.Layout, request.Field);
            // An ODT opening is a file field that the ODT input support accepts for this form.
            bool odtOpening = definition.Kind == "file" && SourceOdtInputs.Supports(lease.Plan.Form, request.Field);
            bool uploaded = request.FileName is not null || request.ContentBase64 is not null;
            // An upload needs both a file name and content, only on an ODT field, and never with
            // captcha data. For example, a file name sent without content is rejected here.
            if (uploaded && (!odtOpening || request.FileName is null || request.ContentBase64 is null
                || request.CaptchaToken is not null || request.CaptchaText is not null))
                throw SourceNativeFieldActions.Unavailable();

            // All changes go to a clone, so a failure before Commit leaves the stored session
            // context unchanged.
            var context = FormSessions.Clone(lease.Context);
            // Snapshot of the values before the bulk change, so only the values the client changed
            // are written; field names compare case-insensitively.
            var previous = new Dictionary<string, string>(lease.Context.Values, StringComparer.OrdinalIgnoreCase);
            // Only keys whose value differs from the snapshot are written, and null becomes an
            // empty string. With a="1" stored and a request of a="1", b=null, only b is written,
            // as "".
            FormLifecyclePlan.ApplyBulk(context, () =>
            {
                foreach (var pair in request.Values)
                    if (previous.GetValueOrDefault(pair.Key) != pair.Value) context.Values[pair.Key] = pair.Value ?? "";
            });
            var runs = new List<HookRun>();
            // The hook name is built from the field, so field "nip1" gives "fonsearch_donip1".
            string searchHook = "fonsearch_do" + request.Field;
            var searchScripts = lease.Plan.NativeFieldHook(searchHook, 0);
            string kind = definition.Kind;
            // Captcha data is accepted only for the registry kinds nip, regon and krs.
            if (kind is not ("nip" or "regon" or "krs") && (request.CaptchaToken is not null || request.CaptchaText is not null))
                throw SourceNativeFieldActions.Unavailable();
            IReadOnlyList<FormPreparedScript> importScripts = [];
            bool veto = false;

            await _database.MutateAsync(_configuration, async (conn, transaction, connectionInfo, token) =>
            {
                var parent = await PrepareRelatedParentAsync(lease.Parent, parentLease, lease.Plan.Form, id ?? "0",
                    conn, transaction, connectionInfo, license!, token).ConfigureAwait(false);
                AttachNativeHost(lease.Plan, context, conn, transaction, connectionInfo, id, token, license, parent);
                await FormLifecyclePlan.RunAsync(searchScripts, searchHook, context, runs).ConfigureAwait(false);
                // The search hook vetoes the action by returning false.
                bool continue_ = !runs.Any(run => run.Hook == searchHook &&
                    run.Result.Trim().Equals("false", StringComparison.OrdinalIgnoreCase));
                // The field value is normalized for its kind. An empty result vetoes every kind
                // except file and directory, which can act without a value.
                string value = SourceNativeFieldActions.Value(definition.Kind, context.Values.GetValueOrDefault(request.Field, ""));
                veto = !continue_ || value.Length == 0 && definition.Kind is not ("file" or "directory");
                importScripts = definition.Kind is "nip" or "regon" or "krs"
                    ? lease.Plan.NativeFieldHook("fonget_ceidg", 2, required: true)
                    : Array.Empty<FormPreparedScript>();
                return false;
            }, true, ct, IsolationLevel.ReadCommitted, () => false).ConfigureAwait(false);
            // The value is read again from the clone after the transaction, since the search hook
            // may have changed it.
            string targetKind = SourceNativeFieldActions.Value(definition.Kind, context.Values.GetValueOrDefault(request.Field, ""));
            // The outcome is "none" when the hook vetoed the action or the normalized value is
            // empty; otherwise it is the field's kind.
            string outcome = veto || targetKind.Length == 0 && definition.Kind is not ("file" or "directory")
                ? "none"
                : definition.Kind;
            string? url = null;
            SourceRegistryClient.Captcha? challenge = null;
            if (outcome is "nip" or "regon" or "krs")
            {
                importScripts = lease.Plan.NativeFieldHook("fonget_ceidg", 2, required: true);
                var program = PascalProgramInfo.FromConfiguration(_configuration).Program;
                // The session id and field name joined by a colon identify the step, for example
                // "abc:nip1". The series comes from the program configuration and falls back to
                // the license.
                SourceRegistryClient.Reply reply = await registry!.ReadStepAsync(
                    outcome,
                    targetKind,
                    lease.Id + ":" + request.Field,
                    request.CaptchaToken,
                    request.CaptchaText,
                    ct,
                    program?.Series ?? license?.Series).ConfigureAwait(false);
                challenge = reply.Challenge;
                var csv = reply.Csv;
                if (csv is not null)
                {
                    // The registry report is handed to the form's fonget_ceidg hook with the field's
                    // prefix, in its own transaction that MutateAsync commits.
                    await _database.MutateAsync(_configuration, async (conn, transaction, connectionInfo, token) =>
                    {
                        var parent = await PrepareRelatedParentAsync(lease.Parent, parentLease, lease.Plan.Form, id ?? "0",
                            conn, transaction, connectionInfo, license!, token).ConfigureAwait(false);
                        AttachNativeHost(lease.Plan, context, conn, transaction, connectionInfo, id, token, license, parent);
                        await FormLifecyclePlan.RunAsync(importScripts, "fonget_ceidg", context, runs, csv,
                            definition.Prefix).ConfigureAwait(false);
                        return false;
                    }, true, ct, IsolationLevel.ReadCommitted, () => false).ConfigureAwait(false);
                }
                // The outcome becomes "captcha" when the registry returned a challenge and
                // "registry" otherwise, whether or not a report was imported.
                outcome = challenge is null ? "registry" : "captcha";
            }
            else if (outcome is "www" or "gg" or "skype")
            {
                // For www, gg and skype an external URL is built from the normalized value.
                url = SourceNativeFieldActions.ExternalUrl(outcome, targetKind);
            }
            if (uploaded)
            {
                // Even a vetoed upload reaches this point with outcome "none", so it is refused
                // explicitly here.
                if (veto) throw SourceNativeFieldActions.Unavailable();
                // The staged file is recorded in the host values, and the reported target becomes
                // the uploaded file name.
                context.HostValues["source-input:odt"] = _sourceOdtInputs.Stage(lease.Id, request.FileName!, request.ContentBase64!);
                targetKind = request.FileName!;
            }
            // The clone replaces the session context only here, after every step above has
            // succeeded.
            lease.Commit(context, null, null);
            // Only values that SourcePrivateFields.Expose permits for this form are returned to
            // the client.
            var result = new FormEventResult(lease.Id, context.Values.Where(pair => SourcePrivateFields.Expose(lease.Plan.Form, pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value),
                context.Messages.ToArray(), runs, lease.Plan.Buttons(context)) { Version = lease.Version, HostEffects = FormHostEffects.Project(context) };
            return new NativeFieldActionResult(outcome, targetKind, url, result) { Challenge = challenge, UploadKind = odtOpening ? "odt" : null };
        }
        finally
        {
            lease.Dispose();
        }
    }
}
