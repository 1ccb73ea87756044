/*
 * Names how a legacy print finished, and declares a hook host that checks whether a function
 * exists and invokes it asynchronously.
 */
namespace RalroRen.Web.Printing;

public enum LegacyPrintCompletion
{
    Unspecified,
    Printed,
    SavedFile,
    SavedPdf,
    SentMail,
    Other
}

public interface ILegacyPrintHookHost
{
    bool FunctionExists(string name);
    ValueTask<string?> InvokeAsync(string name, IReadOnlyList<string> arguments, CancellationToken cancellationToken);
}
