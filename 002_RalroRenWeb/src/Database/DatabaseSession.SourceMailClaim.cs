/*
 * Claims one queued outgoing mail row for sending, inside the caller's connection and transaction.
 * The claimer first checks that delivery is configured and that the columns of both tables are
 * present. It then locks the mail row and reads its account, message id and sender. Next it loads
 * the stored raw MIME body, parses it, and checks that the message matches the row and keeps to a
 * narrow header shape; otherwise it throws. Finally it moves the row's folder from pending to
 * sending. A claim with the id, account and raw bytes is returned only if exactly one row changed;
 * a missing row, a filtered-out row or a row already claimed yields null.
 */
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Tools;
using Microsoft.Extensions.Configuration;
using MimeKit;
using System.Data.Common;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private sealed partial class SourceMailClaimer
    {
        public DatabaseSession session = null!;
        public IConfiguration? configuration;
        public string? scope;
        public long id;
        /// <summary>
        /// When true, only rows whose message id ends with the planner-reminder suffix are claimed;
        /// any other row returns null before its body is loaded.
        /// </summary>
        public bool plannerOnly;

        internal async Task<SourceMailClaim?> ClaimSourceMailAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken token)
        {
            await session.RequireSourceMailDeliveryAsync(c, tx, info, configuration, scope, token, false);
            Dictionary<string, UtilityColumn> columns = await session.WorkspaceSchema(c, tx, info, "dk_mails", SourceMailFields, token, true);
            await session.WorkspaceSchema(c, tx, info, "dk_maildata", new string[] { "idmsg", "rawbody" }, token, false);

            string mails = Qualified(info.Database, "dk_mails");
            // FOR UPDATE holds the row lock for the rest of tx, so a concurrent claim of the same
            // row waits on this transaction.
            await using DbCommand select = Command(c, tx, $"SELECT idm,msgid,od_email FROM {mails} WHERE id=@id AND {SourceMailOwned} AND {SourceMailDue} FOR UPDATE");
            session.BindSourceMailQueue(select, columns);
            BusinessDb.AddWithValue(select.Parameters, "@id", id);

            long accountId;
            string messageId;
            string sender;
            await using (DbDataReader reader = await select.ExecuteReaderAsync(token))
            {
                if (!await reader.ReadAsync(token))
                {
                    return null;
                }
                accountId = reader.GetInt64(0);
                messageId = LoginText(reader[1]);
                sender = LoginText(reader[2]);
            }

            // This case-insensitive suffix test drives both the plannerOnly filter and the flag
            // passed to the account lookup.
            bool plannerReminder = messageId.EndsWith("@planner-reminder.desktop.selsalin.invalid", StringComparison.OrdinalIgnoreCase);
            if (plannerOnly && !plannerReminder)
            {
                return null;
            }

            OutboundAccount account = await session.ReadOutboundMailAccountAsync(c, tx, info, accountId, sender, token, plannerReminder);
            string addr = Qualified(info.Database, "dk_maildata");
            // The CASE yields NULL for bodies longer than @maximum bytes, so oversize mail is
            // rejected below instead of being loaded. LIMIT 2 is enough to tell one body row from
            // several.
            await using DbCommand load = Command(c, tx, "SELECT CASE WHEN OCTET_LENGTH(rawbody)<=@maximum THEN CAST(rawbody AS BINARY) END FROM " + addr + " WHERE idmsg=@id LIMIT 2");
            BusinessDb.AddWithValue(load.Parameters, "@maximum", 8000000);
            BusinessDb.AddWithValue(load.Parameters, "@id", id);

            byte[] raw;
            await using (DbDataReader reader = await load.ExecuteReaderAsync(token))
            {
                byte[]? candidate = null;
                bool invalidBody;
                if (await reader.ReadAsync(token))
                {
                    candidate = reader.GetValue(0) as byte[];
                    invalidBody = !(candidate != null && candidate.Length > 0);
                }
                else
                {
                    invalidBody = true;
                }
                if (!invalidBody)
                {
                    // A second row means the id has more than one body. So zero rows, a NULL or
                    // empty value, or two rows all throw.
                    invalidBody = await reader.ReadAsync(token);
                }
                if (invalidBody)
                {
                    throw InvalidSourceMime();
                }
                raw = candidate!;
            }

            using MemoryStream stream = new MemoryStream(raw, false);
            using MimeMessage message = LoadSourceMime(stream, token);

            bool invalid;
            // The parsed Message-ID must equal the row's value. There must be exactly one From
            // mailbox, and its address must equal the account email, ignoring case.
            if (!string.IsNullOrEmpty(messageId) && message.MessageId == messageId && message.From.Count == 1 && message.From[0] is MailboxAddress from)
            {
                invalid = !from.Address.Equals(account.Email, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                invalid = true;
            }
            if (!invalid)
            {
                int count = message.To.Count;
                // Allows 1 to 50 To recipients; for example, 0 or 51 recipients fail.
                invalid = count < 1 || count > 50;
            }
            // Only plain mailboxes may appear in To, not groups, and any Cc, Bcc, Resent or Sender
            // header rejects the message.
            if (invalid || message.To.Any((InternetAddress recipient) => !(recipient is MailboxAddress)) || message.Cc.Count != 0 || message.Bcc.Count != 0 || message.ResentFrom.Count != 0 || message.ResentTo.Count != 0 || message.ResentCc.Count != 0 || message.ResentBcc.Count != 0 || message.ResentSender != null || message.Sender != null)
            {
                throw InvalidSourceMime();
            }

            // The id_folder=@pending condition makes this a compare-and-set. If the row is no
            // longer pending, no row changes and the method returns null.
            await using DbCommand update = Command(c, tx, $"UPDATE {mails} SET id_folder=@sending WHERE id=@id AND {SourceMailOwned} AND id_folder=@pending");
            BusinessDb.AddWithValue(update.Parameters, "@id", id);
            BusinessDb.AddWithValue(update.Parameters, "@uid", session._applicationSession.User.Id);
            BusinessDb.AddWithValue(update.Parameters, "@pending", -95);
            BusinessDb.AddWithValue(update.Parameters, "@sending", -96);
            int updated = await update.ExecuteNonQueryAsync(token);
            return updated == 1 ? new SourceMailClaim(id, account, raw) : null;
        }
    }

    private sealed partial class SourceMailClaimArguments
    {
        public DatabaseSession session;
        public IConfiguration? configuration;
        public string? scope;
        public long id;
    }
}
