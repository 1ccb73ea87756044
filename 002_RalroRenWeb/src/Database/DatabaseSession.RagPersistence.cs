using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;
using RalroRen.Web.Rag;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Returns the conversation only if it belongs to the requesting user and the case in the scope
    /// and target. Callers that go on to write pass locked=true.
    /// </summary>
    private async Task<RagConversation> ChatOwner(
        DbConnection c, DbTransaction? tx, ConnectionInfo info, RagRequest request,
        string id, bool locked, CancellationToken ct)
    {
        // With locked set, FOR UPDATE holds the conversation row until the transaction ends, so
        // concurrent appends and edits on the same chat run one after another.
        await using DbCommand query = Command(c, tx,
            "SELECT id,title,version,updated_at FROM " + Qualified(info.Database, "g5_ai_conversations") +
            " WHERE id=@id AND user_id=@user AND module_key=@module AND owner_id=@owner" + (locked ? " FOR UPDATE" : ""));
        ChatParameters(query, request.Scope, request.Target);
        BusinessDb.AddWithValue(query.Parameters, "@id", id);
        await using DbDataReader reader = await query.ExecuteReaderAsync(ct);
        // Ownership is checked in one query against id, user, module and owner, so a chat that
        // exists under another user or case gives the same 404 as a missing one.
        if (!await reader.ReadAsync(ct)) throw new ApiException(404, "rag_chat_missing", "Rozmowa nie należy do tej sprawy i użytkownika.");
        return new(
            SqlTextValue.Read(reader, 0),
            SqlTextValue.Read(reader, 1),
            reader.GetInt64(2),
            reader.GetDateTime(3));
    }

    public Task<RagConversationView> RagReadConversationAsync(
        FormCatalog forms, RagRequest request, string id, CancellationToken ct)
        => AdministrationQueryAsync(request.Scope.ConnectionId, async (c, tx, info, token) =>
        {
            RagExpected(info, request.Scope);
            await RagTarget(c, tx, info, forms, request.Target, token);
            RagConversation value = await ChatOwner(c, tx, info, request, id, false, token);
            return new RagConversationView(
                value,
                (await RagChatSnapshot(c, tx, info, request, id, token)).History);
        }, ct);

    public Task<RagConversation> RagAppendConversationAsync(
        IConfiguration configuration, FormCatalog forms, RagRequest request, string id,
        long version, string question, RagAnswer answer, IReadOnlyList<RagFile> sources,
        CancellationToken ct)
        => MutateAsync(
            configuration,
            async (c, tx, info, token) =>
            {
                await RequireAdministrationIdentityAsync(c, tx, info, token);
                RagExpected(info, request.Scope);
                RagRequireWrite(info);
                await RagFiles(c, tx, info, forms, request.Target, token, id);
                // The row is locked before the version is compared, so no other writer can move
                // the version between this check and the closing UPDATE.
                RagConversation current = await ChatOwner(
                    c, tx, info, new(request.Scope, request.Target), id, true, token);
                // Optimistic concurrency: the client sends the version it last saw. Any change
                // since then is rejected with 409 rather than merged.
                if (current.Version != version) throw new ApiException(409, "rag_chat_changed", "Rozmowa została zmieniona w innym miejscu.");
                string applyCopyId = Guid.NewGuid().ToString("D");
                RagChatApplication copyApplication = new(
                    question, answer, "", false, "", null, null, null);
                // Only a question that includes the current document, on a conversation that
                // already has an operation with a stored current full text, first needs a document
                // copy recording that text as applied.
                if (RagChatReplayIdentity.RequestIncludesCurrentDocument(question)
                    && await RagLatestOperationAsync(c, tx, info, id, token) is { } beforeCopy
                    && beforeCopy.CurrentFullText is { } copyCurrent)
                {
                    RagChatOperation applyCopy = RagForm.AppendApply(
                        applyCopyId, id, beforeCopy.Revision,
                        beforeCopy.ResultFullText, copyApplication, copyCurrent,
                        synthesizedCurrent: false);
                    RagChatOperation? existing = await RagOperationAsync(
                        c, tx, info, applyCopy.Id, token);
                    // The apply operation was already stored, so this is a replay of the same
                    // request. CompareApply checks that it matches, and the append finishes
                    // without writing again.
                    if (existing is not null)
                    {
                        RagForm.CompareApply(existing, applyCopy);
                        return FinishRagAppend(current, forms);
                    }
                    // Copies the document row at the conversation's version into a new row under
                    // the latest operation's revision, so the apply operation points at a document
                    // state that exists.
                    await using DbCommand copy = Command(c, tx,
                        "INSERT INTO " + Qualified(info.Database, "g5_ai_conversation_documents") +
                        " (conversation_id,body,full_text,turns,source_requests,character_count,document_revision)" +
                        " SELECT conversation_id,body,full_text,turns,source_requests,character_count,@copy_revision" +
                        " FROM " + Qualified(info.Database, "g5_ai_conversation_documents") + " WHERE conversation_id=@id AND document_revision=@before");
                    BusinessDb.AddWithValue(copy.Parameters, "@id", id);
                    BusinessDb.AddWithValue(copy.Parameters, "@before", current.Version);
                    BusinessDb.AddWithValue(copy.Parameters, "@copy_revision", beforeCopy.Revision);
                    // Exactly one row must be copied. Zero means no document exists at the locked
                    // version, and the request stops with 409 so the operation row is never
                    // written without a document.
                    if (await copy.ExecuteNonQueryAsync(token) != 1) throw new ApiException(409, "rag_document_copy_conflict", "Stan dokumentu zmienił się przed kopiowaniem zmian.");
                    await RagInsertOperation(c, tx, info, applyCopy.Id, applyCopy, token);
                    // Later steps use the copied revision as the base version. The conversation
                    // row keeps the version the client sent, which the final UPDATE still checks.
                    current = new(current.Id, current.Title, beforeCopy.Revision, current.UpdatedAt);
                }
                RagChatOperation fact = RagForm.ValueFromApply(
                    Guid.NewGuid().ToString("D"), id, current.Version, RagForm.MaximumDocumentCharacters,
                    question, answer).Operation;
                RagChatOperation operation = fact;
                // Only a single-edit document change that has an earlier operation gets the
                // synthesized apply path. Every other kind of fact is stored as built.
                if (fact.Kind == "document_edits" && fact.EditCount == 1
                    && await RagLatestOperationAsync(c, tx, info, id, token) is { } before)
                {
                    // Reads the latest operation a second time and compares ids, so an operation
                    // inserted between the two reads is caught before the apply is built on stale
                    // state.
                    RagChatOperation latest = await RagLatestOperationAsync(
                        c, tx, info, id, token) ?? throw new InvalidOperationException();
                    if (latest.Id != before.Id) throw new ApiException(409, "rag_chat_changed", "Dokument zmienił się tuż przed zapisem edycji.");
                    // The previous operation must carry a request id that is not itself an
                    // auxiliary apply, so an apply is never stacked on another apply.
                    if (latest.RequestId is null
                        || RagChatReplayIdentity.IsAuxiliaryApplyRequest(latest.RequestId))
                        throw new ApiException(409, "rag_apply_conflict", "Poprzedni zapis zwrócił więcej niż jedną edycję lub wersję aplikacji.");
                    // Charges a cost of exactly one edit against the API limit before the
                    // synthesized apply is built.
                    ApiLimits.PerfectSpend(1, "Szerokość produktu edycji RAG przekracza limit kosztu.");
                    RagChatOperation apply = RagForm.AppendApply(Guid.NewGuid().ToString("D"), id, current.Version, before.ResultFullText, new(question, answer, latest.RequestId, true, RagChatReplayIdentity.HashJson(RagChatOperationCodec.EncodeAnswer(answer)), latest.ModifiedBody, latest.ResultFullText, latest.ResultFullTextTruncated), before.ResultFullText, synthesizedCurrent: true);
                    {
                        // Same copy as above, but the target revision is that of the previous
                        // operation.
                        await using DbCommand copy = Command(c, tx,
                            "INSERT INTO " + Qualified(info.Database, "g5_ai_conversation_documents") +
                            " (conversation_id,body,full_text,turns,source_requests,character_count,document_revision)" +
                            " SELECT conversation_id,body,full_text,turns,source_requests,character_count,@copy_revision" +
                            " FROM " + Qualified(info.Database, "g5_ai_conversation_documents") + " WHERE conversation_id=@id AND document_revision=@before");
                        BusinessDb.AddWithValue(copy.Parameters, "@id", id);
                        BusinessDb.AddWithValue(copy.Parameters, "@before", current.Version);
                        BusinessDb.AddWithValue(copy.Parameters, "@copy_revision", before.Revision);
                        if (await copy.ExecuteNonQueryAsync(token) != 1) throw new ApiException(409, "rag_document_copy_conflict", "Stan dokumentu zmienił się przed kopiowaniem edycji.");
                        await RagInsertOperation(c, tx, info, apply.Id, apply, token);
                        current = new(current.Id, current.Title, before.Revision, current.UpdatedAt);
                    }
                    // The stored operation refers to the synthesized apply and hashes the encoded
                    // answer, so a repeated identical answer hashes the same and can be matched
                    // below.
                    operation = RagForm.AppendApply(
                        Guid.NewGuid().ToString("D"), id, current.Version, before.ResultFullText,
                        new(question, answer, null, false, RagChatReplayIdentity.HashJson(RagChatOperationCodec.EncodeAnswer(answer))), null, apply);
                    // Searches earlier non-save operations on the same base revision, newest
                    // first, for one that already has the same effect.
                    await using DbCommand matched = Command(c, tx,
                        "SELECT uniform(id),request_type,product_type,edit_count,modified_body,result_full_text,result_full_text_truncated,turn_types,patch_replacements,patch_affected,character_count_delta FROM " + Qualified(info.Database, "g5_ai_chat_operations") + " WHERE conversation_id=@id AND document_revision=@before AND request_type<>'document_save' ORDER BY revision DESC");
                    BusinessDb.AddWithValue(matched.Parameters, "@id", id);
                    BusinessDb.AddWithValue(matched.Parameters, "@before", before.Revision);
                    bool sameEffect = false;
                    await using DbDataReader reader = await matched.ExecuteReaderAsync(token);
                    while (await reader.ReadAsync(token))
                    {
                        RagChatOperation row = new(
                            string.Empty,
                            id,
                            before.Revision,
                            reader.GetString(1),
                            reader.IsDBNull(2) ? null : reader.GetString(2),
                            before.ResultFullText,
                            before.ResultFullText,
                            reader.IsDBNull(4) ? null : reader.GetString(4),
                            reader.IsDBNull(5) ? null : reader.GetString(5),
                            reader.GetBoolean(6),
                            reader.GetInt32(3),
                            reader.GetInt32(8),
                            reader.GetString(7),
                            null,
                            reader.GetInt64(9),
                            reader.GetInt64(10));
                        // A cheap match on projected columns comes first. Only a candidate that
                        // passes is re-read in full and compared strictly.
                        if (RagForm.SameProposal(row, operation))
                        {
                            await using DbCommand compare = Command(
                                c, tx,
                                "SELECT id,request_type,product_type,edit_count,modified_body,turn_types,patch_replacements,patch_affected,result_full_text,result_full_text_truncated,can_view_document,actions_count,character_count_delta FROM "
                                + Qualified(info.Database, "g5_ai_chat_operations")
                                + " WHERE id=@existing");
                            BusinessDb.AddWithValue(compare.Parameters, "@existing", reader.GetString(0));
                            await using DbDataReader old = await compare.ExecuteReaderAsync(token);
                            // The read result is not checked, because the id comes from a row that
                            // was just read inside the same transaction.
                            await old.ReadAsync(token);
                            RagChatOperation existing = new(
                                old.GetString(0), id, before.Revision, old.GetString(1),
                                old.IsDBNull(2) ? null : old.GetString(2), before.ResultFullText,
                                before.ResultFullText, old.IsDBNull(4) ? null : old.GetString(4),
                                old.IsDBNull(8) ? null : old.GetString(8), old.GetBoolean(9),
                                old.GetInt32(3), old.GetInt32(7), old.GetString(5), null,
                                old.GetInt64(12), old.GetInt64(6));
                            if (RagForm.SameProposal(existing, operation, compare: true))
                            {
                                sameEffect = true;
                                break;
                            }
                        }
                    }
                    // An earlier operation already produced the same proposal, so nothing is
                    // inserted and the version is not bumped.
                    if (sameEffect) return FinishRagAppend(current, forms);
                }
                RagForm.ValidateRagChatFactConsistency(current, operation);
                // The size limit is checked on the resulting full text before anything is written.
                // Oversized results end the request with 409.
                if (RagForm.DocumentFullTextCharacterCount(operation.ResultFullText)
                    > RagForm.MaximumValidatedDocumentCharacters)
                    throw new ApiException(409, "rag_operation_too_large", "Wynik była niszczycielska dla rozmiaru dokumentu RAG.");
                // A false result from the insert leaves the conversation unchanged and returns its
                // current state.
                if (!await RagInsertOperation(c, tx, info, operation.Id, operation, token)) return FinishRagAppend(current, forms);
                // The WHERE clause uses the client's version, not current.Version, so the bump
                // happens only if nobody else changed the row.
                await using DbCommand update = Command(c, tx,
                    "UPDATE " + Qualified(info.Database, "g5_ai_conversations") +
                    " SET version=version+1,updated_at=UTC_TIMESTAMP(6),diff_affected=1 WHERE id=@id AND version=@version");
                BusinessDb.AddWithValue(update.Parameters, "@id", id);
                BusinessDb.AddWithValue(update.Parameters, "@version", version);
                if (await update.ExecuteNonQueryAsync(token) != 1) throw new ApiException(409, "rag_chat_changed", "Rozmowa została zmieniona w innym miejscu.");
                // The returned version is one above the base that was used. After a copy, that
                // base is the copied revision, not the version the client sent.
                return FinishRagAppend(current with { Version = current.Version + 1 }, forms);
            },
            true,
            ct,
            IsolationLevel.ReadCommitted);

    /// <summary>
    /// Returns the value as given; forms is not used.
    /// </summary>
    private static RagConversation FinishRagAppend(RagConversation value, FormCatalog forms)
    {
        return value;
    }

    public Task<bool> RagEditConversationAsync(
        IConfiguration configuration, FormCatalog forms, RagConversationRequest request,
        string id, bool delete, CancellationToken ct)
    {
        return MutateAsync(
            configuration, async (c, transaction, info, token) =>
        {
            DbTransaction? tx = transaction;
            await RequireAdministrationIdentityAsync(c, tx, info, token);
            RagExpected(info, request.Scope);
            RagRequireWrite(info);
            await RagFiles(c, tx, info, forms, request.Target, token);
            await ChatOwner(c, tx, info, new(request.Scope, request.Target), id, true, token);
            // A title is required only for a rename and is at most 240 characters. A delete
            // ignores the title.
            if (!delete && (string.IsNullOrWhiteSpace(request.Title) || request.Title.Length > 240))
                throw new ApiException(400, "rag_chat_title", "Podaj tytuł rozmowy (do 240 znaków).");
            if (delete)
            {
                // Messages are deleted before the conversation row so that no messages are left
                // pointing at a deleted conversation.
                await using DbCommand messages = Command(c, tx, "DELETE FROM " + Qualified(info.Database, "g5_ai_messages") + " WHERE conversation_id=@id");
                BusinessDb.AddWithValue(messages.Parameters, "@id", id);
                await messages.ExecuteNonQueryAsync(token);
            }
            await using DbCommand query = Command(c, tx, delete
                ? "DELETE FROM " + Qualified(info.Database, "g5_ai_conversations") + " WHERE id=@id"
                : "UPDATE " + Qualified(info.Database, "g5_ai_conversations") + " SET title=@title,version=version+1,updated_at=UTC_TIMESTAMP(6) WHERE id=@id");
            BusinessDb.AddWithValue(query.Parameters, "@id", id);
            // When deleting, the title may be null. The DELETE statement never uses this
            // parameter.
            BusinessDb.AddWithValue(query.Parameters, "@title", request.Title!);
            await query.ExecuteNonQueryAsync(token);
            return true;
        }, true, ct, IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// Makes sure childId is exactly one physical row owned by the parent under the source's read
    /// query. Zero rows gives 404 and more than one gives 422.
    /// </summary>
    internal async Task RequireReadChildAsync(
        DbConnection c, DbTransaction? tx, ConnectionInfo info, LegacyFormShowTable source,
        string parentId, string childId, IReadOnlyDictionary<string, string?> parent,
        CancellationToken ct, string? nativeParentId)
    {
        if (!SourceReadTableQuery.PhysicalRows(source))
            throw new ApiException(422, "child_read_identity", "Zestawienie nie wskazuje jednoznacznych fizycznych rekordów.");
        ApplicationLoginResult application = _applicationSession
            ?? throw new ApiException(401, "child_login_required", "Zaloguj się do aplikacji.");
        string table = source.ParentLink.ChildTable;
        SourceReadTableQuery query = SourceReadTableQuery.OwnedRows(source);
        // Every table the query touches must be allowed. Primary tables and the child table itself
        // get the stricter check.
        foreach (string name in query.Tables)
            await RequireTableAllowedAsync(name, ct, query.PrimaryTables.Contains(name) || name == table);
        Dictionary<string, UtilityColumn> columns = await ReadUtilityColumnsAsync(c, tx, info.Database, source.ParentLink.ParentTable, ct);
        // Nullable numeric columns of the parent are passed to Bind, which can then treat empty
        // parent values in those columns differently.
        HashSet<string> nullableNumbers = columns.Values
            .Where(column => column.Nullable && ChildRelationNumberType(column.Type))
            .Select(column => column.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        PascalExecutionContext context = new(
            parent.ToDictionary(p => p.Key, p => p.Value ?? ""),
            parentId, source.ParentLink.ParentTable, "read")
        {
            LoginIdentity = new PascalLoginIdentity(application.User.Id, application.Branch?.Id),
        };
        // The native parent id, when present, is used for binding in place of the API parent id.
        SourceSqlBoundCommand bound = query.Bind(nativeParentId ?? parentId, context, nullableNumbers);
        await using DbCommand command = CreateCommand(c, tx,
            "SELECT COUNT(*) FROM (" + bound.Sql + ") AS g5_child_owner WHERE g5_child_owner.__g5_read_owner=@g5_child");
        foreach ((string name, object? value) in bound.Parameters)
            BusinessDb.AddWithValue(command.Parameters, name, value);
        BusinessDb.AddWithValue(command.Parameters, "@g5_child", childId);
        long count = Convert.ToInt64(await command.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
        if (count == 0)
            throw new ApiException(404, "child_record_scope", "Rekord nie należy do bieżącej tabeli i rodzica.");
        // A count above one means a join multiplied the row, and the request is rejected rather
        // than a row being picked at random.
        if (count != 1)
            throw new ApiException(422, "child_read_ambiguous", "Projekcja wskazuje kilka wierszy tego samego rekordu. Nie wykonano zapisu.");
    }

    /// <summary>
    /// Returns true only when a read authorization is registered for this transaction and its
    /// branch access restricts this table.
    /// </summary>
    internal bool RestrictsCurrentBranch(DbTransaction transaction, string table)
        => ReadAuthorizations.TryGetValue(transaction, out ReadAuthorization authorization)
            && (authorization.BranchAccess?.Restricts(table) ?? false);

    internal async Task<bool> HasBranchColumnAsync(
        DbConnection connection, DbTransaction? transaction, ConnectionInfo info, string table, CancellationToken ct)
    {
        RequireTableReadAccess(table);
        await RequireTableAllowedAsync(table, ct, true);
        Dictionary<string, UtilityColumn> columns = await ReadUtilityColumnsAsync(connection, transaction, info.Database, table, ct);
        // Reports whether the table has an id_oddzial column. Access checks run first, so schema
        // details of a forbidden table are never read.
        return columns.ContainsKey("id_oddzial");
    }

    private async Task RequireDataReadLoginAsync(DbConnection c, DbTransaction? tx, string db, CancellationToken ct)
    {
        // A login is required only when the database has a dk_users table. A schema without one
        // can be read without an application session.
        if (_applicationSession is null
            && (await ReadUtilityColumnsAsync(c, tx, db, "dk_users", ct)).Count > 0)
            throw new ApiException(401, "read_login_required", "Zaloguj się do aplikacji przed przeglądaniem danych.");
    }

    internal static bool ReadOnlyTableAllowed(string table)
        => LegacyPermissionPolicy.Allows(
            9, table.ToLowerInvariant(), LegacyPermissionOperation.Read, true,
            Array.Empty<LegacyTablePermission>(), false, false, false);

    internal void RequireTableReadAccess(string table)
    {
        // Only role 9, the read-only role, is limited here. Other roles pass this check.
        if (_applicationSession?.User.Role == 9 && !ReadOnlyTableAllowed(table))
            throw new ApiException(403, "table_read_forbidden", "Konto tylko do odczytu nie udostępnia tej tabeli administracyjnej.");
    }

    private static ApiException ReadProfileUnsupported()
        => new(403, "read_only_profile_restricted", "To konto wymaga filtrów rekordów, oddziałów lub indywidualnych praw tabel. Dostęp pozostaje zamknięty do uzupełnienia tych adapterów.");

    private static async Task RequireCurrentNavigationBranchAsync(
        DbConnection c, DbTransaction? tx, string db, ApplicationLoginResult identity, CancellationToken ct)
    {
        ApplicationIdentity branch = identity.Branch ?? throw InvalidNavigationBranch();
        LoginSchema schema = await ReadLoginSchemaAsync(c, tx, db, ct);
        LoginUser? user = await ReadLoginUserAsync(schema, identity.User.Id, false, ct);
        IReadOnlyList<ApplicationIdentity> branches = await ReadLoginBranchesAsync(schema.Db, schema, ct);
        // The branch is valid only if the user still exists and the branch is still listed. A user
        // whose branch permission is anything other than "" or "1" may use only their default
        // branch.
        bool invalid = user is null
            || !branches.Any(item => item.Id == branch.Id)
            || (user.BranchPermission is not ("" or "1") && user.DefaultBranchId != branch.Id);
        if (invalid)
            throw InvalidNavigationBranch();
    }

    private static ApiException InvalidNavigationBranch()
        => new(403, "source_branch_identity", "Bieżący oddział użytkownika jest niedostępny. Zaloguj się ponownie i wybierz oddział.");

    internal async Task RequireApplicationPrintAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, CancellationToken ct)
    {
        ApplicationLoginResult identity = _applicationSession
            ?? throw new ApiException(401, "print_login_required", "Zaloguj się przed drukowaniem.");
        int role = await RequireBusinessReadIdentityAsync(c, tx, info.Database, identity.User.Id, ct);
        Dictionary<string, UtilityColumn> columns = await ReadUtilityColumnsAsync(c, tx, info.Database, "dk_users", ct);
        bool forbidden = false;
        // The print-ban column is optional. When it is absent, the account is not treated as
        // forbidden.
        if (columns.TryGetValue("opc_zdr", out UtilityColumn column))
        {
            await using DbCommand command = CreateCommand(c, tx,
                $"SELECT {QuoteIdentifier(column.Name)} FROM {Qualified(info.Database, "dk_users")} WHERE id=@uid LIMIT 1");
            BusinessDb.AddWithValue(command.Parameters, "@uid", identity.User.Id);
            forbidden = LoginText(await command.ExecuteScalarAsync(ct)) == "1";
        }
        if (!LegacyPermissionPolicy.Allows(
                role, "", LegacyPermissionOperation.Print, false,
                Array.Empty<LegacyTablePermission>(), forbidden, false, false))
            throw new ApiException(403, "application_print_forbidden", "Bieżące konto nie ma prawa drukowania.");
    }

    internal async Task RequireApplicationExportAsync(
        DbConnection c, DbTransaction? tx, ConnectionInfo info, DatabaseStatus expected, CancellationToken ct)
    {
        ApplicationLoginResult identity = _applicationSession
            ?? throw new ApiException(401, "export_login_required", "Zaloguj się przed eksportem.");
        // The connection, the login time, the user and the branch must all match the status the
        // export began with. A reconnect or re-login during an export fails with 409.
        if (info.ConnectedAt != expected.Connection?.ConnectedAt
            || identity.LoggedInAt != expected.ApplicationSession?.LoggedInAt
            || identity.User.Id != expected.ApplicationSession?.User.Id
            || identity.Branch?.Id != expected.ApplicationSession?.Branch?.Id)
            throw new ApiException(409, "export_scope_changed", "Sesja zmieniła się podczas eksportu. Uruchom go ponownie.");
        int role = await RequireBusinessReadIdentityAsync(c, tx, info.Database, identity.User.Id, ct);
        Dictionary<string, UtilityColumn> columns = await ReadUtilityColumnsAsync(c, tx, info.Database, "dk_users", ct);
        bool forbidden = false;
        if (columns.TryGetValue("opc_zek", out UtilityColumn column))
        {
            await using DbCommand command = CreateCommand(c, tx,
                $"SELECT {QuoteIdentifier(column.Name)} FROM {Qualified(info.Database, "dk_users")} WHERE id=@uid LIMIT 1");
            BusinessDb.AddWithValue(command.Parameters, "@uid", identity.User.Id);
            forbidden = LoginText(await command.ExecuteScalarAsync(ct)) == "1";
        }
        if (!LegacyPermissionPolicy.Allows(
                role, "", LegacyPermissionOperation.Export, false,
                Array.Empty<LegacyTablePermission>(), false, forbidden, false))
            throw new ApiException(403, "application_export_forbidden", "Bieżące konto nie ma prawa eksportu danych.");
        // Any blocked module stops the export, even one it would not touch, because an export or
        // full copy could expose that module's data.
        if (_moduleAccess.BlockedTables.Count > 0)
            throw new ApiException(403, "module_access_export", "Profil ma zablokowane moduły. Eksport lub pełna kopia mogłyby udostępnić ich dane.");
    }

    internal async Task RequireDraftReadChildrenAsync(
        DbConnection c, DbTransaction? tx, ConnectionInfo info, LegacyFormShowTable source,
        PascalExecutionContext parent, long relation, IReadOnlyList<string> children, CancellationToken ct)
    {
        // An empty list passes. A single child goes through the single-child path, which has its
        // own checks.
        if (children.Count == 0) return;
        if (children.Count == 1)
        {
            await RequireDraftReadChildAsync(c, tx, info, source, parent, relation, children[0], ct);
            return;
        }
        // Up to 200 children, with no duplicates, each a positive plain decimal integer. For
        // example, "12" passes, while "+12", "012x" and "0" fail. This bounds the IN list and
        // makes long.Parse below safe.
        if (children.Count > 200
            || children.Distinct(StringComparer.Ordinal).Count() != children.Count
            || children.Any(child => !long.TryParse(child, NumberStyles.None, CultureInfo.InvariantCulture, out long value) || value <= 0))
            throw SourceFormDraft.Failure("Niepoprawna lista fizycznych pozycji źródłowego SELECT.");
        LegacyParentLink link = source.ParentLink;
        SourceReadTableQuery query = link.ReadQuery;
        if (link.DraftRead is null)
            throw SourceFormDraft.Failure("Brak fizycznego właściciela pozycji źródłowego SELECT.");
        foreach (string table in query.Tables)
            await RequireTableAllowedAsync(table, ct, query.PrimaryTables.Contains(table) || table == query.Table);
        await RequireDraftReadSchemaAsync(c, tx, info, source, ct);
        Dictionary<string, UtilityColumn> columns = await ReadUtilityColumnsAsync(c, tx, info.Database, link.ParentTable, ct);
        HashSet<string> nullableNumbers = columns.Values
            .Where(column => column.Nullable && ChildRelationNumberType(column.Type))
            .Select(column => column.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        SourceSqlBoundCommand bound = query.BindDraft(parent, relation, nullableNumbers);
        await using DbCommand command = Command(c, tx,
            "SELECT g5_draft_owner.id,COUNT(*) FROM (" + bound.Sql + ") AS g5_draft_owner WHERE g5_draft_owner.id IN ("
            + string.Join(',', children.Select((_, index) => "@g5_draft_child" + index.ToString()))
            + ") GROUP BY g5_draft_owner.id");
        foreach ((string name, object? value) in bound.Parameters)
            BusinessDb.AddWithValue(command.Parameters, name, value);
        for (int index = 0; index < children.Count; index++)
            BusinessDb.AddWithValue(command.Parameters, "@g5_draft_child" + index.ToString(), long.Parse(children[index], CultureInfo.InvariantCulture));
        // Ids come back as text compared ordinally. Input is restricted to NumberStyles.None, but
        // "007" would not match a returned "7" and would end in 404.
        HashSet<string> found = new(StringComparer.Ordinal);
        await using DbDataReader reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Each child must map to exactly one row of the query. A join that yields it twice is
            // rejected.
            if (Convert.ToInt64(reader.GetValue(1), CultureInfo.InvariantCulture) != 1)
                throw new ApiException(422, "child_identity_ambiguous", "SELECT zwraca wiele wierszy dla tej samej pozycji; nie wybrano przypadkowego wiersza złączenia.");
            found.Add(SqlTextValue.Value(reader.GetValue(0), "wartość tekstowa SQL", "database_text_encoding"));
        }
        if (children.Any(child => !found.Contains(child)))
            throw new ApiException(404, "child_record_scope", "Co najmniej jedna pozycja nie należy do bieżącego wyniku źródłowego SELECT.");
    }
}
