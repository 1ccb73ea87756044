/*
 * Runs report statistics scripts and parses their text output, and provides the helpers used when
 * emailing reminders about planned tasks. RunStatisticsScriptAsync checks the optional source
 * list, builds a Pascal execution context with database and navigation hosts, and runs the
 * before-hook. It then calls the report function with one argument of name=value pairs joined by
 * "!@#". ScriptStatisticsResult turns the returned text into name/value rows, with an optional
 * reference total before "@@@@". The reminder helpers build a date filter, choose a sending
 * mailbox, load company fields, the template and a subject, and insert a history record.
 */
using MySqlConnector;
using RalroRen.Web.Attachments;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Programs;
using RalroRen.Web.Forms;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using MimeKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using ZXing;
using RalroRen.Web.Database.Providers;
using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{

    /// <summary>
    /// Relative path that ReadTaskReminderTemplate joins under each configured modules root in
    /// turn.
    /// </summary>
    private const string TaskReminderTemplate = "02_zaplanowane_zadania/tpl/powiadomienie_email.tpl";

    /// <summary>
    /// Returns (null, null) when the report has no prepared script, and (context, null) when it has
    /// no function. Otherwise it returns the context together with the text the function produced.
    /// </summary>
    private async Task<(PascalExecutionContext? Context, string? Output)> RunStatisticsScriptAsync(
        DbConnection c, DbTransaction? tx, ConnectionInfo info, NavigationMenu menu,
        SourceStatistic report, StatisticsRequest input, CancellationToken ct)
    {
        var prepared = report.PreparedScript;
        if (prepared is null) return (null, null);
        string listTable = "";
        // A named source list must match exactly one navigation item; SingleOrDefault throws if
        // several share the name. A missing item yields 403.
        if (input.SourceItem is not null)
        {
            var desktop = NavigationCatalog.Descendants(menu.Items)
                .SingleOrDefault(item => item.Name == input.SourceItem)
                ?? throw new ApiException(403, "statistics_list_context", "Lista źródłowa raportu nie istnieje.");
            var license = await _licenses.StatusAsync(ct);
            var permissions = await GetNavigationPermissionContextAsync(c, tx, info, ct, desktop.Conditions, desktop.Table);
            // The item must be supported, have a table and pass its conditions; the bookmark and
            // table checks follow. Its table then becomes the list table given to the script
            // context.
            if (!desktop.Supported || desktop.Table is null
                || NavigationConditions.Rejection(desktop.Conditions, license, permissions) is not null)
                throw new ApiException(403, "statistics_list_context", "Lista źródłowa raportu nie jest dostępna.");
            _programs?.RequireBookmark(desktop.Bookmark, license);
            await RequireTableAllowedAsync(desktop.Table, ct, true);
            listTable = desktop.Table;
        }
        // Both sequences are delimiters: "!@#" separates the argument pairs and result pairs, and
        // "@@@@" ends the reference total. A search text such as "a!@#x=1" would otherwise inject
        // an extra parameter.
        if (new[] { input.Search, input.Currency, report.Caption }.Any(value => value.Contains("!@#", StringComparison.Ordinal)
            || value.Contains("@@@@", StringComparison.Ordinal)))
            throw new ApiException(422, "statistics_script_separator", "Wartość filtra zawiera zarezerwowany separator raportu.");
        var login = _applicationSession!;
        var context = new PascalExecutionContext(
            new Dictionary<string, string>(), "0", listTable, "Statistics")
            { LoginIdentity = new PascalLoginIdentity(login.User.Id, login.Branch?.Id) };
        // The database host shares the caller's connection and transaction, so script queries see
        // uncommitted work in tx.
        var database = new PascalDatabaseHost(c, tx, info, context, false, ct);
        database.BindModuleAvailability(_schemaConfiguration, await _licenses.StatusAsync(ct));
        context.Host = new StatisticsPascalHost(
            new NavigationPascalHost(context, c, tx, info, Array.Empty<string>(), false, ct, configuration: _schemaConfiguration,
                license: await _licenses.StatusAsync(ct))
            { Buffers = SourceBuffers },
            database, context, report, input);
        // Source variables are loaded only when the script declared database variable keys or
        // needs them resolved dynamically.
        if (prepared.DatabaseVariableKeys.Count > 0 || prepared.RequiresDynamicDatabaseVariables)
            database.PopulateSourceVariables();
        // The hook table is checked with a lower-case key. This hook runs before the function
        // check, so it also runs for reports without a function.
        if (prepared.HookSignatures.ContainsKey("fonshowstatsbefore"))
            prepared.ForHooks("fonShowStatsBefore").Execute("fonShowStatsBefore", context, report.SourceName, report.Caption);
        if (report.Function.Length == 0) return (context, null);
        // With Step forced to "row", Periods must yield exactly one period, or Single throws. The
        // real step is still passed as stepby.
        var period = SourceStatistics.Periods(report with { Step = "row" }, input).Single();
        var parameters = new List<(string Name, string Value)>
        {
            ("stepby", report.Step), ("caption", report.Caption), ("visiblefields", string.Join(';', report.VisibleFields)),
            ("dataod", period.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("datado", period.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("idu", input.UserId), ("ido", input.BranchId), ("idm", input.WarehouseId),
            ("waluta", input.Currency), ("nettobrutto", input.NetGross), ("typcen", input.PriceKind), ("szukaj", input.Search)
        };
        // Each combo takes the submitted value or, if none was sent, its first choice. The value
        // must be one of the choices, and it is passed under combo.Field rather than combo.Name.
        foreach (var combo in report.Combos)
        {
            var value = input.Combos?.GetValueOrDefault(combo.Name) ?? combo.Choices[0].Value;
            if (!combo.Choices.Any(choice => choice.Value == value))
                throw new ApiException(422, "statistics_source", "Nieprawidłowa wartość filtra raportu.");
            parameters.Add((combo.Field, value));
        }
        // Example: stepby=day!@#caption=Sales!@#...!@#. The separator also ends the string.
        var argument = string.Join("!@#", parameters.Select(parameter => parameter.Name + "=" + parameter.Value)) + "!@#";
        return (context, prepared.ForHooks(report.Function).Execute(report.Function, context, argument).Result);
    }

    private static StatisticsResult ScriptStatisticsResult(
        SourceStatistic report, string text, int limit, PascalExecutionContext context)
    {
        // Output over 500,000 characters is rejected before any parsing.
        if (text.Length > 500_000) throw new ApiException(422, "statistics_script_size", "Wynik skryptu raportu przekracza limit.");
        string? reference = null;
        // Example: "1200@@@@A=5!@#B=7!@#" gives a reference total from "1200" and rows [A,5] and
        // [B,7]. Text without "@@@@" is parsed whole.
        var referenceTail = text.IndexOf("@@@@", StringComparison.Ordinal);
        if (referenceTail >= 0)
        {
            reference = SourceStatistics.Numeric(text[..referenceTail]);
            text = text[(referenceTail + 4)..];
        }
        // RemoveEmptyEntries drops the empty piece left by the trailing separator.
        var pairs = text.Split("!@#", StringSplitOptions.RemoveEmptyEntries);
        var rows = new List<IReadOnlyList<string>>();
        var truncated = false;
        for (var i = 0; i < pairs.Length; i++)
        {
            // truncated is set only when a pair remains after limit rows. Exactly limit pairs are
            // returned untruncated, and a limit of 0 with any pair gives no rows and truncated.
            if (rows.Count >= limit) { truncated = true; break; }
            // Splitting at the first '=' lets values contain '='. A pair without '=' or with a
            // name over 4096 characters fails the whole result.
            var split = pairs[i].Split('=', 2);
            if (split.Length != 2 || split[0].Length > 4096)
                throw new ApiException(422, "statistics_script_shape", "Skrypt raportu musi zwracać pary nazwa=wartość rozdzielone !@#.");
            rows.Add(new[] { split[0], SourceStatistics.Numeric(split[1]) });
        }
        var columns = new[] { "Nazwa", "Wartość" };
        return new StatisticsResult(
            report.Caption,
            report.Type,
            columns,
            rows,
            truncated) { ReferenceTotal = reference, Messages = context.Messages.ToArray(),
                HostEffects = FormHostEffects.Project(context) };
    }

    private static string TaskReminderDateFilter(Dictionary<string, UtilityColumn> schema, string current, string legacy)
    {
        var hasDate = schema.TryGetValue(current, out var currentColumn)
            && currentColumn.Type.Contains("date", StringComparison.OrdinalIgnoreCase);
        var hasLegacy = schema.TryGetValue(legacy, out var legacyColumn) && IntegerType(legacyColumn.Type);
        var dateFilter = "p." + current + " BETWEEN @oldestDate AND @dueDate";
        var legacyFilter = "p." + legacy + " BETWEEN @oldest AND @due";
        if (hasDate && hasLegacy)
            return $"{dateFilter} OR ((p.{current} IS NULL OR p.{current}<='1901-12-30') AND {legacyFilter})";
        if (hasDate) return dateFilter;
        if (hasLegacy) return legacyFilter;
        throw new ApiException(422, "task_reminder_date", "Brakuje pola terminu przypomnień o zadaniach: " + current + ".");
    }

    private async Task<long> TaskReminderMailboxAsync(
        DbConnection c, DbTransaction? tx, ConnectionInfo info, string user, CancellationToken ct)
    {
        var schema = await WorkspaceSchema(c, tx, info, "dk_mailbox",
            new[] { "id", "typ", "aktywne", "id_opiekun", "email", "smtp", "smtp_port" }, ct, false);
        // The optional prywatne and domyslne columns add a privacy filter and a preference order
        // only when the table has them.
        var privateFilter = schema.ContainsKey("prywatne") ? " AND (COALESCE(prywatne,0)=0 OR id_opiekun=@user)" : "";
        var defaultOrder = schema.ContainsKey("domyslne") ? "COALESCE(domyslne,0) DESC," : "";
        // Orders the user's own mailboxes first, then default ones, then by id, and takes at most
        // 20 candidates.
        await using var command = Command(c, tx,
            $"SELECT id,email FROM {Qualified(info.Database, "dk_mailbox")}\n"
            + "WHERE typ=1 AND aktywne=1 AND (id_opiekun=@user OR COALESCE(id_opiekun,0)=0)\n"
            + $"  AND TRIM(smtp)<>'' AND smtp_port BETWEEN 1 AND 65535{privateFilter}\n"
            + $"ORDER BY (id_opiekun=@user) DESC,{defaultOrder}id LIMIT 20");
        BusinessDb.AddWithValue(command.Parameters, "@user", user);
        var accounts = new List<(long Id, string Email)>();
        // The reader is drained and disposed first, so the permission and account queries below
        // can run on the same connection.
        await using (var rows = await command.ExecuteReaderAsync(ct))
        {
            while (await rows.ReadAsync(ct))
                accounts.Add((rows.GetInt64(0), LoginText(rows[1])));
        }
        foreach (var account in accounts)
        {
            if (!await CheckPascalPermissionAsync(c, tx, info, 6, "dk_mailbox",
                    account.Id.ToString(CultureInfo.InvariantCulture), ct))
                continue;
            // Only the three configuration error codes skip to the next candidate; any other
            // ApiException propagates.
            try
            {
                await ReadOutboundMailAccountAsync(c, tx, info, account.Id, account.Email, ct, true);
            }
            catch (ApiException error) when (error.Code is "smtp_configuration" or "smtp_password" or "delivery_mailbox")
            {
                continue;
            }
            // The stored email must parse to exactly its own address, ignoring case, so "Name
            // <x@y>" forms are rejected. The first qualifying id wins, and 0 means none qualified.
            if (MailboxAddress.TryParse(account.Email, out var address)
                && address.Address.Equals(account.Email, StringComparison.OrdinalIgnoreCase))
                return account.Id;
        }
        return 0;
    }

    private async Task<IReadOnlyDictionary<string, string>> TaskReminderCompanyAsync(
        DbConnection c, DbTransaction? tx, ConnectionInfo info, CancellationToken ct)
    {
        var schema = await WorkspaceSchema(c, tx, info, "dk_company", new[] { "id" }, ct, false);
        // Only columns present in the table are selected. Values are HTML-encoded for the
        // template, and the dictionary stays empty when the table has no row.
        var fields = new[] { "id", "skrot", "nazwa", "imie", "nazwisko", "kod_pocztowy", "miejscowosc", "ulica", "numer_budynku", "nip", "www" }
            .Where(schema.ContainsKey).ToArray();
        await using var command = Command(c, tx,
            $"SELECT {string.Join(',', fields.Select(field => Identifier(field)))} FROM {Qualified(info.Database, "dk_company")} ORDER BY id LIMIT 1");
        var result = new Dictionary<string, string>();
        await using var row = await command.ExecuteReaderAsync(ct);
        if (await row.ReadAsync(ct))
        {
            for (var i = 0; i < fields.Length; i++)
                result[fields[i]] = WebUtility.HtmlEncode(LoginText(row[i]));
        }
        return result;
    }

    private static LegacyTemplateSource ReadTaskReminderTemplate(IConfiguration configuration)
    {
        // Roots are tried in the order merged, modules, legacy, and the first existing file wins.
        // 250,000 is passed as the read limit.
        foreach (var root in new[] { configuration["MergedModulesPath"], configuration["ModulesPath"], configuration["LegacyModulesPath"] })
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            var path = Path.Combine(root, TaskReminderTemplate);
            if (ModuleFiles.Exists(path))
                return new LegacyTemplateSource(TaskReminderTemplate, LegacyTemplateText.Decode(ModuleFiles.ReadBytes(path, 250_000)));
        }
        throw new ApiException(422, "task_reminder_template", "Brakuje szablonu powiadomienie_email.tpl w module Zadań.");
    }

    /// <summary>
    /// Example: Direction -1 and Days -3 give "(3 dni przed terminem)". Control characters are
    /// removed, the subject is capped at 240 characters and its trailing spaces are trimmed.
    /// </summary>
    private static string TaskReminderSubject(TaskReminderRule rule, Dictionary<string, string> task)
    {
        var when = rule.Direction switch
        {
            -1 => "przed terminem",
            1 => "po terminie",
            _ => "w dniu terminu"
        };
        var subject = $"Przypomnienie o zadaniu: {task.GetValueOrDefault("tytul")} nr {task.GetValueOrDefault("nrdok")} ({Math.Abs(rule.Days)} dni {when})";
        return string.Concat(subject.Where(character => !char.IsControl(character)).Take(240)).TrimEnd();
    }

    private static async Task WriteTaskReminderHistoryAsync(
        DbConnection c, DbTransaction? tx, ConnectionInfo info, Dictionary<string, UtilityColumn> schema,
        string user, long series, string record, string contact, string recipient, string subject, long mail,
        DateTimeOffset now, CancellationToken ct)
    {
        // The id_mails column, and its parameter, are included only when the history table has
        // that column.
        var mailColumn = schema.ContainsKey("id_mails") ? ",id_mails" : "";
        var mailValue = mailColumn.Length > 0 ? ",@mail" : "";
        await using var command = Command(c, tx,
            $"INSERT INTO {Qualified(info.Database, "dk_historia")}\n"
            + $"(add_id_users,add_time,modyf_id_users,tytul,tabela,idr,seria,typ,kierunek,d_id,data_kontaktu,opis{mailColumn})\n"
            + $"VALUES(@user,@added,@user,@subject,'dk_planner',@record,@series,'autoemail','Wychodzące',@contact,@date,@description{mailValue})");
        BusinessDb.AddWithValue(command.Parameters, "@user", user);
        BusinessDb.AddWithValue(command.Parameters, "@added", Stamp("add_time"));
        BusinessDb.AddWithValue(command.Parameters, "@subject", "Automatyczna - " + subject);
        BusinessDb.AddWithValue(command.Parameters, "@record", record);
        BusinessDb.AddWithValue(command.Parameters, "@series", series);
        // A contact that is not a number is stored as 0.
        BusinessDb.AddWithValue(command.Parameters, "@contact", long.TryParse(contact, out var contactId) ? contactId : 0L);
        BusinessDb.AddWithValue(command.Parameters, "@date", Stamp("data_kontaktu"));
        BusinessDb.AddWithValue(command.Parameters, "@description", $"Przypomnienie dla {recipient} dodano do kolejki poczty, ID {mail}.");
        if (mailColumn.Length > 0)
            BusinessDb.AddWithValue(command.Parameters, "@mail", mail);
        // Anything other than exactly one inserted row counts as an unconfirmed write and raises
        // 409.
        if (await command.ExecuteNonQueryAsync(ct) != 1)
            throw new ApiException(409, "task_reminder_history", "Nie potwierdzono zapisu historii przypomnienia.");

        // Columns whose type contains "time", such as datetime or timestamp, get the local date
        // and time. Any other type, or a missing column, gets only the local date.
        object Stamp(string column) =>
            schema.TryGetValue(column, out var definition) && definition.Type.Contains("time", StringComparison.OrdinalIgnoreCase)
                ? now.LocalDateTime
                : now.LocalDateTime.Date;
    }

    /// <summary>
    /// The attachment scope is valid only for the same connection time, user id and login time. Any
    /// mismatch, including a missing session, raises 409.
    /// </summary>
    private async Task RequireThumbnailScopeAsync(AttachmentScope scope, CancellationToken ct)
    {
        var status = await GetStatusAsync(ct);
        if (status.Connection?.ConnectedAt != scope.ConnectedAt
            || status.ApplicationSession?.User.Id != scope.UserId
            || status.ApplicationSession.LoggedInAt != scope.LoggedInAt)
            throw new ApiException(409, "attachment_scope", "Połączenie lub użytkownik zmienił się. Odśwież listę.");
    }
}
