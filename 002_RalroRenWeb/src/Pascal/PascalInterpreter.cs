/*
 * Describes the contract a host offers to a Pascal script: the signatures of its functions, global
 * variables and object members, plus switches for how the script runs. PascalHostCapabilities
 * resolves every name without regard to letter case, and it resolves a type alias before looking
 * up an object. Snapshot checks the limits and signatures, then builds the copy that one script
 * runs against. PascalIntegerCell pairs a number with its text form, and PascalNil is the single
 * marker object for nil.
 */
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;

namespace RalroRen.Web.Pascal;

/// <summary>
/// PropagatesHostNull marks a navigation function whose host may answer nil (no list, node or
/// selection), which the script then sees as nil rather than as the return type's default.
/// </summary>
public sealed record PascalHostFunctionSignature(
    string ReturnType, int MinimumArguments, int MaximumArguments,
    bool NativeFirst = true, bool PropagatesHostNull = false)
{
    public PascalNativeEffect Effects { get; init; }
}

/// <summary>
/// With the defaults, a member is a readable, read-only property that takes no arguments and cannot
/// be called.
/// </summary>
public sealed record PascalHostMemberSignature(
    string ReturnType, int MinimumArguments = 0, int MaximumArguments = 0,
    bool Readable = true, bool Writable = false, bool Callable = false)
{
    public PascalNativeEffect Effects { get; init; }
}

/// <summary>
/// A non-null IndexReturnType marks objects that can be indexed; IndexedCallType reads it to treat
/// a call on such a member as an index.
/// </summary>
public sealed record PascalHostObjectSignature(
    IReadOnlyDictionary<string, PascalHostMemberSignature> Members,
    string? IndexReturnType = null, bool IndexWritable = false);

/// <summary>Frozen value used by one virtual script; never published as a singleton.</summary>
public sealed class PascalHostCapabilities
{
    /// <summary>
    /// Snapshot throws for any value outside 1 to 1,000,000.
    /// </summary>
    public int InstructionLimit { get; init; } = 100_000;
    public bool DeferUnsupportedHostCalls { get; init; }
    public bool DeferSourceCallValidation { get; init; }
    public bool UseOleVariantOperators { get; init; }
    public bool UseTypedExceptionHandlers { get; init; }
    public bool UseNativeNilConversions { get; init; }
    public bool UseNativeLocalParameterShadowing { get; init; }
    public bool UseNativeVariantParameters { get; init; }
    public bool UseNativeObjectAssignments { get; init; }
    public bool UseNativeGlobalLookup { get; init; }
    public bool UseNativeRoutineLookup { get; init; }
    public bool UseNativeLiteralSourceReferences { get; init; }
    public bool UseNativeDesktopBranches { get; init; }
    /// <summary>
    /// This is a mutable case-insensitive map that Snapshot copies and merges with any additional
    /// functions.
    /// </summary>
    public Dictionary<string, PascalHostFunctionSignature> Functions { get; init; } =
        new Dictionary<string, PascalHostFunctionSignature>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Globals { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, PascalHostObjectSignature> Objects { get; init; } =
        new Dictionary<string, PascalHostObjectSignature>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, string> ValueTypeAliases { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public PascalHostFunctionSignature? Function(string name) => Find(Functions, name);

    /// <summary>
    /// An unknown name gives false; the argument range is inclusive, so a signature of 1 to 2
    /// accepts counts 1 and 2 but rejects 0 and 3.
    /// </summary>
    public bool SupportsFunction(string name, int count)
    {
        var function = Function(name);
        return function is not null && count >= function.MinimumArguments
            && count <= function.MaximumArguments;
    }

    public string? GlobalType(string name) => Find(Globals, name);

    /// <summary>
    /// The alias is resolved first. With typed exception handlers on, any type that resolves to
    /// Exception gets the built-in exception contract, even if Objects has its own entry.
    /// </summary>
    public PascalHostObjectSignature? Object(string type) => UseTypedExceptionHandlers &&
        CanonicalType(type).Equals("Exception", StringComparison.OrdinalIgnoreCase)
            ? PascalExceptionObject.Contract : Find(Objects, CanonicalType(type));

    public PascalHostMemberSignature? Member(string type, string name) =>
        Object(type) is { } definition ? Find(definition.Members, name) : null;

    /// <summary>
    /// A member that can be read but not called, whose return type's object has an index type, is
    /// treated as indexable: if member X returns type T and T's IndexReturnType is string, X(i)
    /// yields string.
    /// </summary>
    internal string? IndexedCallType(PascalHostMemberSignature? member) =>
        member is { Readable: true, Callable: false } &&
        Object(member.ReturnType) is { IndexReturnType: { } indexType } ? indexType : null;

    /// <summary>
    /// The index type comes first, then the member's own return type; a null member gives an empty
    /// string.
    /// </summary>
    internal string MemberCallType(PascalHostMemberSignature? member) =>
        IndexedCallType(member) ?? member?.ReturnType ?? "";

    /// <summary>
    /// An indexable member takes exactly one argument, the index. Any other member must be callable
    /// and have a count within its inclusive range.
    /// </summary>
    internal bool AcceptsMemberCall(PascalHostMemberSignature member, int count) =>
        IndexedCallType(member) is null
            ? member.Callable && count >= member.MinimumArguments &&
              count <= member.MaximumArguments
            : count == 1;

    /// <summary>
    /// Only one alias step is taken; a name with no alias comes back unchanged.
    /// </summary>
    public string CanonicalType(string type) => Find(ValueTypeAliases, type) ?? type;

    private static T? Find<T>(IReadOnlyDictionary<string, T> values, string name)
    {
        // A map that already compares with OrdinalIgnoreCase is looked up directly. Any other map
        // is scanned in order, and the first key that matches without regard to case wins.
        if ((values is FrozenDictionary<string, T> frozen &&
             frozen.Comparer.Equals(StringComparer.OrdinalIgnoreCase)) ||
            (values is Dictionary<string, T> mutable &&
             mutable.Comparer.Equals(StringComparer.OrdinalIgnoreCase)))
            return values.TryGetValue(name, out var found) ? found : default;
        foreach (var pair in values)
            if (pair.Key.Equals(name, StringComparison.OrdinalIgnoreCase)) return pair.Value;
        // On a miss the result is default, which is null for the reference types stored here.
        return default;
    }

    /// <summary>
    /// The method validates first and throws ArgumentException before any copy is made. The result
    /// is a new instance, and the object it is called on stays as it was.
    /// </summary>
    internal PascalHostCapabilities Snapshot(
        IReadOnlyDictionary<string, PascalHostFunctionSignature>? additionalFunctions = null)
    {
        if (InstructionLimit is < 1 or > 1_000_000)
            throw new ArgumentException("Limit instrukcji hosta musi być w zakresie 1–1 000 000.");
        // The name lookup ignores case, but the return type must be exactly "integer", since that
        // comparison is ordinal and case-sensitive.
        if (UseNativeDesktopBranches)
        {
            var shim = Function("ifcloud");
            if (shim is null || !shim.NativeFirst || shim.MinimumArguments != 0 ||
                shim.MaximumArguments != 0 || shim.ReturnType != "integer")
                throw new ArgumentException("Desktop branch proof requires the native-first ifcloud() integer contract.");
        }
        // Each function needs a non-negative minimum and a maximum no smaller than that minimum;
        // for example, 2 to 1 throws.
        foreach (var item in Functions.Values)
            if (item.MinimumArguments < 0 || item.MaximumArguments < item.MinimumArguments)
                throw new ArgumentException("Niepoprawna sygnatura funkcji hosta Pascal.");
        foreach (var member in Objects.Values.SelectMany(definition => definition.Members.Values))
            if (member.MinimumArguments < 0 || member.MaximumArguments < member.MinimumArguments)
                throw new ArgumentException("Niepoprawna sygnatura metody hosta Pascal.");
        // The copy takes every map, including each object's member map (frozen), with an ordinal
        // case-insensitive comparer, so later changes to the source dictionaries never reach a
        // running script.
        // An additional function replaces a host function of the same name.
        var functions = new Dictionary<string, PascalHostFunctionSignature>(Functions, StringComparer.OrdinalIgnoreCase);
        // A null argument adds nothing.
        foreach (var pair in additionalFunctions ?? new Dictionary<string, PascalHostFunctionSignature>())
            functions[pair.Key] = pair.Value;
        return new()
        {
            InstructionLimit = InstructionLimit,
            DeferUnsupportedHostCalls = DeferUnsupportedHostCalls,
            DeferSourceCallValidation = DeferSourceCallValidation,
            UseOleVariantOperators = UseOleVariantOperators,
            UseTypedExceptionHandlers = UseTypedExceptionHandlers,
            UseNativeNilConversions = UseNativeNilConversions,
            UseNativeLocalParameterShadowing = UseNativeLocalParameterShadowing,
            UseNativeVariantParameters = UseNativeVariantParameters,
            UseNativeObjectAssignments = UseNativeObjectAssignments,
            UseNativeGlobalLookup = UseNativeGlobalLookup,
            UseNativeRoutineLookup = UseNativeRoutineLookup,
            UseNativeLiteralSourceReferences = UseNativeLiteralSourceReferences,
            UseNativeDesktopBranches = UseNativeDesktopBranches,
            Functions = functions,
            Globals = new(Globals, StringComparer.OrdinalIgnoreCase),
            ValueTypeAliases = ValueTypeAliases.ToFrozenDictionary(
                StringComparer.OrdinalIgnoreCase),
            Objects = Objects.ToFrozenDictionary(
                static pair => pair.Key, static pair => pair.Value with
                {
                    Members = pair.Value.Members.ToFrozenDictionary(
                        StringComparer.OrdinalIgnoreCase)
                }, StringComparer.OrdinalIgnoreCase)
        };
    }
}

/// <summary>Decimal value plus immutable IntToStr text used by desktop associative
/// lookups. The pair is only a memoization cell; comparisons still use Number.</summary>
internal readonly record struct PascalIntegerCell(string Text, decimal Number);

/// <summary>Unique Pascal nil value. Native nil remains null; this marker tells
/// shared execution paths to normalize that native representation once before
/// entering variant helpers while leaving acquired .NET objects distinct.</summary>
public sealed class PascalNil
{
    /// <summary>
    /// The private constructor makes Instance the only PascalNil, so a reference comparison with it
    /// is enough to detect nil.
    /// </summary>
    private PascalNil() { }
    public override string ToString() => "nil";
    public static PascalNil Instance { get; } = new();
}
