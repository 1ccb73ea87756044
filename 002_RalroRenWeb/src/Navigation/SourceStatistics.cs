/*
 * Reads report definitions from an XML menu element into SourceStatistic records. Each report's
 * chart type, step, visible filters and combo filters are checked, and a failure is kept as a
 * reason on the record instead of being thrown. Periods turns a request into date windows: one per
 * month, one per day, or the whole range. Compile scans the report's SQL template, turns {name}
 * tokens and the quoted literals holding them into numbered parameters taken from the request and
 * period, and passes the result to SourceSummarySql.Validate. Both call ValidateInput first, and
 * Compile needs the id and fingerprint that Read produced.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

/// <summary>Metadane, okresy, parser filtrów i kompilator szablonów SQL raportów.</summary>
public static class SourceStatistics
{
    /// <summary>Odczytuje pełne definicje raportów XML.</summary>
    /// <param name="menu">Element source/menu po rozwinięciu plików.</param>
    public static IReadOnlyList<SourceStatistic> Read(XElement menu)
    {
        var result = new List<SourceStatistic>();
        // The ordinal counts every report element across all reports groups, hidden ones included,
        // so ids such as report-3 can have gaps in the returned list.
        var ordinal = 0;
        foreach (var reports in menu.Elements("reports"))
            foreach (var report in reports.Elements("report"))
            {
                // Binds the diagnostic context for this report, so any Bad error raised in this
                // iteration ends with this report's XML lines; the scope ends with the iteration.
                using var xmlScope = XmlDiagnosticContext.Bind(report, null, menu.Attribute("name")?.Value, report.Attribute("name")?.Value, report.Attribute("caption")?.Value);
                ordinal++;
                var id = "report-" + ordinal.ToString(CultureInfo.InvariantCulture);
                // Surrounding whitespace and trailing semicolons are stripped, e.g. " SELECT 1;; "
                // becomes "SELECT 1".
                var sql = report.Value.Trim().TrimEnd(';').Trim();
                var step = (report.Attribute("stepby")?.Value ?? "row").Trim().ToLowerInvariant();
                var type = (report.Attribute("type")?.Value ?? "bar").Trim().ToLowerInvariant();
                // The hash covers the whole reports group text plus the ordinal. Editing any
                // report in the group therefore changes every fingerprint in it, and Compile then
                // answers 409.
                var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(reports.ToString(SaveOptions.DisableFormatting) + "|" + ordinal)));

                // Names equal to a SQL combo name, ignoring case, take its canonical spelling,
                // e.g. "combosql2" becomes "comboSQL2"; other names stay as written.
                var additionalFilters = (report.Attribute("visiblefields")?.Value ?? "")
                    .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(static field => SqlComboNames
                        .FirstOrDefault(name => name.Equals(field, StringComparison.OrdinalIgnoreCase)) ?? field)
                    .ToArray();
                var combos = new List<StatisticsCombo>();
                string? unsupported = null;
                // Validation failures below are caught and stored as the unsupported reason. The
                // report is still listed, with Supported false, and reading continues with the
                // next report.
                try
                {
                    if (type is not ("bar" or "line" or "pie" or "table") ||
                        step is not ("row" or "day" or "month"))
                        throw Bad("Nieobsługiwany rodzaj lub krok raportu.");
                    if (additionalFilters.Any(f => !IsProjectField(f)))
                        throw Bad("Raport wymaga dodatkowego źródłowego filtra: " + string.Join(", ", additionalFilters.Where(f => !IsProjectField(f))) + ". Atrybut visiblefields rozdziela nazwy średnikami (;), np. users;combo1. Dwukropek nie rozdziela tych filtrów w starym EXE.");
                    if (!string.IsNullOrEmpty(report.Attribute("idname")?.Value) && string.IsNullOrEmpty(reports.Attribute("src")?.Value))
                        throw Bad("Raport wskazuje funkcję bez pliku źródłowego Pascal.");
                    foreach (var name in new[] { "combo1", "combo2", "combo3" })
                    {
                        var d = report.Attribute(name)?.Value;
                        if (string.IsNullOrEmpty(d))
                            continue;
                        // Expected format is "label;field;value=text,value=text". The split count
                        // of 3 keeps later semicolons inside the option list. The field must be an
                        // identifier or an identifier.identifier pair.
                        var p = d.Split(';', 3);
                        if (p.Length != 3 || !Regex.IsMatch(p[1], @"\A[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)?\z"))
                            throw Bad("Filtr raportu nie ma zamkniętej definicji pola.");
                        // A single trailing comma is dropped, so "1=A,2=B," gives pairs (1,A) and
                        // (2,B). There must be 1 to 200 pairs. Values must be 1 to 100 characters
                        // and unique by ordinal comparison. An empty option list yields one empty
                        // pair and fails the check.
                        var option = p[2].EndsWith(',') ? p[2][..^1] : p[2];
                        var pairs = option.Split(',').Select(static part => part.Split('=', 2)).ToArray();
                        if (pairs.Length
                                is < 1 or > 200 || pairs.Any(pair => pair.Length != 2 ||
                                    pair[0].Length is < 1 or > 100) ||
                                pairs.Select(static pair => pair[0]).Distinct(
                                    StringComparer.Ordinal).Count() != pairs.Length)
                            throw Bad("Filtr raportu nie ma jednoznacznej listy wartości.");
                        combos.Add(new StatisticsCombo(name, p[0], p[1], pairs.Select(pair =>
                            new StatisticsChoice(pair[0], pair[1])).ToArray()));
                    }
                    foreach (var key in SqlComboNames)
                    {
                        // Attribute names are compared ignoring case, so comboSQL1 and combosql1
                        // on one report count as two. Taking two is enough to detect ambiguity.
                        var configured = report.Attributes()
                            .Where(attribute => attribute.Name.LocalName.Equals(key, StringComparison.OrdinalIgnoreCase))
                            .Take(2).ToArray();
                        // A SQL combo is built when its attribute exists or when visiblefields
                        // lists it. If it is listed but has no attribute, the length check below
                        // fails.
                        if (configured.Length == 0 && !additionalFilters.Contains(key))
                            continue;
                        if (configured.Length != 1)
                            throw Bad("Brak jednoznacznej definicji filtra " + key + ".");
                        var filter = configured[0].Value.Split(';', 3, StringSplitOptions.TrimEntries);
                        if (filter.Length != 3 || filter[0].Length is < 1 or > 200 ||
                            !Regex.IsMatch(filter[1], @"\A[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)?\z"))
                            throw Bad("Filtr " + key + " wymaga etykiety, pola i zapytania SELECT.");
                        // The SELECT after the second semicolon is validated as a table query and
                        // kept as ChoiceSource. The only static choice is "-1", which BindToken
                        // treats as "no filter".
                        var source = SourceSummarySql.Validate(filter[2].TrimEnd(';').TrimEnd(),
                            null, null, tableQuery: true, dashboardMetric: false);
                        combos.Add(new StatisticsCombo(key, filter[0], filter[1], new[] { new StatisticsChoice("-1", "Wszystkie") })
                        { ChoiceSource = source });
                    }
                }
                catch (ApiException ex)
                {
                    unsupported = ex.Message;
                }

                // Collects attributes whose local name starts with "if", from the outermost
                // ancestor down to the report itself, in that order.
                var conditions = report.AncestorsAndSelf().Reverse().SelectMany(e => e.Attributes()
                    .Where(a => a.Name.LocalName.StartsWith("if", StringComparison.Ordinal))
                    .Select(a => new NavigationCondition(a.Name.LocalName, a.Value))).ToArray();
                // Hidden reports are skipped after the ordinal was incremented, so they still
                // consume an id number.
                if ((string?)report.Attribute("visible") == "false" || (string?)report.Attribute("show") == "false")
                    continue;
                // "a:x|b:y" becomes {a: x, b: y}. Parts without a colon are dropped, and for a
                // repeated key the first value wins.
                var labels = (report.Attribute("label")?.Value ?? "")
                    .Split('|', StringSplitOptions.RemoveEmptyEntries).Select(part => part.Split(':', 2))
                    .Where(parts => parts.Length == 2).GroupBy(parts => parts[0])
                    .ToDictionary(group => group.Key, group => group.First()[1]);
                var current = new SourceStatistic(id, report.Attribute("caption")?.Value ?? id,
                    type, step, fingerprint, additionalFilters, combos, unsupported is null, unsupported)
                { Sql = sql, Conditions = conditions, Labels = labels,
                    Script = reports.Attribute("src")?.Value ?? "", Function = report.Attribute("idname")?.Value ?? "",
                    SourceName = report.Attribute("name")?.Value ?? "" };
                // Captures the current diagnostic context so Periods and Compile can rebind the
                // same XML lines later.
                result.Add(current with { XmlSource = XmlDiagnosticContext.Current,
                    ClickSearchName = report.Attribute("click_search")?.Value ?? "",
                    Hint = report.Attribute("hint")?.Value });
            }
        // Second pass over the visible reports. click_search resolves only when exactly one report
        // has that SourceName and lists "search" in visiblefields. No match, two matches or a
        // target without search all store a reason instead.
        return result.Select(report => string.IsNullOrWhiteSpace(report.ClickSearchName) ? report : result
            .Where(target => target.SourceName == report.ClickSearchName).Take(2).ToArray() is [{ } target] &&
            target.VisibleFields.Contains("search", StringComparer.OrdinalIgnoreCase)
                ? report with { ClickSearch = target.Id }
                : report with { ClickSearchUnavailableReason =
                    "Definicja click_search wskazuje niedostępny, niejednoznaczny raport lub raport bez filtra search: " +
                    report.ClickSearchName + "." })
            .ToArray();
    }

    /// <summary>
    /// Matches {identifier} tokens; the name group is used to look up values and combos.
    /// </summary>
    private static readonly Regex Token = new(@"\{(?<name>[A-Za-z_][A-Za-z0-9_]*)\}", RegexOptions.CultureInvariant);
    /// <summary>
    /// Plain filter names accepted in visiblefields; the comboSQL names are accepted separately
    /// through IsProjectField.
    /// </summary>
    private static readonly HashSet<string> Fields = new(new[] { "year", "month", "datefrom", "dateto", "users", "oddzialy", "magazyn", "waluta", "search", "limit", "combo1", "combo2", "combo3", "nettobrutto", "typcen" }, StringComparer.OrdinalIgnoreCase);
    private static readonly string[] SqlComboNames = { "comboSQL1", "comboSQL2", "comboSQL3", "comboSQL4", "comboSQL5", "comboSQL6" };
    internal static bool IsProjectField(string field) => Fields.Contains(field) || SqlComboNames.Contains(field);

    /// <summary>Zwraca miesiące roku, kolejne dni albo cały zakres jako jeden okres.</summary>
    public static IReadOnlyList<StatisticsPeriod> Periods(SourceStatistic report, StatisticsRequest input)
    {
        using var xmlScope = XmlDiagnosticContext.Bind(report.XmlSource);
        ValidateInput(report, input);
        // Month 0 means the whole year. Search and Currency must be non-null and within 200 and 12
        // characters.
        if (input.Year is < 1000 or > 9998 || input.Month is < 0 or > 12 || input.Limit is < 1 or > 1000 ||
            input.Search is null || input.Currency is null || input.Search.Length > 200 || input.Currency.Length > 12)
            throw Bad("Nieprawidłowy zakres raportu.");
        // Defaults: for Year 2024, Month 0 the range is 2024-01-01 to 2024-12-31; for Month 2 it
        // is 2024-02-01 to 2024-02-29.
        var start = ParseDate(input.DateFrom,
            new DateTime(input.Year, input.Month == 0 ? 1 : input.Month, 1));
        var endDefault = input.Month == 0 ? new DateTime(input.Year, 12, 31)
            : new DateTime(input.Year, input.Month, 1).AddMonths(1).AddDays(-1);
        var end = ParseDate(input.DateTo, endDefault);
        // A difference of at most 366 days means up to 367 calendar days, both ends inclusive.
        if (start.Year < 1000 || end.Year > 9998 || end < start || (end - start).TotalDays > 366)
            throw Bad("Zakres raportu może obejmować maksymalnie 367 dni w latach 1000–9998.");
        // A month step always yields the twelve months of input.Year, whatever DateFrom and DateTo
        // say; each ends one second before the next month.
        if (report.Step == "month")
            return Enumerable.Range(1, 12).Select(month => new DateTime(input.Year, month, 1))
                .Select(f => new StatisticsPeriod(f.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                    f, f.AddMonths(1).AddSeconds(-1))).ToArray();
        // A day step from 2024-02-01 to 2024-02-03 gives three periods, each ending at 23:59:59.
        if (report.Step == "day")
            return Enumerable.Range(0, (int)(end - start).TotalDays + 1).Select(day => start.AddDays(day))
                .Select(d => new StatisticsPeriod(d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    d, d.AddDays(1).AddSeconds(-1))).ToArray();
        // A row step gives one unlabeled period from start to the last second of the end date.
        return new[] { new StatisticsPeriod("", start, end.AddDays(1).AddSeconds(-1)) };
    }

    /// <summary>Waliduje wyłącznie deklarowane filtry; nie akceptuje nazw parametrów z klienta.</summary>
    public static void ValidateInput(SourceStatistic report, StatisticsRequest input)
    {
        // Both fields are compared by exact, case-sensitive match. Compile inlines them into the
        // SQL text, so this list is what limits that text.
        if (input.NetGross is not ("netto" or "brutto") || input.PriceKind is not ("s" or "k"))
            throw Bad("Nieprawidłowy rodzaj cen raportu.");
        // Ids must be digits only: NumberStyles.None rejects signs, spaces and separators, and
        // null fails parsing.
        foreach (var value in new[] { input.UserId, input.BranchId, input.WarehouseId })
            if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id < 0)
                throw Bad("Nieprawidłowy identyfikator filtra raportu.");
        if (input.Combos is not null)
            foreach (var pair in input.Combos)
            {
                // Each submitted combo value must appear in that combo's stored Choices. For SQL
                // combos built by Read, that list is only "-1".
                var combo = report.Combos.SingleOrDefault(c => c.Name == pair.Key);
                if (combo is null || !combo.Choices.Any(choice => choice.Value == pair.Value))
                    throw Bad("Wybrana wartość nie należy do filtra raportu.");
            }
        if (input.SourceItem?.Length > 200)
            throw Bad("Nieprawidłowy identyfikator listy źródłowej raportu.");
    }

    /// <summary>Odrzuca HTML/SQL w komórce i zwraca wartość liczbową.</summary>
    public static string Numeric(string value, bool sourceFormatting = false)
    {
        // With source formatting, spaces and non-breaking spaces are removed and a decimal comma
        // becomes a dot, so "1 234,5" becomes "1234.5". The normalized text is returned, not the
        // parsed double.
        var number = sourceFormatting ? value.Trim().Replace(" ", "").Replace("\u00A0", "").Replace(',', '.') : value;
        // Only plain decimal or exponent notation with up to four exponent digits is accepted. The
        // finite check rejects overflowing values such as 1e400.
        if (number.Length is < 1 or > 256 || !Regex.IsMatch(number, @"\A[+-]?(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)(?:[eE][+-]?[0-9]{1,4})?\z") ||
            !double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) || !double.IsFinite(parsed))
            throw Bad("Raport zwrócił nieprawidłową lub zbyt dużą wartość liczbową.");
        return number;
    }

    /// <summary>Kompiluje szablon SQL raportu do zapytania z parametrami dla wskazanego okresu.</summary>
    public static StatisticsCommand Compile(SourceStatistic report, StatisticsRequest input,
        StatisticsPeriod period, string parameterPrefix = "@stat")
    {
        using var xmlScope = XmlDiagnosticContext.Bind(report.XmlSource);
        ValidateInput(report, input);
        // The prefix becomes the stem of the numbered parameter names, e.g. @stat0, @stat1.
        if (!Regex.IsMatch(parameterPrefix, @"\A@[A-Za-z][A-Za-z0-9_]{0,50}\z"))
            throw Bad("Nieprawidłowa przestrzeń parametrów raportu.");
        if (report.Sql.Length is < 1 or > 32768)
            throw Bad("Zapytanie raportu przekracza limit albo jest puste.");
        // A separate 409 status tells the client that the definition it opened no longer matches
        // the one just read.
        if (input.Fingerprint != report.Fingerprint || input.Id != report.Id)
            throw new ApiException(409, "statistics_source_changed", "Definicja raportu zmieniła się. Otwórz raport ponownie.");
        if (!report.Supported) throw Bad(report.UnsupportedReason ?? "Nieobsługiwany raport.");
        // Month 0 is treated as January for token values, so {month} in a whole-year request binds
        // 1.
        var current = input with { Month = input.Month == 0 ? 1 : input.Month };
        // Lookups ignore case. The intdatetime values treat period times as UTC, so 2024-01-01
        // 00:00 gives 1704067200.
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        { ["year"] = current.Year, ["month"] = current.Month,
          ["datetime_begin"] = period.From, ["datetime_end"] = period.To,
          ["date_begin"] = period.From.Date, ["date_end"] = period.To.Date,
          ["year_datetime_begin"] = new DateTime(current.Year, 1, 1), ["year_datetime_end"] = new DateTime(current.Year, 12, 31, 23, 59, 59),
          ["month_datetime_begin"] = new DateTime(current.Year, current.Month, 1), ["month_datetime_end"] = new DateTime(current.Year, current.Month, 1).AddMonths(1).AddSeconds(-1),
          ["intdatetime_begin"] = new DateTimeOffset(DateTime.SpecifyKind(period.From, DateTimeKind.Utc)).ToUnixTimeSeconds(),
          ["intdatetime_end"] = new DateTimeOffset(DateTime.SpecifyKind(period.To, DateTimeKind.Utc)).ToUnixTimeSeconds(),
          ["idu"] = current.UserId, ["ido"] = current.BranchId, ["idm"] = current.WarehouseId,
          ["waluta"] = current.Currency, ["search"] = current.Search, ["limit"] = current.Limit,
          ["nettobrutto"] = current.NetGross, ["typcen"] = current.PriceKind };
        if (input.Combos?.Keys.Any(k => !report.Combos.Any(c => c.Name == k)) == true)
            throw Bad("Filtr nie należy do tego raportu.");
        var parameters = new List<(string Name, object? Value)>();
        var sql = new StringBuilder();
        // Single-pass scanner over the template; each branch advances i itself.
        for (var i = 0; i < report.Sql.Length;)
        {
            var ch = report.Sql[i];
            // '#' starts a comment up to the newline. The comment becomes a space, and the newline
            // is copied on the next iteration.
            if (ch == '#')
            {
                var end = report.Sql.IndexOf('\n', i);
                i = end < 0 ? report.Sql.Length : end;
                sql.Append(' ');
            }
            else if (ch is '"' or '\'')
            {
                // Inside quotes, a doubled quote character stands for one quote. A backslash
                // rejects the report, and running off the end without a closing quote is an error.
                var quote = ch;
                var builder = new StringBuilder();
                var closed = false;
                for (i++; i < report.Sql.Length;)
                {
                    ch = report.Sql[i++];
                    if (ch == '\\') throw Bad("Raport wymaga jawnego kodowania literału SQL.");
                    if (ch == quote)
                    {
                        if (i < report.Sql.Length && report.Sql[i] == quote) { builder.Append(ch); i++; continue; }
                        closed = true; break;
                    }
                    builder.Append(ch);
                }
                if (!closed) throw Bad("Niezamknięty literał raportu.");
                var literal = builder.ToString();
                // A literal that is exactly one token, e.g. '{date_begin}', binds the raw value. A
                // mixed literal binds formatted text instead: DateTime as yyyy-MM-dd HH:mm:ss and
                // month as two digits, so '{year}-{month}' becomes "2024-03".
                if (Token.IsMatch(literal))
                {
                    // Only names from the values table may appear inside quotes, so combo,
                    // nettobrutto and typcen tokens in a literal are rejected.
                    if (Token.Matches(literal).Any(m => !values.ContainsKey(m.Groups["name"].Value)))
                        throw Bad("Parametr struktury SQL nie może być fragmentem tekstu.");
                    var literalMatch = Token.Match(literal);
                    sql.Append(literalMatch.Index == 0 && literalMatch.Length == literal.Length
                        ? Bind(values[literalMatch.Groups["name"].Value])
                        : Bind(Token.Replace(literal, match =>
                            values[match.Groups["name"].Value] is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                                : match.Groups["name"].Value == "month" ? ((int)values[match.Groups["name"].Value]!).ToString("D2", CultureInfo.InvariantCulture)
                                : Convert.ToString(values[match.Groups["name"].Value], CultureInfo.InvariantCulture) ?? "")));
                }
                else sql.Append('\'').Append(literal.Replace("'", "''")).Append('\'');
            }
            else
            {
                // Outside quotes, a {name} starting at the current position goes through
                // BindToken; every other character is copied unchanged.
                var token = ch == '{' ? Token.Match(report.Sql, i) : Match.Empty;
                if (token.Success && token.Index == i) { sql.Append(BindToken(token)); i += token.Length; }
                else { sql.Append(ch); i++; }
            }
        }
        // Any brace left in the output, from a literal or a malformed token such as {1x}, rejects
        // the query.
        if (sql.ToString().IndexOfAny(new[] { '{', '}' }) >= 0)
            throw Bad("Nierozpoznany parametr źródłowego raportu.");
        string Bind(object? value)
        {
            // Parameter names are numbered by insertion order, up to 2000 per query.
            if (parameters.Count >= 2000) throw Bad("Raport ma zbyt wiele parametrów.");
            var name = parameterPrefix + parameters.Count.ToString(CultureInfo.InvariantCulture);
            parameters.Add((name, value));
            return name;
        }
        string BindToken(Match match)
        {
            var name = match.Groups["name"].Value;
            // These two are inserted as plain text, not bound; ValidateInput limits them to
            // netto/brutto and s/k.
            if (name.Equals("nettobrutto", StringComparison.OrdinalIgnoreCase)) return current.NetGross;
            if (name.Equals("typcen", StringComparison.OrdinalIgnoreCase)) return current.PriceKind;
            if (name.StartsWith("combo", StringComparison.OrdinalIgnoreCase))
            {
                var combo = report.Combos.SingleOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    ?? throw Bad("Brakuje definicji filtra raportu: " + name);
                // Without a selection the first choice is used. "-1" removes the clause entirely.
                // Otherwise, combo1 on field t.kind with value "2" yields " AND t.kind=@statN".
                var selected = input.Combos?.GetValueOrDefault(combo.Name) ?? combo.Choices[0].Value;
                if (!combo.Choices.Any(choice => choice.Value == selected))
                    throw Bad("Wybrana wartość nie należy do filtra raportu.");
                return selected == "-1" ? "" : " AND " + combo.Field + "=" + Bind(selected);
            }
            // All remaining tokens must name an entry in the values table.
            if (!values.TryGetValue(name, out var value)) throw Bad("Nieobsługiwany parametr raportu: " + name);
            return Bind(value);
        }
        // The final SQL is validated against the set of bound parameter names. A rejection is
        // rewrapped as a 422 error with the validator's message.
        try { return new StatisticsCommand(SourceSummarySql.Validate(sql.ToString(),
            parameters.Select(p => p.Name).ToHashSet(StringComparer.Ordinal), null, tableQuery: true,
            dashboardMetric: false), parameters); }
        catch (ApiException ex) { throw Bad("Zapytanie raportu wymaga rozszerzenia kompilatora odczytu: " + ex.Message); }
    }

    /// <summary>
    /// Null selects the fallback. Any other value, including an empty string, must match yyyy-MM-dd
    /// exactly.
    /// </summary>
    private static DateTime ParseDate(string? value, DateTime fallback) => value is null ? fallback :
        DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed : throw Bad("Podaj datę raportu w formacie RRRR-MM-DD.");
    /// <summary>
    /// Builds a 422 statistics_source error and appends up to two lines from the current XML
    /// context, unless the reason already contains them.
    /// </summary>
    private static ApiException Bad(string reason)
    { var trace = string.Join(Environment.NewLine, XmlDiagnosticContext.Lines(XmlDiagnosticContext.Current).Take(2));
      return new(422, "statistics_source", reason + (trace.Length == 0 || reason.Contains(trace, StringComparison.Ordinal)
        ? "" : Environment.NewLine + trace)); }
}
