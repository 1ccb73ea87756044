/*
 * Holds the per-run state that Pascal form code executes against: the form's field values, record
 * id, table, mode, collected messages, buttons and globals, plus settable delegates and host
 * objects. Field values are copied into a case-insensitive dictionary at construction, so later
 * edits to the caller's dictionary do not reach the context. Database variables are kept as a
 * read-only, case-insensitive snapshot that is replaced as a whole on refresh or on a single
 * update, with an optional frozen set of read keys kept in step. Each instance draws a unique form
 * handle from a process-wide counter.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.ObjectModel;

namespace RalroRen.Web.Pascal;

public sealed record PascalLoginIdentity(string UserId, string BranchId);

internal sealed record PascalPendingReport(string Table, string Text);

public sealed record PascalHostCallSite(
    string UnitName,
    string Routine,
    int Line,
    int Column)
{
    public string? SourcePath { get; init; }
}

public sealed record PascalRoutineExecution(
    string UnitName,
    string Routine,
    int Line,
    double Milliseconds,
    bool Completed);

public sealed record PascalHostRequirement(
    string Name,
    int ArgumentCount,
    string UnitName,
    string Routine,
    int Line,
    int Column)
{
    /// <summary>
    /// Defaults to an empty list rather than null, so readers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> LiteralArguments { get; init; } = [];
    public string? OwnerType { get; init; }
    public string? MemberName { get; init; }
    public string? SourcePath { get; init; }
}

public sealed class PascalExecutionContext
{
    private static long _nextFormHandle;
    /// <summary>
    /// Interlocked.Increment keeps handles unique across threads: the first instance gets 1, the
    /// next 2, and so on. Setting FormHandle in an object initializer still runs this default
    /// first, so the counter advances even when the value is replaced.
    /// </summary>
    internal long FormHandle { get; init; } = Interlocked.Increment(ref _nextFormHandle);
    public List<PascalMessage> Messages { get; } = new();
    internal List<PascalPendingReport> PendingReports { get; } = new();
    public List<PascalButton> Buttons { get; } = new();
    public Dictionary<string, object> Globals { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> HostValues { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    public string FormIdName { get; init; } = "";
    /// <summary>
    /// Defaults to the machine clock; an initializer can supply a fixed clock instead, e.g. ()
    /// =&gt; new DateTime(2000, 1, 1).
    /// </summary>
    public Func<DateTime> LocalNow { get; init; } = () => DateTime.Now;

    public PascalExecutionContext(
        IDictionary<string, string> values,
        string? recordId,
        string tableName,
        string mode)
    {
        // If the source has keys that differ only by case, such as "Name" and "NAME", this copy
        // throws ArgumentException because both map to one key.
        Values = new(values, StringComparer.OrdinalIgnoreCase);
        RecordId = recordId;
        TableName = tableName;
        Mode = mode;
    }

    /// <summary>Lets callers start from a new, empty value set: <c>new(new(), ...)</c>.</summary>
    public PascalExecutionContext(
        Dictionary<string, string> values,
        string? recordId,
        string tableName,
        string mode) : this((IDictionary<string, string>)values, recordId, tableName, mode)
    {
    }

    public Dictionary<string, string> Values { get; }
    public string? RecordId { get; set; }
    public string TableName { get; }
    public string Mode { get; }
    public bool AutoChangeForm { get; set; }
    internal Func<int, string, string, bool>? OperationPermission { get; set; }
    public PascalLoginIdentity? LoginIdentity { get; init; }
    public IPascalHost? Host { get; set; }
    internal IPascalThreadCollector? ThreadCollector { get; set; }
    internal IPascalHostObject? ActiveSelectWindowPager { get; set; }

    public Func<string, IReadOnlyList<object?>, ValueTask<object?>>? AsyncInvoke
    { get; set; }

    internal int SourceHttpPosition { get; set; }
    internal IPascalOperationFiles? OperationFiles { get; set; }
    internal Func<DateTime>? OperationNow { get; set; }
    internal int SourceClockPosition { get; set; }

    public IReadOnlyDictionary<string, string>? Variables
    {
        get => _variables;
        // The value is copied, so later changes to the caller's dictionary are not visible here,
        // and lookups become case-insensitive.
        init => _variables = CopyVariables(value);
    }

    public Action<PascalRoutineExecution>? RoutineObserver { get; set; }

    public Action<Exception, PascalHookSignature, IReadOnlyList<object?>>?
        EntryFailureObserver { get; set; }

    internal Action? KsefGatewayProbeDeferred { get; set; }
    internal Action<Database.DbConnectionRequest>? KsefGatewayTestPrepared
    { get; set; }
    internal Func<string, string, IReadOnlyList<object?>, IReadOnlyList<object?>>?
        SourceArgumentAdapter { get; set; }
    public CancellationToken Cancellation { get; init; }
    internal int NativeDelayMilliseconds { get; set; }
    public DateTimeOffset? ExecutionDeadline { get; set; }
    internal bool PressImport { get; set; }
    internal Action<string>? PressImportRead { get; set; }
    internal bool KsefBatch { get; set; }
    public PascalHostCallSite? ActiveHostCallSite { get; internal set; }
    public long? DraftRelationId { get; set; }
    internal bool SourceScannerTransport { get; set; }
    internal Action? FlushDynamicControls { get; set; }

    public IReadOnlySet<string>? VariablesReadKeys
    {
        get => _variablesReadKeys;
        // A null value stays null, meaning no key set is held; otherwise the keys are frozen with
        // case-insensitive matching.
        init => _variablesReadKeys = value == null
            ? null
            : value.ToFrozenSet(StringComparer.OrdinalIgnoreCase);
    }

    private IReadOnlyDictionary<string, string>? _variables;
    private IReadOnlySet<string>? _variablesReadKeys;

    /// <summary>
    /// Null in gives null out. Keys are written through the indexer, so entries that differ only by
    /// case do not throw: "a"=1 then "A"=2 leaves one entry holding 2. The result is wrapped
    /// read-only so holders cannot change the snapshot.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? CopyVariables(
        IReadOnlyDictionary<string, string>? source)
    {
        if (source is null)
            return null;
        var values = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var pair in source)
            values[pair.Key] = pair.Value;
        return new ReadOnlyDictionary<string, string>(values);
    }

    internal void RefreshDatabaseVariables(
        IReadOnlyDictionary<string, string>? values)
    {
        _variables = CopyVariables(values);
        // The read-key set is dropped with the old snapshot. Its setter is init-only, so after a
        // refresh it stays null for the rest of this instance's life.
        _variablesReadKeys = null;
    }

    internal void UpdateDatabaseVariable(string name, string value)
    {
        // A new dictionary is built from the current snapshot, or from an empty one when there is
        // none, with name set or overwritten. Any code still holding the earlier snapshot keeps
        // its old view.
        var values = new Dictionary<string, string>(
            _variables ?? new Dictionary<string, string>(),
            StringComparer.OrdinalIgnoreCase)
        { [name] = value };
        _variables = CopyVariables(values);
        // The name is added only when a key set already exists. Adding "X" to {"x"} still leaves
        // one key.
        _variablesReadKeys = _variablesReadKeys?.Append(name)
            .ToFrozenSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns fixed text that shows none of Values, HostValues or Globals.
    /// </summary>
    public override string ToString()
        => "PascalExecutionContext { wartości formularza ukryte }";
}
