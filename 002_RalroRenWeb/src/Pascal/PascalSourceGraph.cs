/*
 * Indexes parsed Pascal units so that names resolve to routines and globals across units. Callers
 * fill Units and then call Seal, which freezes case-insensitive tables by unit, routine and global
 * name. The lookups read only those tables, so they see nothing before Seal and nothing added
 * after it.
 */
using System.Collections.Frozen;

namespace RalroRen.Web.Pascal;

internal sealed class PascalSourceGraph
{
    internal List<ParsedProgram> Units { get; } = new();
    internal ParsedProgram? Root { get; set; }
    internal IReadOnlyDictionary<string, string> SourceHashes { get; set; } = new Dictionary<string, string>();
    internal IReadOnlyDictionary<string, string>? InlineExecutionHashes { get; set; }
    /// <summary>
    /// When inline hashes are set, they replace the source hashes entirely rather than being merged
    /// with them.
    /// </summary>
    internal IReadOnlyDictionary<string, string> ExecutionHashes => InlineExecutionHashes ?? SourceHashes;
    internal IReadOnlyList<(string Name, Routine Routine, Expression Initializer)> GlobalInitializers { get; private set; } = Array.Empty<(string, Routine, Expression)>();
    private FrozenDictionary<string, ParsedProgram> _units = FrozenDictionary<string, ParsedProgram>.Empty;
    private FrozenDictionary<string, Routine[]> _routines = FrozenDictionary<string, Routine[]>.Empty;
    private FrozenDictionary<string, GlobalBinding[]> _globals = FrozenDictionary<string, GlobalBinding[]>.Empty;

    internal void Seal()
    {
        _units = Units.GroupBy(unit => unit.UnitName, StringComparer.OrdinalIgnoreCase).ToFrozenDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Units are reversed first, so each array lists the last-added unit's routine first; a
        // native lookup returns that entry.
        _routines = Units.AsEnumerable().Reverse().SelectMany(unit => unit.Routines.Values).GroupBy(routine => routine.Name, StringComparer.OrdinalIgnoreCase).ToFrozenDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase);
        _globals = Units.AsEnumerable().Reverse().SelectMany(unit => unit.Globals.Values.Select(variable => new GlobalBinding(unit, variable))).GroupBy(binding => binding.Variable.Identifier, StringComparer.OrdinalIgnoreCase).ToFrozenDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase);
        // Each initialized global gets a synthetic variant routine named $const_ plus its
        // identifier, bound to its unit and labeled Unit.Identifier. These are kept in Units
        // order.
        GlobalInitializers = Units.SelectMany(unit => unit.Globals.Values.Where(variable => variable.Initializer != null).Select(variable => (Name: unit.UnitName + "." + variable.Identifier, Routine: new Routine(variable.At, "$const_" + variable.Identifier, "variant", new List<Variable>()) { Unit = unit }, Initializer: variable.Initializer!))).ToArray();
    }

    internal Routine? Routine(ParsedProgram current, string name, out bool collision, bool nativeLookup = false)
    {
        collision = false;
        // A dotted name skips both local and cross-unit search, and an unknown qualifier returns
        // null without a collision.
        if (Qualified(name, out var unit, out var member))
            return unit == null ? null : unit.Routines.GetValueOrDefault(member);
        if (current.Routines.TryGetValue(name, out var local))
            return local;
        if (!_routines.TryGetValue(name, out var candidates)) return null;
        // A name defined in two or more units is ambiguous, so it returns null; native lookups
        // take the first candidate instead.
        collision = candidates.Length > 1 && !nativeLookup;
        return collision ? null : candidates[0];
    }

    internal GlobalBinding? Global(ParsedProgram current, string name, out bool collision, bool nativeLookup = false)
    {
        collision = false;
        if (Qualified(name, out var unit, out var member))
        {
            return unit != null && unit.Globals.TryGetValue(member, out var variable) ? new GlobalBinding(unit, variable) : null;
        }
        // The current unit is not consulted first here, so a global defined in two units collides
        // even inside one of those units.
        if (!_globals.TryGetValue(name, out var candidates)) return null;
        collision = candidates.Length > 1 && !nativeLookup;
        return collision ? null : candidates[0];
    }

    internal bool KnownQualifier(string name)
    {
        // Only the text before the first dot is checked, so "Math.Sqr" is known whenever a unit
        // named Math exists.
        return name.Contains('.') && _units.ContainsKey(name[..name.IndexOf('.')]);
    }

    private bool Qualified(string name, out ParsedProgram? unit, out string member)
    {
        unit = null; member = name;
        var dot = name.IndexOf('.');
        if (dot < 0) return false;
        _units.TryGetValue(name[..dot], out unit);
        // Any dotted name returns true, even when its unit is unknown; "A.B.C" gives unit A and
        // member "B.C".
        member = name[(dot + 1)..];
        return true;
    }
}
