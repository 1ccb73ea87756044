namespace RalroRen.Web.Pascal;

/// <summary>
/// Lookup tables key by identifier ignoring case, so two declarations differing only in case map to
/// one entry.
/// </summary>
internal sealed class ParsedProgram
{
    /// <summary>Gets or sets the source graph that produced this declaration set.</summary>
    internal PascalSourceGraph? Graph { get; set; }

    /// <summary>Gets unit imports in declaration order.</summary>
    internal List<SourceImport> Imports { get; } = new();

    /// <summary>Gets top-level type declarations by exact case-insensitive identifier.</summary>
    internal Dictionary<string, SourceTypeDeclaration> Types { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Gets top-level variable declarations by exact case-insensitive identifier.</summary>
    internal Dictionary<string, Variable> Globals { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Gets procedures and functions by case-insensitive name; functions also have a return type.</summary>
    internal Dictionary<string, Routine> Routines { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Gets parser diagnostics.</summary>
    internal List<PascalDiagnostic> Diagnostics { get; } = new();

    /// <summary>Gets or sets the optional unit name.</summary>
    internal string UnitName { get; set; } = "";
}

/// <summary>Represents a procedure or function.</summary>
internal sealed class Routine
{
    /// <summary>
    /// Cached results for the two shadowing modes, kept apart because the same routine can pass one
    /// mode and fail the other.
    /// </summary>
    private DeclarationCheck? _nativeDeclarations;
    private DeclarationCheck? _strictDeclarations;

    internal Routine(
        Token at,
        string name,
        string returnType,
        List<Variable> parameters)
    {
        At = at;
        Name = name;
        ReturnType = returnType;
        Parameters = parameters;
        Locals = new List<Variable>();
        // Local types and constants use case-insensitive keys, matching the top-level dictionaries
        // of the unit.
        Types = new Dictionary<string, SourceTypeDeclaration>(StringComparer.OrdinalIgnoreCase);
        Constants = new Dictionary<string, SourceConstantDeclaration>(StringComparer.OrdinalIgnoreCase);
        Diagnostics = new List<PascalDiagnostic>();
    }

    /// <summary>Gets or sets the parsed unit that owns this routine's imports, globals, and routine declarations.</summary>
    internal ParsedProgram? Unit { get; set; }

    /// <summary>Gets the declaration token that starts the routine, used for source-aware diagnostics.</summary>
    internal Token At { get; }

    /// <summary>Gets the exact source identifier used for lookup and implementation pairing.</summary>
    internal string Name { get; }

    /// <summary>Gets the source return type, or an empty string for procedures.</summary>
    internal string ReturnType { get; }

    /// <summary>Gets parameters in declaration order, including omitted source type strings.</summary>
    internal List<Variable> Parameters { get; }

    /// <summary>Gets local variables in declaration order within the routine block.</summary>
    internal List<Variable> Locals { get; }

    /// <summary>Gets whether a parameter or local has the routine's own name.</summary>
    internal bool DeclaresOwnName =>
        Parameters.Any(v => v.Identifier.Equals(Name, StringComparison.OrdinalIgnoreCase))
        || Locals.Any(v => v.Identifier.Equals(Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Gets the first declaration conflict for the requested shadowing mode,
    /// or a sentinel whose <see cref="DeclarationCheck.Conflict"/> is
    /// <see langword="null" /> when no conflict exists.
    /// </summary>
    /// <summary>
    /// The result of each mode is worked out once and kept, since the declarations never change
    /// after parsing.
    /// </summary>
    internal DeclarationCheck CheckDeclarations(bool nativeShadowing) => nativeShadowing
        ? _nativeDeclarations ??= FindDeclarationConflict(true)
        : _strictDeclarations ??= FindDeclarationConflict(false);

    private DeclarationCheck FindDeclarationConflict(bool nativeShadowing)
    {
        // In native mode a local that reuses the name of a var parameter is reported before any
        // duplicate check, flagged with ReferenceShadowing, even though parameters and locals
        // otherwise live in separate scopes.
        if (nativeShadowing)
        {
            foreach (Variable local in Locals)
            {
                if (Parameters.Any(parameter => parameter.ByReference
                    && parameter.Identifier.Equals(local.Identifier, StringComparison.OrdinalIgnoreCase)))
                {
                    return new DeclarationCheck(local, ReferenceShadowing: true);
                }
            }
        }

        // Native shadowing checks parameters and locals as separate scopes;
        // otherwise both share one scope.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Parameters are scanned before locals, so in shared-scope mode a clash between a
        // parameter and a local is reported on the local.
        foreach (List<Variable> group in new[] { Parameters, Locals })
        {
            if (nativeShadowing)
            {
                // Clearing between groups makes parameters and locals separate scopes, so a local
                // may reuse a by-value parameter name; without it both modes would behave alike
                // for duplicates.
                seen.Clear();
            }

            foreach (Variable candidate in group)
            {
                // A name is a conflict if it is "Result", or, in shared-scope mode, the routine's
                // own name, or already seen in the current scope; only the first conflict found is
                // returned.
                if (candidate.Identifier.Equals("Result", StringComparison.OrdinalIgnoreCase)
                    || (!nativeShadowing
                        && candidate.Identifier.Equals(Name, StringComparison.OrdinalIgnoreCase))
                    || !seen.Add(candidate.Identifier))
                {
                    return new DeclarationCheck(candidate);
                }
            }
        }

        // Returning one shared sentinel means callers test Conflict for null rather than comparing
        // against a new instance.
        return ValidDeclarations;
    }

    /// <summary>
    /// Conflict is the first offending parameter or local; ReferenceShadowing is true only when a
    /// local hides a var parameter.
    /// </summary>
    internal sealed record DeclarationCheck(
        Variable? Conflict,
        bool ReferenceShadowing = false);

    /// <summary>
    /// Conflict is null and ReferenceShadowing is false, the result for a routine with no clash in
    /// the requested mode.
    /// </summary>
    private static readonly DeclarationCheck ValidDeclarations = new(null);

    /// <summary>Gets type declarations local to this routine.</summary>
    internal Dictionary<string, SourceTypeDeclaration> Types { get; }

    /// <summary>Gets constant declarations local to this routine.</summary>
    internal Dictionary<string, SourceConstantDeclaration> Constants { get; }

    /// <summary>Gets diagnostics assigned to this routine.</summary>
    internal List<PascalDiagnostic> Diagnostics { get; }

    /// <summary>Gets or sets the routine statement body.</summary>
    internal Statement? Body { get; set; }
}

/// <summary>Represents an `exit` statement.</summary>
internal sealed record ExitStatement(Token At) : Statement(At);

/// <summary>Represents an empty statement.</summary>
internal sealed record EmptyStatement(Token At) : Statement(At);

/// <summary>Represents a variable declared by `var` or by parameter list.</summary>
/// <param name="ByReference">True for Pascal `var` parameters.</param>
internal sealed record Variable(
    Token At,
    string Identifier,
    string Type,
    bool ReadOnly = false,
    bool ByReference = false)
{
    /// <summary>
    /// Set only through init, so an initializer is attached when the declaration is built and not
    /// changed later.
    /// </summary>
    internal Expression? Initializer { get; init; }
}

/// <summary>Represents a `uses` item; quoted names are literal path text.</summary>
internal sealed record SourceImport(Token At, string Name, bool Quoted);

/// <summary>Represents a standalone `type Name = ...;` declaration.</summary>
internal sealed record SourceTypeDeclaration(
    Token At,
    string Identifier,
    IReadOnlyList<Token> Definition);

/// <summary>Represents a standalone top-level `const Name = ...;` declaration.</summary>
internal sealed record SourceConstantDeclaration(
    Token At,
    string Identifier,
    IReadOnlyList<Token> Definition);
