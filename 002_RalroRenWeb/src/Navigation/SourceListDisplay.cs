/*
 * Turns a raw list cell value into the text that is shown, printed or exported for a navigation
 * field. Text either picks an option caption or fills the field's show template, replacing :name:
 * placeholders with values from the same row. PrintedValue chooses between a supplied caption and
 * Text's output, then strips the @fs@ prefix and status tags and turns numeric progress values
 * into percentages. ExportedValue and Plain add a plain-text pass for HTML fields.
 */
using RalroRen.Web.Columns;
using RalroRen.Web.Database;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace RalroRen.Web.Navigation;

/// <summary>Renders source cells like the legacy list cell renderer.</summary>
public static class SourceListDisplay
{
    /// <summary>Router dispatch mirror of grid's Label/showTpl branch.</summary>
    public static string Text(NavigationField field, object? raw, RowPreview data,
        IReadOnlyList<object?> row, DateTime? now = null, bool keepMarkup = false)
    {
        string original = RawText(raw);
        // An option caption replaces the raw value only on an exact, case-sensitive match.
        string selected = field.Options.FirstOrDefault(option =>
            option.Value == original)?.Caption ?? original;
        string? showTemplate = field.ShowTemplate;
        if (string.IsNullOrEmpty(showTemplate))
        {
            // Each '|'-separated entry becomes its second ';' field when the first field is
            // numeric, else the whole trimmed entry; for example "12;A|;7;B" becomes "A, B".
            if (field.DisplayFormat == "wykonawcy")
                selected = string.Join(", ", original.Split('|',
                    StringSplitOptions.RemoveEmptyEntries).Select(part =>
                    {
                        var fields = part.TrimStart(';').Split(';');
                        return fields.Length > 1 && long.TryParse(fields[0], out _)
                            ? fields[1].Trim() : part.Trim();
                    }).Where(part => part.Length > 0));
            // Progress values get a leading '#', which PrintedValue later turns into a percent.
            if (field.Type == "progress" ||
                field.DisplayFormat is "progress" or "progressbar")
                selected = "#" + original;
            if (field.DisplayFormat == "date" && selected.Length >= 10)
                selected = selected[..10];
            // A non-null result from SourceListTemporal takes precedence over the selected text.
            return SourceListTemporal.Text(field, selected, data, row, now ?? DateTime.Now)
                ?? selected;
        }
        // Unless markup is kept, <br> variants become newlines and all other tags are removed.
        if (!keepMarkup)
        {
            showTemplate = Regex.Replace(
                Regex.Replace(showTemplate, "<br\\s*/?\\s*>", "\n",
                    RegexOptions.IgnoreCase), "<[^>]*>", "");
        }
        showTemplate = showTemplate.Replace('|', ' ');
        string leaf = field.Name.Split('.').Last();
        // Placeholders name a column, optionally qualified by table. The field's own name or its
        // leaf yields the caption for select fields and the raw text otherwise. Any other name is
        // resolved through aliases, then the page columns, then again without the page's table
        // prefix, and an unknown name becomes empty.
        return Regex.Replace(showTemplate, @":([A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)?):", match =>
        {
            string name = match.Groups[1].Value;
            if (name.Equals(field.Name, StringComparison.OrdinalIgnoreCase) ||
                name.Equals(leaf, StringComparison.OrdinalIgnoreCase))
                return field.DisplayFormat == "select" ? selected : original;
            if (data.ColumnAliases.TryGetValue(name, out var alias)) name = alias;
            int index = data.Columns.ToList().FindIndex(column =>
                column.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (index < 0 && name.StartsWith(data.Table + ".", StringComparison.OrdinalIgnoreCase))
                index = data.Columns.ToList().FindIndex(column =>
                    column.Equals(name[(data.Table.Length + 1)..], StringComparison.OrdinalIgnoreCase));
            return index >= 0 ? RawText(row[index]) : "";
        }).Trim();
    }

    internal static string PrintedValue(NavigationField field, object? raw,
        RowPreview data, IReadOnlyList<object?> row, string? sourceCaption)
    {
        // Binary values print as empty unless a caption was supplied.
        if (raw is byte[] && sourceCaption is null) return "";
        bool progress = field.Type == "progress" ||
            field.DisplayFormat is "progress" or "progressbar";
        // Without a template, a numeric progress value such as "#45" prints as "45%".
        if (progress && string.IsNullOrEmpty(field.ShowTemplate))
        {
            string compact = Regex.Replace(sourceCaption ??
                Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "",
                @"^@fs@[^@]*@", "");
            if (Regex.IsMatch(compact, @"^#?[+-]?\d+(?:[.,]\d+)?$"))
                return compact.TrimStart('#') + "%";
        }
        // ListPrintData leaves a Variant/W2String on FDOptions unassigned:
        // only the raw-equality comparison runs, and nil matches the initial
        // extended value instead of F_Row[].AvtStr.
        NavigationField cataloguePresentation = raw is null
            ? field with { Options = [] }
            : field;
        // Non-HTML fields use the caption or the plain rendering. HTML fields keep markup unless a
        // caption is present and differs from the plain rendering.
        string? text = !field.HtmlCode || (sourceCaption is not null &&
            sourceCaption != Text(cataloguePresentation, raw, data, row, keepMarkup: false))
            ? sourceCaption ?? Text(cataloguePresentation, raw, data, row, keepMarkup: false)
            : Text(cataloguePresentation, raw, data, row, keepMarkup: true);
        text = Regex.Replace(text ?? "", @"^@fs@[^@]*@", "");
        if (progress && !string.IsNullOrEmpty(field.ShowTemplate) &&
            Regex.IsMatch(text, @"^#?[+-]?\d+(?:[.,]\d+)?$"))
            return text.TrimStart('#') + "%";
        // Text starting with '#' is blanked unless the field allows it; otherwise status tags such
        // as [info]x[/info] are unwrapped to their content.
        return text.StartsWith('#') && !field.AllowHash ? "" :
            Regex.Replace(text, @"\[(danger|warning|success|info)\]([\s\S]*?)\[/\1\]", "$2");
    }

    internal static string ExportedValue(NavigationField field, object? raw,
        RowPreview data, IReadOnlyList<object?> row, string? sourceCaption)
    {
        string value = PrintedValue(field, raw, data, row, sourceCaption);
        if (!field.HtmlCode) return value;
        return SourceCellHtml.Plain(value);
    }

    public static string Plain(string value, bool html = false)
    {
        value = Regex.Replace(value, @"^@fs@[^@]*@", "");
        value = Regex.Replace(value, @"\[(danger|warning|success|info)\]([\s\S]*?)\[/\1\]", "$2");
        // Unlike PrintedValue, this percent conversion needs the leading '#'.
        value = Regex.IsMatch(value, @"^#[+-]?\d+(?:[.,]\d+)?$") ? value[1..] + "%" : value;
        return html ? SourceCellHtml.Plain(value) : value;
    }

    /// <summary>
    /// Byte arrays render as empty text.
    /// </summary>
    internal static string RawText(object? value) =>
        value is byte[] ? "" : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
}
