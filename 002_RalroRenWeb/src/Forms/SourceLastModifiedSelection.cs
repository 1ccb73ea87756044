/*
 * Records a request to select the most recently modified row of each table shown on a form, and
 * works out which row that is. Emit stores one fresh revision in the execution context's host
 * values under each show table's key. CopyRequests carries pending revisions into another context,
 * and Pending turns a revision into a Request unless it matches the revision already applied.
 * Projected ranks rows by modyf_time, and Draft prefers changed draft rows. Candidates, Accept and
 * Parameters keep an outside id only if it is one of the page's positive ids, and name those ids
 * as parameters.
 */
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal static class SourceLastModifiedSelection
{
    /// <summary>
    /// Every key built by Key ends with this suffix, which IsEffect checks for.
    /// </summary>
    internal const string Suffix = ":SelectLastModifiedRevision";
    private const string MissingTimestamp = "Zestawienie nie zwraca czasu modyfikacji pozycji (modyf_time); zachowano dotychczasowe zaznaczenie.";

    internal sealed record Request(string SourceIdentity, string Revision);
    internal sealed record CandidatePage(IReadOnlyList<long> Ids);
    internal sealed record Choice(string? Id, string? Diagnostic = null);

    /// <summary>
    /// For example, the source identity "orders" gives the key
    /// "table:orders:SelectLastModifiedRevision".
    /// </summary>
    internal static string Key(string sourceIdentity) => $"table:{sourceIdentity}{Suffix}";

    internal static string Emit(PascalExecutionContext context, LegacyFormLayout layout)
    {
        // All show tables of the layout share this one revision, and the "N" format gives the 32
        // hex digits that Pending requires.
        string revision = Guid.NewGuid().ToString("N");
        foreach (LegacyFormShowTable table in layout.ShowTables)
            context.HostValues[Key(table.SourceIdentity)] = revision;
        // Emit only writes host values, so the returned text is always empty.
        return "";
    }

    internal static bool IsEffect(string key) => key.StartsWith("table:", StringComparison.OrdinalIgnoreCase)
        && key.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase);

    internal static void CopyRequests(PascalExecutionContext source, PascalExecutionContext target,
        LegacyFormLayout layout)
    {
        // With no applied revision every stored revision counts as pending, so a malformed one
        // throws here before anything is copied to the target.
        Request[] requests = layout.ShowTables.Select(table => Pending(source, table, null))
            .Where(request => request is not null).Select(request => request!).ToArray();
        foreach (Request request in requests) target.HostValues[Key(request.SourceIdentity)] = request.Revision;
    }

    internal static Request? Pending(PascalExecutionContext context, LegacyFormShowTable table, string? appliedRevision)
    {
        string? revision = context.HostValues.GetValueOrDefault(Key(table.SourceIdentity));
        // There is nothing to do if no revision is stored or if it is the one already applied.
        if (revision is null || revision == appliedRevision) return null;
        // A value that is not exactly 32 ASCII hex digits is rejected with 409 instead of being
        // ignored.
        if (revision.Length != 32 || !revision.All(char.IsAsciiHexDigit))
            throw new ApiException(409, "child_selection_revision",
                "Niepoprawny stan zaznaczenia tabeli formularza. Otwórz formularz ponownie.");
        return new Request(table.SourceIdentity, revision);
    }

    internal static CandidatePage Candidates(RowPreview page)
    {
        // A page of more than 200 rows is refused, not cut short.
        if (page.Rows.Count > 200)
            throw new ApiException(422, "child_selection_limit",
                "Zaznaczenie ostatnio zmienionej pozycji wymaga strony do 200 rekordów.");
        var idIndexes = page.Columns.Select((name, index) => (name, index))
            .Where(pair => pair.name.Equals("id", StringComparison.OrdinalIgnoreCase)).ToArray();
        // If there is no "id" column, or more than one column named "id" ignoring case, the page
        // has no candidates.
        if (idIndexes.Length != 1) return new CandidatePage([]);
        int idIndex = idIndexes[0].index;
        var ids = new List<long>();
        var seen = new HashSet<long>();
        foreach (IReadOnlyList<object?> row in page.Rows)
        {
            // Rows too short to reach the id column are skipped, as are null or DBNull ids.
            if (idIndex >= row.Count || row[idIndex] is null or DBNull) continue;
            string text = Convert.ToString(row[idIndex], CultureInfo.InvariantCulture) ?? "";
            // NumberStyles.None accepts digits only, so signs, spaces and decimal points fail.
            // Zero is dropped, and the set keeps each id once, at its first position on the page.
            if (long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out long id) && id > 0 && seen.Add(id))
                ids.Add(id);
        }
        return new CandidatePage(ids.AsReadOnly());
    }

    internal static string? Accept(CandidatePage page, object? sqlId)
    {
        // The id comes back as invariant text only if it parses the same way and is on the page.
        // With ids [7, 42], the value 42 gives "42", while "-3" gives null.
        string text = Convert.ToString(sqlId, CultureInfo.InvariantCulture) ?? "";
        return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out long id)
            && page.Ids.Contains(id)
            ? id.ToString(CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// Converts a cell to seconds since the Unix epoch, or to null if it can't be read.
    /// </summary>
    private static decimal? Timestamp(object? value)
    {
        if (value is null or DBNull) return null;
        if (value is DateTime date)
        {
            // A DateTime of unspecified kind is taken as UTC, not local time, so 1970-01-01
            // 00:01:30 gives 90.
            DateTime utc = (date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(date, DateTimeKind.Utc)
                : date.ToUniversalTime());
            return (decimal)(utc.Ticks - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerSecond;
        }
        if (value is DateTimeOffset offset)
            return (decimal)(offset.UtcTicks - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerSecond;
        string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        // Numeric text is returned as it is, and it is tried before date text.
        if (decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out decimal numeric)) return numeric;
        // Otherwise only text that begins in the yyyy-MM-dd shape is parsed, and a missing offset
        // is taken as UTC.
        return text.Length >= 10 && text[4] == '-' && text[7] == '-'
            && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed)
            ? (decimal)(parsed.UtcTicks - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerSecond
            : null;
    }

    /// <summary>
    /// Returns -1 if the name is missing or appears more than once, ignoring case.
    /// </summary>
    private static int Column(RowPreview page, string name)
    {
        var matches = page.Columns.Select((value, index) => (value, index))
            .Where(pair => pair.value.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        return matches.Length == 1 ? matches[0].index : -1;
    }

    internal static Choice Projected(RowPreview page)
    {
        if (page.Rows.Count > 200)
            throw new ApiException(422, "child_selection_limit",
                "Zaznaczenie wymaga strony do 200 rekordów.");
        // An empty page gives no selection and no diagnostic. Missing columns, or rows with no
        // readable time, give the diagnostic.
        if (page.Rows.Count == 0) return new Choice(null);
        int id = Column(page, "id");
        int timestamp = Column(page, "modyf_time");
        if (id < 0 || timestamp < 0) return new Choice(null, MissingTimestamp);
        // Ties on time go to the larger numeric id, with non-numeric ids ranked lowest, and then
        // to the larger id by ordinal text. For example, rows (5, 100), (12, 100) and (7, 90)
        // select "12".
        var rows = page.Rows.Where(row => row.Count > Math.Max(id, timestamp))
            .Select(row => (Id: Convert.ToString(row[id], CultureInfo.InvariantCulture) ?? "",
                Time: Timestamp(row[timestamp])))
            .Where(row => row.Time is not null)
            .OrderByDescending(row => row.Time)
            .ThenByDescending(row => long.TryParse(row.Id, NumberStyles.None, CultureInfo.InvariantCulture, out long parsed) ? parsed : long.MinValue)
            .ThenByDescending(row => row.Id, StringComparer.Ordinal)
            .ToArray();
        return rows.Length == 0 ? new Choice(null, MissingTimestamp) : new Choice(rows[0].Id);
    }

    internal static Choice Draft(RowPreview page, IReadOnlyList<InvoiceDraftRow> draft)
    {
        int id = Column(page, "id");
        if (id < 0) return new Choice(null);
        // Rows too short to reach the id column are left out of the visible set.
        var visible = page.Rows.Where(row => row.Count > id)
            .Select(row => Convert.ToString(row[id], CultureInfo.InvariantCulture) ?? "")
            .ToHashSet(StringComparer.Ordinal);
        InvoiceDraftRow[] rows = draft.Where(row =>
            visible.Contains(row.Id.ToString(CultureInfo.InvariantCulture))).ToArray();
        // A positive ChangeOrder marks a draft row as changed, and the highest value wins over any
        // timestamp.
        InvoiceDraftRow? changed = rows.Where(row => row.ChangeOrder > 0).OrderByDescending(row => row.ChangeOrder).FirstOrDefault();
        if (changed is not null) return new Choice(changed.Id.ToString(CultureInfo.InvariantCulture));
        if (rows.Length == 0) return new Choice(null);
        // If no visible row is changed, the visible draft rows are turned into an id/modyf_time
        // page for Projected to rank. A row with no modyf_time value gets a null time and drops
        // out.
        Choice fallback = Projected(new RowPreview(page.Table, ["id", "modyf_time"],
            rows.Select(row => (IReadOnlyList<object?>)[row.Id,
                row.Values.GetValueOrDefault("modyf_time")]).ToArray(), page.Limit,
            page.Offset, page.HasMore));
        return fallback;
    }

    internal static IReadOnlyDictionary<string, object?> Parameters(CandidatePage page)
        => page.Ids.Select((id, index) => ($"@selection_id{index}", (object?)id))
            .ToDictionary(pair => pair.Item1, pair => pair.Item2, StringComparer.Ordinal);
}
