/*
 * Turns a source child table's XML column definition into lookup steps and turns in-memory child
 * rows into a parameterised SQL derived table. Read checks whether a column needs a lookup, finds
 * or builds its XML field and passes it to ReadField. ReadField gives a user-name lookup, or one
 * step per visible select option: a fixed choice, a dictionary source, or a diagnostic.
 * SourceChildMemoryTable.Read is separate: it checks size limits, then joins one parameter-only
 * SELECT per row with UNION ALL.
 */
using System.Data.Common;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;
namespace RalroRen.Web.Forms;

/// <summary>
/// A step holds at most one filled field: Constant for a fixed option, Dictionary for a resolved
/// source, or Diagnostic when the option cannot be used.
/// </summary>
internal sealed record SourceChildLookupStep(LegacyFieldChoice? Constant, LegacyFieldOptionsDefinition? Dictionary = null, string? Diagnostic = null);
internal static class SourceChildLookupPlans
{
    /// <summary>
    /// Matches on the editor type, or on the last dot-separated part of the name, so a qualified
    /// name such as "t.id_opiekun" also counts.
    /// </summary>
    static bool Users(string name,string editor)=>editor is "usersname" or "username" or "add_idusers" or "modyf_idusers" || new[]{"add_id_users","modyf_id_users","id_opiekun"}.Contains(name.Split('.').Last());
    internal static bool Needed(string name,string editor)=>Users(name,editor)||editor=="select";
    internal static IReadOnlyList<SourceChildLookupStep> Read(string module,LegacyFormShowTable source,LegacyFormShowTableColumn column,RalroRen.Web.Licensing.LicenseStatus license,NavigationPermissionContext permissions)
    {
        var name=SourceChildListCells.Name(source,column);
        if(!Needed(name,column.Editor))return Array.Empty<SourceChildLookupStep>();
        // Fields returns at most two matches, which is enough to detect ambiguity; with no match,
        // a field is built from the column's own name, type and editor.
        var fields=Fields(source,column); if(fields.Length>1)return new[]{new SourceChildLookupStep(null,null,"Definicja słownika tej kolumny jest niejednoznaczna; znaleziono kilka pól XML.")};
        var fld=fields.SingleOrDefault()??new System.Xml.Linq.XElement("field",new System.Xml.Linq.XAttribute("name",column.Name),new System.Xml.Linq.XAttribute("type",column.Type),new System.Xml.Linq.XAttribute("mtype",column.Editor));
        return ReadField(module,source.ParentLink.ChildTable,name,column.Type,column.Editor,fld,license,permissions);
    }
    internal static IReadOnlyList<SourceChildLookupStep> ReadField(string module,string table,string name,string type,string editor,System.Xml.Linq.XElement field,RalroRen.Web.Licensing.LicenseStatus license,NavigationPermissionContext permissions)
    {
        bool user=Users(name,editor);
        if(!user&&editor!="select")return Array.Empty<SourceChildLookupStep>();
        // Names that are not valid identifiers are replaced by a fixed alias before they reach the
        // lookup query.
        string field_name=FormCatalog.ValidIdentifier(name)?name:"_g5_child_lookup";
        if(user){
            // User-name editor types are turned into an int column type for the synthetic
            // usersname field.
            string mtype=type is "usersname" or "username" or "add_idusers" or "modyf_idusers"?"int":type;
            var source=new System.Xml.Linq.XElement("field",new System.Xml.Linq.XAttribute("name",field_name),new System.Xml.Linq.XAttribute("type",mtype),new System.Xml.Linq.XAttribute("mtype","usersname"));
            var users=RalroRen.Web.Navigation.NavigationLookup.Read(module,table,source,field_name);
            if(!users.Supported)return new[]{new SourceChildLookupStep(null,null,string.Join(" ",users.Diagnostics))};
            // Every user source template is replaced with "#login#" so the login is what gets
            // shown.
            return new[]{new SourceChildLookupStep(null,users with{Sources=users.Sources.Select(s=>s with{Template="#login#"}).ToArray()})};
        }
        var values=new List<SourceChildLookupStep>(); long logical=0; int entries=0;
        // Take(1001) reads one option past the limit so the check below can report the overflow
        // instead of cutting the list silently.
        foreach(var option in field.Elements("option").Take(1001)){
            if(++entries>1000)return new[]{new SourceChildLookupStep(null,null,"Źródłowa lista przekracza limit 1000 opcji.")};
            bool constant=string.IsNullOrEmpty((string?)option.Attribute("table"))&&!SourceFieldOptionQuery.HasQuery(option,true);
            // Without an id attribute, integer columns number their options by how many constant
            // options came before, e.g. const, table-backed, const get keys "0", (unused) and "1".
            string key=(string?)option.Attribute("id")??(type is "int" or "integer" or "bigint"?logical.ToString(System.Globalization.CultureInfo.InvariantCulture):option.Value);
            // The counter moves before the condition check, so a constant hidden by its conditions
            // still uses up its number and later keys stay the same.
            if(constant)logical++;
            var conditions=option.Attributes().Where(a=>a.Name.LocalName.StartsWith("if",StringComparison.Ordinal)).Select(a=>new NavigationCondition(a.Name.LocalName,a.Value)).ToArray();
            // Conditions are checked here against the child table, which is why they are cleared
            // from the resolved dictionary below.
            if(NavigationConditions.Rejection(conditions,license,permissions with{CurrentTable=table})!=null)continue;
            if(constant){
                string label=option.Value.Replace('\u00A0',' ');
                // Labels with "<%" markers or over 4000 characters become diagnostics instead of
                // choices.
                values.Add(label.Length>4000||label.Contains("<%",StringComparison.Ordinal)?new(null,null,"Stała opcji wymaga odrębnej interpretacji lub przekracza 4000 znaków."):new(new LegacyFieldChoice(key,label)));
                continue;
            }
            // A copy of the field that keeps only this option is resolved on its own, so each
            // non-constant option becomes its own dictionary step.
            var source=new System.Xml.Linq.XElement(field);
            source.Elements("option").Remove();
            source.Add(new System.Xml.Linq.XElement(option));
            source.SetAttributeValue("mtype","select");
            var dictionary=RalroRen.Web.Navigation.NavigationLookup.Read(module,table,source,field_name);
            if(dictionary==null)values.Add(new(null,null,"Nie można przygotować źródła opcji tej kolumny."));
            else values.Add(dictionary.Supported?new(null,dictionary with{Constants=dictionary.Constants.Select(c=>c with{Conditions=Array.Empty<NavigationCondition>()}).ToArray(),Sources=dictionary.Sources.Select(s=>s with{Conditions=Array.Empty<NavigationCondition>()}).ToArray()}):new(null,null,string.Join(" ",dictionary.Diagnostics)));
        }
        return values;
    }
    static System.Xml.Linq.XElement[] Fields(LegacyFormShowTable source,LegacyFormShowTableColumn column){string name=SourceChildListCells.Name(source,column); return source.Source?.Elements("field").Where(field=>string.Equals((string?)field.Attribute("name"),column.Name,StringComparison.OrdinalIgnoreCase)||string.Equals((string?)field.Attribute("name"),name,StringComparison.OrdinalIgnoreCase)).Take(2).ToArray()??Array.Empty<System.Xml.Linq.XElement>();}
}
internal sealed record SourceChildMemoryRow(long Id,IReadOnlyDictionary<string,string> Values);
internal static class SourceChildMemoryTable
{
    internal static (string Scalar,IReadOnlyList<(string Name,object? Value)>Values) Read(string table,long relation,IReadOnlyList<SourceChildMemoryRow>rows,IEnumerable<(string Name,string Type)> physical,string relationColumn="id_dokumentu",string parameterPrefix="@draft_")
    {
        var fields=physical.ToArray();
        // Rejects anything over 200 rows, 1–512 columns, 50000 cells or 16 million value
        // characters in total, and rejects zero or repeated row ids.
        if(!FormCatalog.ValidIdentifier(table)||rows.Count>200||fields.Length is <1 or >512||fields.Length*rows.Count>50000||rows.Any(row=>row.Id==0)||rows.Select(row=>row.Id).Distinct().Count()!=rows.Count||rows.Sum(row=>row.Values.Sum(value=>(long)(value.Value?.Length??0)))>16000000L)throw SourceDocumentDraft.Failure("Zbyt duży lub niepoprawny podgląd pozycji w pamięci.");
        var parameters=new List<(string,object?)>(); var selects=new List<string>();
        for(int r=0;r<rows.Count;r++){
            var row=rows[r];var projections=new List<string>();
            foreach(var field in fields){
                // Parameter names combine row and column index, e.g. row 2 column 3 gives
                // "@draft_2_3".
                string parameter=parameterPrefix+r+"_"+projections.Count;
                // The id column always takes the row id and the relation column the given
                // relation; other columns missing from the row become null.
                object? value=field.Name=="id"?row.Id:field.Name==relationColumn?relation:row.Values.GetValueOrDefault(field.Name);
                // Blob or binary columns hold Base64 text, which is decoded to bytes; text that is
                // not valid Base64 throws.
                if(value is string encoded&&(field.Type.Contains("blob",StringComparison.OrdinalIgnoreCase)||field.Type.Contains("binary",StringComparison.OrdinalIgnoreCase)))value=Convert.FromBase64String(encoded);
                parameters.Add((parameter,value));projections.Add(parameter+" AS "+DatabaseSession.Identifier(field.Name));
            }
            selects.Add("SELECT "+string.Join(',',projections));
        }
        // With no rows, a single all-NULL SELECT filtered by WHERE 1=0 keeps the column names
        // while returning nothing.
        if(rows.Count==0)selects.Add("SELECT "+string.Join(',',fields.Select(field=>"NULL AS "+DatabaseSession.Identifier(field.Name)))+" WHERE 1=0");
        return ("("+string.Join(" UNION ALL ",selects)+") AS "+DatabaseSession.Identifier(table),parameters);
    }
}
