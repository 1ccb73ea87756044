/*
 * Enforces per-table record limits from the restrictions file before data is written. It checks
 * the license first, then optionally takes a named MySQL/MariaDB lock for the table. It then
 * counts rows against each limit, either all table rows or log entries within a period, and throws
 * ApiException on any breach. Callers pass their own connection and transaction, so the FOR UPDATE
 * row locks and the named lock belong to that session.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Programs;
namespace RalroRen.Web.Database;
/// <summary>
/// The insert variant treats reaching the maximum as a breach, because a new row is about to be
/// added. The stored-count variant always locks and only rejects counts above the maximum.
/// </summary>
public static class LegacyTableLimits{public static async Task RequireInsertAsync(DbConnection connection,DbTransaction? transaction,string database,string table,LegacyRestrictions restrictions,LicenseStatus license,CancellationToken ct,bool lockForInsert=true)=>await RequireAsync(connection,transaction,database,table,restrictions,license,ct,lockForInsert,false);internal static Task RequireStoredCountAsync(DbConnection connection,DbTransaction? transaction,string database,string table,LegacyRestrictions restrictions,LicenseStatus license,CancellationToken ct)=>RequireAsync(connection,transaction,database,table,restrictions,license,ct,true,true);
static async Task RequireAsync(DbConnection connection,DbTransaction? transaction,string database,string table,LegacyRestrictions restrictions,LicenseStatus license,CancellationToken ct,bool lockForInsert,bool storedRows)
{if(!license.CanUse)throw new ApiException(403,"license_required","Licencja nie zezwala na zapis.");if(license.Developer)return;
if(!FormCatalog.ValidIdentifier(table))throw new ApiException(400,"invalid_table","Niepoprawna nazwa tabeli.");
// The NUL separator keeps database "ab" with table "c" distinct from "a" with "bc". The first 48
// hex characters of the SHA-256 digest give a bounded lock name.
var limits=restrictions.Limits(table,license);if(limits.Count==0)return;var lockName="g5-limit-"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(database+'\0'+table))).Substring(0,48);
// GET_LOCK waits up to 2 seconds and returns 1 only when acquired. A timeout or NULL converts to
// something other than 1 and is reported as busy.
if(lockForInsert){await using var lockCommand=DatabaseSession.Command(connection,transaction,"SELECT GET_LOCK(@name,2)");lockCommand.Parameters.AddWithValue("@name",lockName);if(Convert.ToInt32(await lockCommand.ExecuteScalarAsync(ct))!=1)throw new ApiException(409,"license_limit_busy","Inne okno sprawdza limit rekordów. Ponów zapis.");}
foreach(var limit in limits){if(limit.Limit is not int maximum || maximum<0)throw new ApiException(422,"license_limit_invalid","Niepoprawny limit rekordów w pliku ograniczeń.");
// Each period starts at midnight of a date. The week starts on Monday, since WEEKDAY returns 0 for
// Monday. The month starts on the 1st and the year on January 1.
var helper=limit.Interval switch{""=>null,"day"=>"CURDATE()","week"=>"DATE_SUB(CURDATE(), INTERVAL WEEKDAY(CURDATE()) DAY)","month"=>"DATE_FORMAT(CURDATE(),'%Y-%m-01')","year"=>"DATE_FORMAT(CURDATE(),'%Y-01-01')",_=>throw new ApiException(422,"license_limit_interval_unsupported","Nieobsługiwany okres limitu rekordów: "+limit.Interval)};
var prefix=DatabaseSession.Identifier(database);
// Without a period all table rows are counted. With one, log rows of type 2 for this table are
// counted from the period start up to tomorrow's midnight.
var sql=helper==null?$"SELECT COUNT(id) FROM {prefix}.{DatabaseSession.Identifier(table)} FOR UPDATE":$"SELECT COUNT(id) FROM {prefix}.`dk_logs` WHERE typ=2 AND id_dotyczy>0 AND tabela=@table "+$"AND add_time>=UNIX_TIMESTAMP({helper}) AND add_time<UNIX_TIMESTAMP(DATE_ADD(CURDATE(),INTERVAL 1 DAY)) FOR UPDATE";
await using var command=DatabaseSession.Command(connection,transaction,sql);if(helper!=null)command.Parameters.AddWithValue("@table",table);var count=Convert.ToInt64(await command.ExecuteScalarAsync(ct));
// With maximum 10, an insert fails at count 10, while a stored-count check fails only at 11.
if(storedRows?count>maximum:count>=maximum)throw new ApiException(409,"license_record_limit",$"Edycja {license.EditionName} osiągnęła limit {maximum} rekordów tabeli {table}"+(string.IsNullOrEmpty(limit.Interval)?".":" w okresie "+limit.Interval+"."));
}}}
