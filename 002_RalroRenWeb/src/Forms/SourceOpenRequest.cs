namespace RalroRen.Web.Forms;

/// <summary>One server-issued, one-use request for intentional source-form defaults.</summary>
public sealed record SourceOpenRequest(string Token);
