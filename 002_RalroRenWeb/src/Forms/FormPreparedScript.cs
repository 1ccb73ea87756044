using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>
/// Prepared pure Pascal script embedded in a resolved form package.
/// </summary>
/// <param name="Name">Package script name.</param>
/// <param name="Script">Prepared Pascal script.</param>
public sealed record FormPreparedScript(string Name, PascalPreparedScript Script);
