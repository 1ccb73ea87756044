/*
 * Maps saved column settings (visibility, widths, positions, sort index) from semicolon-separated
 * name=value strings onto a table's default columns, and encodes columns back into that form.
 * Apply parses each string with Pairs, looks up each column under several alias spellings, and
 * returns a renumbered, reordered copy.
 */
namespace RalroRen.Web.Columns;
public static class LegacyColumnCodec
{
    /// <summary>
    /// Appends the suffix, swaps each listed accented letter for its plain ASCII letter, then
    /// truncates to 55 characters, so " Zoo " becomes "Zoo_fTabelka".
    /// </summary>
    public static string LocalName(string uniqueName){var a=string.Concat((uniqueName.Trim()+"_fTabelka").Select(c=>{const string a="ąćęłńóśżźĄĆĘŁŃÓŚŻŹ", b="acelnoszzACELNOSZZ";var i=a.IndexOf(c);return i<0?c:b[i];}));return a.Substring(0,Math.Min(55,a.Length));}
    public static IReadOnlyList<ColumnValue> Apply(string table, IReadOnlyList<ColumnValue> defaults, LegacyColumnValues legacy, out string? sortColumn)
    {
        // A single visibility entry is discarded, so the defaults' Visible values stand.
        var visibility=Pairs(legacy.Columns); if(visibility.Count==1)visibility.Clear(); var widths=Pairs(legacy.Widths); var positions=Pairs(legacy.Positions);
        // Matches SortIndex against default positions, before any reordering.
        sortColumn=defaults.FirstOrDefault(c=>c.Position==legacy.SortIndex)?.Name;
        // A column is visible when any alias maps to "0"; positions are clamped, sorted, then
        // renumbered from 1.
        return defaults.Select(c=>c with{Visible=visibility.Count==0?c.Visible:Aliases(table,c.Name).Concat(c.SourceName==null?[]:new[]{c.SourceName}).Any(n=>visibility.GetValueOrDefault(n)=="0"),Width=ColumnSizing.Limit(c,Numeric(widths,Aliases(table,c.Name).Concat(c.SourceName==null?[]:new[]{c.SourceName}),c.Width,40,2000)),Position=Numeric(positions,Aliases(table,c.Name).Concat(c.SourceName==null?[]:new[]{c.SourceName}),c.Position,0,10000)}).OrderBy(c=>c.Position).Select((c,i)=>c with{Position=i+1}).ToArray();
    }
    /// <summary>
    /// Only visible columns are written, each as "=0", matching how Apply reads them.
    /// </summary>
    public static string EncodeVisibility(IEnumerable<ColumnValue> columns)=>string.Concat(columns.Where(c=>c.Visible).Select(c=>c.Name+"=0;"));
    public static string EncodeWidths(IEnumerable<ColumnValue> columns)=>string.Concat(columns.Select(c=>c.Name+"="+c.Width.ToString(System.Globalization.CultureInfo.InvariantCulture)+";"));
    public static string EncodePositions(IEnumerable<ColumnValue> columns)=>string.Concat(columns.Select(c=>c.Name+"="+c.Position.ToString(System.Globalization.CultureInfo.InvariantCulture)+";"));
    /// <summary>
    /// Keys are case-insensitive, the first duplicate wins, and at most 2048 entries are read.
    /// </summary>
    static Dictionary<string,string> Pairs(string value){var d=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);foreach(var entry in value.Split(';',StringSplitOptions.RemoveEmptyEntries).Take(2048)){var kv=entry.Split('=',2);if(kv.Length==2&&kv[0].Length is>0 and <=150)d.TryAdd(kv[0].Trim(),kv[1].Trim());}return d;}
    static IEnumerable<string> Aliases(string table,string name)=>[name,table+"."+name,"@"+name,":"+name,"@"+table+"."+name,":"+table+"."+name];
    /// <summary>
    /// The first alias with a parseable integer wins; the fallback itself is not clamped.
    /// </summary>
    static int Numeric(Dictionary<string,string> values,IEnumerable<string> aliases,int fallback,int min,int max){foreach(var a in aliases)if(values.TryGetValue(a,out var raw)&&int.TryParse(raw,System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out var n))return Math.Clamp(n,min,max);return fallback;}
}
