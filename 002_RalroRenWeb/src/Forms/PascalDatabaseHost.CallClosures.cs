/*
 * Helper classes that each hold the host and the arguments of one Pascal host call and then carry
 * out that call. The calls are: matching a PrestaShop buyer to local contacts, upserting a planner
 * reminder in dk_cron, reading the registry or CEPIK, queueing SMS rows in dk_sms, reading
 * dk_users columns that may be absent, and deleting an attachment through an external HTTP effect.
 * They share the host's transaction, cancellation token, message list and written-record tracking.
 * Each Argument helper trims the text and returns "" past the end, so a missing optional argument
 * reads as empty.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using MySqlConnector;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Pascal;
using ExcelDataReader;
using System.Text;

namespace RalroRen.Web.Forms;

public sealed partial class PascalDatabaseHost : IPascalHostObject, IPascalAsyncHostObject
{
    private sealed partial class PrestaCustomerMatch
    {
        internal string FindCustomer(ValueTuple<string, string>[] fields, string separator)
        {
            if (fields.Length == 0)
            {
                return "0";
            }
            ValueTuple<string, object>[] parameters = fields.Select((ValueTuple<string, string> field, int index) => ("@c" + index, (object)field.Item2)).ToArray();
            IEnumerable<string> values = fields.Select((ValueTuple<string, string> field, int index) => PascalDatabaseHost.Identifier(field.Item1) + "=" + parameters[index].Item1);
            // LIMIT 2 reads just enough rows to tell a unique match from an ambiguous one; the
            // active field is appended as it stands.
            string sql = "SELECT id FROM dk_firmy WHERE (" + string.Join(separator, values) + ")" + active + " ORDER BY id LIMIT 2";
            host.ValidateReadDependencies(sql);
            PascalTableObject table = host.QueryParameters(sql, 2, 0, parameters);
            // On two rows, the first id is kept, Next moves to the second, and both ids go into
            // the error so the import stops before picking either contact.
            if (table.RowCount > 1)
            {
                string first = table.Cell(0);
                table.InvokeMember("Next", Array.Empty<object?>());
                throw host.PrestaCustomerFailure(FormattableString.Invariant($"Nabywca zamówienia PrestaShop #{order.ExternalId} pasuje do co najmniej dwóch kontaktów lokalnych (#{first}, #{table.Cell(0)}). Sprawdź ich identyfikatory przed importem."));
            }
            // End false here means exactly one row was read.
            if (!table.End)
            {
                return table.Cell(0);
            }
            return "0";
        }
    }

    /// <summary>
    /// Inserts or updates the single dk_cron row of one resolved planner job, under a per-database
    /// lock held for the rest of the host's work.
    /// </summary>
    private sealed class CronRegistration
    {
        public IReadOnlyList<object?> args;

        public PascalDatabaseHost host;

        internal object? Register()
        {
            // Resolve gets "crnm" plus argument 0 and also argument 3; a null job fails the
            // contract check below.
            SourcePlannerCronJob job = SourcePlannerCronJob.Resolve("crnm" + Argument(0), Argument(3));
            // Accepts 5 to 7 arguments, and argument 2 must be exactly "-11" after trimming.
            if (5 > args.Count || args.Count > 7 || job == null || Argument(2) != (-11).ToString(CultureInfo.InvariantCulture))
            {
                throw new RalroRen.Web.Database.ApiException(422, "source_cron_contract", "RegisterCron obsługuje zadania przypomnień Valvonia co 10 minut z dostarczonego cron.pas.");
            }
            // DateTime.MinValue serves as the marker for a due date that does not parse.
            DateTime dueDate = PascalDatabaseHost.ParseSourceDeliveryDate(Argument(1), DateTime.MinValue);
            // Argument 4 must be a flag; arguments 5 and 6 may be empty, but when given they must
            // also parse as flags.
            if (dueDate == DateTime.MinValue || !PascalDatabaseHost.TryCronFlag(Argument(4), out var enabled) || (Argument(5).Length != 0 && !PascalDatabaseHost.TryCronFlag(Argument(5), out var _)) || (Argument(6).Length != 0 && !PascalDatabaseHost.TryCronFlag(Argument(6), out var _)))
            {
                throw new RalroRen.Web.Database.ApiException(422, "source_cron_arguments", "RegisterCron wymaga poprawnego terminu i flag true albo false.");
            }
            host.RequireWrite();
            // Requires no tei, a login identity, and permission 6 on dk_cron record "0" before any
            // cron SQL runs.
            if (host.tei != null || host.tef.LoginIdentity == null || !host._permissionCheck(6, "dk_cron", "0"))
            {
                throw new RalroRen.Web.Database.ApiException(403, "source_cron_access", "Brak dostępu do harmonogramu przypomnień.");
            }
            ModuleSqlAccess.Primary?.Invoke("dk_cron");
            host.TransactionalTable("dk_cron");
            Dictionary<string, string> columns = host.Columns("dk_cron");
            // The schema is checked up front, so a missing column gives a 422 instead of an SQL
            // error later.
            if (!new string[9] { "id", "idu", "nazwa", "typ", "typ_cyklu", "data_zadania", "query", "zalegle", "blokada" }.All(columns.ContainsKey))
            {
                throw new RalroRen.Web.Database.ApiException(422, "source_cron_schema", "Tabela harmonogramu nie ma pól wymaganych przez RegisterCron.");
            }
            // The lock is taken once per host, and the flag lets later registrations skip it.
            // GET_LOCK waits up to 2 seconds. The name is 16 prefix characters plus the first 48
            // hex characters of the database-name hash, 64 in total, so each database gets its own
            // lock.
            if (!host._plannerCronLockHeld)
            {
                string databaseHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(host.tee.Database)));
                using DbCommand lockCommand = host.Command("SELECT GET_LOCK(@guard,2)");
                BusinessDb.AddWithValue(lockCommand.Parameters, "@guard", "g5-planner-cron-" + databaseHash[..48]);
                if (Convert.ToInt32(lockCommand.ExecuteScalarAsync(host.Cancellation).GetAwaiter().GetResult()) != 1)
                {
                    throw new RalroRen.Web.Database.ApiException(409, "source_cron_busy", "Inna sesja zapisuje harmonogram. Ponów zapis zadania.");
                }
                host._plannerCronLockHeld = true;
            }
            using DbCommand command = host.Command("SELECT id,typ,idu,`query`,typ_cyklu,zalegle FROM dk_cron WHERE nazwa=@jobName LIMIT 2 FOR UPDATE");
            BusinessDb.AddWithValue(command.Parameters, "@jobName", job.Name);
            string? jobId = null;
            bool unchanged = false;
            // missed is 1 only when argument 5 is present and the argument 4 flag is false;
            // otherwise it is 0.
            int missed = ((Argument(5).Length != 0 && !enabled) ? 1 : 0);
            DbDataReader reader = command.ExecuteReaderAsync(host.Cancellation).GetAwaiter().GetResult();
            try
            {
                if (reader.ReadAsync(host.Cancellation).GetAwaiter().GetResult())
                {
                    jobId = PascalDatabaseHost.Text(reader[0]);
                    // The row counts as this job's own only if it has typ 10 and idu 0 and its
                    // query resolves back to the same job.
                    bool ownJob = PascalDatabaseHost.Integer(reader[1], 0) == 10 && PascalDatabaseHost.Integer(reader[2], 0) == 0 && SourcePlannerCronJob.Resolve(job.Name, PascalDatabaseHost.Text(reader[3])) == job;
                    // The row is unchanged when its stored cycle is -11 and its zalegle equals the
                    // computed missed value.
                    unchanged = PascalDatabaseHost.Integer(reader[4], 0) == -11 && PascalDatabaseHost.Integer(reader[5], 0) == missed;
                    // A foreign row, or a second row with the same name, is a conflict, and
                    // nothing is written.
                    if (!ownJob || reader.ReadAsync(host.Cancellation).GetAwaiter().GetResult())
                    {
                        throw new RalroRen.Web.Database.ApiException(409, "source_cron_name_conflict", "Nazwa przypomnienia jest już zajęta przez inną pozycję harmonogramu.");
                    }
                }
            }
            finally
            {
                // The reader is disposed before the writes below reuse the same command
                // connection.
                reader?.Dispose();
            }
            // An existing row is left alone when it is unchanged, or when argument 6 is given and
            // argument 5 parses as false.
            if (jobId != null && (unchanged || (Argument(6).Length != 0 && PascalDatabaseHost.TryCronFlag(Argument(5), out var value) && !value)))
            {
                return RalroRen.Web.Pascal.PascalNil.Instance;
            }
            // A column whose type text contains "int" gets Unix seconds through DateTimeOffset;
            // any other column gets the DateTime as is.
            object due = (columns["data_zadania"].Contains("int", StringComparison.OrdinalIgnoreCase) ? ((object)new DateTimeOffset(dueDate).ToUnixTimeSeconds()) : ((object)dueDate));
            if (jobId == null)
            {
                if (!host._permissionCheck(1, "dk_cron", "0"))
                {
                    throw PascalDatabaseHost.CronWriteDenied();
                }
                // New rows get fixed typ 10, idu 0 and blokada 0, with the job reference as the
                // query. A non-positive id counts as an unconfirmed insert.
                long id = host.WriteParameters("INSERT INTO dk_cron(nazwa,typ,idu,typ_cyklu,zalegle,blokada,data_zadania,`query`)\nVALUES(@jobName,10,0,@cycle,@missed,0,@due,@callback)", ("@jobName", job.Name), ("@cycle", -11), ("@missed", missed), ("@due", due), ("@callback", job.Reference));
                if (id <= 0)
                {
                    throw PascalDatabaseHost.Failure("RegisterCron: nie potwierdzono zapisu harmonogramu.");
                }
                host.RememberWrittenRecord("dk_cron", id);
            }
            else
            {
                if (!host._permissionCheck(2, "dk_cron", jobId))
                {
                    throw PascalDatabaseHost.CronWriteDenied();
                }
                // An update changes only cycle, missed and due date; the name, type and callback
                // stay as stored.
                host.WriteParameters("UPDATE dk_cron SET typ_cyklu=@cycle,zalegle=@missed,data_zadania=@due WHERE id=@jobId", ("@cycle", -11), ("@missed", missed), ("@due", due), ("@jobId", jobId));
            }
            return RalroRen.Web.Pascal.PascalNil.Instance;
        }

        internal string Argument(int index)
        {
            if (index >= args.Count)
            {
                return "";
            }
            return PascalDatabaseHost.Text(args[index]).Trim();
        }
    }

    /// <summary>
    /// Holds the NIP and series for an async registry read, which uses the host's registry, captcha
    /// and cancellation token.
    /// </summary>
    private sealed class RegistryRead
    {
        public PascalDatabaseHost host;

        public string nip;

        public int series;

        internal async ValueTask<object?> RunAsync()
        {
            return await host.RegistryReads.Read(host.Registry, nip, series, host.RegistryCaptcha, host.Cancellation);
        }
    }

    /// <summary>
    /// Validates an SMS request, then queues one dk_sms row per distinct normalized number. Returns
    /// the last inserted id as text, or "false" through Fail.
    /// </summary>
    private sealed class SmsSend
    {
        public IReadOnlyList<object?> args;

        public PascalDatabaseHost host;

        internal string Send()
        {
            // Arguments are recipients, body, sender, type, notify flag, written date, table,
            // record and planned date, in that order.
            if (args.Count < 2 || args.Count > 9)
            {
                throw PascalDatabaseHost.Failure("SendSMS wymaga odbiorcy i treści oraz do siedmiu parametrów dodatkowych.");
            }
            host.RequireWrite();
            // NumberStyles.None requires UserId to be plain digits, with no sign or spaces; zero
            // is rejected too.
            if (host.tei != null || !long.TryParse(host.UserId, NumberStyles.None, CultureInfo.InvariantCulture, out var userId) || userId <= 0)
            {
                throw PascalDatabaseHost.Failure("SendSMS wymaga zalogowanego użytkownika i transakcji biznesowej.");
            }
            string recipients = Argument(0);
            string body = Argument(1);
            string sender = Argument(2);
            // From here on, bad input returns "false" through Fail instead of throwing like the
            // checks above.
            if (recipients.Length > 16000 || recipients.Length == 0)
            {
                return Fail("Podaj numery odbiorców SMS.");
            }
            // Tab, LF and CR are the only control characters allowed in the body.
            if (body.Length > 8000 || body.Length == 0 || body.Any((char c) => char.IsControl(c) && c != '\t' && c != '\n' && c != '\r'))
            {
                return Fail("Podaj prawidłową treść SMS do 8000 znaków.");
            }
            if (sender.Length > 30 || sender.Any(char.IsControl))
            {
                return Fail("Nieprawidłowy nadawca SMS.");
            }
            // Separators and punctuation are stripped and leading zeros trimmed before Distinct.
            // For example, "+48 (600) 100-200;0048600100200" becomes the single number
            // "48600100200".
            string[] numbers = recipients.Split(new char[2] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select((string number) => new string(number.Where((char c) => c != ' ' && c != '(' && c != ')' && c != '+' && c != '-' && c != '[' && c != ']').ToArray()).TrimStart('0'))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // After normalization, there must be 1 to 200 numbers of 3 to 15 ASCII digits each.
            if (numbers.Length > 200 || numbers.Length == 0 || numbers.Any((string number) => number.Length < 3 || number.Length > 15 || !number.All(char.IsAsciiDigit)))
            {
                return Fail("Podaj od 1 do 200 prawidłowych numerów odbiorców SMS.");
            }
            string table = Argument(6);
            string record = Argument(7);
            long recordId = 0L;
            // The table must be a valid identifier of at most 50 characters. The record must be a
            // non-negative integer, and a positive record requires a table; an empty record stays
            // 0.
            if (table.Length > 50 || (table.Length > 0 && !FormCatalog.ValidIdentifier(table)) || (record.Length > 0 && (!long.TryParse(record, NumberStyles.None, CultureInfo.InvariantCulture, out recordId) || recordId < 0 || (recordId > 0 && table.Length == 0))))
            {
                return Fail("Nieprawidłowe powiązanie SMS z rekordem.");
            }
            DateTime now = host.Now;
            // The written date falls back to now, and the planned date falls back to the written
            // date.
            DateTime written = PascalDatabaseHost.ParseSourceDeliveryDate(Argument(5), now);
            DateTime planned = PascalDatabaseHost.ParseSourceDeliveryDate(Argument(8), written);
            host.Check("SELECT id FROM dk_sms WHERE 1=0", write: false);
            // The same schema value is passed by ref to each tfa call that converts a timestamp
            // for its column.
            dyl schema = default;
            schema.columns = host.Columns("dk_sms");
            if (!new string[14]
            {
                "id", "add_id_users", "add_time", "modyf_id_users", "modyf_time", "data_w", "data_s", "typ", "status", "nadawca",
                "telefon", "tabela", "idr", "tresc"
            }.All(schema.columns.ContainsKey))
            {
                throw PascalDatabaseHost.Failure("SendSMS: struktura tabeli dk_sms nie zawiera pól kolejki.");
            }
            // A type that does not parse becomes -1.
            int type = PascalDatabaseHost.Integer(Argument(3), -1);
            long id = 0L;
            // Each number gets its own row with the same user, times, body and link. An
            // unconfirmed insert throws, but ids from earlier iterations are already remembered.
            foreach (string number in numbers)
            {
                id = host.WriteParameters("INSERT INTO dk_sms(add_id_users,add_time,modyf_id_users,modyf_time,data_w,data_s,typ,status,nadawca,telefon,tabela,idr,tresc)\nVALUES(@uid,@added,@uid,@modified,@date,@planned,@type,@status,@sender,@number,@table,@record,@body)", ("@uid", userId), ("@added", PascalDatabaseHost.tfa("add_time", now, ref schema)), ("@modified", PascalDatabaseHost.tfa("modyf_time", now, ref schema)), ("@date", PascalDatabaseHost.tfa("data_w", written, ref schema)), ("@planned", PascalDatabaseHost.tfa("data_s", planned, ref schema)), ("@type", type), ("@status", "md:queued"), ("@sender", sender), ("@number", number), ("@table", table), ("@record", recordId), ("@body", body));
                if (id <= 0)
                {
                    throw PascalDatabaseHost.Failure("SendSMS: nie potwierdzono zapisu do kolejki.");
                }
                host.RememberWrittenRecord("dk_sms", id);
            }
            // Only the id of the last inserted row is returned.
            return id.ToString(CultureInfo.InvariantCulture);
        }

        internal string Argument(int index)
        {
            if (index >= args.Count)
            {
                return "";
            }
            return PascalDatabaseHost.Text(args[index]).Trim();
        }

        /// <summary>
        /// Adds the error message when argument 4 is empty, "true" or "True", and stays silent for
        /// any other value; the return value is "false" in every case.
        /// </summary>
        internal string Fail(string message)
        {
            string notify = Argument(4);
            if (notify is "" or "true" or "True")
            {
                host.tef.Messages.Add(new PascalMessage("error", message));
            }
            return "false";
        }
    }

    /// <summary>
    /// Helpers for selecting from dk_users when some of its columns may not exist.
    /// </summary>
    private sealed class UserColumnSelect
    {
        public Dictionary<string, string> columns;

        public DbDataReader reader;

        internal bool Missing(string name)
        {
            return !columns.ContainsKey(name);
        }

        /// <summary>
        /// A NULL literal stands in for a missing column, so the select list keeps its positions
        /// and ordinals.
        /// </summary>
        internal string ColumnOrNull(string name)
        {
            if (!columns.ContainsKey(name))
            {
                return "NULL";
            }
            return PascalDatabaseHost.Identifier(name);
        }

        /// <summary>
        /// Decodes the value through SqlTextValue under the label "dk_users." plus the field name.
        /// </summary>
        internal string ReadText(int ordinal, string field)
        {
            return SqlTextValue.Value(reader.GetValue(ordinal), "dk_users." + field, "database_text_encoding");
        }
    }

    /// <summary>
    /// Holds the context of one host call, which the async operations below use.
    /// </summary>
    private sealed class HostInvocation
    {
        public PascalDatabaseHost host;

        public IReadOnlyList<object?> args;

        public string name;

        public SourceCepikClient.Query query;

        /// <summary>
        /// A reply starting with "cepik error:" becomes a Pascal runtime exception, so the script
        /// sees a raise instead of a string.
        /// </summary>
        internal async ValueTask<object?> ReadCepikAsync()
        {
            string reply = await host.CepikReads.Read(host.Cepik, query, host.Cancellation);
            if (reply.StartsWith("cepik error:", StringComparison.Ordinal))
            {
                throw new PascalRuntimeException([new PascalDiagnostic("source_raise", reply, 0, 0, null)], new PascalRaisedException(reply));
            }
            return reply;
        }
    }

    private sealed class AttachmentDeleteRequest
    {
        public long number;

        public SourceAttachmentOperation operation;

        public string id;

        public HostInvocation owner;

        /// <summary>
        /// A negative number returns "" without any work. Otherwise the local plan is read and
        /// delete must be active. The owner permission is checked only when a plan exists, and the
        /// delete then goes out as an external HTTP effect keyed by fingerprint and position.
        /// </summary>
        internal async ValueTask<object?> RunAsync()
        {
            AttachmentDelete deletion = new AttachmentDelete();
            deletion.owner = this;
            owner.host.Cancellation.ThrowIfCancellationRequested();
            if (number < 0)
            {
                return "";
            }
            deletion.plan = await operation.ReadLocal(id, owner.host.Cancellation);
            operation.RequireDeleteActive();
            if (deletion.plan != null && !owner.host._permissionCheck(3, deletion.plan.Table, deletion.plan.Owner))
            {
                throw new RalroRen.Web.Database.ApiException(403, "attachment_delete_owner_forbidden", "Bieżące konto nie ma prawa usuwania danych właściciela załącznika.");
            }
            // The fingerprint is the SHA-256 of the id and plan serialized together, so the same
            // request hashes the same way.
            string fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { id, deletion.plan }))));
            // The post-increment gives this call the current position and moves the counter on for
            // the next external call.
            int position = owner.host.tef.SourceHttpPosition++;
            SourceHttpClient.Reply reply = await owner.host.HttpEffects.SendExternal("attachment-delete", fingerprint, position, new Func<Task<SourceHttpClient.Reply>>(deletion.DeleteAsync), owner.host.Cancellation);
            string? warning = reply.Warning;
            if (warning != null)
            {
                // A warning from the reply is passed to the script's messages, and the call still
                // returns "".
                owner.host.tef.Messages.Add(new PascalMessage("warning", warning));
            }
            return "";
        }
    }

    /// <summary>
    /// Turns an ApiException into an already completed reply of "false" carrying its message, in
    /// the same shape as an HTTP send delegate.
    /// </summary>
    private sealed class ErrorReply
    {
        public RalroRen.Web.Database.ApiException error;

        internal Task<SourceHttpClient.Reply> SendAsync()
        {
            return Task.FromResult(new SourceHttpClient.Reply("false", error.Message));
        }
    }

    private sealed partial class FtpSendRequest
    {
        /// <summary>
        /// The FTP call to run, its position in the host's HTTP effect sequence, and the invocation
        /// that owns it.
        /// </summary>
        public SourceFtpClient.Call call;

        public int position;

        public HostInvocation owner;
    }
}
