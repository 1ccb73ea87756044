namespace RalroRen.Web.Pascal;

/// <summary>
/// A Pascal script failure: the diagnostics say what failed and where. The definition that was
/// being run when the failure was raised (for example the XML element of a form) is kept in
/// SourceContext, so an error log can name it after the scope has ended.
/// </summary>
public sealed class PascalRuntimeException : Exception
{
    public PascalRuntimeException(IReadOnlyList<PascalDiagnostic> diagnostics, Exception? innerException = null)
        : base(Describe(diagnostics), innerException)
    {
        Diagnostics = diagnostics;
        SourceContext = PascalDiagnosticContext.Current;
    }

    public PascalRuntimeException(PascalDiagnostic diagnostic, Exception? innerException = null)
        : this([diagnostic], innerException)
    {
    }

    public IReadOnlyList<PascalDiagnostic> Diagnostics { get; }

    public IPascalDiagnosticContext? SourceContext { get; }

    /// <summary>
    /// The message joins the diagnostics' messages; an empty list gives a general message.
    /// </summary>
    private static string Describe(IReadOnlyList<PascalDiagnostic> diagnostics) =>
        diagnostics.Count == 0
            ? "Błąd wykonania skryptu Pascal."
            : string.Join(" ", diagnostics.Select(d => d.Message));
}
