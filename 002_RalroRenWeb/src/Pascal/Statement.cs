namespace RalroRen.Web.Pascal;

/// <summary>
/// Statements keep their source token, so runtime errors can point back to the script position.
/// </summary>
internal abstract partial record Statement(Token At);
