/*
 * Builds a parent tree for each Pascal execution context from a legacy form layout, covering
 * sections, pages, panels, fields, tables and buttons. It answers whether an element is enabled
 * once every ancestor up to the "$form" root is enabled too. Bind or Copy must attach a tree to a
 * context first; for a context without one, every query allows or returns null. The Require
 * methods turn a refusal into a 422 ApiException, and Project lists disabled ids as JSON.
 */
using Microsoft.AspNetCore.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>
/// Effective XML Enabled state projection.
/// </summary>
internal sealed class SourceControlEnabled
{
    internal const string Effect = "layout:Disabled";
    /// <summary>
    /// Keyed by source identity; a later element with the same identity overwrites the earlier
    /// node.
    /// </summary>
    private readonly Dictionary<string, Node> _nodes = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a field name, case-insensitively, to every source identity carrying that name, so
    /// duplicate field names are checked together.
    /// </summary>
    private readonly Dictionary<string,string[]> _fields = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Host-value keys produced by more than one node; for these, Own ignores host values and uses
    /// only the XML enabled attribute.
    /// </summary>
    private readonly HashSet<string> _ambiguousKeys = new(StringComparer.OrdinalIgnoreCase);
    private SourceControlEnabled(LegacyFormLayout layout)
    {
        _nodes["$form"]=new("$form","form","$form",null,layout.Attributes);
        var pages=layout.Sections.SelectMany(section=>section.Pages).ToArray();
        foreach(var section in layout.Sections)
        {
            // A section hangs under the single page its target names, under "$form" when it has no
            // target, and under null when the match fails, which Allows then treats as disabled.
            _nodes[section.SourceIdentity]=new(section.SourceIdentity,"section",section.Name,Owner(section.Target,pages),section.Attributes);
            foreach(var page in section.Pages)_nodes[page.SourceIdentity]=new(page.SourceIdentity,"page",page.Name,section.SourceIdentity,page.Attributes);
        }
        foreach(var panel in layout.Panels)_nodes[panel.SourceIdentity]=new(panel.SourceIdentity,"panel",panel.Name,panel.ParentIdentity??panel.PageIdentity??"$form",panel.Attributes);
        foreach(var field in layout.Fields)_nodes[field.SourceIdentity]=new(field.SourceIdentity,"field",field.Name,field.PanelIdentity??field.PageIdentity??"$form",field.Attributes);
        // Tables are registered after panels, so Owner can nest a table only under panels and
        // tables added before it.
        foreach(var table in layout.ShowTables)_nodes[table.SourceIdentity]=new(table.SourceIdentity,"table",table.Name,Owner(table.SourceIdentity,table.PageIdentity),table.Attributes);
        foreach(var action in layout.Actions)
        {
            if(action.Kind=="xml-button-item")continue;
            // An action is form-level if it carries "$record-menu", or if it is an xml-button
            // inside a buttons or navi_buttons element that sits directly under form.
            var formLevel=action.Attributes.ContainsKey("$record-menu") || action.Kind=="xml-button" && action.Source?.Ancestors().Any(element=>(element.Name.LocalName=="buttons" || element.Name.LocalName=="navi_buttons") && element.Parent?.Name.LocalName=="form")==true;
            _nodes[action.SourceIdentity]=new(action.SourceIdentity,action.Kind is "xml-button" or "xml-field-button" or "xml-table-button"?"button":"control",action.Name,formLevel?"$form":Owner(action.SourceIdentity,action.PageIdentity),action.Attributes);
        }
        foreach(var group in layout.Fields.GroupBy(field=>field.Name,StringComparer.OrdinalIgnoreCase))_fields[group.Key]=group.Select(field=>field.SourceIdentity).ToArray();
        // Example: a field and a control both named "Total" both produce "field:Total:Enabled", so
        // that key becomes ambiguous.
        foreach(var group in _nodes.Values.GroupBy(Key,StringComparer.OrdinalIgnoreCase).Where(group=>group.Count()>1))_ambiguousKeys.Add(group.Key);
    }
    internal static void Bind(PascalExecutionContext context,LegacyFormLayout layout)
    {Trees.Remove(context);Trees.Add(context,new(layout));}
    internal static void Copy(PascalExecutionContext original,PascalExecutionContext clone)
    {if(Trees.TryGetValue(original,out var tree)){Trees.Remove(clone);Trees.Add(clone,tree);}}
    /// <summary>
    /// Example: a panel named "Main" gives "panel:Main:Enabled", while a table uses its id rather
    /// than its name.
    /// </summary>
    private static string Key(Node node)=>node.Kind=="form"?"field:$form:Enabled":node.Kind=="table"?$"table:{node.Id}:Enabled":node.Kind is "field" or "control"?$"field:{node.Name}:Enabled":$"{node.Kind}:{node.Name}:Enabled";
    /// <summary>
    /// When the key is unambiguous and the host value is present, only the exact strings "false" or
    /// "0" disable the node. Otherwise the XML enabled attribute must equal "true", and a missing
    /// attribute counts as "true".
    /// </summary>
    private bool Own(Node node,PascalExecutionContext context)=>!_ambiguousKeys.Contains(Key(node)) && context.HostValues.TryGetValue(Key(node),out var value)?value is not ("false" or "0"):node.Attributes.GetValueOrDefault("enabled","true")=="true";
    /// <summary>
    /// Walks from the node, or from its parent when parentsOnly is set, up to the root, failing on
    /// any disabled node. An unknown id is allowed, but a chain that ends anywhere other than
    /// "$form" is refused.
    /// </summary>
    private bool Allows(PascalExecutionContext context,string id,bool parentsOnly=false)
    {
        if(!_nodes.TryGetValue(id,out var node))return true;
        if(parentsOnly){if(node.Parent is null)return node.Id=="$form";if(!_nodes.TryGetValue(node.Parent,out node))return false;}
        var guard=new HashSet<string>(StringComparer.Ordinal);
        // Stops on a repeated id (a cycle) or after 65 nodes, and either case returns false.
        while(guard.Count<=64 && guard.Add(node.Id))
        {
            // The root ignores host values during the walk, while OwnEnabled applies Own to it.
            if(!(node.Kind=="form"?node.Attributes.GetValueOrDefault("enabled","true")=="true":Own(node,context)))return false;
            if(node.Parent is null)return node.Id=="$form";
            if(!_nodes.TryGetValue(node.Parent,out node))return false;
        }
        return false;
    }
    internal static bool Allowed(PascalExecutionContext context,string id)=>!Trees.TryGetValue(context,out var tree) || tree.Allows(context,id);
    internal static bool ParentsAllowed(PascalExecutionContext context,string id)=>!Trees.TryGetValue(context,out var tree) || tree.Allows(context,id,true);
    internal static bool FieldAllowed(PascalExecutionContext context,string name)=>!Trees.TryGetValue(context,out var tree) || !tree._fields.TryGetValue(name,out var ids) || ids.All(id=>tree.Allows(context,id));
    internal static void Require(PascalExecutionContext context,string id)
    {if(!Allowed(context,id))throw new ApiException(422,"form_control_disabled","Kontrolka lub jej panel/zakładka zostały wyłączone przez XML lub Pascal. Element: "+id);}
    internal static void RequireInput(XmlForm form,PascalExecutionContext context,IReadOnlyDictionary<string,string> values)
    {
        if(!Trees.TryGetValue(context,out var tree))return;
        foreach(var (name,value) in values)
        {
            // Only ancestors are checked here, so a field that is itself disabled can still be
            // written.
            if(!tree._fields.TryGetValue(name,out var ids) || ids.All(id=>tree.Allows(context,id,true)))continue;
            var field=form.Fields.FirstOrDefault(field=>field.Name.Equals(name,StringComparison.OrdinalIgnoreCase));
            var current=context.Values.GetValueOrDefault(name,"");
            var next=value??"";
            if(field is not null){current=SourceFieldRules.NormalizeValue(field,current);next=SourceFieldRules.NormalizeValue(field,next);}
            // A disabled field may be resubmitted unchanged; a missing current value counts as "",
            // and both values are normalized first when the form defines the field.
            if(current!=next)throw new ApiException(422,"form_control_disabled","Nie można zmienić pola „"+(field?.Caption ?? name)+"”: pole lub jego panel/zakładka zostały wyłączone. Formularz: "+form.Module+"/"+form.Key+".");
        }
    }
    internal static string? Project(PascalExecutionContext context)
    {
        if(!Trees.TryGetValue(context,out var tree))return null;
        // Fields are judged by their ancestors only, so a field that is disabled only by its own
        // state is not listed.
        return JsonSerializer.Serialize(tree._nodes.Values.Where(node=>node.Id!="$form" && !tree.Allows(context,node.Id,node.Kind=="field")).Select(node=>node.Id).ToArray());
    }
    internal static bool? OwnEnabled(PascalExecutionContext context,string nativeName)
    {
        if(!Trees.TryGetValue(context,out var tree))return null;
        var kind="field";var name=nativeName;
        // Example: "$panel:Main" gives kind panel and name Main; a name without a known prefix is
        // looked up as a field, which never matches control nodes.
        if(nativeName=="$form")kind="form";else foreach(var k in new[]{"panel","section","page","table","button"})
        {
            var prefix="$"+k+":";
            if(nativeName.StartsWith(prefix,StringComparison.Ordinal)){kind=k;name=nativeName[prefix.Length..];break;}
        }
        var nodes=tree._nodes.Values.Where(node=>node.Kind==kind && (kind=="table"?node.Id==name:node.Name==name)).Take(2).ToArray();
        // Zero or several matches give null rather than guessing.
        return nodes.Length==1?tree.Own(nodes[0],context):null;
    }
    /// <summary>Requires effective enablement of a source field; a same-named panel must not decide eligibility.</summary>
    internal static void RequireField(PascalExecutionContext context,string name)
    {if(Trees.TryGetValue(context,out var tree) && tree._fields.TryGetValue(name,out var ids))foreach(var id in ids)if(!tree.Allows(context,id,true))Require(context,id);}
    internal static bool ParentAllowed(PascalExecutionContext context,string parent)
    {
        if(!Trees.TryGetValue(context,out var tree))return true;
        // The parent may be given as an id, "form", "kind:name", a bare name, or a prefixed name
        // such as "cpMain" for panel Main. Only the first two matches are checked, and no match at
        // all allows.
        var nodes=tree._nodes.Values.Where(node=>node.Id==parent || node.Kind=="form" && parent=="form" || node.Kind+":"+node.Name==parent || node.Name==parent || ((node.Kind=="panel"?"cp":node.Kind=="section"?"sct":node.Kind=="table"?"tbl":"")+node.Name)==parent).Take(2).ToArray();
        return nodes.All(node=>tree.Allows(context,node.Id));
    }
    internal static void RequireParent(PascalExecutionContext context,string parent)
    {if(!ParentAllowed(context,parent))throw new ApiException(422,"form_control_disabled","Panel zawierający tę kontrolkę został wyłączony przez XML lub Pascal: "+parent);}
    private static string? Owner(string? value,LegacyFormPage[] pages)
    {if(value is null)return "$form";var matches=pages.Where(page=>page.SourceIdentity==value || page.Name==value).ToArray();return matches.Length==1?matches[0].SourceIdentity:null;}
    private string? Owner(string id,string? page)
    {
        // Tries each slash prefix from longest to shortest; for "a/b/c" it tries "a/b" and then
        // "a". It returns the first prefix that is a panel or table, and otherwise the page or
        // "$form".
        for(int cut=id.LastIndexOf('/');cut>0;cut=id.LastIndexOf('/',cut-1))
        {
            var parent=id[..cut];if(_nodes.TryGetValue(parent,out var node) && node.Kind is "panel" or "table")return parent;
        }
        return page??"$form";
    }
    /// <summary>
    /// Weak keys tie each tree's lifetime to its context.
    /// </summary>
    private static readonly ConditionalWeakTable<PascalExecutionContext,SourceControlEnabled> Trees=new();
    private sealed record Node(string Id,string Kind,string Name,string? Parent,IReadOnlyDictionary<string,string> Attributes);
}
