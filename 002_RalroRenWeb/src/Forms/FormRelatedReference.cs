using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;
/// <summary>
/// Request to open the related form of a source record selected in the listing.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RelatedFormRequest(string SourceIdentity,string RecordId,string SessionId,
    Dictionary<string,string> Values=null,bool DoubleClick=false){
    /// <summary>Selected list row the request was made from.</summary>
    public RalroRen.Web.Navigation.SourceListRow SourceRow { get; init; }
}
/// <summary>
/// Reply of a source reference form: the modal flow it completed and the failure, if any.
/// </summary>
sealed record SourceReferenceFormReply(SourceModalFlow Flow,System.Exception Failure);
