/*
 * Authorization checks for reading, printing, exporting and child records, plus renaming and
 * deleting RAG chat conversations. Each check either returns quietly or throws an ApiException
 * carrying an HTTP status and a short code. The current login comes from the shared
 * _applicationSession field, and several checks read the column list of a table through
 * ReadUtilityColumnsAsync, so a column that does not exist changes the outcome.
 * RagEditConversationAsync runs inside MutateAsync with ReadCommitted isolation, and it locks the
 * conversation row through ChatOwner before it changes that row.
 */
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
    /// Loads one conversation only when it matches the id and the user, module and owner filters.
    /// When locked is true, FOR UPDATE holds the row until the caller's transaction ends. A missing
    /// conversation and one that belongs to someone else both give the same 404.
    /// </summary>
    private async Task<RagConversation> ChatOwner(
        DbConnection c, DbTransaction? tx, ConnectionInfo info, RagRequest request,
        string id, bool locked, CancellationToken ct)
    {
        await using DbCommand query = Command(c, tx,
            "SELECT id,title,version,updated_at FROM " + Qualified(info.Database, "g5_ai_conversations") +
            " WHERE id=@id AND user_id=@user AND module_key=@module AND owner_id=@owner" + (locked ? " FOR UPDATE" : ""));
        // The SQL also uses @user, @module and @owner, which are not added here, so the query
        // depends on ChatParameters binding them from the scope and target.
        ChatParameters(query, request.Scope, request.Target);
        BusinessDb.AddWithValue(query.Parameters, "@id", id);
        await using DbDataReader reader = await query.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) throw new ApiException(404, "rag_chat_missing", "Rozmowa nie należy do tej sprawy i użytkownika.");
        return new(
            SqlTextValue.Read(reader, 0),
            SqlTextValue.Read(reader, 1),
            reader.GetInt64(2),
            reader.GetDateTime(3));
    }

    /// <summary>
    /// Renames a conversation, or deletes it when delete is true, and returns true once the
    /// statements have run. Before any write it checks, in order, the administration identity, the
    /// expected scope, write permission, the RAG files for the target, and ownership with a row
    /// lock. Any failed check throws, so nothing is written.
    /// </summary>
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
            // The later UPDATE and DELETE filter on id alone, so this locked ownership read is
            // what limits them to the caller's own conversation.
            await ChatOwner(c, tx, info, new(request.Scope, request.Target), id, true, token);
            // The title is checked only when renaming. A blank title or one of 241 or more
            // characters is rejected with 400.
            if (!delete && (string.IsNullOrWhiteSpace(request.Title) || request.Title.Length > 240))
                throw new ApiException(400, "rag_chat_title", "Podaj tytuł rozmowy (do 240 znaków).");
            if (delete)
            {
                // The conversation's messages are removed first, inside the same transaction, so
                // no message row outlives its conversation.
                await using DbCommand messages = Command(c, tx, "DELETE FROM " + Qualified(info.Database, "g5_ai_messages") + " WHERE conversation_id=@id");
                BusinessDb.AddWithValue(messages.Parameters, "@id", id);
                await messages.ExecuteNonQueryAsync(token);
            }
            await using DbCommand query = Command(c, tx, delete
                ? "DELETE FROM " + Qualified(info.Database, "g5_ai_conversations") + " WHERE id=@id"
                : "UPDATE " + Qualified(info.Database, "g5_ai_conversations") + " SET title=@title,version=version+1,updated_at=UTC_TIMESTAMP(6) WHERE id=@id");
            BusinessDb.AddWithValue(query.Parameters, "@id", id);
            BusinessDb.AddWithValue(query.Parameters, "@title", request.Title!);
            await query.ExecuteNonQueryAsync(token);
            return true;
        }, true, ct, IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// Confirms that childId matches exactly one row among the rows the source read query returns
    /// for this parent. It wraps that query in a COUNT on the __g5_read_owner column. A count of 0
    /// gives 404 and a count above 1 gives 422.
    /// </summary>
    internal async Task RequireReadChildAsync(
        DbConnection c, DbTransaction? tx, ConnectionInfo info, LegacyFormShowTable source,
        string parentId, string childId, IReadOnlyDictionary<string, string?> parent,
        CancellationToken ct, string? nativeParentId)
    {
        // Only sources whose rows map to distinct physical records can be checked one row at a
        // time.
        if (!SourceReadTableQuery.PhysicalRows(source))
            throw new ApiException(422, "child_read_identity", "Zestawienie nie wskazuje jednoznacznych fizycznych rekordów.");
        ApplicationLoginResult application = _applicationSession
            ?? throw new ApiException(401, "child_login_required", "Zaloguj się do aplikacji.");
        string table = source.ParentLink.ChildTable;
        SourceReadTableQuery query = SourceReadTableQuery.OwnedRows(source);
        // Every table the query touches must be allowed. The third argument is true for primary
        // tables and for the child table.
        foreach (string name in query.Tables)
            await RequireTableAllowedAsync(name, ct, query.PrimaryTables.Contains(name) || name == table);
        Dictionary<string, UtilityColumn> columns = await ReadUtilityColumnsAsync(c, tx, info.Database, source.ParentLink.ParentTable, ct);
        // Nullable numeric columns of the parent table are gathered by name, compared
        // case-insensitively, and handed to Bind along with the parent values.
        HashSet<string> nullableNumbers = columns.Values
            .Where(column => column.Nullable && ChildRelationNumberType(column.Type))
            .Select(column => column.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Null parent values become empty strings. The login identity carries the user id and the
        // branch id, which may be null.
        PascalExecutionContext context = new(
            parent.ToDictionary(p => p.Key, p => p.Value ?? ""),
            parentId, source.ParentLink.ParentTable, "read")
        {
            LoginIdentity = new PascalLoginIdentity(application.User.Id, application.Branch?.Id),
        };
        // nativeParentId is used when given; otherwise parentId is used.
        SourceSqlBoundCommand bound = query.Bind(nativeParentId ?? parentId, context, nullableNumbers);
        await using DbCommand command = CreateCommand(c, tx,
            "SELECT COUNT(*) FROM (" + bound.Sql + ") AS g5_child_owner WHERE g5_child_owner.__g5_read_owner=@g5_child");
        foreach ((string name, object? value) in bound.Parameters)
            BusinessDb.AddWithValue(command.Parameters, name, value);
        BusinessDb.AddWithValue(command.Parameters, "@g5_child", childId);
        long count = Convert.ToInt64(await command.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
        if (count == 0)
            throw new ApiException(404, "child_record_scope", "Rekord nie należy do bieżącej tabeli i rodzica.");
        if (count != 1)
            throw new ApiException(422, "child_read_ambiguous", "Projekcja wskazuje kilka wierszy tego samego rekordu. Nie wykonano zapisu.");
    }

    /// <summary>
    /// Returns true only when a read authorization was recorded for this exact transaction and its
    /// branch access restricts the table. With no record, or a null BranchAccess, it returns false.
    /// </summary>
    internal bool RestrictsCurrentBranch(DbTransaction transaction, string table)
        => ReadAuthorizations.TryGetValue(transaction, out ReadAuthorization authorization)
            && (authorization.BranchAccess?.Restricts(table) ?? false);

    /// <summary>
    /// Runs the read-access and table-allow checks first, then reports whether the table has an
    /// id_oddzial column.
    /// </summary>
    internal async Task<bool> HasBranchColumnAsync(
        DbConnection connection, DbTransaction? transaction, ConnectionInfo info, string table, CancellationToken ct)
    {
        RequireTableReadAccess(table);
        await RequireTableAllowedAsync(table, ct, true);
        Dictionary<string, UtilityColumn> columns = await ReadUtilityColumnsAsync(connection, transaction, info.Database, table, ct);
        return columns.ContainsKey("id_oddzial");
    }

    /// <summary>
    /// A login is demanded only when the dk_users lookup returns at least one column. When it
    /// returns none, browsing without a session is allowed.
    /// </summary>
    private async Task RequireDataReadLoginAsync(DbConnection c, DbTransaction? tx, string db, CancellationToken ct)
    {
        if (_applicationSession is null
            && (await ReadUtilityColumnsAsync(c, tx, db, "dk_users", ct)).Count > 0)
            throw new ApiException(401, "read_login_required", "Zaloguj się do aplikacji przed przeglądaniem danych.");
    }

    /// <summary>
    /// Asks the legacy policy whether role 9 may read the lower-cased table, with no per-table
    /// permissions and all three flags false.
    /// </summary>
    internal static bool ReadOnlyTableAllowed(string table)
        => LegacyPermissionPolicy.Allows(
            9, table.ToLowerInvariant(), LegacyPermissionOperation.Read, true,
            Array.Empty<LegacyTablePermission>(), false, false, false);

    internal void RequireTableReadAccess(string table)
    {
        // Only sessions with role 9 are limited here. No session, or any other role, passes this
        // check.
        if (_applicationSession?.User.Role == 9 && !ReadOnlyTableAllowed(table))
            throw new ApiException(403, "table_read_forbidden", "Konto tylko do odczytu nie udostępnia tej tabeli administracyjnej.");
    }

    private static ApiException ReadProfileUnsupported()
        => new(403, "read_only_profile_restricted", "To konto wymaga filtrów rekordów, oddziałów lub indywidualnych praw tabel. Dostęp pozostaje zamknięty do uzupełnienia tych adapterów.");

    /// <summary>
    /// Accepts the session's branch only when the user still exists and the branch is in the loaded
    /// branch list. If the user's BranchPermission is neither empty nor "1", the branch must also
    /// equal the default branch. For example, permission "0" with default branch 3 and current
    /// branch 5 is rejected.
    /// </summary>
    private static async Task RequireCurrentNavigationBranchAsync(
        DbConnection c, DbTransaction? tx, string db, ApplicationLoginResult identity, CancellationToken ct)
    {
        ApplicationIdentity branch = identity.Branch ?? throw InvalidNavigationBranch();
        LoginSchema schema = await ReadLoginSchemaAsync(c, tx, db, ct);
        LoginUser? user = await ReadLoginUserAsync(schema, identity.User.Id, false, ct);
        IReadOnlyList<ApplicationIdentity> branches = await ReadLoginBranchesAsync(schema.Db, schema, ct);
        bool invalid = user is null
            || !branches.Any(item => item.Id == branch.Id)
            || (user.BranchPermission is not ("" or "1") && user.DefaultBranchId != branch.Id);
        if (invalid)
            throw InvalidNavigationBranch();
    }

    private static ApiException InvalidNavigationBranch()
        => new(403, "source_branch_identity", "Bieżący oddział użytkownika jest niedostępny. Zaloguj się ponownie i wybierz oddział.");

    /// <summary>
    /// Requires a login and gets the role from RequireBusinessReadIdentityAsync. When dk_users has
    /// an opc_zdr column and the user's value reads as "1", printing is flagged as forbidden. The
    /// legacy policy then decides from the role and that flag.
    /// </summary>
    internal async Task RequireApplicationPrintAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, CancellationToken ct)
    {
        ApplicationLoginResult identity = _applicationSession
            ?? throw new ApiException(401, "print_login_required", "Zaloguj się przed drukowaniem.");
        int role = await RequireBusinessReadIdentityAsync(c, tx, info.Database, identity.User.Id, ct);
        Dictionary<string, UtilityColumn> columns = await ReadUtilityColumnsAsync(c, tx, info.Database, "dk_users", ct);
        bool forbidden = false;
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

    /// <summary>
    /// Before checking permissions, compares the current connection time, login time, user id and
    /// branch id with the expected status snapshot. Any difference throws 409, so an export never
    /// continues under a changed session.
    /// </summary>
    internal async Task RequireApplicationExportAsync(
        DbConnection c, DbTransaction? tx, ConnectionInfo info, DatabaseStatus expected, CancellationToken ct)
    {
        ApplicationLoginResult identity = _applicationSession
            ?? throw new ApiException(401, "export_login_required", "Zaloguj się przed eksportem.");
        if (info.ConnectedAt != expected.Connection?.ConnectedAt
            || identity.LoggedInAt != expected.ApplicationSession?.LoggedInAt
            || identity.User.Id != expected.ApplicationSession?.User.Id
            || identity.Branch?.Id != expected.ApplicationSession?.Branch?.Id)
            throw new ApiException(409, "export_scope_changed", "Sesja zmieniła się podczas eksportu. Uruchom go ponownie.");
        int role = await RequireBusinessReadIdentityAsync(c, tx, info.Database, identity.User.Id, ct);
        Dictionary<string, UtilityColumn> columns = await ReadUtilityColumnsAsync(c, tx, info.Database, "dk_users", ct);
        bool forbidden = false;
        // The opc_zek value "1" is passed in the export-forbidden slot of the policy call, one
        // position after the slot print uses.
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
        // Even when the policy allows export, any blocked module table stops it.
        if (_moduleAccess.BlockedTables.Count > 0)
            throw new ApiException(403, "module_access_export", "Profil ma zablokowane moduły. Eksport lub pełna kopia mogłyby udostępnić ich dane.");
    }

    /// <summary>
    /// Batch form of the draft child check. It confirms that each listed id appears exactly once in
    /// the source query's draft result for this parent and relation. An empty list returns at once,
    /// and a single id goes to RequireDraftReadChildAsync.
    /// </summary>
    internal async Task RequireDraftReadChildrenAsync(
        DbConnection c, DbTransaction? tx, ConnectionInfo info, LegacyFormShowTable source,
        PascalExecutionContext parent, long relation, IReadOnlyList<string> children, CancellationToken ct)
    {
        if (children.Count == 0) return;
        if (children.Count == 1)
        {
            await RequireDraftReadChildAsync(c, tx, info, source, parent, relation, children[0], ct);
            return;
        }
        // Rejects lists of more than 200 ids, duplicate ids, and any id that is not a plain
        // positive integer. NumberStyles.None refuses signs and whitespace.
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
        // One query checks all ids. Each id gets its own parameter, @g5_draft_child0 to
        // @g5_draft_childN, and GROUP BY returns the row count for each id found.
        await using DbCommand command = Command(c, tx,
            "SELECT g5_draft_owner.id,COUNT(*) FROM (" + bound.Sql + ") AS g5_draft_owner WHERE g5_draft_owner.id IN ("
            + string.Join(',', children.Select((_, index) => "@g5_draft_child" + index.ToString()))
            + ") GROUP BY g5_draft_owner.id");
        foreach ((string name, object? value) in bound.Parameters)
            BusinessDb.AddWithValue(command.Parameters, name, value);
        for (int index = 0; index < children.Count; index++)
            BusinessDb.AddWithValue(command.Parameters, "@g5_draft_child" + index.ToString(), long.Parse(children[index], CultureInfo.InvariantCulture));
        HashSet<string> found = new(StringComparer.Ordinal);
        await using DbDataReader reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Any id that occurs more than once in the result means a join duplicated it, and that
            // fails with 422.
            if (Convert.ToInt64(reader.GetValue(1), CultureInfo.InvariantCulture) != 1)
                throw new ApiException(422, "child_identity_ambiguous", "SELECT zwraca wiele wierszy dla tej samej pozycji; nie wybrano przypadkowego wiersza złączenia.");
            // Found ids are read back as text and later compared ordinally with the caller's
            // strings.
            found.Add(SqlTextValue.Value(reader.GetValue(0), "wartość tekstowa SQL", "database_text_encoding"));
        }
        // Ids missing from the result, because no row matched, give 404.
        if (children.Any(child => !found.Contains(child)))
            throw new ApiException(404, "child_record_scope", "Co najmniej jedna pozycja nie należy do bieżącego wyniku źródłowego SELECT.");
    }
}
