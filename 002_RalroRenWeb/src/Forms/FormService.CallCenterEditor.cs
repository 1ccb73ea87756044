/*
 * Serves the call-center scenario editor over one connection and optional transaction. The core
 * method checks the form session, view context and table access, and the button's availability
 * when a license is given. It then confirms that neither the XML table definition nor the scenario
 * record changed since the lease was taken. It loads the scenario's steps through
 * ReadCallCenterSteps and then previews one level, deletes a non-root step, inserts or updates a
 * step, or just returns the tree. Stale state is refused with 409 responses keyed on the lease
 * version, a tree version derived from the loaded steps, and per-step versions.
 */
using System.Data.Common;
using System.Globalization;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Mail;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// When delete is set it runs and returns before any edit is considered; with neither delete
    /// nor edit, the method returns the tree, the selected step's text and the current tree
    /// version.
    /// </summary>
    private async Task<CallCenterEditorResult> CallCenterEditorCoreAsync(
        DbConnection c,
        DbTransaction? transaction,
        ConnectionInfo info,
        string module,
        string key,
        string id,
        FormSessions.Lease lease,
        LicenseStatus? license,
        CallCenterEditorRequest request,
        string button,
        bool delete,
        CallCenterStepEdit? edit,
        CancellationToken token)
    {
        FormSessionScope scope = await _database.RequireFormScopeAsync(
            c,
            transaction,
            info,
            module,
            key,
            id,
            lease.Scope,
            token);
        // Deletes and edits take row locks and require transactional tables; a plain read or a
        // preview does not.
        bool write = delete || edit is not null;
        await RequireSourceViewContextAsync(
            lease.Context,
            lease.Plan.Form,
            c,
            transaction,
            info,
            token,
            write);
        // Access to the steps table is checked on its own, apart from the form's table.
        await _database.RequireTableAllowedAsync(CallCenterSteps, token, true);
        _database.RequireTableReadAccess(CallCenterSteps);
        if (license is not null)
        {
            NavigationPermissionContext permissions = await _database
                .GetNavigationPermissionContextAsync(
                    c,
                    transaction,
                    info,
                    token,
                    LegacyFormLayoutService.RequiredConditions(
                        lease.Plan!.Layout),
                    lease.Plan.Form.Table,
                    null);
            // The button must be available in the layout context resolved from the license, the
            // permissions and the lease's field values; without a license this check is skipped.
            SourceXmlButtons.RequireAvailable(
                button,
                null,
                LegacyFormLayoutService.ResolveContext(
                    lease.Plan.Layout,
                    license,
                    permissions with { FieldValues = lease.Context.Values }));
        }
        XDocument file = _catalog.ReadFormConfig(lease.Plan.Form);
        // A table element matches on name and on idname, where a missing idname counts as the
        // variant "default"; SingleOrDefault throws if the config holds two matching elements.
        XElement? current = file.Descendants("tables").Elements("table").SingleOrDefault(
            table => (string?)table.Attribute("name") == lease.Plan.Form.Table
                && ((string?)table.Attribute("idname") ?? "default") == lease.Plan.Form
                    .Variant);
        // Comparing the whole element means any change to this table's definition since the lease
        // was issued refuses the request, including its removal, which leaves current null.
        if (!XNode.DeepEquals(current, lease.Plan!.SourceTable))
        {
            throw new ApiException(
                409,
                "scenario_source_changed",
                "Definicja scenariusza zmieniła się. Otwórz formularz ponownie.");
        }
        if (write)
        {
            await RequireTransactionalTable(c, transaction, info.Database,
                lease.Plan.Form.Table, token);
            await RequireTransactionalTable(c, transaction, info.Database,
                CallCenterSteps, token);
        }

        Dictionary<string, string> record = await ReadRecord(
            c, transaction, info.Database, lease.Plan.Form.Table, id, write, token);
        // Version(record) must equal the version captured in the lease, otherwise the scenario row
        // changed after the form was opened.
        if (lease.Version != Version(record))
        {
            throw new ApiException(
                409,
                "record_changed",
                "Scenariusz zmienił się. Otwórz formularz ponownie.");
        }
        // Despite its name, step holds the qualified name of the steps table in the session's
        // database and is used as a table name throughout.
        string step = $"{DatabaseSession.Identifier(info.Database)}.dk_scenariusze_pr";
        Dictionary<string, CallCenterStep> steps = await ReadCallCenterSteps(
            c, transaction, step, id, write, token);
        string? selected = request.Step;
        // A requested step must be among this scenario's loaded steps, so ids of steps in other
        // scenarios are refused.
        if (selected is not null
            && !steps.ContainsKey(selected))
        {
            throw CallCenterStepMissing();
        }
        // The tree version is derived from the loaded steps and is what clients send back to show
        // they saw the same tree.
        string treeVersion = CallCenterTreeVersion(steps);
        // The title comes from the form context's field values and is empty when absent.
        string title = lease.Context.Values.GetValueOrDefault("tytul", "");
        if (request.Preview)
        {
            // A preview checks the tree version only when the client sends one, so the first call
            // of a walk-through can omit it.
            if (request.TreeVersion is not null && request.TreeVersion != treeVersion)
            {
                throw new ApiException(
                    409,
                    "scenario_tree_changed",
                    "Scenariusz zmienił się. Zacznij próbę od początku.");
            }
            // With no step selected, the question is read from the scenario row, keyed by the
            // scenario id; otherwise it comes from the step row, keyed by the step id.
            string questionTable = selected is null
                ? $"{DatabaseSession.Identifier(info.Database)}.{lease.Plan.Form.Table}"
                : step;
            string preview = await ReadCallCenterQuestion(
                c,
                transaction,
                questionTable,
                selected ?? id,
                token);
            // Only the children of the previewed node are returned, with "0" standing for the root
            // level because ReadCallCenterSteps maps empty parents to "0".
            return new CallCenterEditorResult(
                title,
                OrderedSteps(steps.Values.Where(step => step.Parent == (selected ?? "0"))),
                treeVersion,
                selected,
                null)
            {
                PreviewHtml = preview
            };
        }
        CallCenterStepText? currentStep;
        if (selected is null)
        {
            currentStep = null;
        }
        else
        {
            currentStep = await ReadCallCenterStep(
                c, transaction, step, selected, write, token);
        }
        if (delete)
        {
            // Both the tree version and the selected step's version must match what the client
            // loaded.
            if (request.TreeVersion != treeVersion
                || request.DeleteVersion != currentStep?.Version)
            {
                throw new ApiException(
                    409,
                    "scenario_step_changed",
                    "Krok lub drzewo zmieniło się. Wczytaj scenariusz ponownie.");
            }
            // Steps whose parent is "0" sit at the root level and are refused here.
            if (steps[selected!].Parent == "0")
            {
                throw new ApiException(
                    422,
                    "scenario_step_root",
                    "Pierwszy krok scenariusza można edytować, ale nie można go usunąć.");
            }
            await DeleteCallCenterStep(
                c,
                transaction,
                info,
                step,
                selected!,
                scope,
                token);
            // The local map is updated instead of being reread, so the returned tree and its new
            // tree version reflect the deletion; no step is selected afterwards.
            steps.Remove(selected!);
            RequireSourceViewRevision(lease.Context, lease.Plan.Form);
            return new CallCenterEditorResult(
                title,
                OrderedSteps(steps.Values),
                CallCenterTreeVersion(steps),
                null,
                null);
        }
        if (edit is not null)
        {
            // Only inserts count against the limit, and the map can hold no more than the limit
            // because ReadCallCenterSteps refuses further rows.
            if (selected is null && steps.Count == CallCenterStepLimit)
            {
                throw new ApiException(
                    422,
                    "scenario_step_limit",
                    "Scenariusz może mieć najwyżej 500 kroków.");
            }
            // An update must quote the step's version and an insert the tree version; for example,
            // inserting with an old tree version after someone else added a step fails here.
            if (edit.Version != (currentStep?.Version ?? treeVersion))
            {
                throw new ApiException(
                    409,
                    "scenario_step_changed",
                    "Krok lub drzewo zmieniło się. Wczytaj scenariusz ponownie.");
            }
            CheckCallCenterParent(steps, selected, edit.Parent);
            // Question and notes become null when unchanged, and the UPDATE's COALESCE then keeps
            // the stored value; a changed question passes through MailHtml.Clean before storage.
            string? question = edit.Question == currentStep?.Question
                ? null
                : MailHtml.Clean(edit.Question, false);
            string? notes = edit.Notes == currentStep?.Notes
                ? null
                : edit.Notes;
            // Nothing is written when an existing step's parent, order, trimmed title, question
            // and notes all equal what is stored; record equality of the with-copy detects the
            // change, and the response returns the unchanged tree and step.
            if (selected is null
                || question is not null
                || notes is not null
                || steps[selected] with
                {
                    Parent = edit.Parent,
                    Order = edit.Order,
                    Title = edit.Title.Trim()
                } != steps[selected])
            {
                // The value captured here before the command runs is handed to RecordAsync after
                // it.
                long? audit = await LegacyRecordAudit.CaptureAsync(
                    c, transaction, info.Database, false, token);
                await using (DbCommand command = DatabaseSession.Command(
                    c,
                    transaction,
                    selected is null
                        ? $"INSERT INTO {step} (id_scen,parent,kolejnosc,tytul,opis,uwagi,add_id_users,add_time,modyf_id_users,modyf_time) VALUES (@scenario,@parent,@order,@title,@question,@notes,@user,NOW(),@user,NOW())"
                        : $"UPDATE {step} SET parent=@parent,kolejnosc=@order,tytul=@title,opis=COALESCE(@question,opis),uwagi=COALESCE(@notes,uwagi),modyf_id_users=@user,modyf_time=NOW() WHERE id=@step"))
                {
                    // Both statements receive every parameter; @scenario is used only by INSERT,
                    // and @step only by UPDATE, being null for inserts.
                    BusinessDb.AddWithValue(command.Parameters, "@scenario", id);
                    BusinessDb.AddWithValue(command.Parameters, "@step", selected);
                    BusinessDb.AddWithValue(command.Parameters, "@parent", edit.Parent);
                    BusinessDb.AddWithValue(command.Parameters, "@order", edit.Order);
                    BusinessDb.AddWithValue(command.Parameters, "@title", edit.Title.Trim());
                    BusinessDb.AddWithValue(command.Parameters, "@question", question);
                    BusinessDb.AddWithValue(command.Parameters, "@notes", notes);
                    BusinessDb.AddWithValue(command.Parameters, "@user", scope.UserId);
                    await command.ExecuteNonQueryAsync(token);
                    bool inserted = selected is null;
                    if (selected is null)
                    {
                        // For an insert, the new row's id becomes the selected step, so the audit,
                        // the local map and the reread below all use it.
                        selected = BusinessDb.InsertedId(command)
                            .ToString(CultureInfo.InvariantCulture);
                    }
                    ApplicationIdentity user = _database.AdministrationUser
                        ?? throw CallCenterEditorDenied();
                    await LegacyRecordAudit.RecordAsync(
                        c,
                        transaction,
                        info.Database,
                        audit,
                        user,
                        scope.BranchId,
                        CallCenterSteps,
                        selected!,
                        "default",
                        inserted,
                        true,
                        token);
                    // The local map takes the new values first, so that every step's parent is
                    // checked again against the changed tree.
                    steps[selected!] = new(
                        selected!,
                        edit.Parent,
                        edit.Order,
                        edit.Title.Trim());
                    foreach (CallCenterStep candidate in steps.Values)
                    {
                        CheckCallCenterParent(
                            steps, candidate.Id, candidate.Parent);
                    }
                    // Rereading the step returns its stored text and a fresh version, with the
                    // lock flag set because this is a write.
                    currentStep = await ReadCallCenterStep(
                        c,
                        transaction,
                        step,
                        selected!,
                        true,
                        token);
                    RequireSourceViewRevision(lease.Context, lease.Plan.Form);
                    // The tree version is recomputed from the updated map, so the client can go on
                    // editing without reloading.
                    treeVersion = CallCenterTreeVersion(steps);
                }
            }
        }
        return new CallCenterEditorResult(
            title,
            OrderedSteps(steps.Values),
            treeVersion,
            selected,
            currentStep);
    }

    /// <summary>
    /// The steps of one scenario by id. A scenario holds at most 500 steps; a 501st row refuses the
    /// editor rather than showing part of the tree.
    /// </summary>
    private static async Task<Dictionary<string, CallCenterStep>> ReadCallCenterSteps(DbConnection c,
        DbTransaction? transaction, string table, string scenario, bool lockRows, CancellationToken token)
    {
        // Asking for one row beyond the limit lets the loop tell a full scenario from an
        // overflowing one; FOR UPDATE locks the rows when the caller writes.
        await using DbCommand command = DatabaseSession.Command(c, transaction,
            $"SELECT id,parent,kolejnosc,tytul FROM {table} WHERE id_scen=@scenario ORDER BY id LIMIT 501{(lockRows ? " FOR UPDATE" : "")}");
        BusinessDb.AddWithValue(command.Parameters, "@scenario", scenario);
        Dictionary<string, CallCenterStep> steps = new(StringComparer.Ordinal);
        await using DbDataReader reader = await command.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token))
        {
            // This fires on reading the row after the limit; for example, with a limit of 500 the
            // 501st row finds 500 entries already stored.
            if (steps.Count == CallCenterStepLimit)
                throw new ApiException(422, "scenario_step_limit", "Scenariusz może mieć najwyżej 500 kroków.");
            string step = SqlTextValue.Read(reader, 0);
            // An empty or missing parent becomes "0", the root marker, and a null order becomes 0.
            steps[step] = new(step, SqlTextValue.Read(reader, 1) is { Length: > 0 } parent ? parent : "0",
                reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2), CultureInfo.InvariantCulture),
                SqlTextValue.Read(reader, 3));
        }
        return steps;
    }

    /// <summary>
    /// Defers to ProgramAllows with the form's module and table.
    /// </summary>
    private bool SourceFormAllowed(XmlForm form, LicenseStatus license)
        => ProgramAllows(form.Module, form.Table, license);

    private Task<FormOpenCommand> CommitSourceOpenAsync(
        SourceExportRequest request,
        SourceRuntimeBuffers staged,
        FormOpenCommand command,
        IReadOnlyDictionary<string, string> defaults)
    {
        // Staged buffers are committed before the token is issued, and the method completes
        // synchronously by wrapping its result in a finished task.
        _database.SourceBuffers.CommitFrom(staged);
        return Task.FromResult(command with
        {
            OpenToken = _sourceOpens.Issue(
                request.Scope,
                command,
                defaults,
                null,
                null,
                null,
                default,
                null,
                null,
                null,
                null)
        });
    }
}
