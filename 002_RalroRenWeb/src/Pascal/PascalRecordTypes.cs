/*
 * Turns the type declarations of every unit and routine in a parsed Pascal program into record
 * schemas and canonical type names. The constructor indexes record, array and alias declarations
 * once. After that, Resolve walks a name through scoped lookup, alias chasing and record building,
 * and caches each outcome. Schema, Member, Weight, Supported and Failure only read those caches.
 * Each internal entry point takes one lock, and an active set passed through the recursive calls
 * detects cycles and caps nesting at 32; problems become stored diagnostics, not exceptions.
 */
using System.Collections.Frozen;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RalroRen.Web.Pascal;

internal sealed class PascalRecordTypes {
    /// <summary>
    /// Upper bound on a record's total value cells, where the record itself counts as one cell and
    /// nested fixed arrays and records add their own weights.
    /// </summary>
    internal const int MaximumCells = 262144;

    private readonly ParsedProgram _root;
    private readonly PascalHostCapabilities _capabilities;
    /// <summary>
    /// Held by each internal entry point, so the dictionaries below change on one thread at a time;
    /// the private Core methods, Find and Build assume the caller already holds it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by reference, because declarations in different units or routines can share an
    /// identifier and still be distinct.
    /// </summary>
    private readonly Dictionary<SourceTypeDeclaration, Declaration> _declarations = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<Variable, ParsedProgram> _globalOwners = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// A null value marks a record whose build failed, so a second request returns null at once
    /// instead of parsing again.
    /// </summary>
    private readonly Dictionary<SourceTypeDeclaration, PascalRecordSchema?> _resolved = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<SourceTypeDeclaration, string?> _aliases = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Keeps only the first diagnostic per declaration, because both Fail helpers use TryAdd.
    /// </summary>
    private readonly Dictionary<SourceTypeDeclaration, PascalDiagnostic> _failures = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Keyed by the generated "__record_" id, so ResolveCore can recognise a name that was already
    /// resolved.
    /// </summary>
    private readonly Dictionary<string, PascalRecordSchema> _schemas = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Unit-level declarations grouped by identifier across all units, with the last registered
    /// first, for names not found in the current routine or unit.
    /// </summary>
    private readonly FrozenDictionary<string, Declaration[]> _globalNames;

    internal PascalRecordTypes(ParsedProgram root, PascalHostCapabilities capabilities) {
        _root = root;
        _capabilities = capabilities;
        foreach (var unit in root.Graph.Units) {
            foreach (var variable in unit.Globals.Values) _globalOwners[variable] = unit;
            // Registers unit-level types with a null routine, so Find and Build later resolve
            // their field types in unit scope only.
            foreach (var type in unit.Types.Values) Register(unit, null, type);
            foreach (var routine in unit.Routines.Values)
                foreach (var type in routine.Types.Values) Register(unit, routine, type);
        }

        _globalNames = _declarations.Values
            .Where(declaration => declaration.Routine is null)
            .GroupBy(declaration => declaration.Source.Identifier, StringComparer.OrdinalIgnoreCase)
            .ToFrozenDictionary(group => group.Key, group => group.Reverse().ToArray(), StringComparer.OrdinalIgnoreCase);
    }

    private void Register(ParsedProgram unit, Routine? routine, SourceTypeDeclaration source) {
        var tokens = source.Definition;
        if (tokens.Count == 0) return;
        // Only records, arrays and bare or unit-qualified type names are tracked; any other
        // definition is left out of the index.
        if (RecordDefinition(source) || tokens[0].Is("array") || AliasName.IsMatch(TypeText(source)))
            _declarations.Add(source, new(unit, routine, source));
    }

    private static bool RecordDefinition(SourceTypeDeclaration source)
        => source.Definition[0].Is("record") || source.Definition.Count > 1 && source.Definition[0].Is("packed") && source.Definition[1].Is("record");

    private static string TypeText(SourceTypeDeclaration source)
        => string.Join(" ", source.Definition.Select(token => token.Text)).Replace(" . ", ".", StringComparison.Ordinal);

    internal string? Resolve(string type, Routine? routine = null, ParsedProgram? unit = null) {
        lock (_gate) return ResolveCore(type, routine, unit ?? routine?.Unit ?? _root, []);
    }

    /// <summary>
    /// A global variable is resolved in the unit that owns it, with no routine, so a routine-local
    /// type of the same name cannot shadow the variable's declared type.
    /// </summary>
    internal string? Resolve(Variable variable, Routine routine) => _globalOwners.TryGetValue(variable, out var owner)
        ? Resolve(variable.Type, null, owner)
        : Resolve(variable.Type, routine);

    internal PascalRecordSchema? Schema(string type) {
        lock (_gate) return _schemas.GetValueOrDefault(type);
    }

    internal PascalHostMemberSignature? Member(string type, string name) => Schema(type)?.Members.GetValueOrDefault(name)?.Signature;

    internal PascalDiagnostic? Failure(string type, Routine? routine = null, ParsedProgram? unit = null) {
        lock (_gate) {
            var match = ArrayElement.Match(type);
            // For "array ... of T", looks up the diagnostic recorded for T, since the array itself
            // has no declaration.
            if (match.Success) type = match.Groups["element"].Value;
            var declaration = Find(type, routine, unit ?? routine?.Unit ?? _root);
            return declaration is null ? null : _failures.GetValueOrDefault(declaration.Source);
        }
    }

    private string? ResolveCore(string type, Routine? routine, ParsedProgram unit, HashSet<SourceTypeDeclaration> active) {
        // Already a generated schema id, so it is returned as is.
        if (_schemas.ContainsKey(type)) return type;
        var declaration = Find(type, routine, unit);
        if (declaration is not null) {
            // Non-record declarations go through alias resolution. On failure the original name
            // comes back, and the diagnostic stays available through Failure.
            return !RecordDefinition(declaration.Source)
                ? ResolveAlias(declaration, active) ?? type
                : Build(declaration, active)?.Id ?? type;
        }
        var array = ArrayElement.Match(type);
        // Keeps the array prefix verbatim and resolves only the element, so "array[0..9] of
        // TPoint" becomes the same prefix followed by TPoint's resolved name.
        return array.Success
            ? array.Groups["array"].Value + ResolveCore(array.Groups["element"].Value, routine, unit, active)
            : _capabilities?.CanonicalType(type) ?? type;
    }

    private string? ResolveAlias(Declaration declaration, HashSet<SourceTypeDeclaration> active) {
        var source = declaration.Source;
        if (_aliases.TryGetValue(source, out var aliased)) return aliased;
        if (_failures.ContainsKey(source)) return null;
        // The 32-entry cap on the shared active set limits total depth across aliases and records.
        // A repeat Add means the alias chain loops back on itself.
        if (active.Count >= 32 || !active.Add(source)) return Fail("Rekurencyjny alias typu lub zagnieżdżenie ponad 32 poziomy.");
        try {
            var type = ResolveCore(TypeText(source), declaration.Routine, declaration.Unit, active);
            if (!SupportedCore(type)) return Fail("Typ wskazany przez alias nie ma obsługi albo przekracza limity tablic.");
            _aliases[source] = type;
            return type;
        } finally {
            // Removed even on early return, so sibling branches can use the same declaration again
            // without a false cycle report.
            active.Remove(source);
        }

        string? Fail(string message) {
            _failures.TryAdd(source, new("unsupported_type",
                "Alias " + source.Identifier + ": " + message, source.At.Line, source.At.Column, null, null, source.At.SourcePath) { ValueType = source.Identifier });
            return null;
        }
    }

    private Declaration? Find(string type, Routine? routine, ParsedProgram unit) {
        var dot = type.IndexOf('.');
        if (dot >= 0) {
            // Take(2) is enough to tell a unique unit name from an ambiguous one. Only exactly one
            // match allows a qualified lookup.
            var units = _root.Graph.Units.Where(candidate => candidate.UnitName.Equals(type[..dot], StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
            return units.Length == 1 && units[0].Types.TryGetValue(type[(dot + 1)..], out var qualified) ? _declarations.GetValueOrDefault(qualified) : null;
        }
        // Lookup order is the routine's local types, then the current unit, then the cross-unit
        // index. An ambiguous global name resolves only when native global lookup is enabled, and
        // then to the last registered declaration.
        return routine?.Types.TryGetValue(type, out var local) == true ? _declarations.GetValueOrDefault(local)
            : unit.Types.TryGetValue(type, out var global) ? _declarations.GetValueOrDefault(global)
            : _globalNames.TryGetValue(type, out var matches) && (matches.Length == 1 || _capabilities?.UseNativeGlobalLookup == true) ? matches[0] : null;
    }

    private PascalRecordSchema? Build(Declaration declaration, HashSet<SourceTypeDeclaration> active) {
        var source = declaration.Source;
        if (_resolved.TryGetValue(source, out var known)) return known;
        // Marks the source active before fields are resolved, so a field that refers back to its
        // own record fails instead of recursing.
        if (active.Count >= 32 || !active.Add(source)) return Fail(source.At, "Rekurencyjny typ wartości lub zagnieżdżenie ponad 32 poziomy.");
        try {
            var definition = source.Definition;
            // Index 1 skips "record", and index 2 skips "packed record".
            var index = definition[0].Is("packed") ? 2 : 1;
            var fields = new List<PascalRecordField>();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Starts at 1 for the record's own cell, before any fields are added.
            long cells = 1;
            while (index < definition.Count && !definition[index].Is("end")) {
                List<Token> record = [];
                while (true) {
                    // Reads a comma-separated group such as "a, b". A variant part or a method
                    // stops the build.
                    if (index >= definition.Count || definition[index].Kind != TokenKind.Identifier
                        || definition[index].Is("case") || definition[index].Is("procedure") || definition[index].Is("function"))
                        return Fail(definition[Math.Min(index, definition.Count - 1)], "Pole rekordu wymaga jawnej nazwy i typu; układ wariantowy/metody wymagają osobnego kontraktu.");
                    record.Add(definition[index++]);
                    if (index >= definition.Count || !definition[index].Is(",")) break;
                    index++;
                }
                if (index >= definition.Count || !definition[index++].Is(":"))
                    return Fail(record[0], "Brak typu pola rekordu.");
                var typeStart = index;
                var bracketDepth = 0;
                // Type tokens run to the next ";" or "end" at bracket depth 0, so separators
                // inside "[...]" don't end the type. Depth is capped at 8, and inline records are
                // rejected.
                while (index < definition.Count && (bracketDepth > 0 || (!definition[index].Is(";") && !definition[index].Is("end")))) {
                    if (definition[index].Is("[")) bracketDepth++;
                    if (definition[index].Is("]")) bracketDepth--;
                    if (bracketDepth is < 0 or > 8 || definition[index].Is("record")) return Fail(definition[index], "Użyj nazwanego typu rekordu dla pola złożonego.");
                    index++;
                }
                if (typeStart == index || bracketDepth != 0) return Fail(record[0], "Pusty lub niedomknięty typ pola rekordu.");
                var typeName = string.Join(" ", definition.Skip(typeStart).Take(index - typeStart).Select(token => token.Text));
                var type = ResolveCore(typeName.Replace(" . ", ".", StringComparison.Ordinal), declaration.Routine, declaration.Unit, active);
                if (!Supported(type)) return Fail(definition[typeStart], "Typ pola rekordu nie ma adaptera: " + typeName + ".");
                var weight = Weight(type);
                foreach (var name in record) {
                    if (!names.Add(name.Text)) return Fail(name, "Powtórzona nazwa pola rekordu: " + name.Text + ".");
                    // Example: fields a, b: Integer (weight 1 each) and c of weight 4 give cells 1
                    // + 1 + 1 + 4 = 7. Limits are checked per name, before the field is added.
                    if (fields.Count >= 512 || cells + weight > MaximumCells)
                        return Fail(name, "Rekord przekracza limit 512 pól lub 262144 komórek wartości.");
                    fields.Add(new(name.Text, type, name));
                    cells += weight;
                }
                // The ";" before the closing "end" is optional.
                if (index < definition.Count && definition[index].Is(";")) index++;
            }
            // "end" must be the last token, so trailing tokens also fail.
            if (index != definition.Count - 1 || !definition[index].Is("end")) return Fail(source.At, "Niepoprawne zakończenie deklaracji rekordu.");
            // The identity string holds the scope, the name, the field names and types, and the
            // capability flags, all upper-cased. The same declaration therefore gets a different
            // id when any of these change.
            var identity = (source.At.SourcePath ?? declaration.Unit.UnitName).ToUpperInvariant() + "|" + declaration.Unit.UnitName.ToUpperInvariant() + "|" + declaration.Routine?.Name.ToUpperInvariant() + "|" + source.Identifier.ToUpperInvariant() + "|"
                + string.Join(";", fields.Select(field => field.Name.ToUpperInvariant() + ":" + field.Type.ToUpperInvariant())) + "|" + (_capabilities?.UseOleVariantOperators ?? false) + "|" + (_capabilities?.UseNativeNilConversions ?? false) + "|" + (_capabilities?.UseNativeObjectAssignments ?? false);
            // The first 32 hex characters of the SHA-256 digest give ids of the form "__record_"
            // plus 32 characters.
            var id = "__record_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..32];
            var schema = new PascalRecordSchema(id, source.Identifier, fields.AsReadOnly(), cells, _capabilities);
            _schemas[id] = schema;
            _resolved[source] = schema;
            return schema;
        } finally {
            active.Remove(source);
        }
        // Records the diagnostic and caches null in _resolved, so later Build calls for this
        // declaration return null right away.
        PascalRecordSchema? Fail(Token at, string message) {
            _failures.TryAdd(source, new("unsupported_record_type",
                "Rekord " + source.Identifier + ": " + message, at.Line, at.Column, null,
                _declarations[source].Unit.UnitName, at.SourcePath) { Subject = source.Identifier });
            _resolved[source] = null;
            return null;
        }
    }

    internal bool Supported(string type) {
        lock (_gate) return SupportedCore(type);
    }

    /// <summary>
    /// Arrays are accepted only when their element is primitive, a host object or a known schema.
    /// An element that is itself an array is not accepted.
    /// </summary>
    private bool SupportedCore(string type)
        => !type.Equals("void", StringComparison.OrdinalIgnoreCase)
            && (PascalSupportAnalyzer.IsPrimitiveType(type) || _capabilities?.Object(type) is not null || _schemas.ContainsKey(type)
                || PascalArray.TryShape(type, out var shape) && (PascalSupportAnalyzer.IsPrimitiveType(shape.ElementType) || _capabilities?.Object(shape.ElementType) is not null || _schemas.ContainsKey(shape.ElementType)));

    internal long Weight(string type) {
        lock (_gate) return WeightCore(type);
    }

    /// <summary>
    /// A fixed array costs one cell plus Length times its element's weight; for example, Length 3
    /// of a primitive is 1 + 3 × 1 = 4. Dynamic arrays and scalars cost 1, and records cost their
    /// FixedCells.
    /// </summary>
    private long WeightCore(string type)
        => _schemas.TryGetValue(type, out var schema) ? schema.FixedCells
            : PascalArray.TryShape(type, out var shape) && !shape.Dynamic
                ? 1 + shape.Length * WeightCore(shape.ElementType) : 1;

    /// <summary>
    /// Matches "array [ ... ] of Name" with an optional bracket part of up to 250 non-bracket
    /// characters and a bare or one-dot-qualified element name. A 100 ms timeout bounds matching
    /// time.
    /// </summary>
    private static readonly Regex ArrayElement = new(@"\A(?<array>array\s*(?:\[[^\[\]]{1,250}\]\s*)?of\s+)(?<element>[a-z_][a-z0-9_]*(?:\.[a-z_][a-z0-9_]*)?)\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    private static readonly Regex AliasName = new(@"\A[a-z_][a-z0-9_]*(?:\.[a-z_][a-z0-9_]*)?\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Carries the unit and optional routine whose scope is used to resolve names in the
    /// declaration's definition.
    /// </summary>
    private sealed record Declaration(ParsedProgram Unit, Routine? Routine, SourceTypeDeclaration Source);
}
