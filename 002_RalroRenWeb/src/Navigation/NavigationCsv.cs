/*
 * Builds list exports in CSV or XML from a validated request. Callers run Validate or FreezeRows
 * first, then append Header or XmlHeader and one Row or XmlRow per record to a StringBuilder,
 * using the same field list each time. FreezeRows takes array snapshots of the caller's id lists
 * and source rows. The finished output is read back through NavigationCsvFile, which deletes its
 * file once the read stream closes or the object is disposed.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

/// <summary>
/// Deserialization fails on JSON properties that don't match a member, so a misspelled option is
/// rejected rather than silently ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record NavigationCsvRequest(
    IReadOnlyList<string> Columns,
    IReadOnlyList<string>? SelectedIds = null,
    string Separator = ";",
    string TextDelimiter = "\"",
    string DecimalSeparator = ",",
    string? SortColumn = null,
    bool Descending = false,
    IReadOnlyDictionary<string, NavigationPanelValue>? Panels = null,
    IReadOnlyList<string>? ExcludedIds = null,
    string Format = "csv")
{
    /// <summary>
    /// These are init-only properties rather than constructor parameters, so FreezeRows can replace
    /// them through a with-expression.
    /// </summary>
    public IReadOnlyList<SourceListRow>? SourceRows { get; init; }
    public IReadOnlyList<SourceListRow>? ExcludedSourceRows { get; init; }
}

public sealed class NavigationCsvFile(string path, long rows) : IDisposable
{
    public long Rows { get; } = rows;
    public long SizeBytes => new FileInfo(path).Length;

    /// <summary>
    /// FileShare.Delete lets Dispose remove the file while a reader still holds it. DeleteOnClose
    /// removes the file when the returned stream closes, so each file can be streamed only once.
    /// </summary>
    public Stream OpenRead() => new FileStream(
        path,
        FileMode.Open,
        FileAccess.Read,
        FileShare.Read | FileShare.Delete,
        65536,
        FileOptions.DeleteOnClose | FileOptions.SequentialScan | FileOptions.Asynchronous);

    public void Dispose()
    {
        // IO and permission errors are swallowed, because DeleteOnClose may already have removed
        // the file or a reader may still hold it.
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

public static class NavigationCsv
{
    internal static NavigationCsvRequest FreezeRows(NavigationCsvRequest request)
    {
        Validate(request);
        // Arrays are copied so later changes to the caller's lists can't alter what gets exported.
        // Rows throws when source rows are given without their matching id list.
        return request with
        {
            SelectedIds = request.SelectedIds?.ToArray(),
            ExcludedIds = request.ExcludedIds?.ToArray(),
            SourceRows = Rows(request.SourceRows, request.SelectedIds),
            ExcludedSourceRows = Rows(request.ExcludedSourceRows, request.ExcludedIds)
        };
    }

    /// <summary>
    /// Compares by serialized JSON, so field order and every serialized property must match, not
    /// just the names.
    /// </summary>
    public static bool SameFields(IReadOnlyList<NavigationField> first, IReadOnlyList<NavigationField> second) =>
        JsonSerializer.Serialize(first) == JsonSerializer.Serialize(second);

    public static void Validate(NavigationCsvRequest request)
    {
        // Column names must be unique ignoring case. Selected ids need between 1 and 100,000
        // distinct valid entries. Excluded ids may be empty, but they can't be combined with a
        // selection.
        if (request.Format is not ("csv" or "xml") ||
            request.Columns is null || request.Columns.Count is < 1 or > 100 ||
            request.Columns.Distinct(StringComparer.OrdinalIgnoreCase).Count() != request.Columns.Count ||
            request.Columns.Any(c => !FormCatalog.ValidIdentifier(c)) ||
            request.Separator is not (";" or "," or "\t" or " ") ||
            request.TextDelimiter is not ("\"" or "'") ||
            request.DecimalSeparator is not ("," or ".") ||
            request.SelectedIds is { } ids && (ids.Count is < 1 or > 100_000 ||
                ids.Distinct().Count() != ids.Count || ids.Any(id => !SourceGroups.ValidId(id))) ||
            request.ExcludedIds is { } excluded && (request.SelectedIds is not null || excluded.Count > 100_000 ||
                excluded.Distinct().Count() != excluded.Count || excluded.Any(id => !SourceGroups.ValidId(id))))
            throw new ApiException(400, "csv_options", "Wybierz poprawne kolumny, zaznaczenia i separatory CSV.");
    }

    public static void Header(StringBuilder output, IReadOnlyList<NavigationField> fields, NavigationCsvRequest settings)
    {
        // A separator follows every caption, including the last, so each line ends with a trailing
        // separator before the CRLF.
        foreach (var field in fields) output.Append(Quote(field.Caption, settings)).Append(settings.Separator);
        output.Append("\r\n");
    }

    public static void XmlHeader(StringBuilder output, string table)
    {
        output.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?><tables asystenttype=\"BNBV2\"><table name=\"")
            .Append(WebUtility.HtmlEncode(table))
            .Append("\"><rows>");
    }

    public static void XmlRow(StringBuilder output, IReadOnlyList<NavigationField> fields,
        IReadOnlyList<string?> values, long row)
    {
        output.Append("<row lp=\"").Append(row.ToString(CultureInfo.InvariantCulture)).Append("\">");
        for (var i = 0; i < fields.Count; i++)
        {
            var field = fields[i];
            // Characters that XML can't represent are reported with the field caption. This check
            // runs before the binary-column check.
            try { XmlConvert.VerifyXmlChars(values[i] ?? ""); }
            catch (XmlException) { throw new ApiException(422, "xml_export_text", "Pole zawiera znak niedozwolony w XML: " + field.Caption); }
            if (field.Type.Contains("blob", StringComparison.OrdinalIgnoreCase) || field.DisplayFormat == "image")
                throw new ApiException(422, "xml_binary_column", "Eksport listy XML wymaga pominięcia kolumn binarnych i zdjęć: " + field.Caption);
            // The name attribute falls back from DataColumn to PhysicalColumn to Name.
            output.Append("<field name=\"")
                .Append(WebUtility.HtmlEncode(field.DataColumn ?? field.PhysicalColumn ?? field.Name)).Append("\" type=\"")
                .Append(WebUtility.HtmlEncode(field.Type)).Append('"');
            // A null value gets null="true" and empty content, which keeps it distinct from an
            // empty string.
            if (values[i] is null) output.Append(" null=\"true\"");
            output.Append('>').Append(WebUtility.HtmlEncode(values[i] ?? "")).Append("</field>");
        }
        output.Append("</row>");
    }

    public static void Row(StringBuilder output, IReadOnlyList<NavigationField> fields, IReadOnlyList<string?> values,
        NavigationCsvRequest settings)
    {
        for (var i = 0; i < fields.Count; i++)
        {
            var field = fields[i];
            var value = values[i] ?? "";
            if (field.DisplayFormat == "image") value = "";
            else if (field.Type is "int" or "bigint" or "double" or "float" or "decimal" ||
                     field.DisplayFormat is "price" or "value")
            {
                // Example: "1 234,56" compacts to "1234,56", matches, and with DecimalSeparator
                // "." becomes "1234.56". "1,234.56" has two separators, fails the pattern and is
                // kept as given.
                var compact = value.Replace(" ", "").Replace("\u00A0", "");
                if (Regex.IsMatch(compact, "^[+-]?[0-9]+([.,][0-9]+)?([eE][+-]?[0-9]+)?$"))
                    value = compact
                        .Replace(".", settings.DecimalSeparator, StringComparison.Ordinal)
                        .Replace(",", settings.DecimalSeparator, StringComparison.Ordinal);
            }
            output.Append(Quote(value, settings)).Append(settings.Separator);
        }
        output.Append("\r\n");
    }

    /// <summary>
    /// Every value is wrapped, and embedded delimiters are doubled. With delimiter ' the value It's
    /// becomes 'It''s'.
    /// </summary>
    private static string Quote(string value, NavigationCsvRequest settings) => settings.TextDelimiter +
        value.Replace(settings.TextDelimiter, settings.TextDelimiter + settings.TextDelimiter, StringComparison.Ordinal) +
        settings.TextDelimiter;

    internal static SourceListRow[]? Rows(IReadOnlyList<SourceListRow>? rows, IReadOnlyList<string>? ids)
    {
        if (rows is null) return null;
        // The total NativeId length across all rows is capped at 8,000,000 characters, and null
        // rows count as zero.
        if (ids is null || rows.Sum(row => (long)(row?.NativeId?.Length ?? 0)) > 8_000_000L)
            throw new ApiException(400, "csv_options", "Wybierz poprawny zakres wierszy źródłowych eksportu.");
        // Empty rows with an empty id list, as allowed for exclusions, give an empty array.
        // Otherwise the copy is capped at 100,000.
        return rows.Count == 0 && ids.Count == 0 ? [] : SourceListRow.Copy(rows, ids, 100_000);
    }
}
