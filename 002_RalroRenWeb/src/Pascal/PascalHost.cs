/*
 * Declares the synchronous bridge between Pascal code and the host. IPascalHost supplies globals
 * and top-level calls. IPascalHostObject exposes a named Pascal type with member get, set and
 * invoke, plus indexed reads and writes. IPascalComparisonIndex offers a separate indexed read for
 * comparisons.
 */
namespace RalroRen.Web.Pascal;

public interface IPascalHost
{
    object? GetGlobal(string name);
    object? Invoke(string name, IReadOnlyList<object?> arguments);
}

public interface IPascalHostObject
{
    string PascalType { get; }
    object? GetMember(string name);
    void SetMember(string name, object? value);
    object? InvokeMember(string name, IReadOnlyList<object?> arguments);
    object? GetIndex(IReadOnlyList<object?> indexes);
    void SetIndex(IReadOnlyList<object?> indexes, object? value);
}

internal interface IPascalComparisonIndex
{
    object? ReadForComparison(IReadOnlyList<object?> indexes);
}
