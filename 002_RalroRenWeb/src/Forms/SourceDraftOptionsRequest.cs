/*
 * Draft options request carrying both sessions, parent and own values, requested fields, and a
 * limit defaulting to 500.
 */
namespace RalroRen.Web.Forms;

public sealed record SourceDraftOptionsRequest(string SessionId, string ChildSessionId,
    Dictionary<string, string> ParentValues, Dictionary<string, string> Values,
    IReadOnlyList<string> Fields, int Limit = 500);
