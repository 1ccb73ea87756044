/*
 * Keeps a permission checker for the current async flow, so that code run by the Pascal script
 * host can ask whether an operation on a table row is allowed. Bind installs a checker in an
 * AsyncLocal and returns a scope. Disposing the scope marks the checker ended and puts back the
 * earlier one. Check, CheckMany and Capture route their calls to the current checker. With no
 * checker bound, or after it has ended, they throw a 422 error.
 */
namespace RalroRen.Web.Database;

internal static class PascalPermissionScope
{
    private static readonly AsyncLocal<Operation?> Active = new();
    // Operation codes of the import and export rights, as the script host checks them.
    internal const int Import = 4, Export = 5;

    private sealed class Operation(
        Func<int, string, string, bool> check,
        Func<int, string, IReadOnlyList<string>, bool>? many)
    {
        private Func<int, string, IReadOnlyList<string>, bool>? OwnMany = many;
        internal bool Ended;
        internal readonly Func<int, string, string, bool> Check = (op, table, id) => check(op, table, id);
        internal Func<int, string, string, bool>? Callback;

        /// <summary>
        /// Once the scope is disposed, a delegate captured earlier throws instead of calling the
        /// checker.
        /// </summary>
        internal bool Invoke(int op, string table, string id) =>
            Volatile.Read(ref Ended) ? Missing(op, table, id) : Check(op, table, id);

        /// <summary>
        /// Uses the batch checker when one was given; otherwise it checks each id in turn and stops
        /// at the first denial.
        /// </summary>
        internal bool InvokeMany(int op, string table, IReadOnlyList<string> ids) =>
            Volatile.Read(ref Ended)
                ? Missing(op, table, "0")
                : OwnMany?.Invoke(op, table, ids) ?? ids.All(id => Invoke(op, table, id));
    }

    private sealed class Scope(Operation? previous, Operation operation) : IDisposable
    {
        public void Dispose()
        {
            Volatile.Write(ref operation.Ended, true);
            // Restores the earlier checker only while this one is still current, so disposing
            // scopes out of order cannot replace a newer binding.
            if (ReferenceEquals(Active.Value, operation)) Active.Value = previous;
        }
    }

    internal static bool Check(int operation, string table, string id) => Capture()(operation, table, id);

    internal static bool CheckMany(int operation, string table, IReadOnlyList<string> ids)
    {
        // Rejects an empty list, more than 200 ids, or any id that is not a valid physical row
        // before any checker runs.
        if (ids.Count is < 1 or > 200
            || ids.Any(id => !Navigation.SourceListRow.ValidPhysical(id)))
            throw new ApiException(422, "pascal_permission_arguments",
                "Grupa uprawnień wymaga od 1 do 200 istniejących fizycznych rekordów.");
        return Active.Value is { } source
            ? source.InvokeMany(operation, table, ids)
            : Missing(operation, table, "0");
    }

    internal static bool Check(Pascal.PascalExecutionContext context, int operation, string table, string id)
    {
        var native = context.OperationPermission;
        if (native is null) return Check(operation, table, id);
        if (Active.Value is { } source
            && !Volatile.Read(ref source.Ended))
        {
            var sessionCheck = Capture();
            // While a session checker is active, both it and the native check must pass; the
            // equality test avoids running the same delegate twice.
            if (sessionCheck != native
                    && !sessionCheck(operation, table, id))
                return false;
        }
        return native(operation, table, id);
    }

    internal static Func<int, string, string, bool> Capture() =>
        Active.Value is { } operation
            ? operation.Callback ??= operation.Invoke
            : Missing;

    private static bool Missing(int operation, string table, string id) =>
        throw new ApiException(422, "pascal_permission_context",
            "Kontrola uprawnień wymaga bieżącej sesji i transakcji.");

    internal static IDisposable Bind(Func<int, string, string, bool> check,
                                      Func<int, string, IReadOnlyList<string>, bool>? many = null)
    {
        var previous = Active.Value;
        var operation = new Operation(check, many);
        Active.Value = operation;
        return new Scope(previous, operation);
    }
}
