/*
 * Serves the signed-in user's workspace data from dk_messages and dk_notes: it opens one direct
 * message, pages, checks and deletes personal notes, lists, opens and marks in-app notifications,
 * and loads a year of the work schedule. After checking arguments, each operation runs inside a
 * QueryAsync or MutateAsync callback. It resolves the caller with WorkspaceIdentity, checks the
 * needed columns with WorkspaceSchema and filters every statement by the caller's user id. Writes
 * need role 0 and lock the target row with FOR UPDATE before a Source VerifyAsync check runs.
 * Notes carry a SHA2 revision that listing and deletion compute the same way, so a client holding
 * a stale copy gets a 409.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using global::RalroRen.Web.Database.Providers;
using global::RalroRen.Web.Forms;
using global::RalroRen.Web.Licensing;
using global::RalroRen.Web.Mail;
using global::RalroRen.Web.Pascal;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>The dk_messages columns that notifications read and write.</summary>
    private static readonly string[] NotificationFields = ["id", "id_o", "notify", "st_o", "tytul", "tresc", "dt_n"];

    /// <summary>The dk_notes columns that personal notes read and write.</summary>
    private static readonly string[] NoteFields = ["id", "tytul", "tresc", "add_id_users", "modyf_time"];

    /// <summary>
    /// Returns one typ=0 message the caller takes part in on either side, with its text passed
    /// through MailHtml.Clean.
    /// </summary>
    public Task<WorkspaceMessageWindow> WorkspaceMessageAsync(string scope, long id, CancellationToken ct)
    {
        // Rejected before any connection is opened.
        if (id <= 0) throw new ApiException(400, "workspace_message_id", "Podaj dodatni identyfikator wiadomości.");
        return QueryAsync(async (c, tx, info, t) =>
        {
            var (identity, _) = await WorkspaceIdentity(c, tx, info, scope, t, false);
            // The returned column map is used again below to find the optional record-link
            // columns.
            var schema = await WorkspaceSchema(c, tx, info, "dk_messages", ["id", "typ", "id_n", "id_o", "st_n", "st_o", "tytul", "tresc", "dt_n"], t, false);
            await WorkspaceSchema(c, tx, info, "dk_users", ["id", "imie", "nazwisko", "login"], t, false);
            // All three pwtabela, pwidname and pwid columns must exist for them to be selected;
            // otherwise NULLs are selected, so the reader still has 13 columns and ordinals 10 to
            // 12 stay valid.
            var hasRecord = new[] { "pwtabela", "pwidname", "pwid" }.All(schema.ContainsKey);
            // The join takes the other participant: when the caller is in id_n it joins id_o,
            // otherwise id_n. For example, with id_n=7, id_o=9 and caller 7, the join finds user 9
            // and the row needs st_n<5. Status 5 or more on the caller's own side hides the
            // message.
            var cmd = Command(c, tx, "SELECT m.id,m.id_n,m.id_o,m.tytul,m.tresc,m.dt_n,m.st_o,u.imie,u.nazwisko,u.login,"
                + (hasRecord ? "m.pwtabela,m.pwidname,m.pwid" : "NULL,NULL,NULL")
                + $" FROM {Qualified(info.Database, "dk_messages")} m LEFT JOIN {Qualified(info.Database, "dk_users")} u ON u.id=CASE WHEN m.id_n=@uid THEN m.id_o ELSE m.id_n END"
                + " WHERE m.id=@id AND m.typ=0 AND ((m.id_n=@uid AND m.st_n<5) OR (m.id_o=@uid AND m.st_o<5)) LIMIT 1");
            await using var _1 = cmd;
            cmd.Parameters.AddWithValue("@uid", identity.User.Id);
            cmd.Parameters.AddWithValue("@id", id);
            await using var reader = await cmd.ExecuteReaderAsync(t);
            if (!await reader.ReadAsync(t)) throw new ApiException(404, "workspace_message_missing", "Wiadomość nie istnieje, została usunięta albo nie jest dostępna dla tego użytkownika.");
            // The second-to-last argument is true when st_o reads as "0". The last is true when
            // id_n is the caller.
            var message = new WorkspaceMessage(reader.GetInt64(0), Convert.ToInt64(reader.GetValue(1)), Convert.ToInt64(reader.GetValue(2)), PersonName(reader, 7, 8, 9), LoginText(reader.GetValue(3)), LoginText(reader.GetValue(4)), LoginText(reader.GetValue(5)), LoginText(reader.GetValue(6)) == "0", LoginText(reader.GetValue(1)) == identity.User.Id)
            {
                // The record link is kept only when the table name passes
                // FormCatalog.ValidIdentifier and the id passes SourceGroups.ValidId; otherwise
                // Record is null.
                Record = FormCatalog.ValidIdentifier(LoginText(reader.GetValue(10))) && SourceGroups.ValidId(LoginText(reader.GetValue(12))) ? new(LoginText(reader.GetValue(10)), LoginText(reader.GetValue(11)), LoginText(reader.GetValue(12))) : null
            };
            return new WorkspaceMessageWindow(message, MailHtml.Clean(message.Text, true));
        }, ct);
    }

    // ── Notes ────────────────────────────────────────────────────────────

    internal Task<WorkspaceNotePage> WorkspaceNotesAsync(string scope, int offset, CancellationToken ct, string? search = null)
    {
        // Offsets outside 0 to 100000 are rejected, which keeps the OFFSET bounded.
        if (offset is < 0 or > 100000) throw new ApiException(400, "workspace_page", "Niepoprawna strona notatek.");
        // A null search counts as empty, and an empty search adds no filter.
        search = search?.Trim() ?? "";
        if (search.Length > 150) throw new ApiException(400, "workspace_note_search", "Wyszukiwana fraza może mieć maksymalnie 150 znaków.");
        return QueryAsync(async (c, tx, info, t) =>
        {
            var (identity, _) = await WorkspaceIdentity(c, tx, info, scope, t, false);
            await WorkspaceSchema(c, tx, info, "dk_notes", NoteFields, t, false);
            // Both columns are cast to utf8mb4 under the case-insensitive unicode_ci collation, so
            // binary-stored text is matched as characters. '=' is the LIKE escape character that
            // the pattern built below relies on.
            var filter = search.Length == 0 ? "" : " AND (CAST(tytul AS CHAR CHARSET utf8mb4) COLLATE utf8mb4_unicode_ci LIKE @search ESCAPE '='\n   OR CAST(tresc AS CHAR CHARSET utf8mb4) COLLATE utf8mb4_unicode_ci LIKE @search ESCAPE '=')";
            // Fetches 51 rows to learn whether another page exists. The last column is the note
            // revision: SHA2 over id, modyf_time and the SHA2 of title and content, with 'NULL'
            // standing in for missing values. WorkspaceDeleteNoteAsync recomputes the same
            // expression to detect changes.
            var cmd = Command(c, tx, "SELECT id," + NotificationPrefix("tytul", 150) + "," + NotificationPrefix("tresc", 1000) + ",modyf_time,SHA2(CONCAT_WS(':',id,IFNULL(modyf_time,''),IFNULL(SHA2(tytul,256),'NULL'),IFNULL(SHA2(tresc,256),'NULL')),256) FROM " + Qualified(info.Database, "dk_notes") + " WHERE add_id_users=@user AND id>0" + filter + " ORDER BY tytul,id LIMIT 51 OFFSET @offset");
            await using var _1 = cmd;
            cmd.Parameters.AddWithValue("@user", identity.User.Id); cmd.Parameters.AddWithValue("@offset", offset);
            // '=' is doubled first so the escapes added for '%', '_' and '[' are not escaped
            // again. For example, "5%_x" becomes "%5=%=_x%", which matches the text literally
            // anywhere in the column.
            if (search.Length != 0) cmd.Parameters.AddWithValue("@search", "%" + search.Replace("=", "==").Replace("%", "=%").Replace("_", "=_").Replace("[", "=[") + "%");
            var items = new List<WorkspaceNote>();
            await using var reader = await cmd.ExecuteReaderAsync(t);
            while (await reader.ReadAsync(t))
            {
                var modification = reader.GetValue(3);
                // A value that parses as seconds from 1 up to 253402300799, the largest that
                // DateTimeOffset.FromUnixTimeSeconds accepts, is shown as UTC time. Anything else,
                // such as a DateTime column, goes through NotificationDate.
                var modificationText = long.TryParse(Convert.ToString(modification, CultureInfo.InvariantCulture), out var modificationSeconds) && modificationSeconds is > 0 and <= 253402300799
                    ? DateTimeOffset.FromUnixTimeSeconds(modificationSeconds).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    : NotificationDate(modification);
                // Title and content are cut to 150 and 1000 characters; the content is turned into
                // HTML by PascalPlainHtml.
                items.Add(new WorkspaceNote(AttachmentTextValue(reader, 0), AttachmentTextValue(reader, 1, 150), PascalPlainHtml.Convert(AttachmentTextValue(reader, 2, 1000)), modificationText, AttachmentTextValue(reader, 4)));
            }
            // The 51st row only signals a further page and is dropped.
            return new WorkspaceNotePage(items.Take(50).ToArray(), items.Count > 50);
        }, ct);
    }

    /// <summary>
    /// Returns true when the caller may open the note; an unknown or foreign note throws 404 rather
    /// than returning false.
    /// </summary>
    internal Task<bool> WorkspaceNoteAccessAsync(string scope, string id, CancellationToken ct) => QueryAsync(async (c, tx, info, t) =>
    {
        var (identity, role) = await WorkspaceIdentity(c, tx, info, scope, t, false);
        await WorkspaceSchema(c, tx, info, "dk_notes", NoteFields, t, false);
        // Id "0" is not looked up; only role 0 gets true for it.
        if (id == "0") return role == 0;
        // Every other id must be a positive decimal, or NoteId throws 400.
        var number = NoteId(id);
        var cmd = Command(c, tx, "SELECT id FROM " + Qualified(info.Database, "dk_notes") + " WHERE id=@id AND add_id_users=@user");
        await using var _1 = cmd;
        cmd.Parameters.AddWithValue("@id", number); cmd.Parameters.AddWithValue("@user", identity.User.Id);
        // A returned row means the note exists and belongs to the caller.
        return await cmd.ExecuteScalarAsync(t) is not null ? true : throw NoteMissing();
    }, ct);

    /// <summary>Revalidates the note revision under a row lock, runs the delete check and deletes the note once confirmed.</summary>
    internal Task<bool> WorkspaceDeleteNoteAsync(IConfiguration config, PascalRuntime runtime, string modules, string id, WorkspaceNoteDelete request, CancellationToken ct)
    {
        // The id is parsed before the transaction, so a malformed id fails without touching the
        // database.
        var number = NoteId(id);
        return MutateAsync(config, async (c, tx, info, t) =>
        {
            var (identity, role) = await WorkspaceIdentity(c, tx, info, request.Scope, t, false);
            // Only role 0 may delete; other roles get 403.
            if (role != 0) throw new ApiException(403, "note_read_only", "To konto może tylko przeglądać notatki.");
            await WorkspaceSchema(c, tx, info, "dk_notes", NoteFields, t, true);
            var table = Qualified(info.Database, "dk_notes");
            // FOR UPDATE holds the row until the transaction ends, so the note cannot change
            // between this revision check and the DELETE below.
            var lockRow = Command(c, tx, "SELECT SHA2(CONCAT_WS(':',id,IFNULL(modyf_time,''),IFNULL(SHA2(tytul,256),'NULL'),IFNULL(SHA2(tresc,256),'NULL')),256) FROM " + table + " WHERE id=@id AND add_id_users=@user FOR UPDATE");
            await using (var lockCommand = lockRow)
            {
                lockCommand.Parameters.AddWithValue("@id", number); lockCommand.Parameters.AddWithValue("@user", identity.User.Id);
                // A missing row, or one owned by another user, gives 404.
                var revision = await lockCommand.ExecuteScalarAsync(t) ?? throw NoteMissing();
                // The stored revision must equal the one the client received from
                // WorkspaceNotesAsync; any edit since then gives 409.
                if (SqlTextValue.Value(revision, "wartość tekstowa SQL", "database_text_encoding") != request.Revision) throw new ApiException(409, "note_changed", "Notatka zmieniła się. Odśwież listę przed usunięciem.");
            }
            // Verification runs for both confirmed and unconfirmed requests; an unconfirmed
            // request stops after it and returns false with nothing deleted.
            await SourceWorkspaceNoteDelete.VerifyAsync(runtime, modules, number.ToString(CultureInfo.InvariantCulture), request.Confirmed, t);
            if (!request.Confirmed) return false;
            var delete = Command(c, tx, "DELETE FROM " + table + " WHERE id=@id AND add_id_users=@user");
            await using var _2 = delete;
            delete.Parameters.AddWithValue("@id", number); delete.Parameters.AddWithValue("@user", identity.User.Id);
            // True only when exactly one row was removed.
            return await delete.ExecuteNonQueryAsync(t) == 1;
        }, true, ct);
    }

    /// <summary>
    /// NumberStyles.None allows digits only, so signs, spaces and separators are rejected, as are
    /// zero and values too large for long. "007" parses to 7; "+7" gives 400.
    /// </summary>
    private static long NoteId(string id)
    {
        if (!long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value <= 0) throw new ApiException(400, "note_id", "Podaj dodatni identyfikator notatki.");
        return value;
    }
    /// <summary>
    /// One 404 covers both a missing note and another user's note, so the response does not reveal
    /// which one it is.
    /// </summary>
    private static ApiException NoteMissing() => new(404, "note_missing", "Notatka nie istnieje lub należy do innego użytkownika.");

    // ── In-app notifications ─────────────────────────────────────────────

    private static long NotificationId(string id)
    {
        // Same parsing rules as NoteId, with a notification-specific error code.
        if (!long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value <= 0) throw new ApiException(400, "notification_id", "Podaj dodatni identyfikator powiadomienia.");
        return value;
    }

    /// <summary>
    /// Builds a SQL prefix expression. Because LEFT counts bytes on binary strings, binary columns
    /// get four times the count, the widest a utf8mb4 character can be. For example, ("tytul", 150)
    /// gives LEFT(tytul,IF(CHARSET(tytul)='binary',600,150)). The field name is concatenated as
    /// given.
    /// </summary>
    private static string NotificationPrefix(string field, int count) => "LEFT(" + field + ",IF(CHARSET(" + field + ")='binary'," + (count * 4).ToString(CultureInfo.InvariantCulture) + "," + count.ToString(CultureInfo.InvariantCulture) + "))";

    /// <summary>
    /// DateTime values are formatted; DBNull becomes ""; other values are decoded as text by
    /// SqlTextValue.
    /// </summary>
    private static string NotificationDate(object? value) => value is DateTime date ? date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : value is DBNull ? "" : SqlTextValue.Value(value, "wartość tekstowa SQL", "database_text_encoding");

    public Task<WorkspaceNotificationPage> WorkspaceNotificationsAsync(string scope, bool list = false, string? before = null, bool all = false, CancellationToken ct = default)
    {
        // No cursor means the first page. Otherwise the list holds only ids below the given one.
        var cursor = before is null ? 0L : NotificationId(before);
        return QueryAsync(async (c, tx, info, t) =>
        {
            var (identity, _) = await WorkspaceIdentity(c, tx, info, scope, t, false);
            await WorkspaceSchema(c, tx, info, "dk_messages", NotificationFields, t, false);
            // Exact unread count, not capped at the page size.
            var (unread, readThrough) = await ReadNotificationBadgeAsync(c, tx, info.Database, identity.User.Id, t);
            // Badge-only call: no rows and no next cursor.
            if (!list) return new WorkspaceNotificationPage(unread, Array.Empty<WorkspaceNotification>(), false, null!) { ReadThrough = readThrough };
            // By default only unread rows (st_o=0) are listed; `all` also includes read rows below
            // status 5. Newest ids come first, and 51 rows are fetched to detect more.
            var cmd = Command(c, tx, "SELECT id," + NotificationPrefix("tytul", 1000) + ",dt_n,st_o FROM " + Qualified(info.Database, "dk_messages") + " WHERE id_o=@uid AND notify=1 AND " + (all ? "st_o<5" : "st_o=0") + " AND id>0" + (cursor > 0 ? " AND id<@before" : "") + " ORDER BY id DESC LIMIT 51");
            await using var _1 = cmd;
            // @before is always bound, but it appears in the SQL only when the cursor is positive.
            cmd.Parameters.AddWithValue("@uid", identity.User.Id); cmd.Parameters.AddWithValue("@before", cursor);
            var items = new List<WorkspaceNotification>();
            await using var reader = await cmd.ExecuteReaderAsync(t);
            while (await reader.ReadAsync(t)) items.Add(new(Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture), PascalPlainHtml.Convert(AttachmentTextValue(reader, 1, 1000)), NotificationDate(reader.GetValue(2)), LoginText(reader.GetValue(3)) == "0"));
            var more = items.Count > 50;
            // After the extra row is removed, the next cursor is the id of the 50th item. For
            // example, a page of ids 200 down to 151 returns "151", and the following call lists
            // ids below 151.
            if (more) items.RemoveAt(50);
            return new WorkspaceNotificationPage(unread, items, more, more ? items[^1].Id : null) { ReadThrough = readThrough };
        }, ct);
    }

    /// <summary>Reads the unread notification count and the highest unread notification id in a single statement.</summary>
    private static async Task<WorkspaceNotificationBadge> ReadNotificationBadgeAsync(DbConnection connection, DbTransaction? transaction, string database, string userId, CancellationToken ct)
    {
        // An aggregate always yields exactly one row; MAX(id) is NULL when nothing is unread.
        var command = Command(connection, transaction, "SELECT COUNT(*), MAX(id) FROM " + Qualified(database, "dk_messages") + " WHERE id_o=@uid AND st_o=0 AND notify=1");
        await using var _ = command;
        command.Parameters.AddWithValue("@uid", userId);
        await using var reader = await command.ExecuteReaderAsync(ct);
        await reader.ReadAsync(ct);
        var unread = reader.GetInt64(0).ToString(CultureInfo.InvariantCulture);
        // ReadThrough is null when there are no unread notifications or the highest id is not
        // positive.
        string? readThrough = reader.IsDBNull(1) || reader.GetInt64(1) <= 0 ? null : reader.GetInt64(1).ToString(CultureInfo.InvariantCulture);
        return new WorkspaceNotificationBadge(unread, readThrough);
    }

    /// <summary>
    /// Opens one visible notification of the caller's, with the body cut to 65536 characters and
    /// cleaned by MailHtml.Clean.
    /// </summary>
    public Task<WorkspaceNotificationDetail> WorkspaceNotificationAsync(string scope, string id, CancellationToken ct = default)
    {
        var number = NotificationId(id);
        return QueryAsync(async (c, tx, info, t) =>
        {
            var (identity, _) = await WorkspaceIdentity(c, tx, info, scope, t, false);
            await WorkspaceSchema(c, tx, info, "dk_messages", NotificationFields, t, false);
            var cmd = Command(c, tx, "SELECT " + NotificationPrefix("tytul", 1000) + ",dt_n,st_o," + NotificationPrefix("tresc", 65536) + " FROM " + Qualified(info.Database, "dk_messages") + " WHERE id=@id AND id_o=@uid AND notify=1 AND st_o<5 LIMIT 1");
            await using var _1 = cmd;
            cmd.Parameters.AddWithValue("@id", number); cmd.Parameters.AddWithValue("@uid", identity.User.Id);
            await using var reader = await cmd.ExecuteReaderAsync(t);
            if (!await reader.ReadAsync(t)) throw NotificationMissing();
            return new WorkspaceNotificationDetail(number.ToString(CultureInfo.InvariantCulture), PascalPlainHtml.Convert(AttachmentTextValue(reader, 0, 1000)), NotificationDate(reader.GetValue(1)), LoginText(reader.GetValue(2)) == "0", MailHtml.Clean(AttachmentTextValue(reader, 3, 65536), true));
        }, ct);
    }

    /// <summary>
    /// Marks one notification as read and returns true whether or not its status actually changed.
    /// </summary>
    internal Task<bool> WorkspaceNotificationReadAsync(IConfiguration configuration, PascalRuntime runtime, string modules, string scope, string id, CancellationToken ct = default)
    {
        var number = NotificationId(id);
        return MutateAsync(configuration, async (c, tx, info, t) =>
        {
            var (identity, role) = await WorkspaceIdentity(c, tx, info, scope, t, false);
            if (role != 0) throw new ApiException(403, "notification_read_only", "Bieżące konto może przeglądać powiadomienia. Zmiana statusu wymaga prawa zapisu.");
            await WorkspaceSchema(c, tx, info, "dk_messages", NotificationFields, t, true);
            // The lock check accepts rows that are already read (st_o<5), so marking one twice
            // passes; the UPDATE then changes no rows.
            var row = Command(c, tx, "SELECT id FROM " + Qualified(info.Database, "dk_messages") + " WHERE id=@id AND id_o=@uid AND notify=1 AND st_o<5 FOR UPDATE");
            await using (var _1 = row) { row.Parameters.AddWithValue("@id", number); row.Parameters.AddWithValue("@uid", identity.User.Id); if (await row.ExecuteScalarAsync(t) is null) throw NotificationMissing(); }
            // Verification runs while the row lock is held and before any change.
            await SourceNotificationRead.VerifyAsync(runtime, modules, identity.User.Id, number.ToString(CultureInfo.InvariantCulture), t);
            // Moves status only from 0 to 1; other statuses stay as they are.
            var update = Command(c, tx, "UPDATE " + Qualified(info.Database, "dk_messages") + " SET st_o=1 WHERE id=@id AND id_o=@uid AND notify=1 AND st_o=0");
            await using var _2 = update; update.Parameters.AddWithValue("@id", number); update.Parameters.AddWithValue("@uid", identity.User.Id); await update.ExecuteNonQueryAsync(t); return true;
        }, true, ct);
    }

    /// <summary>
    /// Marks as read all unread notifications of the caller's up to a given id and returns how many
    /// rows changed.
    /// </summary>
    internal Task<int> WorkspaceNotificationsReadAllAsync(IConfiguration configuration, PascalRuntime runtime, string modules, string scope, string through, CancellationToken ct)
    {
        var last = NotificationId(through);
        return MutateAsync(configuration, async (c, tx, info, t) =>
        {
            var (identity, role) = await WorkspaceIdentity(c, tx, info, scope, t, false);
            if (role != 0) throw new ApiException(403, "notification_read_only", "Oznaczanie powiadomień wymaga prawa zapisu.");
            await WorkspaceSchema(c, tx, info, "dk_messages", NotificationFields, t, true);
            // A null notification id asks verification for the bulk case.
            await SourceNotificationRead.VerifyAsync(runtime, modules, identity.User.Id, null, t);
            // The id<=@last bound leaves notifications created after the client's snapshot unread.
            var update = Command(c, tx, "UPDATE " + Qualified(info.Database, "dk_messages") + " SET st_o=1 WHERE id_o=@uid AND notify=1 AND st_o=0 AND id>0 AND id<=@last");
            await using var _ = update; update.Parameters.AddWithValue("@uid", identity.User.Id); update.Parameters.AddWithValue("@last", last); return await update.ExecuteNonQueryAsync(t);
        }, true, ct);
    }

    private static ApiException NotificationMissing() => new(404, "notification_missing", "Powiadomienie nie istnieje, zostało usunięte lub należy do innego użytkownika.");

    // ── Work schedule ────────────────────────────────────────────────────

    internal Task<WorkScheduleYear> WorkspaceScheduleAsync(string scope, int year, CancellationToken ct)
    {
        // The year is checked before any database work.
        CheckScheduleYear(year);
        return QueryAsync(async (c, tx, info, t) =>
        {
            var (identity, role) = await WorkspaceIdentity(c, tx, info, scope, t, false);
            await WorkspaceSchema(c, tx, info, ScheduleTable, ScheduleFields, t, false);
            // Editing needs the write role, a licence that is not read-only and write permission.
            var canSave = role == 0 && (_licenses is null || !(await _licenses.StatusAsync(t)).ReadOnly);
            if (canSave)
            {
                // A failed write-permission check only turns off editing; the schedule is still
                // returned for reading.
                try { RequireWritePermission(_schemaConfiguration, info, true); }
                catch (ApiException) { canSave = false; }
            }
            return await ReadSchedule(c, tx, info, year, identity.User.Id, canSave, false, t);
        }, ct);
    }
}
