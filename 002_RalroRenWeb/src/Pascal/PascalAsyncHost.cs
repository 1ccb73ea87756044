/*
 * Declares Try-style async invocation for Pascal hosts and host objects. A true return means
 * result holds the ValueTask that yields the call's value.
 */
using System.Diagnostics.CodeAnalysis;

namespace RalroRen.Web.Pascal;

public interface IPascalAsyncHost
{
    bool TryInvokeAsync(string name,
        IReadOnlyList<object?> arguments,
        [NotNullWhen(true)] out ValueTask<object?> result);
}

public interface IPascalAsyncHostObject
{
    bool TryInvokeMemberAsync(string name,
        IReadOnlyList<object?> arguments,
        [NotNullWhen(true)] out ValueTask<object?> result);
}
