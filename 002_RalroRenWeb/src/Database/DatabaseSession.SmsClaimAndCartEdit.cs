/*
 * Claims one queued outbound SMS for sending and applies a quantity change or deletion to one line
 * of the signed-in user's draft cart. The claim locks the row, checks its fields and then moves
 * its status from queued to sending. The cart edit checks the line's version against the caller's
 * copy. It then rewrites only the columns the table actually has and writes an audit record around
 * the change.
 */
using System.Data.Common;
using System.Globalization;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Tools;


namespace RalroRen.Web.Database
{
    public sealed partial class DatabaseSession : IAsyncDisposable
    {
        internal async Task<SourceSmsClaim?> ClaimSourceSmsAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, IConfiguration configuration, string? scope, long id, CancellationToken token)
        {
            await RequireOutbound(c, tx, info, configuration, scope, token, false);
            Dictionary<string, UtilityColumn> schema = await WorkspaceSchema(c, tx, info, "dk_sms", SourceSmsFields, token, true);
            OutboundSms meta = await OutboundSmsSettings(c, tx, info, token);
            string qualified = Qualified(info.Database, "dk_sms");
            // FOR UPDATE locks the matched row until the transaction ends, so another claimer of
            // the same id waits instead of reading it at the same time.
            await using DbCommand due = Command(c, tx, $"SELECT telefon,tresc,nadawca,typ FROM {qualified} WHERE id=@id AND status=@queued AND {SmsDue} FOR UPDATE");
            SourceSmsClock(due, schema);
            due.Parameters.AddWithValue("@id", id);
            due.Parameters.AddWithValue("@queued", "md:queued");
            string telephone, message, sender;
            int type;
            await using (var reader = await due.ExecuteReaderAsync(token))
            {
                // A missing row, or one that is not queued or not yet due, gives null and changes
                // nothing.
                if (!await reader.ReadAsync(token)) return null;
                (telephone, message, sender, type) = (LoginText(reader[0]), LoginText(reader[1]), LoginText(reader[2]), int.TryParse(LoginText(reader[3]), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : -1);
            }
            // Phone must be 3 to 15 ASCII digits and the message 1 to 8000 characters, with tab,
            // LF and CR as its only control characters. The sender may have up to 30 characters
            // and no control characters. The throw comes before the update, so a bad record stays
            // queued.
            if (telephone.Length is < 3 or > 15 || !telephone.All(char.IsAsciiDigit) || message.Length is < 1 or > 8000 || message.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r') || sender.Length > 30 || sender.Any(char.IsControl))
            {
                throw new ApiException(422, "sms_queue_record", "W kolejce jest nieprawidłowy SMS. Sprawdź numer, nadawcę i treść w historii.");
            }
            // Repeating the queued check in the WHERE clause means the claim succeeds only if
            // exactly one row changes; otherwise the method returns null.
            await using DbCommand move = Command(c, tx, $"UPDATE {qualified} SET status=@sending WHERE id=@id AND status=@queued");
            move.Parameters.AddWithValue("@id", id);
            move.Parameters.AddWithValue("@queued", "md:queued");
            move.Parameters.AddWithValue("@sending", "md:sending");
            // A stored type of 0 to 2 is kept. Anything else, including unparsable text read as
            // -1, becomes 1 when a sender is present and 0 when it is not.
            return await move.ExecuteNonQueryAsync(token) == 1 ? new SourceSmsClaim(id, telephone, message, meta with {Sender = sender, Type = type is >= 0 and <= 2 ? type : sender.Length > 0 ? 1 : 0}) : null;
        }

        public async Task<bool> ApplyCartEditAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, CartEditRequest request, long id, bool delete, CancellationToken token)
        {
            DatabaseSession self = this;
            (ApplicationLoginResult context, _) = await self.WorkspaceIdentity(c, tx, info, request.Scope, token, false);
            CartSnapshot snapshot = await self.ReadWorkspaceCart(c, tx, info, context.User.Id, true, token);
            // SingleOrDefault throws if two lines share the id.
            CartLine? line = snapshot.Lines.SingleOrDefault(line => line.Id == id);
            // Optimistic concurrency: a missing line or a stale version gives 409, and the table
            // is not touched.
            if (line is null || line.Version != request.Version) throw new ApiException(409, "cart_changed", "Pozycja zmieniła się. Odśwież koszyk.");
            Dictionary<string, UtilityColumn> schema = await self.WorkspaceSchema(c, tx, info, "dk_sprzedaz_pr", ["id"], token, true);
            // The audit identity is captured before the write and passed to RecordAsync afterward.
            long? auditIdentity = await LegacyRecordAudit.CaptureAsync(c, tx, info.Database, false, token);
            string set = "sztuk=@qty";
            // Optional totals follow the new quantity, e.g. net price 2.50 with qty 3 stores 7.50.
            if (schema.ContainsKey("s_wartosc_netto")) set += ",s_wartosc_netto=ROUND(s_cena_netto*@qty,2)";
            if (schema.ContainsKey("s_wartosc_brutto")) set += ",s_wartosc_brutto=ROUND(s_cena_brutto*@qty,2)";
            if (schema.ContainsKey("modyf_time")) set += ",modyf_time=NOW()";
            if (schema.ContainsKey("modyf_id_users")) set += ",modyf_id_users=@uid";
            long user = long.Parse(context.User.Id, CultureInfo.InvariantCulture);
            await using DbCommand command = Command(c, tx, delete ? $"DELETE FROM {Qualified(info.Database, "dk_sprzedaz_pr")} WHERE id=@id AND idr=@draft AND add_id_users=@uid" : $"UPDATE {Qualified(info.Database, "dk_sprzedaz_pr")} SET {set} WHERE id=@id AND idr=@draft AND add_id_users=@uid");
            command.Parameters.AddWithValue("@id", id);
            // A draft is keyed by the negated user id (user 42 gives idr -42), and add_id_users
            // scopes the row to its owner as well.
            command.Parameters.AddWithValue("@draft", -user);
            command.Parameters.AddWithValue("@uid", user);
            command.Parameters.AddWithValue("@qty", request.Quantity);
            await command.ExecuteNonQueryAsync(token);
            // Action code 3 marks a delete and 1 marks an update.
            await LegacyRecordAudit.RecordAsync(c, tx, info.Database, auditIdentity, context.User, context.Branch?.Id, "dk_sprzedaz_pr", id.ToString(CultureInfo.InvariantCulture), "default", false, true, token, delete ? 3 : 1, default);
            // True is returned once the statement runs; the affected row count is not read.
            return true;
        }
    }
}
