/*
 * Runs two server-side actions of the navigation service: a bulk UPDATE of child rows linked to
 * the selected header rows, and a resource-planner command that can stop to ask the user questions
 * and resume. The child-row path reads the parsed UPDATE plans, checks forms, rights and writable
 * fields, and snapshots the target rows. It then runs each plan per selected header, writes audit
 * records, and re-reads the rows to make sure nothing outside the assigned fields moved. The
 * planner path is serialized by a gate and keeps two token-keyed, five-minute stores: finished
 * results for replaying a retried answer, and open questions awaiting an answer. A nested callback
 * replays earlier answers into the Pascal hook and fingerprints each question it meets.
 */
using System.Data.Common;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

/// <summary>One server-owned navigation/list action for the current in-memory desktop session.</summary>
public sealed partial class NavigationListActionService
{
    /// <summary>
    /// Succeeds only after every group is checked, every plan has run, every row is audited and the
    /// after-read matches; any failure along the way throws an ApiException instead of returning a
    /// negative result.
    /// </summary>
    private async Task<NavigationContextResult> RelatedXmlContextAsync(
        NavigationItem list,
        NavigationContextAction action,
        NavigationContextRequest request,
        FormSessionScope actor,
        DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        LicenseStatus license,
        CancellationToken ct)
    {
        // The action needs the form catalog and works only from selected header ids; a request
        // that carries SourceRows is refused.
        if (formCatalog is null || request.SourceRows is not null)
            throw RelatedXmlFailure("Brak fizycznego kontekstu nagłówków.");
        // The header form is looked up by the list's module and "table:variant" key, and the
        // predicate accepts any candidate.
        XmlForm parent = formCatalog.ResolveNavigationForm(list.Module, list.Table, list.Table + ":" + list.Variant, _ => true)
            ?? throw RelatedXmlFailure("Brak formularza nagłówka.");
        LegacyFormLayout layout = new LegacyFormLayoutCatalog(formCatalog).Get(parent.Module, parent.Key);
        // Every statement must parse into a plan, so a single unreadable statement rejects the
        // whole action before any row is read.
        SourceRelatedXmlUpdate[] plans = action.SqlStatements.Select(sql => SourceRelatedXmlUpdate.Read(sql)
            ?? throw RelatedXmlFailure("Niepoprawny plan UPDATE.")).ToArray();
        // Plans on the same table and relation share one check and one snapshot; for example three
        // statements, two of them on the same pair, give two groups.
        var grouped = plans.GroupBy(plan => (plan.Table, plan.Relation)).ToArray();
        // Snapshots map each child row id to its field/value pairs; forms remember which child
        // form each row resolved to, for the audit variant later.
        var snapshots = new Dictionary<(string Table, string Relation), Dictionary<string, Dictionary<string, string>>>();
        var forms = new Dictionary<(string Table, string Id), XmlForm>();
        // Rows of the target table that point at the selected headers, read and locked in this
        // transaction.
        Task<Dictionary<string, Dictionary<string, string>>> RelatedRowsAsync(string table, string relation)
            => LoadRelatedRowsAsync(c, tx!, info, request, table, relation, ct);
        foreach (var group in grouped)
        {
            var table = group.Key.Table;
            var relation = group.Key.Relation;
            LegacyFormShowTable[] sources = layout.ShowTables
                .Where(show => EditableChildSource(show, list, table, relation)).ToArray();
            // Zero matching show tables and two or more both fail, so the target relation is never
            // picked by guesswork.
            if (sources.Length != 1)
                throw RelatedXmlFailure("Brak jednoznacznej edytowalnej relacji XML " + table + "." + relation + ".");
            LegacyFormShowTable source = sources[0];
            // Neither XML metadata nor the native reference itself grants business data access.
            // Bind the actual predicate to permitted ids in the target table before every read
            // and write; non-transactional/admin or unpermitted targets fail atomically.
            await FormService.RequireTransactionalTable(c, tx, info.Database, table, ct);
            // Both table checks run before the first read of the target table.
            await database.RequireTableAllowedAsync(table, ct, true);
            Dictionary<string, Dictionary<string, string>> snapshot = await RelatedRowsAsync(table, relation);
            // Rights are checked in batches of 200 ids, so 450 rows take three calls (200, 200,
            // 50); an empty snapshot needs no call.
            foreach (string[] chunk in snapshot.Keys.Chunk(200))
                if (!PascalPermissionScope.CheckMany(2, table, chunk))
                    throw new ApiException(403, "list_xml_related_permission",
                        "Brak prawa edycji pozycji wybranego dokumentu.", null);
            // Starts empty-as-null and narrows to the intersection over all rows' forms, so a
            // field is writable only if every affected row's form persists it.
            IReadOnlySet<string>? fields = null;
            foreach (KeyValuePair<string, Dictionary<string, string>> owner in snapshot)
            {
                // The variant is computed from each row's own values, so rows of one table may
                // resolve to different child forms.
                string variant = LegacyChildActions.Variant(source, owner.Value, false);
                XmlForm childForm = formCatalog.ResolveNavigationForm(parent.Module, table, table + ":" + variant,
                    item => item.Table.Equals(table, StringComparison.OrdinalIgnoreCase))
                    ?? throw RelatedXmlFailure("Brak definicji pól pozycji " + table + ":" + variant + ".");
                SourceFormProgramAccess.Require(configuration, programs, license, childForm.Module, new[] { table });
                // TryAdd keeps the first form seen for a row id, which matters when two relations
                // of the same table snapshot the same row.
                forms.TryAdd((table, owner.Key), childForm);
                var childFields = MenuWriteFields(childForm.Fields.Where(field => field.Persist).Select(field => field.Name))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Dropping the relation column means no plan can move a row to another header.
                childFields.Remove(relation);
                fields = fields is null
                    ? childFields
                    : fields.Intersect(childFields, StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            // With no related rows the field set comes from the variant chosen without row values,
            // so plans are still checked even though nothing will be updated.
            fields ??= MenuWriteFields((formCatalog.ResolveNavigationForm(parent.Module, table,
                        table + ":" + LegacyChildActions.Variant(source, null, false),
                        item => item.Table.Equals(table, StringComparison.OrdinalIgnoreCase))
                    ?? throw RelatedXmlFailure("Brak formularza pozycji.")).Fields
                .Where(field => field.Persist && !field.Name.Equals(relation, StringComparison.OrdinalIgnoreCase))
                .Select(field => field.Name));
            foreach (SourceRelatedXmlUpdate plan in group)
            {
                // Checks the SET clause against the writable fields gathered above.
                new SourceNativeXmlUpdate(table, "id", plan.Set, false)
                    .Validate(table, fields);
                // The statement is only validated here; it is never sent to the database.
                PascalDatabaseHost.ValidateStatement(
                    "UPDATE " + table + " SET " + plan.Set + " WHERE " + plan.Where.Replace(":id:", "1", StringComparison.Ordinal),
                    info.Database, true, statement => throw RelatedXmlFailure(statement));
            }
            // The snapshot is stored only after every plan of its group passed.
            snapshots.Add((table, relation), snapshot);
        }
        // The audit watermark is taken before the first UPDATE and passed to every audit record
        // below.
        long? watermark = await LegacyRecordAudit.CaptureAsync(c, tx, info.Database, false, ct);
        // Target ids come from the snapshot, not a fresh read: with owner "17" and snapshot rows
        // 5→17 and 6→18, only row 5 is updated. A header with no rows is skipped.
        foreach (string owner in request.SelectedIds)
            foreach (SourceRelatedXmlUpdate plan in plans)
            {
                string[] ids = snapshots[(plan.Table, plan.Relation)]
                    .Where(pair => pair.Value.GetValueOrDefault(plan.Relation) == owner).Select(pair => pair.Key).ToArray();
                if (ids.Length == 0) continue;
                // The owner id is bound as a parameter, while the plan's WHERE keeps its own
                // predicate and is narrowed further to the snapshot ids.
                await using DbCommand command = DatabaseSession.Command(c, tx,
                    "UPDATE " + DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(plan.Table)
                    + " SET " + plan.Set + " WHERE (" + plan.Where.Replace(":id:", "@g5_xml_parent", StringComparison.Ordinal)
                    + ") AND " + DatabaseSession.Identifier(plan.Table) + ".id IN (" + string.Join(',', ids) + ")");
                BusinessDb.AddWithValue(command.Parameters, "@g5_xml_parent", owner);
                await command.ExecuteNonQueryAsync(ct);
            }
        // One audit record per snapshotted row, stamped with the administration user, the actor's
        // branch and the variant of the form resolved for that row.
        foreach ((var relation, Dictionary<string, Dictionary<string, string>> before) in snapshots)
        {
            foreach (string id in before.Keys)
            {
                XmlForm childForm = forms[(relation.Table, id)];
                await LegacyRecordAudit.RecordAsync(c, tx, info.Database, watermark, database.AdministrationUser, actor.BranchId,
                    relation.Table, id, childForm.Variant, false, true, ct);
            }
        }
        // Each snapshot is compared with a fresh read of the same rows after the updates.
        foreach ((var relation, Dictionary<string, Dictionary<string, string>> before) in snapshots)
        {
            var after = await RelatedRowsAsync(relation.Table, relation.Relation);
            // Native formulas can intentionally derive another persisted field
            // (for example amount zeroing a discount). The only contract is that
            // identity/relation and every persisted field outside the command
            // statement remain unchanged. Target fields may differ because they
            // are the assignment's result.
            var assignments = plans.Where(plan => plan.Table == relation.Table && plan.Relation == relation.Relation)
                .SelectMany(plan => SourceSqlAssignments.Fields(plan.Set)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Fails if the row count or any row's field count changed, a row vanished, or a field
            // that no plan assigns has a new value; a changed relation column therefore always
            // fails.
            if (before.Count != after.Count || before.Any(pair => !after.TryGetValue(pair.Key, out Dictionary<string, string>? row)
                || pair.Value.Count != row.Count
                || pair.Value.Any(field => !assignments.Contains(field.Key)
                    && row.GetValueOrDefault(field.Key) != field.Value)))
                throw new ApiException(409, "list_xml_related_changed", "Zapis zmienił relację lub dane poza polami polecenia. Transakcję wycofano.", null);
        }
        // Success with no Pascal messages.
        return new NavigationContextResult(true, true, Array.Empty<PascalMessage>());
    }
    /// <summary>
    /// Every scope or validation failure of the related-row action maps to the same 422 code, with
    /// the detail text varying.
    /// </summary>
    private static ApiException RelatedXmlFailure(string detail)
        => new(422, "list_xml_related_scope", detail, null);
    /// <summary>
    /// Uppercase hex SHA-256 of the JSON form, used to compare commands, questions and script
    /// sources by content rather than by reference.
    /// </summary>
    private static string ResourceDigest<T>(T value)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));

    /// <summary>Validates, runs and audits one resource planner prepared by source Pascal.</summary>
    internal async Task<SourceResourcePlannerActionResult> ResourcePlannerActionAsync(
        string module, string menu, string planner, SourceResourcePlannerActionRequest request, CancellationToken ct)
    {
        // If waiting is cancelled, the exception comes before the try block, so Release runs only
        // for a gate that was actually entered.
        await _resourceActionGate.WaitAsync(ct);
        try { return await ResourcePlannerActionCoreAsync(module, menu, planner, request, ct); }
        finally { _resourceActionGate.Release(); }
    }
    private async Task<SourceResourcePlannerActionResult> ResourcePlannerActionCoreAsync(
        string module, string menu, string planner, SourceResourcePlannerActionRequest request, CancellationToken ct)
    {
        // A request without a command is rejected before anything is hashed or stored.
        if (request.Command is null) throw SourceResourcePlannerDefinition.Bad("Brakuje polecenia planera.");
        // A null answer passes this check; only answers longer than 2000 characters are refused.
        if (request.Answer?.Length > 2000) throw new ApiException(400, "resource_planner_input", "Odpowiedź przekracza 2000 znaków.", null);
        // The digest ties reply and pending entries to the exact command content.
        string commandHash = ResourceDigest(request.Command);
        var answers = new List<string>();
        // Replies are token-scoped retry state. They must never become another
        // database role/settings cache; just remove expired entries as a bound
        // and return the last committed result for matching commandHash+answer.
        foreach (string expired in _resourceReplies.Where(pair => pair.Value.Expires < DateTimeOffset.UtcNow).Select(pair => pair.Key).ToArray())
            _resourceReplies.Remove(expired);
        // A known token means this answer already produced a result; it is replayed rather than
        // run again.
        if (request.InputToken is not null && _resourceReplies.TryGetValue(request.InputToken, out ResourceReply prior))
        {
            // All five values must match what was stored, so a token cannot be reused for a
            // different command or a different answer.
            if (prior.Module != module || prior.Menu != menu || prior.Planner != planner
                || prior.Command != commandHash || prior.Answer != request.Answer)
                throw new ApiException(409, "resource_planner_input_expired",
                    "Token odpowiedzi został już użyty dla innego polecenia lub wyboru.", null);
            // Authorization runs again on replay, so current rights still apply to a stored
            // result.
            await database.AuthorizeResourcePlannerActionAsync(() => SourceResourcePlannerOrigin.Current(catalog, module, menu, planner),
                request.Command.Scope, request.Command.Fingerprint, ct);
            // A remembered success is a completed budget transaction. Repeating
            // it would require no reservation and would bypass concurrent limits.
            if (prior.Result.Result?.Status == "form")
            {
                if (forms is null) throw SourceResourcePlannerDefinition.Bad("Nie podłączono serwisu formularzy do planera.");
                FormRecord formSnapshot = await forms.OpenResourcePlannerFormAsync(module, menu, planner,
                    new SourceResourcePlannerFormRequest(request.Command.Scope, request.Command.Fingerprint,
                        request.Command.Day, "0", request.Command.OperationToken), ct);
                return prior.Result with { Form = formSnapshot };
            }
            return prior.Result;
        }
        ResourcePending? pending = null;
        if (request.InputToken is not null)
        {
            // TryRemove consumes the question even when the checks below fail, so each pending
            // token can be answered at most once.
            if (!_resourcePending.TryRemove(request.InputToken, out pending) || pending.Expires < DateTimeOffset.UtcNow
                || pending.Module != module || pending.Menu != menu || pending.Planner != planner || pending.Command != commandHash)
                throw new ApiException(409, "resource_planner_input_expired", "Pytanie wygasło lub zmieniło się polecenie planera. Uruchom je ponownie.", null);
            // The next run replays every earlier answer in order, then the new one; for example
            // two stored answers plus this one give three.
            answers.AddRange(pending.Answers);
            answers.Add(request.Answer);
        }
        else if (request.Answer is not null)
            throw new ApiException(400, "resource_planner_input", "Odpowiedź wymaga aktualnego pytania planera.", null);

        // The callback replays the answers given so far; the questions it asks and the script hash
        // it ran are kept for a new pending question.
        var callback = new ResourcePlannerCallback(licenses, startup, configuration, programs, database, answers, pending);
        // Adapts the callback's method to the delegate type the database write expects.
        var db = new ResourcePlannerAddCallback(callback.ExecuteAsync);
        // A result reached with an answer token is kept under that token for five minutes, so a
        // retried answer replays it instead of running the planner again.
        SourceResourcePlannerActionResult Remember(SourceResourcePlannerActionResult result)
        {
            // Only answer rounds are remembered; a first run without a token leaves no reply
            // entry.
            if (request.InputToken is not null)
                _resourceReplies[request.InputToken] = new(module, menu, planner, commandHash, request.Answer!, result, DateTimeOffset.UtcNow.AddMinutes(5));
            return result;
        }
        try
        {
            var result = await database.WriteResourcePlannerAsync(configuration,
                () => SourceResourcePlannerOrigin.Current(catalog, module, menu, planner), request.Command, db, ct);
            FormRecord? formSnapshot = null;
            // A "form" status opens the planner form for the same scope, fingerprint, day and
            // operation token.
            if (result.Status == "form")
            {
                if (forms is null) throw SourceResourcePlannerDefinition.Bad("Nie podłączono serwisu formularzy do planera.");
                formSnapshot = await forms.OpenResourcePlannerFormAsync(module, menu, planner,
                    new SourceResourcePlannerFormRequest(request.Command.Scope, request.Command.Fingerprint,
                        request.Command.Day, "0", request.Command.OperationToken), ct);
            }
            return Remember(new SourceResourcePlannerActionResult(result, null, null, formSnapshot));
        }
        catch (NavigationInputRequired required)
        {
            // Only a prompt actually reached by the script is paired with a
            // new answer token; anything else is rethrown unchanged.
            if (callback.scriptHash is null || callback.observedQuestions.Count != answers.Count + 1) throw;
            // Reaching here means the script asked exactly one question beyond the answers given;
            // for example two answers and three observed questions yield a new token.
            foreach (string expired in _resourcePending.Where(pair => pair.Value.Expires < DateTimeOffset.UtcNow)
                .Select(pair => pair.Key).ToArray()) _resourcePending.TryRemove(expired, out _);
            // After sweeping expired entries, at most 128 questions may stay open at once.
            if (_resourcePending.Count >= 128)
                throw new ApiException(429, "resource_planner_input_limit", "Zbyt wiele otwartych pytań planera.", null);
            string token = Guid.NewGuid().ToString("N");
            // The new question stores the script hash and every question fingerprint, so the next
            // round can detect a changed script or question.
            _resourcePending[token] = new ResourcePending(module, menu, planner, commandHash, callback.scriptHash,
                answers.ToArray(), callback.observedQuestions.ToArray(), DateTimeOffset.UtcNow.AddMinutes(5));
            // When this round came with a token, the new token is remembered under it, so a
            // retried answer gets the same follow-up question back.
            return Remember(new SourceResourcePlannerActionResult(null, required.Input, token, null));
        }
    }

    /// <summary>
    /// True only for this exact module, menu, table, item name, action key and kind; the handler
    /// name alone is compared case-insensitively.
    /// </summary>
    internal static bool GalvenoAction(NavigationItem? list, NavigationContextAction? action)
        => list is { Module: "04_dokumenty_ks", Menu: "menu1", Name: "item1" or "item2" or "item3", Table: "dk_dokumenty_ks" }
            && action is { Key: "menu1/mny10", Kind: "pascal", Supported: true, Toolbar: false }
                && action.Handler.Equals("wyslijZalacznikiGalveno", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs the planner's Pascal callback for one action: the answers given so far are replayed in
    /// order, and the questions it asks and the script hash are kept for a new pending question.
    /// </summary>
    private sealed partial class ResourcePlannerCallback(Licensing.LicenseService licenses, RalroRen.Web.Modules.ModuleStartupRuntime startup,
        Microsoft.Extensions.Configuration.IConfiguration configuration, Programs.ProgramSelection? programs, DatabaseSession database,
        List<string> answers, ResourcePending? pending)
    {
        /// <summary>
        /// Fingerprints of every question seen, in order; scriptHash stays null when there is no
        /// script to run.
        /// </summary>
        internal readonly List<string> observedQuestions = [];
        internal string? scriptHash;

        internal async Task<SourceResourcePlannerHookResult> ExecuteAsync(
            DbConnection connection,
            DbTransaction transaction,
            ConnectionInfo info,
            SourceResourcePlannerDefinition source,
            SourceResourcePlannerSelection selection,
            PascalLoginIdentity identity,
            CancellationToken token)
        {
            // The license status is read on every execution and used both for the module check and
            // for the host.
            var license = await licenses.StatusAsync(token);
            // The check runs for each module the script uses; with no program selection only the
            // configuration check applies.
            var plan = SourceResourcePlannerHook.Prepare(source, startup, scriptModule =>
            {
                if (!Programs.ProgramSelection.ConfiguredModule(configuration, scriptModule) || programs?.AllowsModule(scriptModule, license) == false)
                {
                    throw new ApiException(403, "resource_planner_script_access", "Bieżący program nie udostępnia modułu skryptu planera: " + scriptModule + ".", null);
                }
            });
            // Without a script the hook accepts, unless a question was pending, since then the
            // script disappeared between rounds.
            if (plan == null)
            {
                if (pending != null)
                {
                    throw new ApiException(409, "resource_planner_script_changed", "Callback planera zmienił się podczas pytania.", null);
                }
                return new SourceResourcePlannerHookResult(true, []);
            }
            var script = NavigationCatalog.ReadListScript(source.Module, source.Script);
            // The script's own form scope is checked inside the planner's transaction.
            await database.RequireFormScopeAsync(connection, transaction, info, script.Module, source.Table + ":resource_planner_script", "List", null, token);
            // Source hashes are sorted by key before hashing, so their enumeration order cannot
            // change the digest.
            scriptHash = ResourceDigest(plan.SourceHashes.OrderBy(item => item.Key, StringComparer.Ordinal).ToArray());
            if (pending != null && pending.Script != scriptHash)
            {
                throw new ApiException(409, "resource_planner_script_changed", "Skrypt lub jego uses zmienił się podczas pytania. Uruchom operację ponownie.", null);
            }
            // The script runs with no input variables and record id "0" in the planner context.
            var execution = new PascalExecutionContext(new Dictionary<string, string>(), "0", source.Table, "planner")
            {
                LoginIdentity = identity
            };
            // The host gets the answer list to replay, reads SQL synchronously through the
            // planner's read path, and exposes only the functions and database members on the
            // callback allow-lists.
            var host = new NavigationPascalHost(
                execution, connection, transaction, info, [], false, token, answers,
                null, configuration, license,
                sql => database.ResourcePlannerCallbackReadAsync(connection, transaction, info, sql, token).GetAwaiter().GetResult(),
                null, null, null, 200)
            {
                AllowsSourceFunction = name => ResourceCallbackFunctions.Contains(name),
                AllowsDatabaseMember = (name, _) => ResourceCallbackDatabase.Contains(name),
                ObserveInput = (input, index) =>
                {
                    // Indexes start at 0, so questions 0 to 15 are allowed and the seventeenth
                    // fails.
                    if (index >= 16)
                    {
                        throw new ApiException(422, "resource_planner_input_limit", "Callback przekroczył 16 pytań.", null);
                    }
                    var fingerprint = ResourceDigest(input);
                    // Questions already answered must match their stored fingerprints; a question
                    // past the stored ones is not compared.
                    if (pending != null && index < pending.Questions.Count && pending.Questions[index] != fingerprint)
                    {
                        throw new ApiException(409, "resource_planner_input_changed", "Treść pytania lub proponowane dane zmieniły się. Uruchom operację ponownie.", null);
                    }
                    observedQuestions.Add(fingerprint);
                }
            };
            execution.Host = host;
            // Source variables are filled only when the plan reads database variables.
            if (plan.DatabaseVariableKeys.Count > 0 || plan.RequiresDynamicDatabaseVariables)
            {
                host.PopulateSourceVariables();
            }
            var resolved = SourceResourcePlannerHook.Execute(plan, execution, selection.Start, selection.End, selection.Resource);
            // When the script finishes normally, every replayed answer must have been consumed by
            // a question; fewer questions than answers fails.
            if (observedQuestions.Count != answers.Count)
            {
                throw new ApiException(409, "resource_planner_input_changed", "Callback nie wykorzystał wcześniej udzielonych odpowiedzi. Uruchom go ponownie.", null);
            }
            return new SourceResourcePlannerHookResult(resolved, execution.Messages.ToArray());
        }
    }
        /// <summary>
        /// Returns a new case-insensitive set without the excluded names; duplicate input names
        /// collapse to one.
        /// </summary>
        private static IReadOnlySet<string> MenuWriteFields(IEnumerable<string> fields)
        {
                var names = fields.ToHashSet(StringComparer.OrdinalIgnoreCase);
                // These generated/state fields must not overwrite a selected user
                // or insert a duplicate source menu row. Ordinary Pascal writes
                // still update them deliberately.
                names.ExceptWith(["id", "id_oddzial", "add_id_users", "add_time", "haslo", "login"]);
                return names;
        }
}
