/*
 * Computes a date-progress percentage for virtual columns whose editor starts with
 * ":progressdatebetween:" and writes it into child-table snapshots. ParseNavigation and Parse both
 * turn an editor string into a record, but Parse also requires the column name to start with a
 * colon. Apply runs Parse over the source columns and resolves each referenced field to a data
 * column index. It then calls Evaluate once per row and stores the result as text. Evaluate reads
 * every date through DateInt, which maps empty input and two sentinel dates to 0.
 */
using System.Globalization;
using RalroRen.Web.Columns;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>
/// Native evaluation of the legacy ":progressdatebetween:" editor: the percentage
/// of time elapsed between a start and an end date, optionally using a completion field.
/// </summary>
public sealed record SourceDateProgress(
    string Name, string Start, string End, string? Completion)
{
    /// <summary>
    /// Start and End are always listed, and Completion only when it is set, so Apply only looks up
    /// fields that Evaluate will read.
    /// </summary>
    public IReadOnlyList<string> Dependencies => (Completion is null
        ? [Start, End]
        : [Start, End, Completion
    ]);

    /// <summary>
    /// Returns null for any other editor, so callers can try other parsers; a matching editor with
    /// bad arguments throws a 422 instead.
    /// </summary>
    public static SourceDateProgress? ParseNavigation(
        string name, string editor) {
        if (!editor.StartsWith(
            ":progressdatebetween:", StringComparison.Ordinal)) return null;

        // ":progressdatebetween:a:b" splits to ["", "progressdatebetween", "a", "b"], so 4 parts
        // means no completion field and 5 parts means one.
        var parts = editor.Split(':');
        // A reference is one or two dot-separated segments, and every segment must pass
        // FormCatalog.ValidIdentifier.
        static bool Reference(string name)
        {
            string[] parts = name.Split('.');
            return parts is
            {
                Length: 1 or 2
            } && parts.All(FormCatalog.ValidIdentifier);
        }
        if (parts.Length is < 4 or > 5 || parts.Skip(2).Any(value => !Reference(value)))
            throw new ApiException(422, "navigation_progress_definition",
                "Niepoprawne parametry postępu czasu: " + name);
        return new SourceDateProgress(name, parts[2], parts[3],
            parts.Length == 5 ? parts[4] : null);
    }

    public static SourceDateProgress? Parse(
        LegacyFormShowTableColumn column) {
        if (!column.Name.StartsWith(':') ||
            !column.Editor.StartsWith(
                ":progressdatebetween:", StringComparison.Ordinal)) return null;

        var parts = column.Editor.Split(':');
        static bool Reference(string name)
        {
            string[] parts = name.Split('.');
            return parts is
            {
                Length: 1 or 2
            } && parts.All(FormCatalog.ValidIdentifier);
        }
        // The column name minus its leading colon must itself be a valid reference; the prefix
        // checks repeat the StartsWith test on the split parts.
        if (!Reference(column.Name[1..]) ||
            parts.Length is < 4 or > 5 ||
            parts[0] != "" ||
            parts[1] != "progressdatebetween" ||
            parts.Skip(2).Any(name => !Reference(name)))
            throw new ApiException(
                422, "child_virtual_column_unsupported",
                "Nieobsługiwana definicja wirtualnej kolumny: " + column.Name);
        return new SourceDateProgress(column.Name, parts[2], parts[3],
            parts.Length == 5 ? parts[4] : null);
    }

    /// <summary>
    /// Gets each referenced field through the value callback. The result is a percentage that is
    /// clamped at 0 but not at 100, so it can exceed 100 once the end date has passed.
    /// </summary>
    public int Evaluate(Func<string, object?> value, DateTime today) {
        var start = DateInt(value(Start));
        var end = DateInt(value(End));
        // A missing or unreadable completion becomes 0, which the switch below reads as "not
        // completed".
        var completion = Completion is null ? 0 : DateInt(value(Completion));
        var now = Unix(today.Date);
        var duration = end - start;
        // The first arm that matches wins. Example: with start=100, end=200, now=150 and
        // completion 0, the second arm gives max(1, round(50/100*100)) = 50. With no completion
        // field and now=300, the default arm gives 200. When duration is 0, the result is 0 before
        // end or when end is 0, and 100 otherwise.
        return (int)Math.Clamp((Completion, completion) switch {
            (not null, > 0) when completion >= start && duration > 0 =>
                Math.Max(1, Math.Round((completion - start) / duration * 100)),
            (not null, 0) when now >= start && duration > 0 =>
                Math.Max(1, Math.Round((now - start) / duration * 100)),
            (not null, >= 100) when duration > 10 => 100,
            _ when duration != 0 => Math.Round((now - start) / duration * 100),
            _ => now < end || end == 0 ? 0 : 100
        }, 0, int.MaxValue);
    }

    private static double DateInt(object? value) {
        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        // Empty text and the two fixed sentinel dates count as "no date" (0).
        if (text is "" or "1900-12-30" or "1970-01-01") return 0;
        // Integer text is returned unchanged and checked before the DateTime check, so numeric
        // input is never reinterpreted as a date.
        if (int.TryParse(
            text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
            return i;
        if (value is DateTime date) return Calendar(date);
        return DateTime.TryParse(text, CultureInfo.InvariantCulture,
               DateTimeStyles.None, out var parsed)
            ? Calendar(parsed)
            : 0;
    }
    /// <summary>
    /// Repeats the sentinel check for DateTime values, because their invariant text form does not
    /// equal the literal strings above.
    /// </summary>
    private static double Calendar(DateTime date) =>
        date.Date is { Month: 12, Day: 30, Year: 1900 } or { Day: 1, Month: 1, Year: 1970 }
            ? 0
            : Unix(date.Date);
    /// <summary>
    /// Treats the calendar date as UTC midnight, so the result does not depend on the server's time
    /// zone.
    /// </summary>
    private static double Unix(DateTime date) =>
        new DateTimeOffset(DateTime.SpecifyKind(date, DateTimeKind.Utc))
            .ToUnixTimeSeconds();

    internal static LegacyChildSnapshot Apply(
        LegacyChildSnapshot snapshot,
        LegacyFormShowTable source,
        DateTime today)
    {
        // Columns where Parse returns null are skipped; a malformed progress definition throws
        // here, before any rows are touched.
        var definitions = source.Columns
            .Select(column => (column, definition: Parse(column)))
            .Where(item => item.definition is not null)
            .ToArray();
        if (definitions.Length == 0) return snapshot;

        var names = snapshot.Data.Columns.ToList();
        var columns = snapshot.PhysicalColumns.ToList();
        var indices = new List<(SourceDateProgress definition, int index, IReadOnlyDictionary<string, int> dependencies)
        >();
        foreach (var (column, definition) in definitions)
        {
            var dependencies = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in definition!.Dependencies)
            {
                // Looks for an exact case-insensitive label match first.
                var matches = snapshot.Data.Columns.Select((label, index) => (label, index))
                    .Where(item => item.label.Equals(name, StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                // As a fallback, matches on the last dot segment only and ignores virtual ":"
                // columns. Finding zero or several matches is an error.
                if (matches.Length == 0)
                    matches = snapshot.Data.Columns.Select((label, index) => (label, index))
                        .Where(item => !item.label.StartsWith(':') &&
                            (name.Contains('.')
                                ? item.label.Equals(
                                    name.Split('.')[^1],
                                    StringComparison.OrdinalIgnoreCase)
                                : item.label.Split('.')[^1].Equals(
                                    name, StringComparison.OrdinalIgnoreCase))
                        ).ToArray();
                if (matches.Length != 1) throw new ApiException(
                    422, "child_virtual_column_dependency",
                    "Kolumna " + column.Name + ": brakuje jednoznacznego pola daty lub postępu: " + name + ".");
                dependencies[name] = matches[0].index;
            }
            // Reuses an existing data column with the same name, otherwise appends a new data
            // column and a matching physical column.
            var index = names.FindIndex(name => name.Equals(column.Name, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                index = names.Count;
                names.Add(column.Name);
                columns.Add(new LegacyChildPhysicalColumn(column.Name, column.Type, column.Caption, SourceColumnPolicy.DefaultVisible(column.Attributes)));
            }
            indices.Add((definition, index, dependencies));
        }
        var rows = snapshot.Data.Rows.Select(row =>
        {
            // Pads each row with nulls up to the new column count. Dependency indices point into
            // the original row, so the appended values are never read as inputs.
            var values = row.Concat(Enumerable.Repeat<object?>(null, names.Count - row.Count)).ToArray();
            foreach (var (definition, index, dependencies) in indices)
                values[index] = definition.Evaluate(
                    name => row[dependencies[name]], today)
                    .ToString(CultureInfo.InvariantCulture);
            return (IReadOnlyList<object?>)values;
        }).ToArray();
        // Returns a copy of the snapshot, leaving the original snapshot's collections unchanged.
        return snapshot with
        {
            PhysicalColumns = columns,
            Data = snapshot.Data with
            {
                Columns = names, Rows = rows
            }
        };
    }
}
