/*
 * Turns selected list rows into a printable HTML table and also renders per-record preview tables
 * and one-shot preview actions. Render and RenderSource both go through RenderCore, which checks
 * the request limits, writes the header and body rows, and can add a totals row from
 * SourceListPrintTotals. That totals row is summed exactly with BigInteger after TryNumber parses
 * each cell. SystemPrintDocument then wraps the markup. SourcePreviewBinding keeps calls keyed by
 * action id, and Take removes each one as it is used.
 */
using System.Net;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;
using RalroRen.Web.Columns;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Printing;

/// <summary>
/// Deserialization rejects any JSON property other than Id and Cells.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record SelectedListPrintRow(string Id, IReadOnlyList<string> Cells);

public static class SelectedListPrint
{
    /// <summary>
    /// On screen, wide tables get a minimum width of 6rem per column through the
    /// --list-column-count variable that RenderCore sets. In print, short tables are kept from
    /// breaking across pages.
    /// </summary>
    private const string LayoutCss = """
        .selected-list h1{margin:0 0 .4em}
        .selected-list .meta{margin:0 0 1.1em;color:#454545}
        .selected-list section{margin:0 0 1.1em}
        .selected-list th,.selected-list td{padding:.4em .5em;line-height:1.35;overflow-wrap:break-word}
        .selected-list th{white-space:normal;word-break:normal}
        .selected-list td.ar{text-align:right}
        .selected-list td.ac{text-align:center}
        @media screen{.selected-list{padding:10px 12px}.selected-list section{overflow-x:auto}
          .selected-list .wide-list-table{min-width:calc(6rem * var(--list-column-count))}}
        @media print{.selected-list .short-table{break-inside:avoid}
          .selected-list .wide-list-table :is(th,td){padding-inline:.25em;overflow-wrap:anywhere}
          .selected-list .wide-list-table .sum{white-space:normal}}
        """;

    /// <summary>
    /// With no HTML columns and no fields, every cell is HTML-encoded, and the table has no
    /// alignment classes and no totals row.
    /// </summary>
    public static SourceRecordPrintResult Render(string caption, SelectedListPrintRequest request)
        => RenderCore(caption, request, null);

    /// <summary>
    /// htmlColumns holds zero-based column indexes whose cells go through SourceCellHtml.Render
    /// instead of encoding. When fields is given, it must have exactly one entry per column.
    /// </summary>
    internal static SourceRecordPrintResult RenderSource(string caption, SelectedListPrintRequest request,
        IReadOnlySet<int>? htmlColumns, IReadOnlyList<NavigationField>? fields = null,
        int quantityPrecision = 2)
        => RenderCore(caption, request, htmlColumns, fields, quantityPrecision);

    private static SourceRecordPrintResult RenderCore(string caption, SelectedListPrintRequest request,
        IReadOnlySet<int>? htmlColumns, IReadOnlyList<NavigationField>? fields = null,
        int quantityPrecision = 2)
    {
        // A null request, 0 or more than 100 columns, 0 or more than 5000 rows, or an invalid or
        // duplicate (ordinal) row id is rejected with 400. So is a cell count that differs from
        // the column count, or an oversized header or cell.
        if (request?.Columns is not { Count: > 0 and <=100 } || request.Rows is not { Count: > 0 and <=5000 }
            || request.Columns.Any(column => column is null || column.Length>1000)
            || request.Rows.Any(row => row is null || !SourceListRow.ValidPhysical(row.Id) && !SourceListRow.ValidKey(row.Id) || row.Cells?.Count!=request.Columns.Count
                || row.Cells.Any(cell => cell is null || cell.Length>100_000))
            || request.Rows.Select(row=>row.Id).Distinct(StringComparer.Ordinal).Count()!=request.Rows.Count)
            throw new ApiException(400, "list_print_selection", "Zaznacz rekordy do wydruku. Limit: 5000 rekordów i 100 kolumn.");
        // The characters of all cells are summed as long, because up to 5000 × 100 cells of 100000
        // characters would overflow int.
        if (request.Rows.Sum(row => row.Cells.Sum(cell => (long)cell.Length)) > 1_000_000)
            throw new ApiException(422,"list_print_size","Zaznaczone dane przekraczają rozmiar wydruku. Zaznacz mniej rekordów lub kolumn.");
        // This check comes before any output because the row loop and the totals row index
        // fields[i] for every column.
        if (fields is not null && fields.Count != request.Columns.Count)
            throw new ApiException(422,"list_print_total_columns","Kolumny podsumowania nie odpowiadają wydrukowi.");
        // More than 6 columns counts as wide. The flag drives the table class, the print document
        // layout and the returned result.
        var title = caption + " — zaznaczone rekordy"; var wide = request.Columns.Count>6;
        var body = new StringBuilder("<main class='selected-list'><h1>");
        body.Append(WebUtility.HtmlEncode(caption)).Append("</h1><p class=meta>Zaznaczono rekordów: ")
            .Append(request.Rows.Count).Append("</p>");
        // Six or fewer rows get short-table, which the print CSS keeps unbroken.
        body.Append(request.Rows.Count<=6 ? "<section class='short-table'>" : "<section>");
        if (wide) body.Append("<table class='positions lista_items wide-list-table' style='--list-column-count:").Append(request.Columns.Count).Append("'>"); else body.Append("<table class='positions lista_items'>");
        body.Append("<thead><tr>");
        foreach (var column in request.Columns) body.Append("<th class='lista_border lista_left' scope='col'>").Append(WebUtility.HtmlEncode(column)).Append("</th>");
        body.Append("</tr></thead><tbody>");
        foreach (var row in request.Rows)
        {
            body.Append("<tr>");
            for(var i=0;i<request.Columns.Count;i++)
            {
                // Without fields, align is null and the cell gets no alignment class.
                var align=fields?[i].Alignment; body.Append(align=="right"?"<td class='ar'>":align=="center"?"<td class='ac'>":"<td>");
                // A legacy empty date leaves the cell empty, but the td is still closed, so the
                // columns stay aligned.
                if (!SourceTemporalFields.IsLegacyEmptyDate(row.Cells[i])) body.Append(htmlColumns?.Contains(i)==true
                    ? SourceCellHtml.Render(row.Cells[i]) : WebUtility.HtmlEncode(row.Cells[i]));
                body.Append("</td>");
            }
            body.Append("</tr>");
        }
        // The totals row goes inside tbody, after all data rows. It may be an empty string.
        if (fields is not null) body.Append(SourceListPrintTotals.Render(fields,request.Rows,quantityPrecision));
        body.Append("</tbody></table></section></main>");
        return new(title, SystemPrintDocument.Render(title, body.ToString(), wide, LayoutCss), wide);
    }
}

/// <summary>
/// Each record becomes its own two-column table of column name and value. After every row and every
/// table, the running length is checked against 500000 characters, so oversized output fails with
/// 422 instead of growing further.
/// </summary>
internal static class SourceAutoTable
{
    internal static string Render(PascalTableObject table)
    {
        var html=new StringBuilder();
        while(!table.End)
        {
            html.Append("<table class=\"ml\" width=\"100%\">");
            for(var i=0;i<table.Columns.Count;i++)
            {
                html.Append("<tr><th valign=\"top\" align=\"right\" width=\"200\">")
                    .Append(WebUtility.HtmlEncode(table.Columns[i])).Append("&nbsp;&nbsp;</th><td valign=\"top\">")
                    .Append(WebUtility.HtmlEncode(table.Cell(i))).Append("&nbsp;</td></tr>");
                if(html.Length>500_000) throw new ApiException(422,"source_auto_table_limit","Podgląd danych przekracza limit 500 000 znaków. Zawęź zapytanie źródłowe AutoGenerateFromTable.");
            }
            html.Append("</table>");
            if(html.Length>500_000) throw new ApiException(422,"source_auto_table_limit","Podgląd danych przekracza limit 500 000 znaków. Zawęź zapytanie źródłowe AutoGenerateFromTable.");
            // The loop ends only when Next moves the cursor to End.
            table.InvokeMember("Next",[]);
        }
        return html.ToString();
    }
}

internal static class SourceListPrintTotals
{
    /// <summary>
    /// NoSum fields and id-like names are excluded. Next, the display format (or the type when it
    /// has none) must not be a text, date or binary kind, or start with ':'. Last, the type must be
    /// numeric. For example, a field of type "int" with display format "select" is not summed.
    /// </summary>
    internal static bool Eligible(NavigationField field)
    {
        var name=field.Name.ToLowerInvariant(); var control=field.Type.ToLowerInvariant(); var sql=(field.DisplayFormat??control).ToLowerInvariant();
        if (field.NoSum||name=="id"||name.Contains(".id",StringComparison.Ordinal)||name.Contains("_id",StringComparison.Ordinal)) return false;
        if (sql is "select" or "string" or "selectedit" or "icon" or "date" or "time" or "text" or "blob" or "image"
            or "datetime" or "longtext" or "longblob" or "password" or "varchar" or "md5" || sql.StartsWith(':')) return false;
        return control is "int" or "qty" or "bigint" or "double" or "smallint" or "quantity" or "tinyint"
            or "integer" or "decimal" or "numeric" or "float" or "price" or "value";
    }

    internal static bool Quantity(NavigationField field)
        => (field.DisplayFormat ?? field.Type).ToLowerInvariant() is "qty" or "quantity";
    /// <summary>
    /// The default "-1" and any value below 2 clamp to 2, and values above 16 clamp to 16. A
    /// non-numeric option gives 2.
    /// </summary>
    internal static int QuantityPrecision(PascalDatabaseHost host)
        => int.TryParse(host.GetOptions("DokladnoscSztuk","-1"),out var value)
            ? Math.Clamp(value,2,16) : 2;

    internal static string Render(IReadOnlyList<NavigationField> fields,IReadOnlyList<SelectedListPrintRow> rows,
        int quantityPrecision=2)
    {
        // With no rows, or no eligible field, no totals row is emitted.
        if(rows.Count==0 || !fields.Any(Eligible)) return "";
        var html=new StringBuilder("<tr class='source-list-totals'>");
        for(var i=0;i<fields.Count;i++)
        {
            var field=fields[i]; html.Append(Eligible(field)?"<td class='ar sum_row'>":"<td class='sum_row'>");
            if(Eligible(field))
            {
                // The sum is kept as an unscaled integer with a common decimal scale. For "1.5"
                // (15, scale 1) plus "2.25" (225, scale 2), 15 is rescaled to 150 at scale 2, and
                // 150 + 225 = 375, which stands for 3.75.
                var unscaled=BigInteger.Zero;var scale=0;
                // Cells that TryNumber cannot parse add nothing. An avg still divides by
                // rows.Count.
                foreach(var row in rows) if(TryNumber(field.HtmlCode?SourceCellHtml.Plain(row.Cells[i]):row.Cells[i],out var n,out var s))
                {
                    if(s>scale){unscaled*=BigInteger.Pow(10,s-scale);scale=s;}
                    unscaled+=n*BigInteger.Pow(10,scale-s);
                }
                // For avg, the divisor also includes the row count. For example, 3.75 over 2 rows
                // gives 375 / (100 × 2).
                var divisor=BigInteger.Pow(10,scale)*(field.Sum?.Equals("avg",StringComparison.OrdinalIgnoreCase)==true?rows.Count:1);
                var precision=Quantity(field)?Math.Clamp(quantityPrecision,2,16):2;var numerator=unscaled*BigInteger.Pow(10,precision);
                // Rounding is half away from zero, because the remainder takes the numerator's
                // sign. Continuing the example: 37500 / 200 = 187 remainder 100, and 100 × 2 >=
                // 200, so the result is 188, printed as 1.88.
                var rounded=BigInteger.DivRem(numerator,divisor,out var remainder);
                if(BigInteger.Abs(remainder)*2>=divisor) rounded+=numerator.Sign;
                // Padding to precision + 1 guarantees a whole digit. At precision 2, a rounded
                // value of 5 becomes "005" and prints as 0.05.
                var digits=BigInteger.Abs(rounded).ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(precision+1,'0');
                // Spaces separate thousands, for example "1234567" becomes "1 234 567".
                var whole=digits[..^precision];for(var group=whole.Length-3;group>0;group-=3)whole=whole.Insert(group," ");
                html.Append("<b><nobr class='sum'>").Append(rounded.Sign<0?"-":"").Append(whole).Append('.')
                    .Append(digits[^precision..]).Append("</nobr></b>");
            }
            html.Append("</td>");
        }
        return html.Append("</tr>").ToString();
    }

    /// <summary>
    /// Whitespace is stripped and commas become points. If the text is not a plain number, a single
    /// exponent number surrounded by non-numeric text is taken. Failing that, only digits, signs
    /// and points are kept, so "12,50 zł" becomes "12.50". The result is checked again.
    /// </summary>
    private static bool TryNumber(string value,out BigInteger number,out int scale)
    {
        number=BigInteger.Zero;scale=0;
        var text=new string(value.Where(character=>!char.IsWhiteSpace(character)).ToArray()).Replace(',','.');
        if(!Regex.IsMatch(text,@"\A[+-]?(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)(?:[eE][+-]?[0-9]+)?\z",RegexOptions.CultureInvariant|RegexOptions.NonBacktracking))
        {
            var single=Regex.Match(text,@"\A[^0-9.+-]*(?<number>[+-]?(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)[eE][+-]?[0-9]+)[^0-9.+-]*\z",RegexOptions.CultureInvariant|RegexOptions.NonBacktracking);
            text=single.Success?single.Groups["number"].Value:new string(text.Where(character=>character is >='0' and <='9' || character is '+' or '-' or '.').ToArray());
            if(!Regex.IsMatch(text,@"\A[+-]?(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)(?:[eE][+-]?[0-9]+)?\z",RegexOptions.CultureInvariant|RegexOptions.NonBacktracking))
                return false;
        }
        var exponent=0;
        // Exponents outside -64..256 fail with 422 instead of building huge powers of ten.
        var exponentAt=text.IndexOfAny(['e','E']);
        if(exponentAt>=0)
        {
            if(!int.TryParse(text[(exponentAt+1)..],System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture,out exponent) || exponent is < -64 or > 256)
                throw new ApiException(422,"list_print_total_size","Wartość liczbowa przekracza zakres podsumowania wydruku.");
            text=text[..exponentAt];
        }
        var point=text.IndexOf('.');scale=point<0?0:text.Length-point-1;
        // Mantissas longer than 256 characters or with more than 64 decimals fail with 422.
        if(text.Length>256 || scale>64) throw new ApiException(422,"list_print_total_size","Wartość liczbowa przekracza zakres podsumowania wydruku.");
        number=BigInteger.Parse(text.Replace(".",""),System.Globalization.CultureInfo.InvariantCulture);
        // The exponent moves the scale. For example, "1.5e3" gives 15 at scale 1, then scale -2,
        // which becomes 1500 at scale 0.
        scale-=exponent;
        if(scale<0){number*=BigInteger.Pow(10,-scale);scale=0;}
        return true;
    }
}

public sealed record SourcePreviewAction(string Id,string Caption,string Tone);
internal sealed record SourcePreviewCall(SourcePreviewAction Display,string Handler,string Argument);
/// <summary>
/// The owner and its calls are held together, with calls looked up by Display.Id under ordinal
/// comparison.
/// </summary>
internal sealed class SourcePreviewBinding<TOwner>(TOwner owner,IReadOnlyList<SourcePreviewCall> calls)
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string,SourcePreviewCall> _calls
        =new(calls.Select(call=>new KeyValuePair<string,SourcePreviewCall>(call.Display.Id,call)),StringComparer.Ordinal);

    /// <summary>
    /// The caller must own the binding, and the id must be 32 characters long. TryRemove lets each
    /// call be taken only once, even under concurrent requests. A failed check or a repeated take
    /// gets the 409 expired error.
    /// </summary>
    internal (TOwner Owner,SourcePreviewCall Call) Take(string? id,Func<TOwner,bool> owns)
    {
        if(!owns(owner) || id is not {Length:32} || !_calls.TryRemove(id,out var call)) throw Expired();
        return (owner,call);
    }
    internal static ApiException Expired()=>new(409,"source_preview_expired",
        "Przycisk podglądu wygasł, został już użyty lub należy do innego okna.");
}
