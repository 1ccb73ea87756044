/*
 * Covers several data paths on the session. It maps gallery rows from a reader and forwards global
 * search to the query runner. It imports Google Calendar events into the planner table after
 * permission and schema checks: it locks the user row, loads linked rows in chunks, then inserts,
 * updates, skips or counts a conflict for each event. It keeps a queue of deletion markers that is
 * filled, listed, rechecked against the planner and then cleared. It also creates the Google
 * contacts store table when the catalog lacks it.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Web;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using FluentFTP;
using MailKit;
using MailKit.Search;
using MailKit.Net.Smtp;
using MailKit.Security;
using RalroRen.Web.Attachments;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Integrations;
using RalroRen.Web.Licensing;
using RalroRen.Web.Mail;
using RalroRen.Web.Navigation;
using RalroRen.Web.Database.Providers;
using MySqlConnector;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Database
{
    public sealed partial class DatabaseSession : IAsyncDisposable
    {
        /// <summary>
        /// Reads fixed column positions 0 to 12. Columns 6 and 7 become booleans when nonzero, and
        /// column 12 becomes the optional creation time.
        /// </summary>
        private static GalleryItem GalleryRow(DbDataReader r)
        {
            // A database null arrives as DBNull, whose ToString is empty, so null columns read as
            // "".
            string Text(int column) => r.GetValue(column)?.ToString() ?? "";

            string file = Text(2);
            // The thumb key is the uppercase hex SHA-256 of a JSON array of the text of columns 0
            // to 11. A change in any of those columns gives a different 64-character key.
            string thumb = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                JsonSerializer.Serialize(Enumerable.Range(0, 12).Select(Text)))));
            // A DateTime value is taken as UTC. Any other value is read as Unix seconds, accepted
            // only from 1 up to 253402300799, the last second DateTimeOffset can hold. Zero,
            // negative, non-numeric or out-of-range values give a null CreatedAt.
            DateTimeOffset? byId = r.IsDBNull(12) ? null :
                r.GetValue(12) is DateTime dt ? new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc)) :
                long.TryParse(Text(12), out long seconds) && seconds > 0 && seconds <= 253402300799
                    ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;
            string details = Text(3);
            // Details longer than 8000 UTF-16 chars are cut and flagged as partial. For example,
            // 9000 chars become 8000, or 7999 when char 7999 opens a surrogate pair, so the pair
            // is never split.
            bool partial = details.Length > 8000;
            if (partial)
            {
                details = details[..(char.IsHighSurrogate(details[7999]) ? 7999 : 8000)];
            }
            return new GalleryItem(Text(0), Text(1), file, details,
                Text(4), r.GetInt32(5), r.GetInt32(6) != 0,
                r.GetInt32(7) != 0, r.GetInt32(8), thumb, partial)
            { CreatedAt = byId };
        }

        /// <summary>
        /// All filters pass unchanged to SearchGlobalCoreAsync. QueryAsync supplies the connection,
        /// transaction, connection info and token.
        /// </summary>
        internal Task<GlobalSearchBatch> SearchGlobalRecordsAsync(string owner, string query,
            Func<GlobalSearchTable, string, XmlForm> resolve, CancellationToken ct,
            GlobalSearchRow? expected = null, GlobalSearchTable? only = null,
            string? selectedId = null, NavigationItem? origin = null)
        {
            return QueryAsync((c, tx, info, token) => SearchGlobalCoreAsync(
                c, tx, info, owner, query, resolve, token, expected, only, selectedId, origin), ct);
        }

        /// <summary>
        /// Only these three error codes count as a denial of a searched table.
        /// </summary>
        private static bool SearchTableDenied(ApiException error) => error.Code is
            "module_access_denied" or "program_table_restricted" or "table_read_forbidden";

        /// <summary>
        /// Runs the gate that must pass before any calendar write. The license must be usable and
        /// writable, and an application session must exist. Write permission is then checked. The
        /// business identity must return rights 0 and the policy must allow both Add and Edit on
        /// the planner. Finally the planner schema must provide the Google fields.
        /// </summary>
        internal async Task RequireGoogleCalendarImportAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info,
            LicenseStatus? license, CancellationToken ct)
        {
            ApplicationLoginResult? session;
            // The property pattern also fails on a null license. The session is captured here so
            // later steps use the same instance.
            if (license is not { CanUse: true, ReadOnly: false } ||
                (session = _applicationSession) == null)
            {
                throw CalendarImportDenied();
            }

            RequireWritePermission(_schemaConfiguration, info, true);
            int rights = await RequireBusinessReadIdentityAsync(c, tx, info.Database, session.User.Id, ct);
            // Any nonzero rights value is rejected before the policy is even consulted.
            if (rights != 0 || !LegacyPermissionPolicy.Allows(rights, GooglePlanner, LegacyPermissionOperation.Add, true,
                    Array.Empty<LegacyTablePermission>(), false, false, false) ||
                !LegacyPermissionPolicy.Allows(rights, GooglePlanner, LegacyPermissionOperation.Edit, true,
                    Array.Empty<LegacyTablePermission>(), false, false, false))
            {
                throw CalendarImportDenied();
            }

            await WorkspaceSchema(c, tx, info, GooglePlanner, GooglePlannerFields, ct, true);
        }

        /// <summary>
        /// Returns counts of added, updated and conflicting events. Events that are unchanged or
        /// older are counted in none of them.
        /// </summary>
        internal async Task<GoogleCalendarImportCount> ImportGoogleCalendarAsync(DbConnection c, DbTransaction? tx,
            ConnectionInfo info, FormSessionScope scope, LicenseStatus license,
            IReadOnlyList<GoogleCalendarEvent> events, CancellationToken ct)
        {
            await RequireGoogleCalendarImportAsync(c, tx, info, license, ct);
            // Permission checks run first, so an empty list still fails for a user without access.
            if (events.Count == 0)
            {
                return new GoogleCalendarImportCount(0, 0, 0);
            }

            Dictionary<string, UtilityColumn> schema = await ReadUtilityColumnsAsync(
                c, tx, info.Database, GooglePlanner, ct);
            // Both creation and modification times must be datetime or timestamp columns.
            // Otherwise the primary key is not read and the import is refused.
            string time = schema["modyf_time"].Type;
            bool timeFields = time is "datetime" or "timestamp" &&
                schema["add_time"].Type is "datetime" or "timestamp";
            IReadOnlyList<string> key = timeFields ? await ReadPrimaryKeyAsync(
                c, tx, info.Database, GooglePlanner, ct) : [];
            // The primary key must be exactly the single column id, because updates address rows
            // by id.
            if (!timeFields || !key.SequenceEqual(["id"]))
            {
                throw new ApiException(422, "google_calendar_schema",
                    "Zadania wymagają klucza ID oraz zgodnych pól dat utworzenia i modyfikacji.");
            }

            ApplicationIdentity actor = _applicationSession!.User;
            string table = Qualified(info.Database, GooglePlanner);
            string branch = scope.BranchId ?? "0";
            // FOR UPDATE locks the importing user's row until the transaction ends, so two imports
            // for the same user wait on each other. A missing user row is treated as denied.
            await using (DbCommand guard = Command(c, tx,
                $"SELECT id FROM {Qualified(info.Database, "dk_users")} WHERE id=@user FOR UPDATE"))
            {
                BusinessDb.AddWithValue(guard.Parameters, "@user", scope.UserId);
                if (await guard.ExecuteScalarAsync(ct) == null)
                {
                    throw CalendarImportDenied();
                }
            }

            // Every event is treated as coming from the first event's calendar. Lengths are
            // counted in Unicode scalar values: 120 for the calendar id and 250 for any event id.
            string calendar = events[0].CalendarId;
            if (calendar.EnumerateRunes().Count() > 120 || events.Any(e => e.Id.EnumerateRunes().Count() > 250))
            {
                throw new ApiException(422, "google_calendar_identity",
                    "Identyfikator Google przekracza długość pola zadania.");
            }

            // Maps each event id to every planner row of this user and branch carrying that gid,
            // so duplicates can be detected.
            var linked = new Dictionary<string, List<(string Id, string Calendar, DateTime? Modified, bool Deleted)>>(StringComparer.Ordinal);
            // Without a visdel column no row counts as deleted.
            string deletedField = schema.ContainsKey("visdel") ? "COALESCE(visdel,0)" : "0";
            // Queries run in chunks of 200 to keep the IN list bounded. For example, 450 events
            // need three queries of 200, 200 and 50 parameters.
            foreach (GoogleCalendarEvent[] chunk in events.Chunk(200))
            {
                string names = string.Join(',', chunk.Select((_, i) => "@g" + i));
                await using DbCommand query = Command(c, tx,
                    $"SELECT id,gid,gcid,modyf_time,{deletedField} FROM {table} " +
                    $"WHERE add_id_users=@user AND id_oddzial=@branch AND gid IN ({names}) FOR UPDATE");
                BusinessDb.AddWithValue(query.Parameters, "@user", scope.UserId);
                BusinessDb.AddWithValue(query.Parameters, "@branch", branch);
                for (int i = 0; i < chunk.Length; i++)
                {
                    BusinessDb.AddWithValue(query.Parameters, "@g" + i, chunk[i].Id);
                }

                // The SQL IN follows the column collation and may match ids that differ only in
                // case. This ordinal set keeps only exact matches.
                HashSet<string> exactIds = [.. chunk.Select(e => e.Id)];
                await using DbDataReader reader = await query.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    string eventId = SqlTextValue.Value(reader.GetValue(1), "dk_planner.gid", "google_calendar_identity");
                    string eventCalendar = SqlTextValue.Value(reader.GetValue(2), "dk_planner.gcid", "google_calendar_identity");
                    // Rows linked to another calendar are ignored. An empty gcid or "primary" is
                    // still accepted as a possible match.
                    if (!exactIds.Contains(eventId) || (eventCalendar != calendar &&
                        eventCalendar is not ("" or "primary")))
                    {
                        continue;
                    }

                    if (!linked.TryGetValue(eventId, out var matches))
                    {
                        linked.Add(eventId, matches = []);
                    }

                    // An invalid MySQL zero date gives null. Such a row has no stored version and
                    // is always updated.
                    DateTime? modified = reader.GetValue(3) switch
                    {
                        DateTime value => value,
                        MySqlDateTime value when value.IsValidDateTime => value.GetDateTime(),
                        _ => null
                    };
                    matches.Add((Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture)!,
                        eventCalendar, modified, Convert.ToInt32(reader.GetValue(4), CultureInfo.InvariantCulture) != 0));
                }
            }

            int added = 0;
            int updated = 0;
            int conflicts = 0;
            long? audit = await LegacyRecordAudit.CaptureAsync(c, tx, info.Database, false, ct);
            // A date column gets the local date and time, an integer column Unix seconds.
            object BoundDate(string column, DateTime local, long unix) =>
                schema[column].Type.Contains("int", StringComparison.OrdinalIgnoreCase) ? unix : local;
            foreach (GoogleCalendarEvent item in events)
            {
                // The Google update time is converted to server local time and truncated to whole
                // seconds, for example 10:15:30.750 to 10:15:30, so it compares evenly with the
                // stored value.
                DateTime version = TimeZoneInfo.ConvertTime(item.Updated, TimeZoneInfo.Local).DateTime;
                version = version.AddTicks(-version.Ticks % TimeSpan.TicksPerSecond);
                List<(string Id, string Calendar, DateTime? Modified, bool Deleted)>? matches =
                    linked.GetValueOrDefault(item.Id);
                // A conflict is counted and skipped in three cases: more than one linked row, a
                // single row linked through "" or "primary" instead of this calendar, or a row
                // marked deleted.
                if (matches is { Count: > 0 } &&
                    (matches.Count != 1 || matches[0].Calendar != calendar || matches[0].Deleted))
                {
                    conflicts = checked(conflicts + 1);
                    continue;
                }

                // A stored version equal to or newer than Google's means nothing changed, so the
                // event is skipped without counting.
                if (matches is { Count: 1 } && matches[0].Modified is { } stored && stored >= version)
                {
                    continue;
                }

                // These values are shared by insert and update. An empty summary falls back to a
                // fixed title, and titles are cut to 250 runes.
                Dictionary<string, object?> values = new()
                {
                    ["tytul"] = LimitGoogleText(item.Summary.Length > 0 ? item.Summary : "Zdarzenie z Kalendarza Google", 250),
                    ["opis"] = MailHtml.Clean(item.Description),
                    ["caly_dzien"] = item.AllDay ? 1 : 0,
                    ["termin_start"] = BoundDate("termin_start", item.Start, item.StartUnix),
                    ["termin_koniec"] = BoundDate("termin_koniec", item.End, item.EndUnix),
                    ["modyf_time"] = version,
                    ["modyf_id_users"] = scope.UserId
                };
                // Optional columns are written only when the planner table has them.
                if (schema.ContainsKey("data_od"))
                {
                    values["data_od"] = BoundDate("data_od", item.Start, item.StartUnix);
                }

                if (schema.ContainsKey("data_do"))
                {
                    values["data_do"] = BoundDate("data_do", item.End, item.EndUnix);
                }

                if (schema.ContainsKey("glocal"))
                {
                    values["glocal"] = LimitGoogleText(item.Location, 110);
                }

                if (schema.ContainsKey("gcolor"))
                {
                    // Only colors 1 to 11 are kept. For example, "12" or "abc" both store 0.
                    values["gcolor"] = int.TryParse(item.Color, out int color) && color is >= 1 and <= 11 ? color : 0;
                }

                if (schema.ContainsKey("gvis"))
                {
                    // public maps to 1, private to 2, and any other visibility, including default,
                    // to 0.
                    values["gvis"] = item.Visibility switch
                    {
                        "public" => 1,
                        "private" => 2,
                        _ => 0
                    };
                }

                // No linked row means a new record. Only here are the link fields, branch,
                // creation time and owner columns set; add_id_users and id_opiekun both get the
                // user.
                if (matches is not { Count: 1 })
                {
                    values["gid"] = item.Id;
                    values["gcid"] = calendar;
                    values["id_oddzial"] = branch;
                    values["add_time"] = DateTime.Now;
                    values["add_id_users"] = values["id_opiekun"] = scope.UserId;
                    if (schema.ContainsKey("id_zlecajacy"))
                    {
                        values["id_zlecajacy"] = scope.UserId;
                    }

                    await WorkspaceInsert(c, tx, info, GooglePlanner, values, ct);
                    added = checked(added + 1);
                    continue;
                }

                string recordId = matches[0].Id;
                // Builds a SET list with positional parameters, for example tytul=@v0,opis=@v1. It
                // relies on values.Keys and values.Values enumerating in the same order.
                string sql = string.Join(',', values.Keys.Select((name, i) => Identifier(name) + "=@v" + i));
                await using DbCommand update = Command(c, tx, $"UPDATE {table} SET {sql} WHERE id=@id");
                BusinessDb.AddWithValue(update.Parameters, "@id", recordId);
                int parameter = 0;
                foreach (object? value in values.Values)
                {
                    // A null value is sent as DBNull, so the column is set to SQL NULL.
                    BusinessDb.AddWithValue(update.Parameters, "@v" + parameter++, value ?? DBNull.Value);
                }

                await update.ExecuteNonQueryAsync(ct);
                // Each update writes an audit entry against the snapshot captured once before the
                // loop.
                await LegacyRecordAudit.RecordAsync(c, tx, info.Database, audit, actor, scope.BranchId,
                    GooglePlanner, recordId, "default", false, true, ct);
                updated = checked(updated + 1);
            }

            return new GoogleCalendarImportCount(added, updated, conflicts);
        }

        /// <summary>
        /// Truncates by runes, so a surrogate pair is never split. A 300-rune title keeps its first
        /// 250 runes.
        /// </summary>
        private static string LimitGoogleText(string value, int length) =>
            string.Concat(value.EnumerateRunes().Take(length).Select(rune => rune.ToString()));

        private static ApiException CalendarImportDenied() => new(403,
            "google_calendar_import_restricted",
            "Brak prawa dodawania lub edycji w tabeli zadań. Synchronizacji nie uruchomiono.");

        /// <summary>
        /// Inserts a marker row with action 2. cal_id holds the marker and rec_id the owner. It
        /// runs in the caller's connection and transaction and does no authorization of its own.
        /// </summary>
        internal async Task QueueGoogleDeletionAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info,
            string owner, string marker, CancellationToken ct)
        {
            await WorkspaceSchema(c, tx, info, GoogleDeleteTable,
                ["tablename", "cal_id", "rec_id", "action"], ct, true);
            await using DbCommand cmd = Command(c, tx,
                $"INSERT INTO {Qualified(info.Database, GoogleDeleteTable)} " +
                $"(tablename,cal_id,rec_id,action) VALUES (@name,@marker,@owner,2)");
            AddDeleteMarkerParameters(cmd, owner, marker);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        /// <summary>
        /// Returns up to 50 markers for the owner in id order, optionally limited to the given
        /// keys. The result is used to find pending deletions.
        /// </summary>
        internal Task<IReadOnlyList<string>> GoogleDeletionMarkersAsync(FormSessionScope scope, string owner,
            IReadOnlyList<string>? only, CancellationToken ct) => QueryAsync(async (c, tx, info, token) =>
        {
            await AuthorizeGoogleDeletionQueue(c, tx, info, scope, token);
            await WorkspaceSchema(c, tx, info, GoogleDeleteTable,
                ["id", "tablename", "cal_id", "rec_id", "action"], token);
            string keys = only == null ? "" : " AND cal_id IN (" +
                string.Join(',', only.Select((_, index) => "@key" + index)) + ")";
            await using DbCommand cmd = Command(c, tx,
                $"SELECT cal_id FROM {Qualified(info.Database, GoogleDeleteTable)} " +
                $"WHERE tablename=@name AND rec_id=@owner AND action=2{keys} ORDER BY id LIMIT 50");
            AddDeleteMarkerParameters(cmd, owner);
            if (only != null)
            {
                for (int i = 0; i < only.Count; i++)
                {
                    BusinessDb.AddWithValue(cmd.Parameters, "@key" + i, only[i]);
                }
            }

            List<string> markers = new();
            await using DbDataReader rows = await cmd.ExecuteReaderAsync(token);
            while (await rows.ReadAsync(token))
            {
                // Only canonical 32-char GUIDs in N format are kept. Because ToString("N") is
                // lowercase, the round-trip comparison also drops uppercase spellings that
                // TryParseExact would accept.
                string value = SqlTextValue.Value(rows.GetValue(0), "wartość tekstowa SQL", "database_text_encoding");
                if (Guid.TryParseExact(value, "N", out Guid marker) && value == marker.ToString("N"))
                {
                    markers.Add(value);
                }
            }

            return (IReadOnlyList<string>)markers.Distinct(StringComparer.Ordinal).ToArray();
        }, ct);

        /// <summary>
        /// Returns true only when no live planner row (row_status not -2) still has the target id,
        /// or the same event id in this calendar or in an empty or "primary" calendar.
        /// </summary>
        internal Task<bool> GoogleDeletionStillAppliesAsync(FormSessionScope scope, GoogleCalendarDeleteTarget target,
            CancellationToken ct) => QueryAsync(async (c, tx, info, token) =>
        {
            await AuthorizeGoogleDeletionQueue(c, tx, info, scope, token);
            await WorkspaceSchema(c, tx, info, GooglePlanner, ["id", "row_status", "gid", "gcid"], token);
            await using DbCommand cmd = Command(c, tx,
                $"SELECT COUNT(*) FROM {Qualified(info.Database, GooglePlanner)} " +
                "WHERE COALESCE(row_status,0)<>-2 AND (id=@id OR (gid=@event AND BINARY gid=BINARY @event AND " +
                "(BINARY gcid=BINARY @calendar OR COALESCE(gcid,'') IN ('','primary'))))");
            BusinessDb.AddWithValue(cmd.Parameters, "@id", target.RecordId);
            BusinessDb.AddWithValue(cmd.Parameters, "@event", target.EventId);
            BusinessDb.AddWithValue(cmd.Parameters, "@calendar", target.CalendarId);
            object? matches = await cmd.ExecuteScalarAsync(token);
            return Convert.ToInt64(matches, CultureInfo.InvariantCulture) == 0;
        }, ct);

        /// <summary>
        /// Removes the owner's marker and reports whether a row was deleted. It returns false when
        /// the marker is already gone.
        /// </summary>
        internal Task<bool> CompleteGoogleDeletionAsync(IConfiguration configuration, FormSessionScope scope,
            string owner, string marker, CancellationToken ct) =>
            MutateAsync(configuration, async (c, tx, info, token) =>
        {
            await AuthorizeGoogleDeletionQueue(c, tx, info, scope, token);
            await WorkspaceSchema(c, tx, info, GoogleDeleteTable,
                ["tablename", "cal_id", "rec_id", "action"], token, true);
            await using DbCommand cmd = Command(c, tx,
                $"DELETE FROM {Qualified(info.Database, GoogleDeleteTable)} " +
                $"WHERE tablename=@name AND rec_id=@owner AND cal_id=@marker AND action=2");
            AddDeleteMarkerParameters(cmd, owner, marker);
            int removed = await cmd.ExecuteNonQueryAsync(token);
            return removed > 0;
        }, true, ct);

        /// <summary>
        /// Shared by every deletion-queue reader and writer. The form scope must be valid, the
        /// module must be 02_zaplanowane_zadania, permission 3 must hold on the planner, and the
        /// planner table must be allowed.
        /// </summary>
        private async Task AuthorizeGoogleDeletionQueue(DbConnection c, DbTransaction? tx, ConnectionInfo info,
            FormSessionScope scope, CancellationToken ct)
        {
            await RequireFormScopeAsync(c, tx, info, scope.Module, scope.FormKey, scope.RecordId, scope, ct);
            if (scope.Module != "02_zaplanowane_zadania" || !await CheckPascalPermissionAsync(
                    c, tx, info, 3, GooglePlanner, "0", ct))
            {
                throw new ApiException(403, "google_calendar_delete_access",
                    "Bieżący użytkownik nie ma uprawnień do usuwania zadań.");
            }

            await RequireTableAllowedAsync(GooglePlanner, ct, true);
        }

        private static void AddDeleteMarkerParameters(DbCommand command, string owner, string? marker = null)
        {
            BusinessDb.AddWithValue(command.Parameters, "@name", GoogleDeleteQueue);
            BusinessDb.AddWithValue(command.Parameters, "@owner", owner);
            if (marker != null)
            {
                BusinessDb.AddWithValue(command.Parameters, "@marker", marker);
            }
        }

        /// <summary>
        /// A query first checks the catalog for the contacts store. Only when it is absent does a
        /// separate administration operation create it on the same connection id.
        /// </summary>
        internal async Task PrepareGoogleContactsAsync(IConfiguration configuration, FormSessionScope scope,
            CancellationToken ct)
        {
            var (connectionId, exists) = await AdministrationQueryAsync(null, async (c, tx, info, token) =>
            {
                RequireContactsSession(info, scope);
                await ContactsRecordSchemaAsync(c, tx, info, token);
                string id = AdministrationConnectionId(info);
                IReadOnlyList<TableInfo> tables = await ReadCatalogAsync(c, tx, info.Database, token);
                return (id, tables.Any(table => table.Name == GoogleContactsStore));
            }, ct);
            if (exists)
            {
                return;
            }

            // The contacts session is checked again because this runs as a separate operation. IF
            // NOT EXISTS covers a creation made between the check and this call.
            await AdministrationOperationAsync(configuration, connectionId, true, async (c, info, token) =>
            {
                RequireContactsSession(info, scope);
                // Rows are keyed by account_key and contact_key. The binary ascii collations make
                // key and hash comparisons case-sensitive.
                await using DbCommand create = Command(c, null, "CREATE TABLE IF NOT EXISTS " +
                    Qualified(info.Database, GoogleContactsStore) + " (\n" +
                    "    account_key CHAR(64) CHARACTER SET ascii COLLATE ascii_bin NOT NULL,\n" +
                    "    contact_key VARCHAR(64) CHARACTER SET ascii COLLATE ascii_bin NOT NULL,\n" +
                    "    record_id BIGINT NULL,\n" +
                    "    resource_name VARCHAR(250) CHARACTER SET ascii COLLATE ascii_bin NULL,\n" +
                    "    local_hash CHAR(64) CHARACTER SET ascii COLLATE ascii_bin NULL,\n" +
                    "    local_fields VARCHAR(704) CHARACTER SET ascii COLLATE ascii_bin NULL,\n" +
                    "    remote_hash CHAR(64) CHARACTER SET ascii COLLATE ascii_bin NULL,\n" +
                    "    prior_etag VARCHAR(250) CHARACTER SET utf8mb4 COLLATE utf8mb4_bin NULL,\n" +
                    "    removed TINYINT NOT NULL DEFAULT 0,\n" +
                    "    sync_cursor TEXT NULL,\n" +
                    "    PRIMARY KEY (account_key, contact_key)\n" +
                    ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4");
                await create.ExecuteNonQueryAsync(token);
                return true;
            }, ct);
        }
    }
}
