/*
 * Reads rule definitions from an XML item into NavigationRule records, turning each rule's value
 * text into a target field, a comparison operator and a right-hand operand, plus colours, styles,
 * numeric bounds and conditions. A rule that cannot be represented is still returned, with
 * Supported false, a reason message and a neutral "=" comparison with an empty operand. Context
 * then checks each rule's conditions against a license and a permission context, keeping any
 * earlier reason.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
namespace RalroRen.Web.Navigation;
public static class NavigationRules
{
public static IReadOnlyList<NavigationRule> Read(XElement item, string table)
{
List<NavigationRule> rules=new();
// Direct rule children are taken as they are, and rules or styles wrappers contribute their rule
// and if children. Any other element is skipped, so deeper nesting is ignored.
foreach(var source in item.Elements().SelectMany(element => element.Name.LocalName=="rule" ? new[]{element} : element.Name.LocalName is "rules" or "styles" ? element.Elements().Where(e=>e.Name.LocalName is "rule" or "if") : Array.Empty<XElement>()))
{
var field=(string?)source.Attribute("field")??"";
// The seven-character ":toend:" prefix is stripped from the field and kept as DaysToEnd.
var toEnd=field.StartsWith(":toend:",StringComparison.Ordinal);
if(toEnd)field=field[7..];
var value=(string?)source.Attribute("value")??"";
var notValue=(string?)source.Attribute("notvalue");
var target=new NavigationRuleOperand(field);
var source2=new NavigationRuleOperand(Literal:value);
var op="=";
string? reason=null;
var matchNull=false;
var conditions=source.Attributes().Where(a=>a.Name.LocalName.StartsWith("if",StringComparison.Ordinal))
 .Select(a=>new NavigationCondition(a.Name.LocalName,a.Value)).ToArray();
if(conditions.Any(c=>!NavigationConditions.Known(c)))reason="Brak adaptera warunku tej reguły.";
// Unlike the later checks, this plain assignment replaces a reason set by the condition check
// above.
if(!Field(field)||!FormCatalog.ValidIdentifier(table??""))reason="Reguła nie ma jednoznacznego pola.";
// The backreference requires the same field on both sides, so "x = 5 OR x IS NULL" becomes "x=5"
// with MatchNull set, which the comparison pattern below can then parse.
var zero=Regex.Match(value,@"^\s*([A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)?)\s*=\s*([-+]?\d+(?:\.\d+)?)\s+OR\s+\1\s+IS\s+NULL\s*$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
if(zero.Success){value=$"{zero.Groups[1].Value}={zero.Groups[2].Value}";matchNull=true;}
// For example, "ifnull(x, 0) >= 3" becomes "x>=3", and "0" is carried to the target operand as
// NullDefault.
var ifNull=Regex.Match(value,@"^\s*ifnull\(\s*([A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)?)\s*,\s*([-+]?\d+(?:\.\d+)?)\s*\)\s*(<>|!=|>=|<=|=|>|<)\s*(.*?)\s*$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
string? nullDefault=null;if(ifNull.Success){nullDefault=ifNull.Groups[2].Value;value=$"{ifNull.Groups[1].Value}{ifNull.Groups[3].Value}{ifNull.Groups[4].Value}";}
// Two-character operators come first in the alternation, so "a<=3" reads as "<=" with right side
// "3", not "<" with "=3".
var comparison=Regex.Match(value,@"^\s*([A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)?)\s*(<>|!=|>=|<=|=|>|<)\s*(.*?)\s*$",RegexOptions.Singleline|RegexOptions.CultureInvariant);
if(comparison.Success)
{
target=new(comparison.Groups[1].Value,NullDefault:nullDefault);op=comparison.Groups[2].Value;
var rightText=comparison.Groups[3].Value;
// Right sides are tried in order: date tokens, a quoted literal whose doubled quotes unescape
// ('O''Neil' gives O'Neil, while a lone inner quote fails), an invariant decimal, a field
// reference, and otherwise the rule is unsupported.
if(rightText is "':now_date:'" or ":now_date:")source2=new(Special:"now_date");
else if(rightText is "':now_datetime:'" or ":now_datetime:")source2=new(Special:"now_datetime");
else if(rightText.Length>=2&&rightText[0]=='\''&&rightText[^1]=='\''&&!rightText[1..^1].Replace("''","").Contains('\''))
source2=new(Literal:rightText[1..^1].Replace("''","'"));
else if(decimal.TryParse(rightText,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out _))source2=new(Literal:rightText);
else if(Field(rightText))source2=new(rightText);
else reason??=UnsupportedExpression(value);
}
else if(notValue!=null){source2=new(Literal:notValue);op="!=";}
else if(value.Contains(':')||value.Contains('#')||value.Contains('=')||value.Contains('>')||value.Contains('<'))
reason??=UnsupportedExpression(value);
// A bound that is not an integer sets a reason and stays null.
int? from=null,to=null;
foreach(var name in new[]{"valuefrom","valueto"})
{
var attr=source.Attribute(name);if(attr==null)continue;
if(!int.TryParse(attr.Value,NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out var parsed))
{reason??="Reguła ma niepoprawną granicę liczbową.";continue;}
if(name=="valuefrom")from=parsed;else to=parsed;
}
var colorFrom=(string?)source.Attribute("colorfrom");var colorTo=(string?)source.Attribute("colorto");
if(colorFrom!=null||colorTo!=null)
{
// A gradient needs both colours and a rising range such as 0 to 100. Equal bounds fail.
if(colorFrom==null||colorTo==null||from is not {} a||to is not {} b||a>=b)reason??="Gradient wymaga dwóch kolorów i rosnącego zakresu.";
op="gradient";
}
else if(value.Length==0&&notValue==null)
{
// With no value, valueto takes precedence: valuefrom=1 with valueto=10 gives "<10", and valuefrom
// alone gives ">".
if(to is {} maximum)
{
op="<";
source2=new(Literal:maximum.ToString(CultureInfo.InvariantCulture));
}
else if(from is {} minimum)
{
op=">";
source2=new(Literal:minimum.ToString(CultureInfo.InvariantCulture));
}
else op="always";
}
// Boolean attributes set to exactly "true" are added to the style list, and duplicates are removed
// when the record is built.
var styleValues=Styles((string?)source.Attribute("style"),out var validStyle).ToList();
foreach(var name in new[]{"bold","italic","underline"})
if((string?)source.Attribute(name)=="true")styleValues.Add(name);
var fieldStyles=Styles((string?)source.Attribute("fieldstyle"),out var validFieldStyle);
var fieldWeight=(string?)source.Attribute("fieldweight");
if(fieldWeight!=null){
// Bold is the only accepted field weight.
if(fieldWeight=="bold")fieldStyles=fieldStyles.Concat(new[]{"bold"}).Distinct(StringComparer.Ordinal).ToArray();
else reason??="Reguła zawiera nieobsługiwaną grubość tekstu.";
}
if(!validStyle||!validFieldStyle)reason??="Reguła zawiera nieobsługiwany styl.";
// A rejected rule keeps its field as the target only if that field is a valid identifier, and its
// operand is emptied.
if(reason!=null){target=new(Field(field)?field:null);source2=new();op="=";}
// Unnamed rules are numbered by how many rules were added before them, so the third rule becomes
// "rule2".
rules.Add(new(source.Attribute("name")?.Value??("rule"+rules.Count.ToString(CultureInfo.InvariantCulture)),field,reason==null,reason,target,op,source2,
(string?)source.Attribute("color"),(string?)source.Attribute("background"),(string?)source.Attribute("fieldcolor"),(string?)source.Attribute("fieldbackground"),
styleValues.Distinct(StringComparer.Ordinal).ToArray(),fieldStyles,(string?)source.Attribute("caption"),(string?)source.Attribute("highlight"),
(string?)source.Attribute("highlightcolor"),(string?)source.Attribute("highlightbackground"))
{Conditions=conditions,ColorFrom=colorFrom,ColorTo=colorTo,ValueFrom=from,ValueTo=to,DaysToEnd=toEnd,MatchNull=matchNull,
FieldSize=Size((string?)source.Attribute("fieldsize"),1,1000),LineHeightPx=PixelHeight((string?)source.Attribute("style-line-height"))});
}
return rules;
}
/// <summary>
/// Supported becomes false if either the parse step or the condition check fails, and the earlier
/// reason wins over the condition rejection.
/// </summary>
public static IReadOnlyList<NavigationRule> Context(IReadOnlyList<NavigationRule> rules,LicenseStatus license,
 NavigationPermissionContext? permissions)=>rules.Select(r=>r with
{Supported=r.Supported&&NavigationConditions.Rejection(r.Conditions,license,permissions)==null,
UnsupportedReason=r.UnsupportedReason??NavigationConditions.Rejection(r.Conditions,license,permissions)}).ToArray();
private static string UnsupportedExpression(string value)=>"Nieobsługiwane wyrażenie „"+(value.Length>120?value[..120]+"…":value)+"”.";
/// <summary>
/// One or two dotted parts, such as "col" or "t.col".
/// </summary>
private static bool Field(string source){var p=source.Split('.');return p.Length is 1 or 2&&p.All(FormCatalog.ValidIdentifier);}
private static int? Size(string? text,int min,int max)=>
 int.TryParse(text,NumberStyles.None,CultureInfo.InvariantCulture,out var value)&&value>=min&&value<=max?value:null;
private static int? PixelHeight(string? text)=>text?.EndsWith("px",StringComparison.Ordinal)==true?Size(text[..^2],0,1000):null;
/// <summary>
/// The split values are returned even when some are invalid, and an empty or null source counts as
/// valid.
/// </summary>
private static IReadOnlyList<string> Styles(string? source,out bool valid)
{
var values=(source??"").Split(',',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);
valid=values.All(v=>v is "bold" or "italic" or "underline" or "strikeout");
return values;
}
}
