/*
 * Queues e-mail reminders for planner tasks according to the reminder rules stored in
 * dk_powiadomienia_si, inside the caller's connection and transaction. The rules are locked and
 * read first. For each valid rule, due tasks are selected, and the first one that passes the
 * permission and address checks is picked. Its record is rendered through the reminder template,
 * handed to the host's mail queue, and logged in history. The mailbox, template, company values
 * and history columns are loaded once, on the first rule that finds a task, and are then reused
 * for later rules.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using FirebirdSql.Data.FirebirdClient;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Planner columns a reminder reads for its subject, dates and template record; id comes
    /// first and is always present.
    /// </summary>
    private static readonly string[] TaskReminderFields =
        ["id", "nrdok", "tytul", "opis", "status", "data_od", "data_do", "termin_start", "termin_koniec"];

    public async Task<string?> QueueTaskListRemindersAsync(
        DbConnection connection,
        DbTransaction transaction,
        DatabaseConnectionInfo info,
        ApplicationLoginResult application,
        PascalDatabaseHost host,
        PascalExecutionContext context,
        IConfiguration configuration,
        CancellationToken ct)
    {
        // Branch-limited sessions get no reminders; null is returned before any query runs, as it
        // is when no rule exists.
        if (application.BranchLimitedNavigation)
        {
            return null;
        }

        var ruleSchema = await WorkspaceSchema(
            connection,
            transaction,
            info,
            "dk_powiadomienia_si",
            ["id", "tabela", "dni", "przed", "pole"],
            ct);
        // Where the rule table has an email column, only rules whose email value is 1 or null are
        // read.
        var enabledFilter = ruleSchema.ContainsKey("email") ? " AND COALESCE(email,1)=1" : "";
        var rules = new List<TaskReminderRule>();
        // FOR UPDATE locks the selected rules for the rest of the transaction. ORDER BY id fixes
        // the order in which rules are processed, and that order decides which rule first triggers
        // the one-time loading below.
        await using (var rulesCommand = Command(connection, transaction, $"""
            SELECT id,COALESCE(dni,0),COALESCE(przed,0),pole FROM {Qualified(info.Database, "dk_powiadomienia_si")}
            WHERE tabela='dk_planner'{enabledFilter} ORDER BY id FOR UPDATE
            """))
        await using (var rulesReader = await rulesCommand.ExecuteReaderAsync(ct))
        {
            while (await rulesReader.ReadAsync(ct))
            {
                rules.Add(new TaskReminderRule(
                    rulesReader.GetInt64(0),
                    rulesReader.GetInt32(1),
                    rulesReader.GetInt32(2),
                    LoginText(rulesReader[3])));
            }
        }
        // No matching rule returns null, unlike the later exits, which return the workspace scope.
        if (rules.Count == 0)
        {
            return null;
        }

        var taskSchema = await WorkspaceSchema(
            connection,
            transaction,
            info,
            GooglePlanner,
            ["id", "status", "id_zlecajacy"],
            ct);
        var userSchema = await WorkspaceSchema(
            connection,
            transaction,
            info,
            "dk_users",
            ["id", "email"],
            ct);
        var historySchema = await WorkspaceSchema(
            connection,
            transaction,
            info,
            "dk_historia",
            ["tabela", "idr", "seria", "typ"],
            ct);
        // Only reminder columns present in the planner schema are selected, in TaskReminderFields
        // order. A row's value at position i therefore belongs to editableTaskFields[i], and the
        // user email follows at index editableTaskFields.Length.
        var editableTaskFields = TaskReminderFields
            .Where(taskSchema.ContainsKey)
            .ToArray();
        var taskFieldSql = string.Join(',', editableTaskFields
            .Select(field => $"p.{Identifier(field)}"));
        // When the planner has row_status, only rows with status 0 or null are considered.
        var activeFilter = taskSchema.ContainsKey("row_status") ? " AND COALESCE(p.row_status,0)=0" : "";
        var now = new DateTimeOffset(host.Now);
        var scope = WorkspaceScope(info);
        var enqueued = 0;
        // These stay empty until the first rule that yields a remindable task, and are then shared
        // by all later rules.
        long reminderMailboxId = 0;
        LegacyTemplateSource? template = null;
        IReadOnlyDictionary<string, string>? companyValues = null;
        Dictionary<string, UtilityColumn>? historyColumns = null;
        string? companyEmail = null;
        foreach (var stage in rules)
        {
            ct.ThrowIfCancellationRequested();
            // A rule is skipped with a warning unless its field is termin_start or termin_koniec,
            // its direction is -1, 0 or 1, and its days lie within ±3650.
            if (stage.Field is not ("termin_start" or "termin_koniec") ||
                stage.Direction is < -1 or > 1 ||
                stage.Days is < -3650 or > 3650)
            {
                context.Messages.Add(new PascalMessage("warning",
                    $"Sprawdź pole terminu i liczbę dni w regule przypomnienia e-mail nr {stage.Id}."));
                continue;
            }
            var dateField = stage.Field == "termin_start" ? "data_od" : "data_do";
            var dateCondition = TaskReminderDateFilter(taskSchema, dateField, stage.Field);
            // Only Direction sets the sign; the sign of Days is dropped. Days=3 and Direction=1
            // put due three days before now. Direction=-1 puts it three days after now, and
            // Direction=0 gives now.
            var due = now.LocalDateTime.AddDays(-Math.Abs(stage.Days) * stage.Direction);
            // The window is two days wide. Both bounds are passed as Unix seconds and as DateTime
            // values, so that TaskReminderDateFilter can refer to whichever form it needs.
            var oldest = due.AddDays(-2);
            // Tasks with status 1 or 2, users without an '@' in their email, and tasks that
            // already have an autoemail or autoemailsms history row carrying this rule's id as
            // seria are all excluded.
            await using var command = Command(connection, transaction, $"""
                SELECT {taskFieldSql},u.email FROM {Qualified(info.Database, GooglePlanner)} p
                JOIN {Qualified(info.Database, "dk_users")} u ON u.id=p.id_zlecajacy
                WHERE p.status NOT IN (1,2){activeFilter} AND u.email LIKE '%@%'
                  AND ({dateCondition})
                  AND NOT EXISTS (SELECT 1 FROM {Qualified(info.Database, "dk_historia")} h
                    WHERE h.tabela='dk_planner' AND h.idr=p.id AND h.seria=@series AND h.typ IN ('autoemail','autoemailsms'))
                ORDER BY p.id
                """);
            BusinessDb.AddWithValue(command.Parameters, "@series", stage.Id);
            BusinessDb.AddWithValue(command.Parameters, "@due", new DateTimeOffset(due).ToUnixTimeSeconds());
            BusinessDb.AddWithValue(command.Parameters, "@oldest", new DateTimeOffset(oldest).ToUnixTimeSeconds());
            BusinessDb.AddWithValue(command.Parameters, "@dueDate", due);
            BusinessDb.AddWithValue(command.Parameters, "@oldestDate", oldest);
            // All rows are buffered, and the reader is disposed, before CheckPascalPermissionAsync
            // runs with the same connection and transaction.
            var candidates = new List<(Dictionary<string, string> Values, string Recipient)>();
            await using (var reader = await command.ExecuteReaderAsync(ct))
            {
                while (await reader.ReadAsync(ct))
                {
                    // Lookups on row values ignore case. The HTML-encoded copy built later does
                    // not.
                    var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (var index = 0; index < editableTaskFields.Length; index++)
                    {
                        row[editableTaskFields[index]] = LoginText(reader[index]);
                    }
                    candidates.Add((row, LoginText(reader[editableTaskFields.Length]).Trim()));
                }
            }
            Dictionary<string, string>? values = null;
            var taskId = "";
            MimeKit.MailboxAddress reminderMailbox = null!;
            // The first due task that can be reminded is taken; skipped tasks before it do not
            // hold back later ones.
            foreach (var (candidateValues, candidateRecipient) in candidates)
            {
                var candidateId = candidateValues["id"];
                // At most one task per rule is reminded in a run. A task that fails the check
                // stays due for a later run.
                var canRemind = await CheckPascalPermissionAsync(
                    connection, transaction, info, 6, GooglePlanner, candidateId, ct);
                if (!canRemind)
                {
                    continue;
                }

                // The configured notification address is read on first need and cached for every
                // later rule and candidate.
                if (companyEmail is null)
                {
                    companyEmail = host.GetVariable(
                        "powiadomienie_email", "", true).Trim();
                }
                var recipient = candidateRecipient;
                // A configured address of at least four characters replaces every task user's
                // address, so all reminders go to it.
                if (companyEmail.Length >= 4)
                {
                    recipient = companyEmail;
                }
                // An address that fails MimeKit parsing or lacks '@' produces a per-task warning,
                // and the next candidate is tried.
                if (!MimeKit.MailboxAddress.TryParse(recipient, out var candidateMailbox) ||
                    !candidateMailbox.Address.Contains('@'))
                {
                    context.Messages.Add(new PascalMessage("warning",
                        $"Sprawdź adres e-mail do przypomnienia dla zadania ID {candidateId}."));
                    continue;
                }
                values = candidateValues;
                taskId = candidateId;
                reminderMailbox = candidateMailbox;
                break;
            }
            if (values is null)
            {
                continue;
            }
            // This block runs only until a mailbox id is found, which is always before anything
            // has been queued in this call.
            if (reminderMailboxId == 0)
            {
                reminderMailboxId = await TaskReminderMailboxAsync(
                    connection,
                    transaction,
                    info,
                    application.User.Id,
                    ct);
                // With no usable mailbox, processing stops for every remaining rule, and the scope
                // is returned without any reminder queued.
                if (reminderMailboxId == 0)
                {
                    context.Messages.Add(new PascalMessage("warning",
                        "Przypomnienia o zadaniach wymagają aktywnej skrzynki IMAP z ustawieniami wysyłki SMTP."));
                    return scope;
                }
                _ = await WorkspaceSchema(
                    connection,
                    transaction,
                    info,
                    "dk_mails",
                    ["id", "msgid", "id_folder"],
                    ct,
                    true);
                _ = await WorkspaceSchema(
                    connection,
                    transaction,
                    info,
                    "dk_maildata",
                    ["idmsg", "rawbody"],
                    ct,
                    true);
                historyColumns = await WorkspaceSchema(
                    connection,
                    transaction,
                    info,
                    "dk_historia",
                    [
                        "add_id_users", "add_time", "modyf_id_users", "tytul",
                        "tabela", "idr", "seria", "typ", "kierunek",
                        "d_id", "data_kontaktu", "opis",
                    ],
                    ct,
                    true);
                // Writing history requires permission 1 on dk_historia. Without it the whole call
                // fails with 403 before anything is queued.
                if (!await CheckPascalPermissionAsync(
                        connection, transaction, info, 1, "dk_historia", "0", ct))
                {
                    throw new ApiException(403, "task_reminder_history_permission",
                        "Brak prawa zapisu historii przypomnień o zadaniach.");
                }

                template = ReadTaskReminderTemplate(configuration);
                companyValues = await TaskReminderCompanyAsync(
                    connection, transaction, info, ct);
            }

            var formatting = new LegacyTemplateFormatAdapter(
                new LegacyTemplateFormatSettings
                {
                    ThousandsSeparator = " ",
                    CurrencyDecimals = 2,
                });
            // Every task value is HTML-encoded before it reaches the template. The subject is
            // encoded separately when it replaces [temat].
            var recordValues = values.ToDictionary(
                pair => pair.Key,
                pair => WebUtility.HtmlEncode(pair.Value),
                StringComparer.Ordinal);
            // Template fields termin_start and termin_koniec receive the data_od and data_do
            // values as Unix seconds, with the stored text read as offset zero. Text that does not
            // match the exact format, or that falls on or before the cutoff, keeps its encoded
            // form.
            foreach (var (field, column) in new[] { ("termin_start", "data_od"), ("termin_koniec", "data_do") })
            {
                if (DateTime.TryParseExact(values.GetValueOrDefault(column), "yyyy-MM-dd HH:mm:ss",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var moment) &&
                    moment > new DateTime(1901, 12, 13))
                {
                    recordValues[field] = new DateTimeOffset(moment, TimeSpan.Zero)
                        .ToUnixTimeSeconds()
                        .ToString(CultureInfo.InvariantCulture);
                }
            }
            var subject = TaskReminderSubject(stage, values);
            // The template sees company values under firma and the task record under rekord.
            // [trescEmail] and [stopka] are then blanked, and [temat] becomes the encoded subject
            // followed by a line break.
            var rendered = new LegacyTemplateRenderer().Render(template!, new LegacyTemplateContext
            {
                Data = new XElement("data",
                    new XElement("firma", LegacyTemplateContext.RecordValues(
                        companyValues!, "row")),
                    new XElement("rekord", LegacyTemplateContext.RecordValues(
                        recordValues, "row"))),
                Now = now,
                Formatting = formatting,
                Variables = new Dictionary<string, string>
                {
                    ["_date_"] = now.ToString(
                        "yyyy-MM-dd", CultureInfo.InvariantCulture),
                },
            }, ct).Html
                .Replace("[trescEmail]", "", StringComparison.Ordinal)
                .Replace("[stopka]", "", StringComparison.Ordinal)
                .Replace("[temat]", WebUtility.HtmlEncode(subject) + "<br />",
                    StringComparison.Ordinal);
            var queueId = host.QueuePlannerReminder(
                reminderMailboxId,
                reminderMailbox.Address,
                subject,
                rendered,
                now.LocalDateTime);
            // A non-positive queue id counts as a failed enqueue and aborts the whole call with
            // 422, so later rules are not processed.
            if (queueId <= 0)
            {
                throw new ApiException(422, "task_reminder_mail",
                    "Nie potwierdzono zapisu przypomnienia w kolejce poczty.");
            }
            // The rule id is passed here as the series. The candidate query's NOT EXISTS check
            // compares that series against seria to keep a rule from reminding the same task
            // twice.
            await WriteTaskReminderHistoryAsync(
                connection,
                transaction,
                info,
                historyColumns!,
                application.User.Id,
                stage.Id,
                taskId,
                values.GetValueOrDefault("d_id"),
                reminderMailbox.Address,
                subject,
                queueId,
                now,
                ct);
            enqueued++;
        }
        // The summary message appears only when at least one reminder was queued. Skipped rules
        // surface only through their own warnings.
        if (enqueued > 0)
        {
            context.Messages.Add(new PascalMessage("info",
                $"Dodano przypomnienia o zadaniach do kolejki poczty: {enqueued}."));
        }
        return scope;
    }
}
