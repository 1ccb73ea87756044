namespace RalroRen.Web.Pascal;

/// <summary>
/// A description of the definition being run (for example an XML form element), attached to
/// Pascal failures raised while it is bound.
/// </summary>
public interface IPascalDiagnosticContext
{
}

/// <summary>
/// Holds the current diagnostic context for the running asynchronous flow.
/// </summary>
public static class PascalDiagnosticContext
{
    private static readonly AsyncLocal<IPascalDiagnosticContext?> _current = new();

    public static IPascalDiagnosticContext? Current => _current.Value;

    /// <summary>
    /// Binds the context until the returned scope is disposed, which restores the previous one.
    /// </summary>
    public static IDisposable Bind(IPascalDiagnosticContext? context)
    {
        var previous = _current.Value;
        _current.Value = context;
        return new Scope(previous);
    }

    private sealed class Scope(IPascalDiagnosticContext? previous) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _current.Value = previous;
        }
    }
}
