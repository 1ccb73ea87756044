/*
 * Provides the side-effect-free host functions that Pascal code can call, and the runtime form of
 * Pascal records. TryInvoke finds a function by name, ignoring case, in a frozen table, checks the
 * argument count against its signature and runs its delegate. Records hold one value per schema
 * field, keyed without regard to case. They expose those fields as members but reject method calls
 * and indexing.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RalroRen.Web.Pascal;

internal static class PascalPureHostFunctions
{
    internal static readonly IReadOnlyDictionary<string, Definition> Definitions =
        new Dictionary<string, Definition>(StringComparer.OrdinalIgnoreCase)
        {
            ["onlyNumbers"] = new(
                new("string", 1, 1, true) { Effects = PascalNativeEffect.Pure },
                args => new string(Text(args).Where(char.IsAsciiDigit).ToArray())),
            ["StripTags"] = new(
                new("string", 1, 1, true) { Effects = PascalNativeEffect.Pure },
                args => PascalPlainHtml.Convert(Text(args))),
        }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Formats the first argument with the invariant culture so that numbers convert the same way
    /// on every machine, and turns a null result into an empty string. args[0] must exist.
    /// </summary>
    private static string Text(IReadOnlyList<object> args) =>
        Convert.ToString(args[0], System.Globalization.CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Returns false, leaving result as PascalNil, for an unknown name so the caller can fall back
    /// to other lookups. A known name with too few or too many arguments throws instead.
    /// </summary>
    internal static bool TryInvoke(string name, IReadOnlyList<object> args, out object result)
    {
        result = PascalNil.Instance;
        if (!Definitions.TryGetValue(name, out var definition))
            return false;
        if (args.Count < definition.Signature.MinimumArguments || args.Count > definition.Signature.MaximumArguments)
            throw new ArgumentException("Invalid arguments for " + name);
        result = definition.Execute(args);
        return true;
    }

    internal sealed record Definition(PascalHostFunctionSignature Signature, Func<IReadOnlyList<object>, object> Execute);
}

internal sealed record PascalRecordField(string Name, string Type, Token At)
{
    internal PascalHostMemberSignature Signature { get; } = new(Type, 0, 0, true, true, false);
}

internal sealed record PascalRecordSchema(string Id, string Name, IReadOnlyList<PascalRecordField> Fields, long FixedCells, PascalHostCapabilities Capabilities)
{
    /// <summary>
    /// Building this throws if two fields share a name when case is ignored.
    /// </summary>
    internal FrozenDictionary<string, PascalRecordField> Members { get; } =
        Fields.ToFrozenDictionary(field => field.Name, StringComparer.OrdinalIgnoreCase);
}

internal sealed class PascalRecord : IPascalHostObject
{
    private readonly Dictionary<string, object> _values = new(StringComparer.OrdinalIgnoreCase);

    internal PascalRecordSchema Schema { get; }

    internal PascalRecord(PascalRecordSchema schema, Func<string, object> initial)
    {
        Schema = schema;
        foreach (var field in schema.Fields)
            _values.Add(field.Name, initial(field.Type));
    }

    /// <summary>
    /// Leaves the value table empty, so GetMember fails for every field until SetCell fills it.
    /// </summary>
    private PascalRecord(PascalRecordSchema schema) => Schema = schema;

    internal PascalRecord EmptyCopy() => new(Schema);

    internal IReadOnlyDictionary<string, object> Values => _values;

    /// <summary>
    /// Unlike SetMember, this writes without checking the schema, so it can fill an EmptyCopy field
    /// by field.
    /// </summary>
    internal void SetCell(string name, object value) => _values[name] = value;

    public string PascalType => Schema.Id;
    public object GetMember(string name) =>
        _values.TryGetValue(name, out var value) ? value : throw new ArgumentException("Nieznane pole rekordu: " + name);
    public void SetMember(string name, object value)
    {
        if (!Schema.Members.ContainsKey(name))
            throw new ArgumentException("Nieznane pole rekordu: " + name);
        _values[name] = value;
    }
    public object InvokeMember(string name, IReadOnlyList<object> arguments) =>
        throw new ArgumentException("Pole rekordu nie jest metodą.");
    public object GetIndex(IReadOnlyList<object> indexes) => throw new ArgumentException("Rekord nie ma indeksatora.");
    public void SetIndex(IReadOnlyList<object> indexes, object value) => throw new ArgumentException("Rekord nie ma indeksatora.");
}
