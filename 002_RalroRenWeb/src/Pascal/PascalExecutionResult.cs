namespace RalroRen.Web.Pascal;

/// <summary>
/// The outcome of one hook run: whether the hook was found, its string result, the context
/// values after the run and the messages the script posted.
/// </summary>
public sealed record PascalExecutionResult(
    bool HookFound,
    string Result,
    IReadOnlyDictionary<string, string> Values,
    IReadOnlyList<PascalMessage> Messages);
