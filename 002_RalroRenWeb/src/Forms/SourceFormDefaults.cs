/*
 * Turns XML default-value expressions for form fields into concrete values when a form is opened.
 * Supported and NeedsAdapter classify an expression: literal login and calendar tokens, and date
 * commands built from #now#, #tomorrow#, #yesterday#, epochs or ISO dates, are supported, while
 * other variable-like tokens need an adapter. Resolve maps login and calendar tokens from the
 * execution context, runs date commands through the recursive Evaluate, and reformats epoch
 * results for date fields. ControlDefault and SqlDefault carry per-field defaults read from a
 * database variable or from a select validated at import and run against the host database.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public static class SourceFormDefaults
{
    /// <summary>
    /// Group 1 is the command, group 2 the argument and group 3 the signed amount; the greedy
    /// argument runs to the last comma, so in addday(addmonth(#now#, 1), 2) the argument is
    /// addmonth(#now#, 1) and the amount is 2.
    /// </summary>
    private static readonly Regex DateCommand =
        new(@"^(add(?:day|month|year|hour|minute|second)(?:int)?)\((.+),\s*([+-]?[0-9]+)\)$",
            RegexOptions.CultureInvariant);

    // Document numbering tokens; they are not treated as variables when deciding
    // whether a default value needs an adapter.
    private static readonly Regex NumberingTokens = new(@"#(?:[0-9]*L|Y|y|M|m|D|d|H|I|S)#", RegexOptions.CultureInvariant);
    /// <summary>
    /// A field default taken from a literal expression, or from a named database variable with
    /// Fallback passed along when Variable is set.
    /// </summary>
    internal sealed record ControlDefault(FormField Field, string? Value, string? Variable, string? Fallback)
    {
        /// <summary>
        /// Invoice and setup hosts are the ones here that expose a database; a variable default
        /// under any other host fails with 422, while a literal default is resolved without
        /// touching the host.
        /// </summary>
        internal string? Resolve(PascalExecutionContext context) =>
            Variable is null ? SourceFormDefaults.Resolve(Value!, Field, context)
                : (context.Host switch
                {
                    InvoiceFormPascalHost invoice => invoice.Database,
                    SetupFormPascalHost setup => setup.Database,
                    _ => throw new ApiException(422, "form_default_variable_context",
                        $"Wartość domyślna pola {Field.Name} wymaga dostępu do zmiennych bazy.")
                }).GetVariable(Variable, Fallback!, false);
    }

    internal sealed record SqlDefault(string Field, string? Select, string? Diagnostic)
    {
        // Validates the query at import time; an invalid query is kept as a
        // diagnostic reported when the default is applied.
        internal static SqlDefault Compile(string field, string expression)
        {
            var body = expression.Trim();
            // One pair of wrapping parentheses is removed so the select can be embedded in the
            // COALESCE expression that Apply builds.
            if (body.StartsWith('(') && body.EndsWith(')')) body = body[1..^1].Trim();
            try
            {
                // A validation failure is caught and kept as a diagnostic, so a bad query does not
                // stop the import; Apply reports it as a warning each time it runs.
                var prepared = SourceSummarySql.Validate(body, null, null, false, false);
                return new SqlDefault(field, prepared.Sql, null);
            }
            catch (ApiException error) { return new SqlDefault(field, null, $"Pole {field}: niepoprawna wartość default_sql. {error.Message}"); }
        }

        internal void Apply(PascalExecutionContext context)
        {
            if (Diagnostic is not null)
            {
                context.Messages.Add(new PascalMessage("warning", Diagnostic));
                return;
            }
            var database = context.Host switch
            {
                InvoiceFormPascalHost invoice => invoice.Database,
                SetupFormPascalHost setup => setup.Database,
                _ => null
            };
            // Hosts without a database leave the field untouched and add no warning.
            if (database is null) return;
            // With the field's current value as the COALESCE fallback, a select yielding NULL
            // leaves the field as it was instead of clearing it.
            var sql = $"SELECT COALESCE(({Select}), @source_default_fallback)";
            database.ValidateReadDependencies(sql);
            context.Values[Field] = database.ParameterScalar(sql, context.Values[Field],
                ("@source_default_fallback", context.Values[Field]));
        }
    }

    /// <summary>
    /// Example: "#variable#Numer" yields "Numer"; a name longer than 200 characters or failing the
    /// identifier check yields null.
    /// </summary>
    internal static string? InterfaceVariable(string? value) =>
        value is not null && value.StartsWith("#variable#", StringComparison.Ordinal)
            && value["#variable#".Length..] is { Length: <= 200 } name
            && FormCatalog.ValidIdentifier(name) ? name : null;

    public static bool Supported(string value) => value.StartsWith("%binary%", StringComparison.Ordinal)
        || value is "%idu%" or "#now#" or "%idod%" or "#loginuserid#" or ":login_id:" or "#tomorrow#"
            or ":oddzial_id:" or "#yesterday#" or ":year:" or ":month:" or ":day:"
        || DateCommand.Match(value) is { Success: true } date && SupportedDate(date.Groups[2].Value.Trim());
    /// <summary>
    /// Numbering tokens are stripped first, so "#Y#/#5L#" alone needs no adapter while
    /// "%kontrahent%" does; a date command with an unsupported argument, or text that starts like a
    /// date command without matching the full pattern, also needs one.
    /// </summary>
    public static bool NeedsAdapter(string value) => !Supported(value) && (
        Regex.IsMatch(NumberingTokens.Replace(value, ""), @"%[A-Za-z_][A-Za-z0-9_]*%|#[A-Za-z_][A-Za-z0-9_]*#|\$*:[A-Za-z_][A-Za-z0-9_]*:")
        || DateCommand.IsMatch(value)
        || Regex.IsMatch(value, @"^add(?:day|month|year|hour|minute|second)(?:int)?\(", RegexOptions.CultureInvariant));
    /// <summary>
    /// The recursion through Supported lets a nested date command serve as an argument.
    /// </summary>
    private static bool SupportedDate(string value) => value is "#now#" or "#tomorrow#" or "#yesterday#" || long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
        || DateTime.TryParseExact(value, ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss"], CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
        || DateCommand.IsMatch(value) && Supported(value);

    public static string? Resolve(string value, FormField field, PascalExecutionContext context)
    {
        if (value.StartsWith("%binary%", StringComparison.Ordinal))
            try { return PascalBinaryText.Decode(value); }
            catch (InvalidOperationException error) { throw new ApiException(422, "form_default_encoding", $"Niepoprawny transport tekstu wartości domyślnej pola {field.Name}.", error); }
        // Login tokens require a login identity; without one Resolve fails with 403 instead of
        // returning an empty value.
        if (value is "%idu%" or "#loginuserid#" or ":login_id:") return context.LoginIdentity?.UserId ?? throw Login();
        if (value is "%idod%" or ":oddzial_id:") return context.LoginIdentity?.BranchId ?? throw Login();
        // Numbers come from the context's local now and are not padded, so month three gives "3".
        if (value is ":year:" or ":month:" or ":day:") { var date = context.LocalNow(); return (value == ":year:" ? date.Year : value == ":month:" ? date.Month : date.Day).ToString(CultureInfo.InvariantCulture); }
        // Unsupported text is returned verbatim as a literal default; past this check only #now#,
        // #tomorrow#, #yesterday# and date commands remain.
        if (!Supported(value)) return value;
        // Example: #tomorrow# gives the epoch of the same local time one day ahead; a date field
        // turns it into yyyy-MM-dd below, while a plain text field keeps the epoch string.
        var text = Evaluate(value, context.LocalNow(), 0);
        // Epoch results are shown as date text in date and datetime fields.
        if (field.Type is "date" or "datetime" && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var eventDate))
            text = FromUnix(eventDate).ToString(field.Type == "date" ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // Date editboxes accept either an epoch or an ISO date and keep only the date.
        else if (field.Type == "editbox" && field.Editor == "date")
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var editorDate))
                text = FromUnix(editorDate).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            else if (DateTime.TryParseExact(text, ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var eventText))
                text = eventText.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return text;
    }

    /// <summary>
    /// depth counts nesting levels; more than eight nested commands are rejected.
    /// </summary>
    private static string Evaluate(string value, DateTime now, int depth)
    {
        if (depth > 8) throw new ApiException(422, "form_default_unsupported", "Przekroczono głębokość polecenia daty w XML.");
        if (value is "#now#" or "#tomorrow#" or "#yesterday#") return ToUnix(now.AddDays(value == "#tomorrow#" ? 1 : value == "#yesterday#" ? -1 : 0));
        var match = DateCommand.Match(value);
        if (!match.Success) return value;
        // The inner argument is evaluated first, so a token or nested command arrives here as
        // either an epoch string or formatted date text.
        var argument = Evaluate(match.Groups[2].Value.Trim(), now, depth + 1);
        DateTime moment = long.TryParse(argument, NumberStyles.Integer, CultureInfo.InvariantCulture, out var unix)
            ? FromUnix(unix)
            : DateTime.TryParse(argument, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date : throw new ApiException(422, "form_default_unsupported", "Niepoprawna data polecenia XML.");
        // The pattern admits any number of digits, so an amount beyond int range is rejected here
        // rather than overflowing.
        if (!int.TryParse(match.Groups[3].Value, out var amount)) throw new ApiException(422, "form_default_unsupported", "Niepoprawny zakres polecenia daty XML.");
        var command = match.Groups[1].Value;
        try
        {
            // Removing "int" maps adddayint and addday to the same arithmetic; a result outside
            // the DateTime range becomes a 422.
            moment = command.Replace("int", "", StringComparison.Ordinal) switch
            {
                "addday" => moment.AddDays(amount), "addmonth" => moment.AddMonths(amount), "addyear" => moment.AddYears(amount),
                "addhour" => moment.AddHours(amount), "addminute" => moment.AddMinutes(amount), "addsecond" => moment.AddSeconds(amount),
                _ => throw new ApiException(422, "form_default_unsupported", "Nieznane polecenie daty XML.")
            };
        }
        catch (ArgumentOutOfRangeException) { throw new ApiException(422, "form_default_unsupported", "Data domyślna XML przekracza dozwolony zakres."); }
        // The int suffix selects only the output form: addmonthint(#now#, -1) returns epoch
        // seconds, addmonth(#now#, -1) returns yyyy-MM-dd HH:mm:ss text.
        return command.EndsWith("int", StringComparison.Ordinal) ? ToUnix(moment) : moment.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The value is treated as local time whatever its Kind, matching FromUnix, which returns local
    /// time, so epochs and parsed dates share the local clock.
    /// </summary>
    private static string ToUnix(DateTime date) => new DateTimeOffset(DateTime.SpecifyKind(date, DateTimeKind.Local)).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
    private static DateTime FromUnix(long unix)
    {
        try { return DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime; }
        catch (ArgumentOutOfRangeException) { throw new ApiException(422, "form_default_unsupported", "Data polecenia XML przekracza dozwolony zakres."); }
    }
    private static ApiException Login() => new(403, "form_login_required", "Wartość domyślna wymaga zalogowanego użytkownika.");
}
