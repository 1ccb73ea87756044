namespace RalroRen.Web.Database;

/// <summary>
/// Widzialność danych nadawana przez hosta bieżącej czynności modułu.
/// Jawny zasięg odpowiada nazwom tabel publikowanym dla akcji. Brak zasięgu
/// pozostaje obejściem kompatybilności używanym poza obsługą modułu.
/// </summary>
internal static class ModuleSqlAccess
{
    /// <summary>
    /// AsyncLocal makes a binding follow the async flow, so concurrent module calls each see their
    /// own access.
    /// </summary>
    private static readonly AsyncLocal<Access?> Active = new();

    private sealed record Access(Action<string>? Require, Func<string, bool> Allows);

    /// <summary>
    /// Disposing restores the previous binding, so nested Bind calls must be disposed in reverse
    /// order.
    /// </summary>
    private sealed class Scope : IDisposable
    {
        private Access? _previous;

        public Scope(Access? previous)
        {
            _previous = previous;
        }

        public void Dispose()
        {
            Active.Value = _previous;
        }
    }

    /// <summary>
    /// Primary action access bound by the current module host; null outside a bound scope.
    /// </summary>
    internal static Action<string>? Primary => Active.Value?.Require;

    /// <summary>
    /// With no binding every table is allowed.
    /// </summary>
    internal static bool Allows(string table) => Active.Value?.Allows(table) ?? true;

    internal static IDisposable Bind(Action<string>? require, Func<string, bool> allows)
    {
        Access? previous = Active.Value;
        Active.Value = new Access(require, allows);
        return new Scope(previous);
    }
}
