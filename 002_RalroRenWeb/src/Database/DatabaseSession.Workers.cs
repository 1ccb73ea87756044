/*
 * Runs one occurrence of a planner cron job inside a single transaction. It locks the matching
 * dk_cron row and confirms the row still describes this job and is due. It then runs the SMS
 * Pascal routine or queues planner emails, and moves the stored date forward by ten minutes with a
 * guarded update. The transaction is committed only when the local occurrence function returns
 * true; the connection is closed on every path.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
	public async Task<bool> BeginSourcePlannerCronOccurrenceAsync(string idText, string epoch, DateTime now, string evaluatedAt, System.Threading.CancellationToken token)
	{
		DbConnection connection = await _memory.BusinessAsync(_owner, false, token);
		try
		{
			DbTransaction tx = await connection.BeginTransactionAsync(token);
			bool committed = false;
			try
			{
				if (!await occurrence(connection, tx, _info, token)) return false;
				await tx.CommitAsync(token);
				committed = true;
				return true;
			}
			finally
			{
				// A false result or an exception reaches here uncommitted, so the transaction is
				// disposed without ever being committed.
				if (!committed) await tx.DisposeAsync();
			}
		}
		finally { await connection.CloseAsync(); }

		async Task<bool> occurrence(DbConnection connection, DbTransaction tx, ConnectionInfo info, CancellationToken token)
		{
			await RequireFormScopeAsync(connection, tx, info, "02_zaplanowane_zadania_valvonia", "dk_planner:default", "0", _owner, token);

			var license = _licenses is null ? null : await _licenses.StatusAsync(token, false);
			SourceFormProgramAccess.Require(_configuration, _programs, license, "02_zaplanowane_zadania_valvonia", ["dk_cron", GooglePlanner]);
			string cronPrefix = Qualified(info.Database, "dk_cron");
			// When the catalog lookup for dk_cron returns no entries, there is nothing to run and
			// the occurrence is skipped.
			if ((await ReadChildCatalogAsync(connection, tx, info.Database, [], new NamedToken<string>("dk_cron"), token)).Count == 0) return false;
			var columns = await WorkspaceSchema(connection, tx, info, "dk_cron", ["id", "nazwa", "typ", "idu", "typ_cyklu", "data_zadania", "query", "zalegle", "blokada"], token, true);
			// data_zadania may hold Unix seconds or a native date; a column type containing "int"
			// (for example "bigint") selects the Unix path for both reading and storing.
			bool unix = columns["data_zadania"].Type.Contains("int", StringComparison.OrdinalIgnoreCase);
			// When a row_status column exists, rows with a negative status are excluded from the
			// lookup.
			string cron = cronPrefix, status = columns.ContainsKey("row_status") ? " AND COALESCE(row_status,0)>=0" : "";

			// LIMIT 2 lets the code detect a duplicate job name, and FOR UPDATE holds the row lock
			// until the transaction ends.
			await using (DbCommand command = Command(connection, tx, $"SELECT id,`query`,data_zadania,zalegle,typ,idu,typ_cyklu,blokada\nFROM {cron} WHERE nazwa=@jobName{status} LIMIT 2 FOR UPDATE"))
			{
				BusinessDb.AddWithValue(command.Parameters, "@jobName", _job.Name);
				long id;
				DateTime scheduled;
				bool overdue;
				await using (DbDataReader reader = await command.ExecuteReaderAsync(token))
				{
					if (!await reader.ReadAsync(token)) return false; // A concurrent writer already moved the shared schedule.
					id = reader.GetInt64(0);
					// The row must still match this job's settings: its query must resolve to the
					// same job, typ must be "10", idu must be empty or "0", typ_cyklu must be
					// "-11" and blokada must be "0". Any other row is left alone.
					if (SourcePlannerCronJob.Resolve(_job.Name, LoginText(reader[1])) != _job
						|| reader.IsDBNull(2) || LoginText(reader[4]) != "10"
						|| LoginText(reader[5]) is not ("" or "0")
						|| LoginText(reader[6]) != "-11" || LoginText(reader[7]) != "0") return false;
					scheduled = unix ? DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(2)).LocalDateTime
						: reader.GetDateTime(2);
					overdue = LoginText(reader[3]) == "1";
					if (scheduled > now || await reader.ReadAsync(token)) return false; // The selected scheduling scope must never be truncated into FIFO service.
				}
				// Permission level 2 is checked against the locked row's id, formatted without
				// culture-specific digits.
				if (!await CheckPascalPermissionAsync(connection, tx, info, 2, "dk_cron", id.ToString(CultureInfo.InvariantCulture), token))
					throw new ApiException(403, "source_cron_access", "Brak prawa aktualizacji terminu przypomnień.");
				// The approved catalog-scoped authored source is captured inside the occurrence transaction.
				var catalog = _sourcePlannerCronCatalog;
				var defaultForm = catalog.Get("02_zaplanowane_zadania_valvonia", "dk_planner:default");
				var authoredSource = catalog.ReadFormConfig(defaultForm);
				// This deadline is shared by every Pascal context built below, so the run as a
				// whole gets about 12 seconds.
				var deadline = DateTimeOffset.UtcNow.AddSeconds(12);
				if (_job == SourcePlannerCronJob.Sms)
				{
					var scripts = _startup.PrepareList("modules", "cron.pas", InvoiceFormPascalHost.Capabilities, [_job.Routine]);
					RequirePlannerCronRoutine(scripts, _job.Routine, "functions_zadania", 2);
					var (context, _) = plannerCronExecution("0");
					await scripts.ExecuteAsync(_job.Routine, context, [string.Empty, string.Empty]);
					FormService.RequireCompletedNativeDatabase(context);
					reconcileNativeTables(context);
				}
				else
				{
					await QueueSourcePlannerEmailsAsync(connection, tx, info, _owner, now, plannerCronExecution, reconcileNativeTables, token);
				}
				// Example: if the job was scheduled for 09:00 and it is now 09:37, a normal job
				// moves to 09:10, while an overdue one moves to 09:47.
				DateTime nextOccurrence = (overdue ? now : scheduled).AddMinutes(10);
				// Matching on the previous date makes the update fail if the date changed during
				// execution; anything other than one affected row becomes a 409.
				await using DbCommand update = Command(connection, tx, "UPDATE " + cron + " SET data_zadania=@next WHERE id=@id AND data_zadania=@previous");
				BusinessDb.AddWithValue(update.Parameters, "@next", storedDate(nextOccurrence));
				BusinessDb.AddWithValue(update.Parameters, "@previous", storedDate(scheduled));
				BusinessDb.AddWithValue(update.Parameters, "@id", id);
				if (await update.ExecuteNonQueryAsync(token) != 1)
					throw new ApiException(409, "source_cron_changed", "Termin przypomnienia zmienił się podczas wykonywania.");
				return true;

				object storedDate(DateTime value)
				{
					if (!unix) return value;
					return new DateTimeOffset(value).ToUnixTimeSeconds();
				}

				(PascalExecutionContext Context, InvoiceFormPascalHost Host) plannerCronExecution(string recordId)
				{
					// LocalNow always returns the captured now, so scripts and the date update see
					// the same time.
					var context = new PascalExecutionContext(new Dictionary<string, string>(), recordId, GooglePlanner, "Scheduled")
					{
						LoginIdentity = new PascalLoginIdentity(_owner.UserId, _owner.BranchId),
						Cancellation = token,
						LocalNow = () => now,
						ExecutionDeadline = deadline
					};
					var host = (InvoiceFormPascalHost)InvoiceFormPascalHost.AttachSource(context, connection, tx, info, defaultForm, authoredSource, true, token, null, license, _configuration);
					// Date binding for planner cron is switched on before the print host takes the
					// database object.
					host.Database.BindPlannerCronDates();
					host.Printing = new SourcePrintHost(catalog, defaultForm, host.Database, context, _configuration, null);
					return (context, host);
				}
			}
		}
	}
}
