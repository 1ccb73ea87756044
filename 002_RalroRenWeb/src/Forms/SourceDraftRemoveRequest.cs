/*
 * Request to remove one draft row, identified by source, row id and version, with parent values.
 */
namespace RalroRen.Web.Forms;
public sealed record SourceDraftRemoveRequest(string SessionId, string SourceIdentity,
    long RowId, string Version, Dictionary<string, string> ParentValues);
