/*
 * Turns a chosen sheet range into typed module fields and validated row values. Select checks the
 * sheet name, range bounds, limits and merged cells. Propose calls Select, labels and types each
 * column by trial parsing with TryValue, then runs Validate on the resulting plan. Validate
 * repeats Select, checks the definition through Definition, then converts each non-empty row with
 * TryValue and keeps only rows where every active field passes. TryValue normalizes booleans,
 * numbers and dates to invariant text, and DecimalFits bounds decimal precision; range and
 * definition rule breaches are thrown as 422 errors.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;

namespace RalroRen.Web.Creator;

// Mapping and strict validation: inspection proposals are never imported
// directly; every row is checked for Int64/DECIMAL(28,8) and date formats.
public static class CreatorMapping
{
    /// <summary>
    /// Allowed field types checked by Definition; Propose only ever infers text, multiline,
    /// boolean, integer, decimal, date or datetime, so choice has to be set on a field later.
    /// </summary>
    public static readonly string[] Types = ["text", "multiline", "integer", "decimal", "date", "datetime", "boolean", "choice"];
    public static CreatorSheet Select(CreatorWorkbook book, CreatorSelection s, CreatorLimits limits)
    {
        var sheet = book.Sheets.SingleOrDefault(n => n.Name == s.Sheet) ?? throw Bad("Wybierz dostępny arkusz.");
        // Rows and columns are 1-based and the header must sit above the data: HeaderRow 1,
        // FirstRow 2 and LastRow 25001 is the largest span under the default 25000-row limit.
        if (s.HeaderRow < 1 || s.HeaderRow > s.LastRow || s.FirstRow <= s.HeaderRow || s.LastRow < s.FirstRow
            || s.LastRow > sheet.LastRow || s.LastRow - s.FirstRow + 1 > limits.Rows
            || s.FirstColumn < 1 || s.LastColumn < s.FirstColumn
            || s.LastColumn > sheet.LastColumn || s.LastColumn - s.FirstColumn + 1 > limits.Columns
            || s.NumberFormat is not ("pl" or "invariant") || s.DateFormat is not ("iso" or "pl" or "us"))
            throw Bad("Sprawdź zakres, wiersz nagłówków i format liczb/dat.");
        // A merge overlapping any part of the header-to-last-row rectangle is rejected; a
        // single-cell reference without a colon yields the same corner twice.
        foreach (var m in sheet.Merges)
        {
            var parts = m.Split(':');
            var a = CreatorFiles.Address(parts[0]);
            var b = CreatorFiles.Address(parts[^1]);
            // Standard rectangle overlap test: both ranges must cross on rows and on columns.
            if (a.Row <= s.LastRow && b.Row >= s.HeaderRow && a.Column <= s.LastColumn && b.Column >= s.FirstColumn)
                throw Bad("W wybranym zakresie są scalone komórki (" + m + "). Wskaż zakres bez scaleń lub rozdziel komórki w pliku.");
        }
        return sheet;
    }
    public static CreatorCell Cell(CreatorSheet sheet, int row, int col)
        => sheet.Cells.GetValueOrDefault(row)?.GetValueOrDefault(col) ?? new CreatorCell(null, "text", null, false);
    public static CreatorProposal Propose(CreatorWorkbook book, CreatorSelection s, CreatorLimits limits)
    {
        var sheet = Select(book, s, limits);
        var fields = new List<CreatorField>();
        var labels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var col = s.FirstColumn; col <= s.LastColumn; col++)
        {
            var label = Cell(sheet, s.HeaderRow, col).Value;
            // Blank headers become "Kolumna N" using the sheet column number, and labels are
            // trimmed before deduplication.
            label = string.IsNullOrWhiteSpace(label) ? "Kolumna " + col : label.Trim();
            var x = label;
            // Labels are made unique ignoring case, so headers "Cena" and "cena" become "Cena" and
            // "cena (2)"; Definition later rejects duplicate active labels with the same
            // comparison.
            for (var n = 2; !labels.Add(label); n++) label = x + " (" + n + ")";
            // Only non-empty data cells take part in type inference and option collection.
            var cells = Enumerable.Range(s.FirstRow, s.LastRow - s.FirstRow + 1).Select(r => Cell(sheet, r, col)).Where(v => !string.IsNullOrEmpty(v.Value)).ToArray();
            var type = "text";
            // Identifier-like headers, values with a leading zero and runs of 16 or more digits
            // stay text so that codes are not turned into numbers; a column with no values also
            // stays text.
            if (!Regex.IsMatch(label.ToLowerInvariant(), "numer|seryjn|telefon|kod|pesel|nip|symbol|(^| )id($| )") && !cells.Any(v => Regex.IsMatch(v.Value, "^0[0-9]+$") || Regex.IsMatch(v.Value, "^[0-9]{16,}$")) && cells.Length > 0)
            {
                // Candidates are tried in this order and the first one every cell accepts wins, so
                // a column holding only 0 and 1 becomes boolean, while 0, 1 and 2 fails boolean
                // and becomes integer. A cell carrying a Problem fails every candidate and leaves
                // the column as text.
                foreach (var candidate in new[]{"boolean","integer","decimal","date","datetime"})
                    if (cells.All(v => TryValue(v, new CreatorField("", col, label, candidate, true, false, 0, true, false, null, "", null), s, out _, out _))) { type = candidate; break; }
                if (type == "text" && cells.Any(v => v.Value.Contains('\n') || v.Value.Length > 255)) type = "multiline";
            }
            // Taking 51 distinct values is enough to tell whether there are more than 50; above
            // that, or with any value over 255 characters, no options are proposed.
            var options = cells.Select(v => v.Value).Distinct(StringComparer.Ordinal).Take(51).ToArray();
            // The "N" GUID format gives 32 lowercase hex digits, which is the id shape Definition
            // requires.
            fields.Add(new CreatorField(Guid.NewGuid().ToString("N"), col, label, type, true, false, col - s.FirstColumn, true, false, null, "", options.Length <= 50 && options.All(o => o.Length <= 255) ? options : []));
        }
        // A default module name and menu order let the proposal pass Definition inside Validate.
        var plan = new CreatorPlan("", "", s, [.. fields], "Nowy moduł", "", "📋", 90);
        var validation = Validate(book, plan, limits).Validation;
        // The preview shows up to the first 15 rows of the range, empty ones included.
        var preview = Enumerable.Range(s.FirstRow, Math.Min(15, s.LastRow - s.FirstRow + 1)).ToArray();
        return new CreatorProposal([.. fields], validation, preview.Select(r => fields.Select(f => Cell(sheet, r, f.Column).Value).ToArray()).ToArray(), preview)
        {
            // Raw header values are kept untrimmed, and null where the header was blank.
            OriginalHeaders = fields.Select(f => Cell(sheet, s.HeaderRow, f.Column).Value).ToArray()
        };
    }
    public static void Definition(CreatorDefinition definition, CreatorLimits limits)
    {
        // The name is measured after trimming, while description and icon lengths count raw
        // characters.
        if (definition.Name.Trim().Length is < 3 or > 160 || definition.Description.Length > 4000
            || definition.Icon.Length > 32 || definition.MenuOrder is < 0 or > 999)
            throw Bad("Nazwa modułu: 3–160 znaków; opis do 4000 znaków; kolejność menu: 0–999.");
        if (definition.Fields.Length == 0 || definition.Fields.Length > limits.Columns || !definition.Fields.Any(f => f.Included && !f.Archived))
            throw Bad("Wybierz przynajmniej jedno pole.");
        // Ids must be unique and exactly 32 lowercase hex digits, matching ids generated by
        // Propose.
        if (definition.Fields.Select(f => f.Id).Distinct().Count() != definition.Fields.Length
            || definition.Fields.Any(f => !Regex.IsMatch(f.Id, @"\A[a-f0-9]{32}\z")))
            throw Bad("Nieprawidłowe identyfikatory pól.");
        // Labels of active fields must differ after trimming, ignoring case; excluded or archived
        // fields may share labels.
        if (definition.Fields.Where(f => f.Included && !f.Archived).Select(f => f.Label.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count()
            != definition.Fields.Count(f => f.Included && !f.Archived)) throw Bad("Aktywne etykiety pól muszą być różne.");
        foreach (var f in definition.Fields)
        {
            if (f.Label.Trim().Length is < 1 or > 160 || f.Description.Length > 2000 || !Types.Contains(f.Type)
                || f.Order is < 0 or > 9999 || f.Options?.Length > 100 || f.Options?.Any(o => string.IsNullOrEmpty(o) || o.Length > 255) == true
                || f.Options?.Distinct().Count() != f.Options?.Length) throw Bad("Sprawdź etykiety, typy, kolejność i listy opcji pól.");
            if (f.Type == "choice" && f.Included && !f.Archived && (f.Options?.Length ?? 0) < 1)
                throw Bad("Lista wyboru wymaga zatwierdzonych opcji.");
            // A default must already be in canonical form, because it is parsed as a text cell
            // with invariant numbers and ISO dates: "1,5" fails as a decimal, "1.5" passes. The
            // second out parameter carries the error text that is shown in the message.
            if (f.Default != null && !TryValue(new CreatorCell(f.Default, "text", null, false), f, new CreatorSelection("", 1, 2, 2, 1, 1, "invariant", "iso"), out _, out var value))
                throw Bad("Wartość domyślna pola „" + f.Label + "”: " + value);
        }
        // Any hook makes the definition invalid.
        if (definition.Hooks.Length > 0) throw Bad("Adapter skryptów dla własnych modułów nie jest jeszcze dostępny.");
    }
    public static (CreatorValidation Validation, Dictionary<string, string?>[] Rows) Validate(CreatorWorkbook book, CreatorPlan plan, CreatorLimits limits, int errorOffset = 0)
    {
        // The offset cannot exceed the largest possible error count, rows times columns, which is
        // 2,500,000 with default limits.
        if (errorOffset < 0 || errorOffset > limits.Rows * limits.Columns) throw Bad("Nieprawidłowa strona błędów.");
        var sheet = Select(book, plan.Selection, limits);
        var definition = new CreatorDefinition("", plan.Name, plan.Description, plan.Icon, plan.MenuOrder, 1, plan.Fields, "published");
        Definition(definition, limits);
        // Every field, excluded or archived ones included, must map to a distinct column inside
        // the selection.
        if (plan.Fields.Any(f => f.Column < plan.Selection.FirstColumn || f.Column > plan.Selection.LastColumn)
            || plan.Fields.Select(f => f.Column).Distinct().Count() != plan.Fields.Length)
            throw Bad("Mapowanie kolumn nie odpowiada zakresowi.");
        var issues = new List<CreatorIssue>();
        var errors = 0;
        var invalidRows = 0;
        var empty = 0;
        var formulas = 0;
        var rows = new List<Dictionary<string, string?>>();
        for (var row = plan.Selection.FirstRow; row <= plan.Selection.LastRow; row++)
        {
            // A row is skipped as empty only when every selected column has a null value and no
            // problem; an empty-string cell keeps the row.
            var all = Enumerable.Range(plan.Selection.FirstColumn, plan.Selection.LastColumn - plan.Selection.FirstColumn + 1)
                .All(col => Cell(sheet, row, col) is { Value: null, Problem: null });
            if (all) { empty++; continue; }
            var values = new Dictionary<string, string?>();
            var bad = false;
            foreach (var f in plan.Fields.Where(f => f.Included && !f.Archived))
            {
                var cell = Cell(sheet, row, f.Column);
                // Formulas are counted only in active fields, and in invalid rows as well.
                if (cell.Formula) formulas++;
                if (!TryValue(cell, f, plan.Selection, out var value, out var problem))
                {
                    bad = true; errors++;
                    // Errors are counted in full but listed only after the offset and at most 1000
                    // at a time, so offset 1000 lists errors 1001 to 2000.
                    if (errors > errorOffset && issues.Count < 1000)
                        issues.Add(new CreatorIssue(row, f.Column, problem, "Popraw komórkę lub zmień typ/ustawienia pola „" + f.Label + "”."));
                }
                values[f.Id] = value;
            }
            // A row with any failing field is dropped whole, so the returned rows hold only fully
            // converted records keyed by field id.
            if (bad) { invalidRows++; continue; }
            rows.Add(values);
        }
        // Book warnings are copied so that appending here leaves the workbook list unchanged.
        var warnings = book.Warnings.ToList();
        if (formulas > 0) warnings.Add("Komórki z formułami: " + formulas + ". Importowany jest zapisany wynik; formuły nie są regułami modułu.");
        if (empty > 0) warnings.Add("Puste wiersze (wszystkie komórki nieobecne): " + empty + ". Nie utworzą rekordów.");
        return (new CreatorValidation(rows.Count, invalidRows, empty, [.. issues], errors, [.. warnings])
        {
            ErrorOffset = errorOffset, Preview = rows.Take(5).ToArray()
        }, [.. rows]);
    }
    public static bool TryValue(CreatorCell cell, CreatorField f, CreatorSelection s, out string? value, out string error)
    {
        // A problem recorded on the cell fails it before any type rule runs.
        value = cell.Value; error = cell.Problem!;
        if (error != null) return false;
        if (value == null) { if (f.Required) { error = "Wymagana wartość jest pusta."; return false; } return true; }
        // An empty string counts as no value for typed fields, but text fields keep it unless the
        // field is required and the value is blank or whitespace.
        if (value.Length == 0 && f.Type is not ("text" or "multiline"))
        {
            if (f.Required) { error = "Wymagana wartość jest pusta."; return false; }
            value = null; return true;
        }
        if (f.Required && string.IsNullOrWhiteSpace(value)) { error = "Wymagana wartość jest pusta."; return false; }
        switch (f.Type)
        {
            case "text": if (value.Length <= 255) return true; error = "Tekst ma więcej niż 255 znaków; wybierz tekst wielowierszowy."; break;
            case "multiline": if (value.Length <= 32767) return true; error = "Tekst ma więcej niż 32767 znaków."; break;
            // Choice matching is exact and case-sensitive, with no trimming.
            case "choice": if (f.Options?.Contains(value, StringComparer.Ordinal) == true) return true; error = "Wartość nie występuje na zatwierdzonej liście opcji."; break;
            case "boolean":
                var b = value.Trim().ToLowerInvariant();
                // Boolean words are trimmed and lowercased first, and the stored value is always
                // "1" or "0".
                if (b is "true" or "tak" or "1" or "yes") { value = "1"; return true; }
                if (b is "false" or "nie" or "0" or "no") { value = "0"; return true; }
                error = "Wpisz tak/nie albo 1/0."; break;
            case "integer":
                // The pattern rejects spaces, separators and decimals before parsing, and TryParse
                // rejects Int64 overflow; "+007" is stored as "7".
                if (Regex.IsMatch(value, "^[+-]?[0-9]+$") && long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var i)) { value = i.ToString(CultureInfo.InvariantCulture); return true; }
                error = "Wymagana liczba całkowita w zakresie Int64."; break;
            case "decimal":
                // Numeric cells and the invariant format keep the dot as decimal point; otherwise
                // Polish commas become dots, so "1,50" is stored as "1.5", while "1.234,5" becomes
                // "1.234.5" and fails.
                var isNumber = cell.Kind == "number" || s.NumberFormat == "invariant";
                var text = value.Trim();
                if (!isNumber) text = text.Replace(',', '.');
                // Values must stay under 10^20 and need at most 8 fractional digits; trailing
                // fraction zeros are dropped from the stored text.
                if (DecimalFits(text) && decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var n) && Math.Abs(n) < 100000000000000000000m && decimal.Round(n, 8) == n) { value = n.ToString("0.########", CultureInfo.InvariantCulture); return true; }
                error = "Wymagana kwota DECIMAL(28,8); sprawdź separator i maksymalnie 8 miejsc po przecinku. Separatory tysięcy nie są dopuszczone."; break;
            case "date":
            case "datetime":
                var natural = cell.Kind is "date" or "datetime";
                // Cells whose kind is date or datetime are parsed with the ISO patterns whatever
                // the selection's DateFormat says.
                var format = natural ? "iso" : s.DateFormat;
                string[] formats = f.Type == "date"
                    ? format == "pl" ? ["dd.MM.yyyy", "d.M.yyyy"] : format == "us" ? ["MM/dd/yyyy", "M/d/yyyy"] : ["yyyy-MM-dd"]
                    : format == "pl" ? ["dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm"] : format == "us" ? ["MM/dd/yyyy HH:mm:ss", "MM/dd/yyyy HH:mm"] : ["yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm"];
                // Years below 1000 are rejected, and results are stored as ISO text with seconds
                // for datetime.
                if (DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                    && d.Year >= 1000) { value = d.ToString(f.Type == "date" ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); return true; }
                error = "Data nie odpowiada wybranemu formatowi (ISO, polski lub amerykański)."; break;
            default: error = "Nieobsługiwany typ pola."; break;
        }
        return false;
    }
    // 28 significant digits and at most an 8-digit fraction, including values typed
    // as text or written in scientific notation. This catches decimals like 1e10000.
    private static bool DecimalFits(string value)
    {
        // Longer text is rejected before the regex runs.
        if (value.Length > 256) return false;
        var match = Regex.Match(value, @"^[+-]?(?<whole>[0-9]+)(?:\.(?<fraction>[0-9]+))?(?:[eE](?<exponent>[+-]?[0-9]+))?$");
        if (!match.Success) return false;
        var exponent = 0;
        if (match.Groups["exponent"].Success)
        {
            // Exponents beyond ±100 are rejected before any digit arithmetic.
            if (!int.TryParse(match.Groups["exponent"].Value, out exponent) || Math.Abs((long)exponent) > 100) return false;
        }
        var fraction = match.Groups["fraction"].Value;
        // Leading zeros are not significant; an all-zero value such as "0.000" always fits.
        var significant = (match.Groups["whole"].Value + fraction).TrimStart('0');
        if (significant.Length == 0) return true;
        var trailingZeroes = significant.Length - significant.TrimEnd('0').Length;
        // Effective fractional digits after shifting by the exponent: "1.5e3" has 1 fraction
        // digit, exponent 3 and no trailing zeros, giving -2, so 1500 needs none.
        var exponentFraction = fraction.Length - exponent - trailingZeroes;
        var exponentSignificant = significant.Length - trailingZeroes;
        // For "1.5e3" the significant digits are 2 and the integer digits 2 - (-2) = 4, within 20;
        // "0.000000001" needs 9 fractional digits and fails.
        return exponentFraction <= 8 && exponentSignificant - exponentFraction <= 20 && exponentSignificant <= 28;
    }
    /// <summary>
    /// Passes status 422, the creator_mapping code and the message to ApiException.
    /// </summary>
    private static ApiException Bad(string message) => new(422, "creator_mapping", message);
}

/// <summary>
/// Init-only limits with defaults; this mapping uses Rows and Columns for range, field-count and
/// error-offset checks.
/// </summary>
public sealed class CreatorLimits
{
    public int FileBytes { get; init; } = 16 * 1024 * 1024;
    public int ExpandedBytes { get; init; } = 64 * 1024 * 1024;
    public int Rows { get; init; } = 25000;
    public int Columns { get; init; } = 100;
    /// <summary>
    /// Matches the 32767-character ceiling that TryValue applies to multiline text.
    /// </summary>
    public int CellCharacters { get; init; } = 32767;
}
