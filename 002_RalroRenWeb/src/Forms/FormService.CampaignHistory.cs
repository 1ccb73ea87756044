/*
 * Loads a call-centre scenario's step tree and a contact's history entries for the domain service.
 * The step loader reads the tree one level at a time, passing each level's keys in as the parent
 * filter for the next query, and enforces a step limit and a depth limit. The history loader
 * checks permissions first. It then returns either one entry's description for the editor, or a
 * keyset-paged list of entries with the create and print flags.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using MimeKit;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Mail;
using RalroRen.Web.Navigation;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms;

    /// <summary>Usługa domenowa Formularze.</summary>
    public sealed partial class FormService
    {
        /// <summary>Wczytuje drzewo kroków scenariusza poziomami, pilnując limitu kroków i głębokości.</summary>
        private async Task<Dictionary<string, CallCenterStep>> Steps(DbConnection c, DbTransaction tx, string table, string id, bool lockRows = false, CancellationToken ct = default)
        {
            var result = new Dictionary<string, CallCenterStep>(StringComparer.Ordinal); var parents = Array.Empty<string>();
            // Depth 0 holds the rows tied to the scenario. Depths 1 to 31 are descendants. Any row
            // still found at depth 32 fails the depth limit.
            for (var depth = 0; depth <= 32; depth++)
            {
                // Only the root level matches on id_scen. Deeper rows must have no scenario of
                // their own and a parent among the previous level's keys, bound as @p0, @p1 and so
                // on. The loop breaks as soon as a level finds nothing, so the IN list is never
                // empty here.
                var parentFilter = depth is 0 ? "id_scen=@scenario" : "COALESCE(id_scen,0)=0 AND parent IN (" + string.Join(',', parents.Select((_, index) => "@p" + index)) + ")";
                // The LIMIT shrinks as steps accumulate, so the query never reads past 501 steps
                // in total. One extra row is enough to detect an overflow without reading the
                // whole table. With lockRows set, the rows are locked for the rest of the
                // transaction.
                await using var cmd = DatabaseSession.Command(c, tx, $"SELECT id,parent,kolejnosc,tytul FROM {table} WHERE {parentFilter} LIMIT {501 - result.Count}" + (lockRows ? " FOR UPDATE" : ""));
                BusinessDb.AddWithValue(cmd.Parameters, "@scenario", id); for (var index = 0; index < parents.Length; index++) BusinessDb.AddWithValue(cmd.Parameters, "@p" + index, parents[index]);
                var child = new List<string>(); await using var r = await cmd.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct))
                {
                    // A NULL parent is read as "0".
                    var key = SqlTextValue.Value(r.GetValue(0), "wartość tekstowa SQL", "database_text_encoding"); var parent = r.IsDBNull(1) ? "0" : SqlTextValue.Value(r.GetValue(1), "wartość tekstowa SQL", "database_text_encoding");
                    // A key that fails physical validation, or that appeared on an earlier level
                    // or row, rejects the whole tree with 422.
                    if (!SourceListRow.ValidPhysical(key) || !result.TryAdd(key, new CallCenterStep(key, parent, r.IsDBNull(2) ? 0 : r.GetInt32(2), SqlTextValue.Value(r.GetValue(3), "wartość tekstowa SQL", "database_text_encoding")))) throw new ApiException(422, "scenario_step_tree", "Drzewo scenariusza zawiera niepoprawny lub powtórzony klucz kroku."); child.Add(key);
                }
                // This step runs after each level has been read. It fails when the total exceeds
                // the limit, or when depth 32 still produced rows. Otherwise the current level's
                // keys become the next level's parents.
                if (result.Count > CallCenterStepLimit || depth == 32 && child.Count > 0) throw new ApiException(422, "scenario_step_limit", "Scenariusz przekracza limit 500 kroków lub 32 poziomów."); if (child.Count == 0) break; parents = child.ToArray();
            }
            // The parent check runs only after the whole tree is loaded, so every parent key is
            // already available to it.
            foreach (var step in result.Values) CheckCallCenterParent(result, step.Id, step.Parent); return result;
        }
        /// <summary>Czyta wskazaną pozycję historii kontaktu albo stronę listy historii kontaktu.</summary>
        private async Task<CallCenterCampaignResult> LoadCampaignHistoryEntry(string module, CallCenterCampaignRequest request, DbConnection c, DbTransaction tx, ConnectionInfo info, string title, string contact, CancellationToken ct)
        {
            // Read access is checked with scope 6 before either branch runs. A branch-limited read
            // session gets 403.
            var definition = CampaignHistoryQuery(module); if (!PascalPermissionScope.Check(6, CampaignHistory, "0") || _database.IsBranchLimitedRead(tx)) throw new ApiException(403, "campaign_history_scope", "Bieżące konto nie ma dostępu do historii tego kontaktu."); var database = DatabaseSession.Identifier(info.Database); var table = database + ".dk_historia";
            var entry = request.HistoryEntry; if (entry is not null)
            {
                // The edit and delete flags need both an allowed action in the module's query
                // definition and a permission check on this entry.
                var canEdit = CampaignHistoryAction(definition, "edit") && PascalPermissionScope.Check(2, CampaignHistory, entry); var canDelete = CampaignHistoryAction(definition, "delete") && PascalPermissionScope.Check(3, CampaignHistory, entry);
                // The description is returned as NULL when it is over 240 000 bytes, which is 60
                // 000 four-byte utf8mb4 characters. Its byte length is still returned, so the size
                // can be rejected without loading the text.
                await using var read = DatabaseSession.Command(c, tx, $"SELECT CASE WHEN OCTET_LENGTH(h.opis)>240000 THEN NULL ELSE h.opis END, OCTET_LENGTH(h.opis) FROM {table} h WHERE {"h.d_id=@contact AND h.id>0 AND COALESCE(h.row_status,0)>=0"} AND h.id=@entry");
                BusinessDb.AddWithValue(read.Parameters, "@contact", contact); BusinessDb.AddWithValue(read.Parameters, "@entry", entry); await using var row = await read.ExecuteReaderAsync(ct);
                if (!await row.ReadAsync(ct)) throw new ApiException(404, "campaign_history_missing", "Pozycja historii nie należy do bieżącego kontaktu lub została usunięta.");
                // Example: 250 000 bytes fails on the byte check, while 50 000 two-byte characters
                // (100 000 bytes) pass.
                var history = SqlTextValue.Value(row.GetValue(0), "wartość tekstowa SQL", "database_text_encoding"); if (!row.IsDBNull(1) && row.GetInt64(1) > 240_000 || history.Length > 60_000) throw new ApiException(422, "campaign_history_size", "Opis historii kontaktu przekracza 60 000 znaków.");
                return new CallCenterCampaignResult(title, null, null, null, null, null, null, null, MailHtml.ForEditor(history), null, null, null, null, null, false, null, false, canEdit, canDelete, false, null, null, null);
            }
            var canCreate = CampaignHistoryAction(definition, "add") && PascalPermissionScope.Check(1, CampaignHistory, "0"); var canPrint = CampaignHistoryAction(definition, "print") && PascalPermissionScope.Check(6, CampaignHistory, "0"); await _database.RequireTableAllowedAsync("dk_users", ct);
            // The author falls back from the trimmed full name, to the login, to the numeric user
            // id. Titles are cut to 250 characters.
            await using var cmd = DatabaseSession.Command(c, tx, "SELECT h.id,h.data_kontaktu, COALESCE(NULLIF(TRIM(CONCAT_WS(' ',u.imie,u.nazwisko)),''),u.login,CAST(h.add_id_users AS CHAR)),"
                + $" LEFT(CONVERT(h.tytul USING utf8mb4),250) FROM {table} h LEFT JOIN {database}.dk_users u ON u.id=h.add_id_users"
                + " WHERE h.d_id=@contact AND h.id>0 AND COALESCE(h.row_status,0)>=0" + (request.After is null ? "" : " AND h.id<@after") + $" ORDER BY h.id DESC LIMIT {31}");
            BusinessDb.AddWithValue(cmd.Parameters, "@contact", contact); if (request.After is not null) BusinessDb.AddWithValue(cmd.Parameters, "@after", request.After);
            var rows = new List<CallCenterHistoryEntry>(); await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) rows.Add(new CallCenterHistoryEntry(SqlTextValue.Value(r.GetValue(0), "wartość tekstowa SQL", "database_text_encoding"), StoredValue(r, 1) ?? "", SqlTextValue.Value(r.GetValue(2), "wartość tekstowa SQL", "database_text_encoding"), SqlTextValue.Value(r.GetValue(3), "wartość tekstowa SQL", "database_text_encoding")));
            // Up to 31 rows are read so the code can tell whether another page exists. Example:
            // ids 100 down to 70 give next = 71. The page shows 100 to 71, and the next request
            // (id < 71) starts at 70.
            var next = rows.Count > 30 ? rows[29].Id : null; if (next is not null) rows.RemoveAt(30);
            return new CallCenterCampaignResult(title, null, next, null, null, null, null, rows, null, null, null, null, null, null, false, null, canCreate, false, false, canPrint, null, null, null);
        }
    }
