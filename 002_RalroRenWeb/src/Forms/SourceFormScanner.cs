using System.Text.Json.Serialization;
namespace RalroRen.Web.Forms;
/// <summary>Reply of a scanner dialog to a form session: the scanned value or a cancel.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record SourceFormScannerReply(string SessionId,string Token,string Value=null,bool Cancel=false);
/// <summary>Origin of a child form opened from a scanner list.</summary>
sealed record ScannerChildOrigin(string SourceIdentity,string Key,string Xml,IReadOnlyList<string> Ids,
    IReadOnlyDictionary<string,string> Sources,long? DraftRelation=null);
