/*
 * Recognizes radio fields in a source-record form whose chosen option selects a numbering series.
 * Each one is described as a SourceRecordRadio that names the radio, the persisted number field
 * and the map from option value to series symbol. Inspect accepts two control shapes: option
 * elements with a symbolfield, read by OptionSymbols, or a pipe-separated values list plus a
 * symbols_support map. In both shapes the number holder must pass
 * SourceRecordNumbering.SupportsField. Most mismatches return null, which marks the field as
 * unsupported.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Linq;

namespace RalroRen.Web.Forms;

public sealed record SourceRecordRadio(string Field,
    string NumberField,
    IReadOnlyDictionary<string, string> SeriesByValue);

public static class SourceRecordChoices
{
    public static bool SupportsField(XmlForm form,XElement sourceTable,FormField field)
        => Inspect(form,sourceTable,field)is not null;

    /// <summary>
    /// Lists only fields not already marked ChoiceBehaviorSupported.
    /// </summary>
    public static string[] Fields(XmlForm form,XElement sourceTable)
        => form.Fields.Where(field=>!field.ChoiceBehaviorSupported&&
            SupportsField(form,sourceTable,field)).Select(field=>field.Name).ToArray();

    public static SourceRecordRadio? Inspect(XmlForm form,XElement sourceTable,FormField field)
    {
        // Included copies and virtual include holders are not the vanilla
        // form-specific source number holder. Supporting them would leave
        // physical edit fields unrepresented.
        if(!SourceRecordForms.Supports(form)||field.Editor!="radio"||
            (string?)sourceTable.Attribute("name")!=form.Table||
            ((string?)sourceTable.Attribute("idname")??"default")!=form.Variant||
            (string?)sourceTable.Attribute("maintable")=="virtual"||
            sourceTable.Elements("form").Count()!=1)return null;
        var controls=FormCatalog.PhysicalFields(sourceTable).ToArray();
        // Take(2) is enough to tell a unique control from a duplicated name.
        var matches=controls.Where(item=>(string?)item.Attribute("name")==field.Name).Take(2).ToArray();
        if(matches.Length!=1)return null;
        var control=matches[0];
        var declared=OptionSymbols(control);
        if(declared is not null)
        {
            // The numbering feature owns generated series expressions. This
            // adapter requires the exact explicit option-symbol radio and a
            // supported maintable holder for that option symbol.
            var numberHolder=form.Fields.SingleOrDefault(item=>item.Name==declared.NumberField&&item.Persist);
            // Equal counts plus every option value being a key means the options and the declared
            // symbols correspond one to one.
            return numberHolder is not null&&SourceRecordNumbering.SupportsField(form,sourceTable,numberHolder)&&
                field.Options.Count==declared.SeriesByValue.Count&&
                field.Options.All(option=>declared.SeriesByValue.ContainsKey(option.Value))
                ? declared : null;
        }
        // The values-list shape must not carry option elements, a symbolfield or any if-prefixed
        // attribute.
        if((string?)control.Attribute("mtype")!="radio"||control.Elements("option").Any()||
            control.Attribute("symbolfield")!=null||
            control.Attributes().Any(attribute=>attribute.Name.LocalName.StartsWith("if",StringComparison.OrdinalIgnoreCase)))
            return null;
        string values=(string?)control.Attribute("values")??"";
        if(values.Contains('['))return null;
        // Empty segments are dropped, so "Yes||No" yields two labels.
        var labels=values.Split('|',StringSplitOptions.RemoveEmptyEntries);
        const int maximumOptions=19;
        // Option i must have the value "i" and the i-th label as caption: "Yes|No" requires
        // options ("0","Yes") and ("1","No").
        if(labels.Length<1||labels.Length>maximumOptions||field.Options.Count!=labels.Length||
            labels.Where((label,index)=>field.Options[index].Value!=index.ToString(CultureInfo.InvariantCulture)||
                field.Options[index].Caption!=label).Any())return null;
        string map=(string?)control.Attribute("symbols_support")??"";
        int separator=map.IndexOf('#');
        // The map reads "target#value:symbol|...", and the target name before '#' must not be
        // empty.
        if(separator<=0)return null;
        string targetName=map[..separator];
        if(!FormCatalog.ValidIdentifier(targetName))return null;
        var hostMatches=form.Fields.Where(target=>target.Name==targetName&&target.Persist).Take(2).ToArray();
        if(hostMatches.Length!=1||!SourceRecordNumbering.SupportsField(form,sourceTable,hostMatches[0]))return null;
        var parsed=new Dictionary<string,string>(StringComparer.Ordinal);
        foreach(var entry in SymbolSupportEntries(map[(separator+1)..])){
            var parts=entry.Split(':');
            if(parts.Length!=2||!field.Options.Any(option=>option.Value==parts[0]))return null;
            // Repeating a value with the same symbol is tolerated, but a conflicting symbol
            // rejects the field.
            if(parsed.TryGetValue(parts[0],out var previous)&&previous!=parts[1])return null;
            parsed[parts[0]]=parts[1];
        }
        // Example: values "Faktura|Korekta" with symbols_support "Nr#0:FA|1:FK|" gives NumberField
        // "Nr" and the map {0:FA, 1:FK}.
        if(parsed.Count!=labels.Length||field.Options.Any(option=>!parsed.ContainsKey(option.Value)))return null;
        return new(field.Name,targetName,new ReadOnlyDictionary<string,string>(parsed));
    }

    /// <summary>
    /// Trailing pipes are trimmed, so "0:A|1:B|" splits into two entries; an empty map becomes one
    /// empty entry and fails parsing.
    /// </summary>
    internal static string[] SymbolSupportEntries(string mappings)=>mappings.TrimEnd('|').Split('|');

    /// <summary>
    /// Reads the explicit form: a radio with a valid symbolfield and option elements, and with no
    /// values, no symbols_support and no if-prefixed attributes.
    /// </summary>
    internal static SourceRecordRadio? OptionSymbols(XElement control)
    {
        if((string?)control.Attribute("mtype")!="radio"||
            !FormCatalog.ValidIdentifier((string?)control.Attribute("symbolfield")??"")||
            control.Attribute("symbols_support")!=null||control.Attribute("values")!=null||
            control.Attributes().Any(a=>a.Name.LocalName.StartsWith("if",StringComparison.OrdinalIgnoreCase)))
            return null;
        var options=control.Elements("option").ToArray();
        const int maximumOptions=19;
        if(options.Length<1||options.Length>maximumOptions)return null;
        var map=new Dictionary<string,string>(StringComparer.Ordinal);
        foreach(var option in options){
            string value=(string?)option.Attribute("id")??"",symbol=(string?)option.Attribute("symbol")??"";
            // The standard symbol/name/condition editor can introduce value-1
            // aliases or senseless labels; their semantics are not representable.
            if(!(int.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out int number)&&number>=0&&
                number.ToString(CultureInfo.InvariantCulture)==value&&FormCatalog.ValidIdentifier(symbol))||
                option.HasElements||
                option.Attributes().Any(a=>a.Name.LocalName is not "id" and not "symbol" and not "name" and not "cid")||
                !map.TryAdd(value,symbol))return null;
        }
        // The control name becomes Field, or empty if absent; symbolfield was validated above.
        return new((string?)control.Attribute("name")??"",(string?)control.Attribute("symbolfield")!,
            new ReadOnlyDictionary<string,string>(map));
    }
}
