/*
 * Records holding a table summary's values, its formatted text parts, its selection and error
 * state, and its precision (2 by default) and currency.
 */
namespace RalroRen.Web.Forms;

public sealed record SourceSummaryPart(string Text,bool Bold=false,bool Italic=false,bool Underline=false,int? Size=null);
public sealed record SourceTableSummary(IReadOnlyDictionary<string,string> Values,
 IReadOnlyList<SourceSummaryPart> Parts,bool Selected=false,string? Error=null)
{
 public int Precision{get;init;}=2;
 public string Currency{get;init;}="";
}
