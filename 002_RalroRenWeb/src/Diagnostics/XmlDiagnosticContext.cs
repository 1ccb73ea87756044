/*
 * Builds descriptions of where a problem sits in an XML definition and binds them to the ambient
 * Pascal diagnostic context. Describe fills each field in a fixed order: explicit arguments, then
 * the currently bound definition, then values read from the XML node and its source locations.
 * Every text is trimmed through ErrorRedaction. Bind returns the disposable from
 * PascalDiagnosticContext.Bind, and Lines renders a definition as Polish-labelled text lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;
namespace RalroRen.Web.Diagnostics;
public sealed record XmlDefinitionDiagnostic(string? Module, string? Menu, string? Item, string? Caption, string? Table, string Element, string? Attribute, IReadOnlyList<XmlSourcePoint> Sources) : IPascalDiagnosticContext
{ public string? ElementPath { get; init; } }
public static class XmlDiagnosticContext
{
    /// <summary>
    /// Null when no context is bound or the bound one is not an XML definition.
    /// </summary>
    public static XmlDefinitionDiagnostic? Current => PascalDiagnosticContext.Current as XmlDefinitionDiagnostic;
    public static XmlDefinitionDiagnostic Describe(XObject node, string? module = null, string? menu = null, string? item = null, string? caption = null, string? table = null)
    { var element = node as XElement ?? node.Parent;
        // Owner is the nearest enclosing "item" with a "query" child, falling back to the element
        // itself; for an attribute, the element is its parent.
        var owner = element?.AncestorsAndSelf().FirstOrDefault(e => e.Name.LocalName=="item" && e.Element("query") is not null) ?? element; var context=Current; var sources=XmlSourceLocations.Find(node);
        // Module falls back to the second path segment of the first source when there are at least
        // three segments, so "a/b/c.xml" gives "b". Element becomes "XML" when the node has no
        // element. Sources are capped at 8.
        return new(Limit(module ?? context?.Module ?? (sources.FirstOrDefault()?.File.Split('/') is {Length:>=3} parts?parts[1]:null),100),Limit(menu??context?.Menu,100),Limit(item??context?.Item??(string?)owner?.Attribute("name"),100),Limit(caption??context?.Caption??(string?)owner?.Attribute("caption")??(string?)owner?.Attribute("biglabel"),240),Limit(table??context?.Table??(string?)owner?.Element("query")?.Attribute("table"),100),Limit(element?.Name.LocalName,100)??"XML",Limit((node as XAttribute)?.Name.LocalName,100),sources.Take(8).Select(p=>p with{File=ErrorRedaction.Text(p.File,500)}).ToArray()){ElementPath=ElementPath(node)}; }
    private static string ElementPath(XObject node)
    { var element = node as XElement ?? node.Parent;
      // TakeLast keeps only the 20 innermost levels, so deep paths lose their root side.
      var text = "/" + string.Join('/', element?.AncestorsAndSelf().Reverse().TakeLast(20).Select(e=>
      {
        var name=(string?)e.Attribute("name");
        return e.Name.LocalName+
          (name is not null && System.Text.RegularExpressions.Regex.IsMatch(name,"\\A[A-Za-z0-9_.:-]{1,100}\\z")
            ?"[@name='"+name+"']"
            :"["+(e.ElementsBeforeSelf(e.Name).Count()+1)+"]");
      }) ?? Array.Empty<string>()) + (node is XAttribute a? "/@"+a.Name.LocalName : "");
      return text.Length<=1600?text:text[..1600]; }
    /// <summary>
    /// A null node reuses Current, and the other arguments are then ignored.
    /// </summary>
    public static IDisposable Bind(XObject? node, string? module=null,string? menu=null,string? item=null,string? caption=null,string? table=null) => Bind(node is null ? Current : Describe(node,module,menu,item,caption,table));
    public static IDisposable Bind(XmlDefinitionDiagnostic? definition) => PascalDiagnosticContext.Bind(definition);
    public static IEnumerable<string> Lines(XmlDefinitionDiagnostic? definition)
    { if (definition is null) yield break; yield return (definition.Element=="form"?"Formularz: ":"Lista: ")+ErrorRedaction.Text(definition.Caption,240)+$" [{ErrorRedaction.Identifier(definition.Module,100)}/{ErrorRedaction.Identifier(definition.Menu,100)}/{ErrorRedaction.Identifier(definition.Item,100)}] tabela="+ErrorRedaction.Identifier(definition.Table,100);
      // A Line of zero or less counts as having no source position.
      foreach(var source in definition.Sources.Take(8)) yield return "XML: "+ErrorRedaction.Text(source.File,500)+(source.Line>0?$":{source.Line}:{source.Column}":" (brak pozycji źródłowej)");
      yield return $"Element XML: <{ErrorRedaction.Identifier(definition.Element,100)}>"+(definition.Attribute is null?"":" @"+ErrorRedaction.Identifier(definition.Attribute,100)); if(definition.ElementPath is not null) yield return "Ścieżka XML: "+definition.ElementPath; }
    internal static string? Limit(string? value, int limit=100)=>value is null?null:ErrorRedaction.Text(value,limit);}
