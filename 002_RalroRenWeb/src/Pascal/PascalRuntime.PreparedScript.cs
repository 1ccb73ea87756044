/*
 * Wraps one parsed Pascal program together with a set of hook names and optional host
 * capabilities. It analyses them once in the constructor, then answers questions about those hooks
 * (signatures, lookup status, parameter use, delegation shapes) and runs them through a fresh
 * PascalEvaluator. Plans for other hook sets or capabilities are new instances over the same
 * program; each rebinds its source calls through the stored binder. Source calls link further
 * prepared scripts into a graph, and SourceCallTree walks it so requirement flags, variable keys
 * and source hashes cover every reachable script. Hook plans and inspections share one lock and
 * are cleared whole at 256 entries; searches and shapes use concurrent dictionaries.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace RalroRen.Web.Pascal;

public sealed class PascalPreparedScript
{
    /// <summary>
    /// Guards _hookPlans and _inspections. SourceCallTree also takes it on other instances when it
    /// enumerates their retained plans.
    /// </summary>
    private readonly object _inspectionGate = new();
    /// <summary>
    /// Plans keyed by HookKey and filled by ForHooks. Plans whose tree hits a source call limit are
    /// never stored here.
    /// </summary>
    private readonly Dictionary<string, PascalPreparedScript> _hookPlans = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by HookKey, prefixed with "all-branches\n" when every branch is inspected, so both
    /// modes for the same hooks are cached apart.
    /// </summary>
    private readonly Dictionary<string, (IReadOnlyList<PascalDiagnostic> Diagnostics, IReadOnlyList<PascalHostRequirement> Requirements)> _inspections = new(StringComparer.Ordinal);
    private readonly ParsedProgram _program;
    /// <summary>
    /// Names are stored trimmed and without a leading '%' (see NormalizeHook) and compared
    /// case-insensitively.
    /// </summary>
    private readonly HashSet<string> _hooks;
    /// <summary>
    /// Canonical form of _hooks, which lets ForHooks return this instance when the same hook set is
    /// requested again.
    /// </summary>
    private readonly string _hookKey;
    private readonly bool _requiresLoginIdentity;
    private readonly bool _requiresVariables;
    private readonly bool _requiresFormContext;
    private readonly bool _requiresHost;
    private readonly PascalHostCapabilities? _hostCapabilities;
    /// <summary>
    /// The key holds the origin program and the upper-cased normalized name, so one name looked up
    /// from different origin units is cached separately.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(ParsedProgram, string), PascalSourceSearch> _sourceSearches = new();
    /// <summary>
    /// SHA-256 shape per routine name, case-insensitive; see RoutineShape.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _routineShapes = new(StringComparer.OrdinalIgnoreCase);
    private readonly IReadOnlyList<string> _databaseVariableKeys = [];
    private readonly bool _requiresDynamicDatabaseVariables;
    /// <summary>
    /// Kept so that ForHooks and ForHostCapabilities can bind the source calls of derived plans the
    /// same way as this one.
    /// </summary>
    private Action<PascalPreparedScript>? _sourceCallBinder;
    private long _ownSourceBytes;
    internal bool SourceBindingStarted;
    /// <summary>
    /// Bindings keyed by selector. SourceCall reads them at run time and SourceCallTree follows
    /// their targets.
    /// </summary>
    internal readonly Dictionary<string, BoundSourceCall> SourceCalls = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, bool> SourceCandidatePaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Computed lazily and published once; see SourceSnapshotIdentity.
    /// </summary>
    private string? _sourceSnapshotIdentity;

    internal PascalRecordTypes RecordTypes { get; }

    /// <summary>
    /// Resolves record types first because the analyzer needs them, then analyses only the given
    /// hooks and copies the analyzer's requirement flags into fields. Derived plans repeat this
    /// whole analysis.
    /// </summary>
    internal PascalPreparedScript(ParsedProgram program, IEnumerable<string> hooks, PascalHostCapabilities? hostCapabilities = null)
    {
        _program = program;
        _hostCapabilities = hostCapabilities;
        _hooks = new(hooks.Select(NormalizeHook), StringComparer.OrdinalIgnoreCase);
        _hookKey = HookKey(_hooks);
        RecordTypes = new PascalRecordTypes(program, hostCapabilities);
        var analyzer = new PascalSupportAnalyzer(program, hostCapabilities, false, false, RecordTypes);
        var diagnostics = analyzer.Analyze(_hooks);
        _requiresLoginIdentity = analyzer.RequiresLoginIdentity;
        _requiresVariables = analyzer.RequiresVariables;
        _requiresFormContext = analyzer.RequiresFormContext;
        _requiresHost = analyzer.RequiresHost;
        // Deferring unsupported host calls marks the script as needing a host even when the
        // analyzer found no host use.
        _requiresHost |= hostCapabilities?.DeferUnsupportedHostCalls == true;
        // Sorted case-insensitively so the key list has a stable order whatever order the analyzer
        // collected it in.
        _databaseVariableKeys = Array.AsReadOnly(analyzer.VariableKeys.Order(StringComparer.OrdinalIgnoreCase).ToArray());
        _requiresDynamicDatabaseVariables = analyzer.RequiresDynamicVariables;
        // The script counts as supported only when analysis produced zero diagnostics. Routine
        // names are listed sorted.
        Analysis = new(diagnostics.Count == 0, diagnostics, program.Routines.Keys.Order(StringComparer.OrdinalIgnoreCase).ToArray());
        // Hooks whose routine cannot be resolved are dropped, so this map can hold fewer entries
        // than _hooks. ExecuteCoreAsync treats a missing entry as a hook that was not found. Keys
        // are the normalized hook names.
        HookSignatures = new System.Collections.ObjectModel.ReadOnlyDictionary<string, PascalHookSignature>(_hooks
            .Select(name => (name, routine: program.Graph.Routine(program, name, out _, _hostCapabilities?.UseNativeRoutineLookup == true)))
            .Where(pair => pair.routine != null)
            .ToDictionary(
                pair => pair.name,
                pair => new PascalHookSignature(
                    pair.routine!.Name,
                    pair.routine.Unit.UnitName,
                    pair.routine.ReturnType,
                    Array.AsReadOnly(pair.routine.Parameters
                        .Select(p => new PascalParameterSignature(p.Identifier, p.Type, p.ReadOnly, p.ByReference))
                        .ToArray()))
                {
                    // Line and SourcePath come from the routine's declaration position, not from
                    // the call site.
                    Line = pair.routine.At.Line,
                    SourcePath = pair.routine.At.SourcePath,
                }, StringComparer.OrdinalIgnoreCase));
        // True as soon as any unit in the graph declares at least one global.
        RequiresPersistentState = program.Graph.Units.Any(u => u.Globals.Count > 0);
    }

    public PascalAnalysis Analysis { get; }
    /// <summary>
    /// Recomputed on every access. Once source calls exist it merges every reachable script and can
    /// throw on conflicting hashes.
    /// </summary>
    public IReadOnlyDictionary<string, string> SourceHashes => SourceCallHashes();

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, two scripts match either when they hold the very
    /// same program and capability objects, or when both carry a resolution key and their snapshot
    /// identity hashes are equal. The keys themselves are part of the hashed data.
    /// </summary>
    internal bool SameSourceSnapshot(PascalPreparedScript other) =>
        ReferenceEquals(_program, other._program)
        && ReferenceEquals(_hostCapabilities, other._hostCapabilities)
        || (SourceResolutionKey is { } left
            && other.SourceResolutionKey is { } right
            && string.Equals(SourceSnapshotIdentity(), other.SourceSnapshotIdentity(), StringComparison.Ordinal));

    public IReadOnlyDictionary<string, PascalHookSignature> HookSignatures { get; }

    public PascalSourceSearch DescribeHookSearch(string name) => DescribeSourceSearch(_program, name);

    /// <summary>
    /// Cached per origin and name. The status takes the first case that holds: found, ambiguous,
    /// incomplete-uses (any unit has one of the listed diagnostics), host-function, then
    /// missing-in-uses. For example, a name with no routine and no such diagnostics, but declared
    /// by the host as a function, gives "host-function".
    /// </summary>
    internal PascalSourceSearch DescribeSourceSearch(ParsedProgram origin, string name)
    {
        return _sourceSearches.GetOrAdd((origin, NormalizeHook(name).ToUpperInvariant()), _ =>
        {
            var normalized = NormalizeHook(name);
            var routine = _program.Graph.Routine(origin, normalized, out var ambiguous, _hostCapabilities?.UseNativeRoutineLookup == true);
            // Gathers distinct formatted diagnostics from every unit in the graph, covering syntax
            // codes by prefix and the listed source and import codes exactly.
            var incomplete = _program.Graph.Units
                .SelectMany(unit => unit.Diagnostics)
                .Where(d => d.Code.StartsWith("syntax", StringComparison.Ordinal)
                    || d.Code is "source_missing" or "source_changed" or "source_unavailable"
                        or "source_graph_limit" or "unsupported_import" or "import_unavailable"
                        or "import_path" or "source_limit" or "unsupported_encoding")
                .Select(d => $"{d.Code}: {d.Subject} / {d.UnitName} / {d.SourcePath} ({d.Line}:{d.Column})")
                .Distinct()
                .ToArray();
            // SourceHashes may merge the hashes of the whole source-call tree, so this can list
            // paths from other scripts.
            var available = SourceHashes.Keys.Order(StringComparer.OrdinalIgnoreCase);
            // Source path of the first routine, else of the first import; null when the program
            // has neither.
            var sourcePath = _program.Routines.Values.FirstOrDefault()?.At.SourcePath
                ?? _program.Imports.FirstOrDefault()?.At.SourcePath;
            // The count reports every hash, while the lists are capped at 64 available paths and
            // 32 incomplete entries.
            return new(
                routine != null ? "found" : ambiguous ? "ambiguous" : incomplete.Length > 0 ? "incomplete-uses" : _hostCapabilities?.Function(normalized) != null ? "host-function" : "missing-in-uses",
                _program.UnitName,
                sourcePath,
                SourceHashes.Count,
                Array.AsReadOnly(available.Take(64).ToArray()),
                Array.AsReadOnly(incomplete.Take(32).ToArray()));
        });
    }

    /// <summary>
    /// An ambiguous name also counts as declared, even though no single routine resolves.
    /// </summary>
    public bool ContainsHookDeclaration(string name) => _program.Graph.Routine(_program, NormalizeHook(name), out var ambiguous, _hostCapabilities?.UseNativeRoutineLookup == true) != null || ambiguous;

    /// <summary>
    /// Fingerprints a routine's return type, parameters, locals and body while skipping every At
    /// position, so the same routine at another line keeps its hash. Returns "" for a missing or
    /// ambiguous routine.
    /// </summary>
    internal string RoutineShape(string name) => _routineShapes.GetOrAdd(name, key =>
    {
        var routine = _program.Graph.Routine(_program, key, out var ambiguous, _hostCapabilities?.UseNativeRoutineLookup == true);
        if (routine == null || ambiguous) return "";
        var text = new StringBuilder();
        var count = 0;
        var items = new object?[] { routine.ReturnType, routine.Parameters, routine.Locals, routine.Body };
        // The node count is passed by ref, so the 10000 limit covers the whole tree and not each
        // branch.
        Serialize(items, 0, ref count);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
        void Serialize(object? node, int depth, ref int count)
        {
            // Throwing leaves nothing stored by GetOrAdd, so a later call for the same name
            // retries and throws again.
            if (++count > 10000 || depth > 256) throw new InvalidOperationException("Routine shape exceeds its bound.");
            if (node == null) { text.Append("null;"); return; }
            // The type name prefix tells apart node kinds that would otherwise serialize to the
            // same properties.
            text.Append(node.GetType().Name).Append(':');
            if (node is PascalNil) { text.Append("nil;"); return; }
            // The length prefix keeps adjacent strings unambiguous: "ab","c" gives "2:ab;1:c;"
            // while "a","bc" gives "1:a;2:bc;".
            if (node is string value) { text.Append(value.Length).Append(':').Append(value).Append(';'); return; }
            // Strings are handled before this because a string is itself enumerable. Every
            // collection's items are followed by "end;" to close it.
            if (node is System.Collections.IEnumerable enumerable) { foreach (var item in enumerable) Serialize(item, depth + 1, ref count); text.Append("end;"); return; }
            // Invariant culture keeps numbers locale-independent, so 1.5m always writes "1.5".
            if (node.GetType().IsPrimitive || node is decimal) { text.Append(Convert.ToString(node, CultureInfo.InvariantCulture)).Append(';'); return; }
            // Public instance properties without indexers, sorted ordinally for a stable order,
            // with At left out.
            foreach (var property in node.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Where(p => p.Name != "At" && p.GetIndexParameters().Length == 0).OrderBy(p => p.Name, StringComparer.Ordinal))
            {
                text.Append(property.Name).Append('=');
                Serialize(property.GetValue(node), depth + 1, ref count);
            }
        }
    });
    /// <summary>
    /// Built fresh on each access. The last flag is true only when the routine has a body and every
    /// diagnostic it carries is ignored by IgnoredNativeDefault; no diagnostics at all also gives
    /// true.
    /// </summary>
    public IReadOnlyList<PascalRoutineDefinition> DeclaredRoutines => _program.Routines.Values.Select(r => new PascalRoutineDefinition(
        r.Name,
        r.Unit.UnitName,
        r.ReturnType,
        r.Parameters.Select(p => new PascalParameterSignature(p.Identifier, p.Type, p.ReadOnly, p.ByReference)).ToArray(),
        r.At.Line,
        r.Body != null && r.Diagnostics.All(d => PascalRuntime.IgnoredNativeDefault(_hostCapabilities, d)))).ToArray();
    /// <summary>
    /// Checks every script reachable through source calls, not only this one.
    /// </summary>
    public bool RequiresExternalContext => SourceCallTree().Any(static script =>
        script._requiresHost || script._requiresLoginIdentity || script._requiresVariables || script._requiresFormContext);

    /// <summary>
    /// Reruns the full analysis against a snapshot of the capabilities, keeps the resolution key
    /// and rebinds source calls with the same binder and byte count.
    /// </summary>
    internal PascalPreparedScript ForHostCapabilities(PascalHostCapabilities capabilities)
    {
        var bound = new PascalPreparedScript(_program, _hooks, capabilities.Snapshot()) { SourceResolutionKey = SourceResolutionKey };
        bound.ConfigureSourceCalls(_sourceCallBinder, _ownSourceBytes);
        return bound;
    }

    public bool HookParametersUnused(string hookName) => HookParametersUnusedCore(hookName, false);

    public bool HookParametersUnusedOnDesktop(string hookName) => HookParametersUnusedCore(hookName, true);

    /// <summary>
    /// Answers conservatively. It returns true only when it can show that neither the body nor any
    /// local initializer touches a parameter, and any unknown node counts as a reference.
    /// </summary>
    private bool HookParametersUnusedCore(string hookName, bool desktop)
    {
        var routine = _program.Graph.Routine(_program, NormalizeHook(hookName), out var ambiguous, _hostCapabilities?.UseNativeRoutineLookup == true);
        if (routine == null || ambiguous) return false;
        var parameters = routine.Parameters.Select(parameter => parameter.Identifier).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only the part before the first dot is compared, so "Param.Field" counts as a use of
        // Param.
        bool Named(string value) => parameters.Contains(value.Split('.')[0]);
        // Only on desktop, and only when the host declares ifcloud with exactly these signature
        // properties, a comparison of a zero-argument ifcloud call with literal 0 or 1 is folded
        // as if the call returned 0. "= 0" and "<> 1" give true (only Then is checked), "= 1" and
        // "<> 0" give false (only Else). Any other expression gives null.
        bool? SemanticComparison(Expression expression)
        {
            if (!desktop || expression is not Binary { Operator: "=" or "<>" } binary)
                return null;
            var signature = _hostCapabilities?.Function("ifcloud");
            if (signature is not { NativeFirst: true, MinimumArguments: 0, MaximumArguments: 0, ReturnType: "integer" }) return null;
            var call = binary.Left as Call ?? binary.Right as Call;
            var literal = binary.Left as Literal ?? binary.Right as Literal;
            if (call is not { Arguments.Count: 0 } ||
                !call.Identifier.Equals("ifcloud", StringComparison.OrdinalIgnoreCase) ||
                literal?.Value is not decimal key ||
                key is not (0 or 1))
                return null;
            return binary.Operator == "=" ? key == 0 : key != 0;
        }
        bool ReferencesParameter(Expression expression)
        {
            if (expression is Name name) return Named(name.Identifier);
            if (expression is Call call) return Named(call.Identifier) || call.Arguments.Any(ReferencesParameter);
            if (expression is Unary unary) return ReferencesParameter(unary.Operand);
            if (expression is Binary binary) return ReferencesParameter(binary.Left) || ReferencesParameter(binary.Right);
            if (expression is MemberAccess member) return ReferencesParameter(member.Target);
            if (expression is MemberInvocation invocation) return ReferencesParameter(invocation.Target) || invocation.Arguments.Any(ReferencesParameter);
            if (expression is IndexAccess index) return ReferencesParameter(index.Target) || index.Indexes.Any(ReferencesParameter);
            if (expression is SetLiteral set) return set.Elements.Any(element => ReferencesParameter(element.Value));
            if (expression is OpenArrayLiteral array) return array.Elements.Any(ReferencesParameter);
            // Any other expression kind except a literal is treated as a possible reference.
            return expression is not Literal;
        }
        bool ReferencesParameterStatement(Statement statement)
        {
            switch (statement)
            {
                case Block block:
                    return block.Statements.Any(ReferencesParameterStatement);
                case Assignment assignment:
                    return Named(assignment.Identifier) || ReferencesParameter(assignment.Value);
                case TargetAssignment target:
                    return ReferencesParameter(target.Target) || ReferencesParameter(target.Value);
                case Invocation invocation:
                    return ReferencesParameter(invocation.Call);
                case ExpressionInvocation invocation:
                    return ReferencesParameter(invocation.Expression);
                case Conditional conditional:
                    {
                        var semantic = SemanticComparison(conditional.Condition);
                        // A folded condition skips both the condition itself and the branch that
                        // is not taken.
                        return semantic is true ? ReferencesParameterStatement(conditional.Then)
                            : semantic is false ? conditional.Else != null && ReferencesParameterStatement(conditional.Else)
                            : ReferencesParameter(conditional.Condition)
                                || ReferencesParameterStatement(conditional.Then)
                                || conditional.Else != null && ReferencesParameterStatement(conditional.Else);
                    }
                case WhileStatement loop:
                    return ReferencesParameter(loop.Condition) || ReferencesParameterStatement(loop.Body);
                case ForStatement loop:
                    // A for loop whose counter is a parameter counts as a reference, as does a
                    // parameter used in either bound.
                    return Named(loop.Identifier) || ReferencesParameter(loop.First) || ReferencesParameter(loop.Last)
                        || ReferencesParameterStatement(loop.Body);
                case RepeatStatement loop:
                    return loop.Statements.Any(ReferencesParameterStatement) || ReferencesParameter(loop.Until);
                case TryStatement guarded:
                    return guarded.Body.Any(ReferencesParameterStatement) || guarded.Handler.Any(ReferencesParameterStatement) ||
                        guarded.TypedHandlers != null && guarded.TypedHandlers.Any(handler =>
                            handler.Identifier != null && Named(handler.Identifier) ||
                            ReferencesParameterStatement(handler.Body));
                case CaseStatement selection:
                    return ReferencesParameter(selection.Value) ||
                        selection.Branches.Any(branch =>
                            branch.Labels.Any(label => ReferencesParameter(label.First) ||
                                label.Last != null && ReferencesParameter(label.Last)) ||
                            ReferencesParameterStatement(branch.Statement)) ||
                        selection.Otherwise.Any(ReferencesParameterStatement);
                // Loop control, exit and empty statements cannot touch a parameter.
                case LoopControl or ExitStatement or EmptyStatement:
                    return false;
                default:
                    // Any statement kind not listed is assumed to reference a parameter.
                    return true;
            }
        }
        // A routine without a body is never reported as having unused parameters.
        return routine.Body != null && !routine.Locals.Any(variable =>
            variable.Initializer != null && ReferencesParameter(variable.Initializer)) &&
            !ReferencesParameterStatement(routine.Body);
    }

    public bool RequiresPersistentState { get; }
    public bool RequiresDatabaseVariables => SourceCallTree().Any(static script => script._requiresVariables);
    public IReadOnlyList<string> DatabaseVariableKeys => SourceCallTree().SelectMany(static script => script._databaseVariableKeys)
        .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray();
    public bool RequiresDynamicDatabaseVariables => SourceCallTree().Any(static script => script._requiresDynamicDatabaseVariables);

    /// <summary>
    /// Returns this instance for an equal hook set. Otherwise it checks the cache under the lock,
    /// builds outside it because construction runs analysis and the binder, then checks again so a
    /// plan built concurrently wins.
    /// </summary>
    public PascalPreparedScript ForHooks(params string[] hooks)
    {
        var key = HookKey(hooks);
        if (key == _hookKey) return this;
        lock (_inspectionGate)
            if (_hookPlans.TryGetValue(key, out var cached)) return cached;
        var plan = new PascalPreparedScript(_program, hooks, _hostCapabilities) { SourceResolutionKey = SourceResolutionKey };
        plan.ConfigureSourceCalls(_sourceCallBinder, _ownSourceBytes);
        // A plan whose tree hit the source call limit is handed out uncached, so each request for
        // it builds a new one.
        if (plan.HasSourceCallLimit) return plan;
        lock (_inspectionGate)
        {
            if (_hookPlans.TryGetValue(key, out var cached)) return cached;
            // At 256 entries the whole cache is emptied rather than evicting single plans.
            if (_hookPlans.Count >= 256) _hookPlans.Clear();
            _hookPlans.Add(key, plan);
            return plan;
        }
    }

    public IReadOnlyList<PascalDiagnostic> InspectHostRequirements(params string[] hooks)
        => Inspect(hooks).Diagnostics;

    public IReadOnlyList<PascalDiagnostic> InspectAllBranchHostRequirements(params string[] hooks)
        => Inspect(hooks, allBranches: true).Diagnostics;

    public IReadOnlyList<PascalHostRequirement> InspectAllBranchNativeCalls(params string[] hooks)
        => Inspect(hooks, allBranches: true).Requirements;

    public IReadOnlyList<PascalHostRequirement> InspectNativeCalls(params string[] hooks) => Inspect(hooks).Requirements;

    /// <summary>
    /// Normalizes, lower-cases, dedups and sorts ordinally: {"B", "%a", " a "} becomes "a\nb", so
    /// order, case and '%' prefixes do not change the key.
    /// </summary>
    private static string HookKey(IEnumerable<string> hooks) =>
        string.Join('\n', hooks.Select(hook => NormalizeHook(hook).ToLowerInvariant()).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal));

    /// <summary>
    /// Runs a fresh analyzer that includes deferred diagnostics. It runs inside the lock, so
    /// concurrent inspections of one script are serialized and each key is analysed at most once
    /// until the cache is cleared.
    /// </summary>
    private (IReadOnlyList<PascalDiagnostic> Diagnostics, IReadOnlyList<PascalHostRequirement> Requirements) Inspect(string[] hooks, bool allBranches = false)
    {
        using var measured = RalroRen.Web.Diagnostics.OperationTrace.Measure("pascal.inspect-contract");
        var key = (allBranches ? "all-branches\n" : "") + HookKey(hooks);
        lock (_inspectionGate)
        {
            if (_inspections.TryGetValue(key, out var cached)) return cached;
            var analyzer = new PascalSupportAnalyzer(_program, _hostCapabilities, includeDeferredDiagnostics: true, allBranches: allBranches, recordTypes: RecordTypes);
            var diagnostics = analyzer.Analyze(hooks.Select(NormalizeHook)).AsReadOnly();
            var result = (Diagnostics: diagnostics as IReadOnlyList<PascalDiagnostic>,
                Requirements: analyzer.NativeCalls.Distinct().ToList().AsReadOnly() as IReadOnlyList<PascalHostRequirement>);
            if (_inspections.Count >= 256) _inspections.Clear();
            _inspections.Add(key, result);
            return result;
        }
    }

    /// <summary>
    /// True when the call at the site's line and column is the last effective statement of the
    /// hook's body. The search follows the last non-empty statement of blocks and either branch of
    /// a conditional. The routine and unit names must match the site.
    /// </summary>
    public bool IsTerminalHostStatement(PascalHostCallSite site, string hook)
    {
        var routine = _program.Graph.Routine(_program, NormalizeHook(hook), out _, _hostCapabilities?.UseNativeRoutineLookup == true);
        if (routine == null || !routine.Name.Equals(site.Routine, StringComparison.OrdinalIgnoreCase)
            || !routine.Unit.UnitName.Equals(site.UnitName, StringComparison.OrdinalIgnoreCase))
            return false;
        // Only calls and bare names can be the terminal host statement; position alone identifies
        // the site.
        bool Candidate(Expression expression) => (expression is Call or Name) && expression.At.Line == site.Line && expression.At.Column == site.Column;
        bool Terminal(Statement statement) => statement switch
        {
            Block block => Terminal(block.Statements.LastOrDefault(item => item is not EmptyStatement)!),
            Invocation { Call: var call } => Candidate(call),
            ExpressionInvocation { Expression: var expression } => Candidate(expression),
            Conditional conditional => Terminal(conditional.Then) || Terminal(conditional.Else!),
            _ => false,
        };
        return Terminal(routine.Body!);
    }

    /// <summary>
    /// Recognizes a hook whose body is one call to delegatedRoutine, optionally preceded by Result
    /// := ''. The target, resolved from the hook's unit, must take only by-value string parameters,
    /// and each call argument must be a string literal equal to the matching entry of arguments.
    /// </summary>
    public bool HasLiteralTailDelegation(string hookName, string delegatedRoutine, IReadOnlyList<string> arguments)
    {
        var native = _hostCapabilities?.UseNativeRoutineLookup == true;
        var host = _program.Graph.Routine(_program, NormalizeHook(hookName), out var ambiguous, native);
        if (host == null || ambiguous || host.Body is not Block block) return false;
        var target = _program.Graph.Routine(host.Unit, delegatedRoutine, out ambiguous, native);
        if (target == null || ambiguous || target.Parameters.Count != arguments.Count
            || target.Parameters.Any(p => p.ByReference || !p.Type.Equals("string", StringComparison.OrdinalIgnoreCase))) return false;
        var statements = block.Statements.Where(s => s is not EmptyStatement).ToArray();
        if (statements.Length is < 1 or > 2) return false;
        if (statements.Length == 2 && (statements[0] is not Assignment
            { Identifier: var result, Value: Literal { Value: "" } } || !result.Equals("Result", StringComparison.OrdinalIgnoreCase)))
            return false;
        var call = statements[^1] switch
        {
            Invocation { Call: var delegatedCall } => delegatedCall,
            ExpressionInvocation { Expression: Call delegatedCall } => delegatedCall,
            _ => null,
        };
        // A name that the host declares as a function is rejected, so only script routines
        // qualify.
        if (call == null || call.Arguments.Count != arguments.Count || _hostCapabilities?.Function(call.Identifier) != null) return false;
        // The call must resolve to the very same Routine object as the target, not just a routine
        // with the same name.
        return ReferenceEquals(_program.Graph.Routine(host.Unit, call.Identifier, out ambiguous, native), target) && !ambiguous &&
            call.Arguments.Zip(arguments).All(argument => argument.First is Literal { Value: string value } && value == argument.Second);
    }

    public bool HasDirectDelegation(string hookName, string delegatedRoutine) =>
        DirectDelegation(hookName, delegatedRoutine) is not null;

    /// <summary>
    /// True when the hook body anywhere invokes the target as a statement, by plain or
    /// unit-qualified name, looking into branches, loops, try handlers and case arms. A call in
    /// statement position discards its result. Both names are looked up directly in this program's
    /// routine table.
    /// </summary>
    public bool HasDiscardedSourceCall(string hookName, string delegatedRoutine)
    {
        if (!_program.Routines.TryGetValue(NormalizeHook(hookName), out var host) ||
            !_program.Routines.TryGetValue(delegatedRoutine, out var target)) return false;
        bool References(string identifier) => identifier.Equals(target.Name, StringComparison.OrdinalIgnoreCase) ||
            identifier.Equals(target.Unit.UnitName + "." + target.Name, StringComparison.OrdinalIgnoreCase);
        bool Triggers(Statement statement) => statement switch
        {
            Invocation { Call.Identifier: var identifier } => References(identifier),
            ExpressionInvocation { Expression: Name name } => References(name.Identifier),
            Block block => block.Statements.Any(Triggers),
            Conditional conditional => Triggers(conditional.Then) || conditional.Else != null && Triggers(conditional.Else),
            WhileStatement loop => Triggers(loop.Body),
            ForStatement loop => Triggers(loop.Body),
            RepeatStatement loop => loop.Statements.Any(Triggers),
            TryStatement guarded => guarded.Body.Any(Triggers) || guarded.Handler.Any(Triggers) || guarded.TypedHandlers?.Any(handler => Triggers(handler.Body)) == true,
            CaseStatement selection => selection.Branches.Any(branch => Triggers(branch.Statement)) || selection.Otherwise.Any(Triggers),
            _ => false,
        };
        return host.Body != null && Triggers(host.Body);
    }

    /// <summary>
    /// Runs like Execute, but first checks that the hook is still a direct delegation to
    /// delegatedRoutine.
    /// </summary>
    public PascalExecutionResult ExecuteDelegatingHook(string hookName, string delegatedRoutine, PascalExecutionContext context, params object[] arguments)
        => ExecuteCore(hookName, context, arguments, delegatedRoutine);
    public ValueTask<PascalExecutionResult> ExecuteDelegatingHookAsync(string hookName, string delegatedRoutine, PascalExecutionContext context, params object[] arguments)
        => ExecuteCoreAsync(hookName, context, arguments, delegatedRoutine);

    /// <summary>
    /// Accepts only a strict shape: host and target both return string, the host has no parameters
    /// or locals, the target has no parameters, and the host body is a lone parameterless call or
    /// Result := '' followed by it. A target name known to the host as a function is rejected.
    /// </summary>
    private Routine? DirectDelegation(string hookName, string delegatedRoutine)
    {
        if (!_program.Routines.TryGetValue(NormalizeHook(hookName), out var host) ||
            !_program.Routines.TryGetValue(delegatedRoutine, out var target) ||
            host.ReturnType != "string" || target.ReturnType != "string" ||
            host.Parameters.Count != 0 || host.Locals.Count != 0 || target.Parameters.Count != 0 ||
            host.Body is not Block block ||
            _hostCapabilities?.Function(delegatedRoutine) != null) return null;
        var statements = block.Statements;
        var hasResetBeforeTail = statements.Count == 2 && statements[0] is Assignment
        {
            Identifier: var resultName,
            Value: Literal { Value: "" },
        } && resultName.Equals("Result", StringComparison.OrdinalIgnoreCase);
        if (statements.Count != 1 && !hasResetBeforeTail) return null;
        var tail = statements[^1];
        var identifier = tail switch
        {
            Invocation { Call.Arguments.Count: 0 } invocation => invocation.Call.Identifier,
            ExpressionInvocation { Expression: Name name } => name.Identifier,
            _ => null,
        };
        // The name must match case-insensitively and resolve from the host's unit to the same
        // Routine object without ambiguity.
        if (identifier?.Equals(delegatedRoutine, StringComparison.OrdinalIgnoreCase) != true ||
            !ReferenceEquals(_program.Graph.Routine(host.Unit, identifier, out var ambiguous, _hostCapabilities?.UseNativeRoutineLookup == true), target) ||
            ambiguous) return null;
        // A bare name used as a statement is rejected when it also resolves to a global or a host
        // global, because then it does not stand only for the routine.
        if (tail is ExpressionInvocation &&
            (_program.Graph.Global(host.Unit, identifier, out var globalAmbiguous, _hostCapabilities?.UseNativeGlobalLookup == true) != null ||
                globalAmbiguous || _hostCapabilities?.GlobalType(identifier) != null)) return null;
        return target;
    }
    public PascalExecutionResult Execute(string hookName, PascalExecutionContext context, params object[] arguments)
        => ExecuteCore(hookName, context, arguments, null);
    public ValueTask<PascalExecutionResult> ExecuteAsync(string hookName, PascalExecutionContext context, params object[] arguments)
        => ExecuteCoreAsync(hookName, context, arguments, null);
    /// <summary>
    /// Synchronous path that blocks on the async implementation.
    /// </summary>
    private PascalExecutionResult ExecuteCore(string hookName, PascalExecutionContext context, object[] arguments,
        string? delegatedRoutine)
        => ExecuteCoreAsync(hookName, context, arguments, delegatedRoutine).GetAwaiter().GetResult();
    /// <summary>
    /// A hook that this unit and its uses do not declare gives a result with HookFound false and
    /// runs nothing. A found hook runs with the given arguments; its result is the returned value
    /// as text (nil and procedures give ""). Script failures go to the caller as
    /// PascalRuntimeException, and the resources the run opened are released either way. A
    /// delegating hook must still be the plain call of its target that it was prepared as.
    /// </summary>
    private async ValueTask<PascalExecutionResult> ExecuteCoreAsync(string hookName, PascalExecutionContext context, object[] arguments,
        string? delegatedRoutine)
    {
        using var measured = RalroRen.Web.Diagnostics.OperationTrace.Measure("pascal.execute");
        // Any status other than "found" (ambiguous, missing, host function) returns HookFound
        // false with "" and evaluates nothing.
        var search = DescribeHookSearch(hookName);
        if (!string.Equals(search.Status, "found", StringComparison.Ordinal) ||
            !HookSignatures.TryGetValue(hookName, out var signature))
            return Result(false, "", context);
        // The count is checked against the declared parameters before evaluation starts.
        if (arguments.Length != signature.Parameters.Count)
            throw new ArgumentException("Argument count does not match the unit declaration.", nameof(arguments));
        // The delegation shape is checked again at run time; a hook that no longer matches throws
        // with source_call_routine.
        if (delegatedRoutine is not null && DirectDelegation(hookName, delegatedRoutine) is null)
            throw new PascalRuntimeException([new PascalDiagnostic("source_call_routine",
                $"{hookName}: nie spełnia kontraktu delegacji.", 0, 0, null, _program.UnitName)]);
        var routine = _program.Graph.Routine(_program, NormalizeHook(hookName), out _, _hostCapabilities?.UseNativeRoutineLookup == true)!;
        // A new evaluator per call keeps run state from leaking between executions.
        var evaluator = new PascalEvaluator(_program, context, _hostCapabilities, this);
        try
        {
            var value = await evaluator.InvokeAsync(routine, arguments);
            return Result(true, value is null or PascalNil ? "" : PascalEvaluator.Text(value), context);
        }
        finally { await evaluator.ReleaseRunResourcesAsync(); }
    }

    /// <summary>
    /// Copies the context's values into a new case-insensitive dictionary and its messages into an
    /// array, so the result holds a snapshot taken at return.
    /// </summary>
    static PascalExecutionResult Result(bool found, string value, PascalExecutionContext context) => new(
        found,
        value,
        new Dictionary<string, string>(context.Values, StringComparer.OrdinalIgnoreCase),
        context.Messages.ToArray());

    /// <summary>
    /// "  %OnSave " becomes "OnSave"; only leading percent signs are removed.
    /// </summary>
    static string NormalizeHook(string name) => name.Trim().TrimStart('%');

    internal ParsedProgram SourceProgram => _program;

    internal PascalHostCapabilities? SourceCapabilities => _hostCapabilities;

    internal string[] SourceHooks => _hooks.ToArray();

    internal long OwnSourceBytes => _ownSourceBytes;

    /// <summary>
    /// The binder runs at once on this instance and is also kept for derived plans.
    /// </summary>
    internal void ConfigureSourceCalls(Action<PascalPreparedScript>? binder, long bytes)
    {
        _sourceCallBinder = binder;
        _ownSourceBytes = bytes;
        binder?.Invoke(this);
    }

    /// <summary>
    /// Iterative depth-first walk yielding this script first. The seen set makes cycles and shared
    /// targets appear once. With retainedPlans it also visits each script's cached hook plans under
    /// that script's lock. The walk is lazy and restarts on every enumeration.
    /// </summary>
    internal IEnumerable<PascalPreparedScript> SourceCallTree(bool retainedPlans = false)
    {
        var seen = new HashSet<PascalPreparedScript>();
        var pending = new Stack<PascalPreparedScript>();
        pending.Push(this);
        while (pending.TryPop(out var script))
        {
            if (!seen.Add(script))
                continue;
            yield return script;
            foreach (var bound in script.SourceCalls.Values)
                if (bound.Target is PascalPreparedScript target) pending.Push(target);
            if (retainedPlans)
                lock (script._inspectionGate)
                    foreach (var plan in script._hookPlans.Values)
                        pending.Push(plan);
        }
    }

    /// <summary>
    /// True when any reachable binding failed with a source_call_limit diagnostic.
    /// </summary>
    internal bool HasSourceCallLimit => SourceCallTree().Any(static script =>
        script.SourceCalls.Values.Any(static bound => bound.Failure?.Any(static d => d.Code == "source_call_limit") == true));

    private IReadOnlyDictionary<string, string> SourceCallHashes()
    {
        // Without source calls the program graph's own hashes are returned as they are.
        if (SourceCalls.Count == 0) return _program.Graph.ExecutionHashes;
        var all = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var script in SourceCallTree())
            foreach (var pair in script._program.Graph.ExecutionHashes)
            {
                // The same path with two different hashes across the tree means the sources
                // changed while preparing, so this throws instead of picking one.
                if (all.TryGetValue(pair.Key, out var existing) && existing != pair.Value)
                    throw PascalSourceCallReference.Failure("source_changed", "Źródło zmieniło się podczas przygotowywania CallFunction.");
                all[pair.Key] = pair.Value;
            }
        return new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(all);
    }

    internal IEnumerable<string> SourceFilePaths => SourceCallTree().SelectMany(script => script._program.Graph.SourceHashes.Keys);

    internal IEnumerable<KeyValuePair<string, bool>> SourceCallCandidates() =>
        SourceCallTree().SelectMany(static script => script.SourceCandidatePaths);

    /// <summary>
    /// Checks in order: a missing selector, a recorded binding failure, then a target that is
    /// absent or unsupported, which throws its own diagnostics or a source_call_missing one.
    /// </summary>
    internal BoundSourceCall SourceCall(string selector)
    {
        if (!SourceCalls.TryGetValue(selector, out var bound))
            throw PascalSourceCallReference.Failure("source_call_unprepared", "Referencja CallFunction nie została przygotowana z zaufanego kodu źródłowego.");
        if (bound.Failure is { } failure)
            throw new PascalRuntimeException(failure);
        if (bound.Target?.Analysis.IsSupported != true)
            throw new PascalRuntimeException(bound.Target?.Analysis.Diagnostics ?? [new PascalDiagnostic("source_call_missing", "Brak przygotowanego źródła CallFunction.", 0, 0, null, null, null)]);
        return bound;
    }

    internal string? SourceResolutionKey { get; set; }

    /// <summary>
    /// Hashes a JSON description of the resolution key, the capability contract key, the unit, its
    /// index in the graph, every unit's imports and diagnostics, and the execution hashes in
    /// ordinal order. CompareExchange keeps the first published value, so concurrent callers all
    /// get the same string.
    /// </summary>
    private string SourceSnapshotIdentity()
    {
        if (_sourceSnapshotIdentity is { } cached) return cached;
        var identity = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            SourceResolutionKey, ContractIdentity = PascalPreparationCache.ContractKey(_hostCapabilities), UnitName = _program.UnitName,
            UnitIndex = _program.Graph.Units.IndexOf(_program),
            Units = _program.Graph.Units.Select(unit => new { unit.UnitName, unit.Imports, unit.Diagnostics }),
            Hashes = _program.Graph.ExecutionHashes.OrderBy(pair => pair.Key, StringComparer.Ordinal),
        }))));
        return System.Threading.Interlocked.CompareExchange(ref _sourceSnapshotIdentity, identity, null) ?? identity;
    }

    /// <summary>
    /// Target is the prepared script a selector calls. Failure holds diagnostics when binding
    /// failed; SourceCall throws them.
    /// </summary>
    internal sealed record BoundSourceCall(
        PascalSourceCallReference Reference,
        PascalPreparedScript? Target,
        IReadOnlyList<PascalDiagnostic>? Failure);
}
