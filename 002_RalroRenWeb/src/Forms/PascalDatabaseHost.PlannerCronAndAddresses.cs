/*
 * Builds planner SQL rewrites and recipient lists for Pascal scripts. DerivePlannerCronColumns
 * reads the dktanstep schema and collects FROM_UNIXTIME aliases for date columns that exist only
 * as integer unix columns. It returns a transform that runs any earlier readTransform first and
 * then adds those aliases to the select list. NativeSqlQueryTablePrepareAddresses joins the
 * non-empty mail fields of a row.
 */
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using RalroRen.Web.Database;
using RalroRen.Web.Mail;
using RalroRen.Web.Pascal;
using Microsoft.AspNetCore.StaticFiles;
using System.Text.Json;

namespace RalroRen.Web.Forms;

public sealed partial class PascalDatabaseHost
{
    private Func<string, string> DerivePlannerCronColumns(bool plannerReminder)
    {
        var prior = readTransform;
        var schema = Columns("dktanstep");
        var aliases = new List<string>();
        void Add(string date, string unix)
        {
            // A real date column wins and needs no alias; otherwise the unix column must exist
            // with a type containing "int", or the call fails with 422.
            if (schema.ContainsKey(date)) return;
            if (!schema.TryGetValue(unix, out var type)
                || !type.Contains("int", StringComparison.OrdinalIgnoreCase))
                throw new ApiException(422, "source_cron_planner_dates",
                    $"Przypomnienia wymagają pola {date} albo całkowitego {unix}.");
            // Zero oznacza brak terminu.
            aliases.Add($"CASE WHEN {unix}>0 THEN FROM_UNIXTIME({unix}) END AS {date}");
        }
        Add("dk_data_dodod", "dk_data_dodod_unix");
        if (plannerReminder)
        {
            Add("dk_data", "dk_data_unix");
            Add("dk_data_wyk", "dk_data_wyk_unix");
            Add("dk_data_wyk_do", "dk_data_wyk_do_unix");
        }
        var derived = string.Concat(aliases.Select(alias => alias + ","));
        // Only the first PlannerCronFrom match is rewritten. For example, if only
        // dk_data_dodod_unix exists, the CASE alias plus a trailing comma is placed right after
        // the select group.
        return sql => PlannerCronFrom.Replace(prior?.Invoke(sql) ?? sql, match =>
            match.Groups["select"].Value + derived, 1);
    }

    public object? NativeSqlQueryTablePrepareAddresses(PascalTableObject address, IReadOnlyList<object?> args)
    {
        var columns = Columns(Text(args[0]));
        // The "nazwa" filter drops the rmailname pair, so only the four rmail columns that exist
        // in the table are read. Empty values are skipped and the rest are joined with ';'.
        var recipients = new[] { ("rmail", "rmail"), ("rmaildocs", "rmaildocs"), ("rmailproduction", "rmailproduction"), ("rmailcopy", "rmailcopy"), ("rmailname", "nazwa") }
            .Where(field => field.Item2 != "nazwa" && columns.ContainsKey(field.Item1))
            .Select(field => (field.Item1, Address: address.Named(field.Item2)))
            .Where(recipient => recipient.Address.Length > 0 && columns.ContainsKey(recipient.Item1))
            .ToArray();
        if (recipients.Length == 0) return PascalNil.Instance;
        return string.Join(';', recipients.Select(recipient => recipient.Address));
    }
}
