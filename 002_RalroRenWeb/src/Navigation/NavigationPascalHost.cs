/*
 * Runs list-level Pascal scripts against the web runtime by answering their global lookups and
 * host calls. Calls are dispatched in a fixed order: function policy, printing, the shared
 * database host, then a large name switch, and finally the bound parent form host. Dialog requests
 * become NavigationInput questions that are answered from a pre-supplied answer list or a staged
 * reply, and NavigationInputRequired is thrown when the answers run out. Selection state (selected
 * IDs, optional source rows, native fieldid keys) drives GetSelectedID, the virtual tree object
 * and AddToReport. Rebind and RebindInput copy bindings from a freshly built host while checking
 * that the selection identity has not changed.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Programs;
using Microsoft.Extensions.Configuration;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
#pragma warning disable S1199

namespace RalroRen.Web.Navigation;

/// <summary>
/// Exposes the host both synchronously (Invoke, GetGlobal) and asynchronously (TryInvokeAsync); the
/// async path is tried for printing and database calls, and everything else goes through Invoke.
/// </summary>
public sealed class NavigationPascalHost : IPascalHost, IPascalAsyncHost
{
    /// <summary>
    /// True when the constructor received a writeValidator, which means an outer list profile owns
    /// write checking. RebindInput refuses a host whose value differs, so a nested dialog cannot
    /// swap the list's write profile.
    /// </summary>
    private readonly bool _specialWritePolicy;
    private readonly PascalExecutionContext _context;
    private readonly PascalDatabaseHost _database;
    private readonly ListDatabase _listDatabase;
    /// <summary>
    /// Physical record IDs of the current selection, copied to an array at construction so later
    /// changes by the caller do not alter the scope used by write checks and projections.
    /// </summary>
    private readonly IReadOnlyList<string> _ids;
    private readonly IReadOnlyList<SourceListRow>? _sourceRows;
    /// <summary>
    /// Ordered keys that every CSV output follows: the source row keys when rows were supplied,
    /// otherwise the plain IDs. The selection tree is built over the same keys.
    /// </summary>
    private readonly IReadOnlyList<string> _selectionKeys;
    private readonly SourceListSelectionTree _selectionTree;
    /// <summary>
    /// When bound, GetSelectedID asks this delegate first, so it overrides the native-key and
    /// database lookups for the selected field.
    /// </summary>
    private Func<string, string>? _selectedFieldValues;
    /// <summary>
    /// Lazy factory that maps each selection key to its native fieldid value; it stays null while
    /// the list's key field is plain id.
    /// </summary>
    private Func<IReadOnlyDictionary<string, string>>? _nativeSelectionKeys;
    /// <summary>
    /// The first result read through ReadNativeSelectionKeys. RebindInput compares it with the next
    /// host's keys to detect a selection that changed while a dialog was waiting.
    /// </summary>
    private IReadOnlyDictionary<string, string>? _nativeSelectionSnapshot;
    private string? _nativeSelectionField;
    private NavigationItem? _reportList;
    private readonly IReadOnlyList<string> _answers;
    private LicenseStatus? _license;
    private IPascalHost? _parentControls;
    /// <summary>
    /// Position in _answers of the next unanswered question. A consumed staged reply also advances
    /// it, so later questions keep their order on retry.
    /// </summary>
    private int _input;
    /// <summary>
    /// At most one pending reply from a child dialog; Answer clears it on first use.
    /// </summary>
    private (NavigationInput Input, string? Answer)? _flowReply;
    /// <summary>
    /// Set only for the duration of the AddToReport call so that ValidateWrite accepts its INSERT
    /// into dk_reports.
    /// </summary>
    private bool _audit;
    /// <summary>
    /// Caches the GetSelectedGroups result for this host; Rebind clears it so a rebound evaluation
    /// reads the groups again.
    /// </summary>
    private string? _selectedGroups;

    internal PascalDatabaseHost Database => _database;
    /// <summary>
    /// These properties forward to the shared database host without storing anything here, so a
    /// value set on this host is visible to every holder of the same database host.
    /// </summary>
    internal SourceHttpEffects HttpEffects { get => _database.HttpEffects; set => _database.HttpEffects = value; }
    internal SourceHttpClient Http { get => _database.Http; set => _database.Http = value; }
    internal SourceFtpClient Ftp { get => _database.Ftp; set => _database.Ftp = value; }
    internal SourceEridaFtpClient EridaFtp { get => _database.EridaFtp; set => _database.EridaFtp = value; }
    internal SourceEridaImportClient EridaImport { get => _database.EridaImport; set => _database.EridaImport = value; }
    internal Printing.SourcePrintHost? Printing { get; set; }
    internal Action<string>? ShowAllegroOffer { get; set; }
    internal bool LastModifiedSelectionRequested { get; private set; }

    internal IPascalHost? ParentControls
    {
        get => _parentControls;
        // Setting an invoice form parent also attaches its thread collector to the database host
        // under the collector's module. Other parent kinds, or null, only replace the reference.
        set
        {
            _parentControls = value;
            if (value is InvoiceFormPascalHost invoice && invoice.ThreadCollector is { } collector)
                _database.AttachThreadCollector(collector.Module, collector);
        }
    }
    /// <summary>
    /// Optional callbacks bound by the list dialog. A null callback makes the matching script call
    /// fall back or throw an unsupported-list-host diagnostic.
    /// </summary>
    internal Func<IReadOnlyList<object>, object?>? OpenVirtualForm { get; set; }
    internal Func<IReadOnlyList<object>, object?>? OpenRecordForm { get; set; }
    internal Func<IReadOnlyList<object>, bool>? DeleteGoogleCalendarItem { get; set; }
    internal Func<string, bool>? AllowsSourceFunction { get; set; }
    internal Func<string, IReadOnlyList<object>, bool>? AllowsDatabaseMember { get; set; }
    /// <summary>
    /// Defaults to true. When cleared, both the bindb global and every member of the wrapped
    /// database object are refused.
    /// </summary>
    internal bool SourceDatabaseAllowed { get; set; } = true;
    internal bool ReferenceImportAvailable { get; set; }
    internal bool ListBannerAvailable { get; set; }
    internal Func<Task>? QueuePlannerReminders { get; set; }
    internal Func<string, bool>? InputFileExists
    {
        get => _database.InputFileExists;
        set => _database.InputFileExists = value;
    }
    internal Func<string, byte[]>? ReadInputFile
    {
        get => _database.ReadInputFile;
        set => _database.ReadInputFile = value;
    }
    /// <summary>
    /// These three binders only replace readers on the selection tree; they do not reset native-key
    /// state, unlike the NavigationItem overload of BindSelectionProjection.
    /// </summary>
    internal void BindSelectionProjection(Func<string, IReadOnlyDictionary<string, string>> read) => _selectionTree.ReadProjection = read;
    internal void BindSelectionCells(Func<string, object, object?> read) => _selectionTree.ReadCell = read;
    internal void BindFirstListRow(Func<SourceListSelectionTree.FirstRow?> read) => _selectionTree.ReadFirstRow = read;
    /// <summary>
    /// Without native keys this joins the raw IDs, so IDs 5 and 9 give "5;9". With native keys it
    /// maps each selection key to its native value in selection-key order, so keys k1 and k2 with
    /// values A7 and B2 give "A7;B2".
    /// </summary>
    internal string NativeSelectionCsv()
    {
        if (_nativeSelectionKeys is null) return string.Join(';', _ids);
        var keys = ReadNativeSelectionKeys();
        return string.Join(';', _selectionKeys.Select(id => keys[id]));
    }

    /// <summary>
    /// Invokes the key factory at most once per snapshot and caches the result. A missing factory
    /// raises a 409 because a native key was expected but the list definition no longer provides
    /// one.
    /// </summary>
    private IReadOnlyDictionary<string, string> ReadNativeSelectionKeys() =>
        _nativeSelectionSnapshot ??= (_nativeSelectionKeys
            ?? throw new ApiException(409, "list_identity_changed", "Zmieniono definicję klucza zaznaczonej listy.")).Invoke();
    internal void PopulateSourceVariables() => _database.PopulateSourceVariables();
    internal void RestrictWrites(Action<string> validate) => _database.RestrictWrites(validate);

    /// <summary>Runs a source-list host call inside the database host's operation guard.</summary>
    internal object GuardSourceOperation(Func<object> action) => _database.DatabaseOperation(action);
    internal void BindImageImport(SourceImageImport import) => _database.ImageImport = import;
    /// <summary>
    /// Wraps the copy delegate so that a successful copy marks a write on the shared effects. If
    /// the copy throws, no write is recorded.
    /// </summary>
    internal void BindCopies(Func<string, string, long> copy) => _database.CopyRecord = (table, id) =>
    {
        var copied = copy(table, id);
        _effects.MarkWrite();
        return copied;
    };
    internal SourceScriptWritePolicy? ScriptWrites { get; set; }
    /// <summary>
    /// True after any write marked on the database effects or recorded by the script write policy.
    /// Dialog calls check it and refuse to open a file or directory dialog after a write.
    /// </summary>
    internal bool Wrote => _effects.HasWrites || (ScriptWrites?.HasWrites ?? false);
    internal Action<NavigationInput, int>? ObserveInput { get; set; }
    /// <summary>
    /// Read through the database host on every access, so it follows whatever effects object the
    /// database host holds after a rebind.
    /// </summary>
    private SourceOperationEffects _effects => _database.Effects;
    internal SourceSelectedRowsWritePolicy? SelectedWrites { get; set; }
    /// <summary>
    /// Both pickers receive Answer as a callback, so their questions use the same answer list and
    /// staged reply as the rest of the host.
    /// </summary>
    internal Func<IReadOnlyList<object>, Func<NavigationInput, string?>, string?>? AssignmentPicker { get; set; }
    internal Func<IReadOnlyList<object>, bool, Func<NavigationInput, string?>, object?>? SourceSelection { get; set; }
    internal Func<IReadOnlyList<object>, object?>? DocumentMargin { get; set; }
    internal void BindWriteTransform(Func<string, string>? transform) => _database.WriteTransform = transform;
    internal void BindPrivateListDraft(string table, string field, long relation) => _database.BindPrivateListDraft(table, field, relation);
    internal object ExecuteDocumentSql(string sql) => _database.Execute(sql);
    internal Func<string?>? ReadSelectedGroups { get; set; }
    /// <summary>
    /// Set by RefreshAllTables and RefreshActiveTable and never cleared here, so the caller reads
    /// it once after the script finishes.
    /// </summary>
    public bool Refresh { get; private set; }

    /// <summary>
    /// Copies the per-evaluation bindings from a newly built host while this host keeps its own
    /// answer position and pending reply. The group cache and the last-modified request are reset.
    /// ReadIdentity is rebuilt as a closure over this host, so it reads the copied key factory and
    /// snapshot.
    /// </summary>
    internal void Rebind(NavigationPascalHost next)
    {
        _database.Rebind(next._database);
        _license = next._license;
        ReadSelectedGroups = next.ReadSelectedGroups;
        _selectedGroups = null;
        LastModifiedSelectionRequested = false;
        _selectionTree.ReadCell = next._selectionTree.ReadCell;
        _selectionTree.ReadPhysicalId = next._selectionTree.ReadPhysicalId;
        _selectedFieldValues = next._selectedFieldValues;
        _nativeSelectionKeys = next._nativeSelectionKeys;
        _nativeSelectionSnapshot = next._nativeSelectionSnapshot;
        _nativeSelectionField = next._nativeSelectionField;
        _selectionTree.ReadIdentity = _nativeSelectionKeys is null ? null : key => ReadNativeSelectionKeys()[key];
    }

    /// <summary>Binds a child dialog once while its native source bodies are still evaluating. The parent dialog
    /// remains responsible for rendering this child's input and eventual form returns afterwards.</summary>
    internal void RebindInput(NavigationPascalHost next)
    {
        // The supplied source rows must match exactly; otherwise the waiting dialog would be
        // answered against a different selection.
        if (!SourceListRow.Same(_sourceRows, next._sourceRows)) throw IdentityChanged();
        // Identity is checked only once native keys have actually been read. The key field, the ID
        // list and every key/value pair must be unchanged. For example, a snapshot {k1:"A7"}
        // against a current value {k1:"A8"} throws IdentityChanged.
        if (_nativeSelectionSnapshot is { } snapshot)
        {
            if (next._nativeSelectionKeys is null || _nativeSelectionField != next._nativeSelectionField
                || !_ids.SequenceEqual(next._ids)) throw IdentityChanged();
            var current = next.ReadNativeSelectionKeys();
            if (snapshot.Count != current.Count || snapshot.Any(pair =>
                    current.GetValueOrDefault(pair.Key) != pair.Value)) throw IdentityChanged();
        }
        // Rebind runs before the profile check below, so a profile mismatch throws after the
        // shared bindings have already been replaced.
        Rebind(next);
        _selectionTree.ReadFirstRow = next._selectionTree.ReadFirstRow;
        // Specialized list profiles wrap the shared database host. Keep the outer readable/writable
        // profile synchronized so nested dialogs cannot relax a read-only list or enforce the wrong one.
        if (_specialWritePolicy != next._specialWritePolicy)
            throw new ApiException(409, "list_input_profile_changed", "Zmienił się profil zapisu źródłowej listy.");
        if (_specialWritePolicy) _database.RebindListPolicy(next._database);
        // Copies every binding a nested dialog may use, including buffers, printing, write
        // policies, pickers, parent form, function and member policies, and form openers. This
        // keeps the retried body seeing the same environment as the host that asked the question.
        Buffers = next.Buffers;
        Printing = next.Printing;
        SelectedWrites = next.SelectedWrites;
        _reportList = next._reportList;
        AssignmentPicker = next.AssignmentPicker;
        SourceSelection = next.SourceSelection;
        ScriptWrites = next.ScriptWrites;
        _database.MenuColumnRepair = next._database.MenuColumnRepair;
        ParentControls = next.ParentControls;
        AllowsSourceFunction = next.AllowsSourceFunction;
        AllowsDatabaseMember = next.AllowsDatabaseMember;
        SourceDatabaseAllowed = next.SourceDatabaseAllowed;
        ReferenceImportAvailable = next.ReferenceImportAvailable;
        _database.WriteTransform = next._database.WriteTransform;
        _database.OptionalInsertColumn = next._database.OptionalInsertColumn;
        _selectionTree.ReadProjection = next._selectionTree.ReadProjection;
        OpenRecordForm = next.OpenRecordForm;
        OpenVirtualForm = next.OpenVirtualForm;
        DocumentMargin = next.DocumentMargin;
        // Re-wraps the next host's copy delegate instead of reusing it, so a copy marks writes
        // through this host's database effects.
        var nextCopy = next._database.CopyRecord;
        _database.CopyRecord = nextCopy is null ? null : (table, id) =>
        {
            var copied = nextCopy(table, id);
            _effects.MarkWrite();
            return copied;
        };
        // Re-targets settings questions at this host's Answer, because the binding made by the
        // next host's constructor points at that host.
        BindSettingsInput();
    }

    private static ApiException IdentityChanged() =>
        new(409, "list_identity_changed", "Klucz fieldid zaznaczonego rekordu zmienił się podczas oczekiwania. Odśwież listę i uruchom opcję ponownie.");

    /// <summary>Stages exactly one source-owned child input reply. It is consumed by the retained Pascal body during its
    /// retry; stale or copied child state cannot change the parent dialog.</summary>
    internal void StageInputReply(NavigationInput input, string? answer)
    {
        if (_flowReply is not null) throw new ApiException(409, "list_input_flow_state", "Poprzednia odpowiedź nie została odebrana.");
        _flowReply = (input, answer);
    }

    internal void RequireSettingsAccess() => _database.RequireSettingsAccess();
    internal string SourceModule { set => _database.SourceModule = value; }
    /// <summary>
    /// A settings question defaults to the value basic when it has none and has no options. A null
    /// answer becomes an empty string for the database host.
    /// </summary>
    private void BindSettingsInput() => _database.SettingsAnswer = question => Answer(
        new NavigationInput(question.Caption, question.Text, question.DefaultValue ?? "basic",
            [])
        { Kind = "settings" }) ?? "";
    public SourceRuntimeBuffers Buffers { get; set; } = new();

    /// <summary>
    /// When writeValidator is null, the database host validates writes with ValidateWrite, which
    /// permits only narrow selected-row updates. maximumSourceRows must lie between 1 and 5000 and
    /// caps the copied source rows.
    /// </summary>
    public NavigationPascalHost(
        PascalExecutionContext context,
        DbConnection connection,
        DbTransaction transaction,
        ConnectionInfo info,
        IReadOnlyList<string> ids,
        bool write,
        CancellationToken ct,
        IReadOnlyList<string>? answers = null,
        Action<string>? writeValidator = null,
        IConfiguration? configuration = null,
        LicenseStatus? license = null,
        Func<string, string>? readTransform = null,
        SourceCepikClient? cepik = null,
        SourceRegistryClient? registry = null,
        IReadOnlyList<SourceListRow>? sourceRows = null,
        int maximumSourceRows = 200)
    {
        _specialWritePolicy = writeValidator is not null;
        if (maximumSourceRows is < 1 or > 5000) throw new ArgumentOutOfRangeException(nameof(maximumSourceRows));
        _context = context;
        _ids = ids.ToArray();
        // SourceListRow.Copy receives the copied IDs, so the source rows are copied against the
        // same ID set the host uses everywhere else.
        _sourceRows = sourceRows is null ? null : SourceListRow.Copy(sourceRows, _ids, maximumSourceRows);
        _selectionKeys = _sourceRows?.Select(row => row.Key).ToArray() ?? _ids;
        _selectionTree = new(_selectionKeys);
        _answers = answers ?? [];
        _license = license;
        // The database host is created before the ListDatabase wrapper because the wrapper reads
        // it through this host on every call.
        _database = new(connection, transaction, info, context, write, ct, null, writeValidator ?? ValidateWrite, readTransform);
        _listDatabase = new(this);
        // Requires a thread collector on the database host; an invoice parent set through
        // ParentControls supplies one.
        _database.RequireThreadCollector = true;
        _database.Cepik = cepik ?? SourceCepikClient.Shared;
        _database.Registry = registry ?? SourceRegistryClient.Shared;
        _database.ThumbnailConfiguration = configuration;
        _database.ProgramInfo = PascalProgramInfo.FromConfiguration(configuration, license);
        _database.BindModuleAvailability(configuration, license);
        BindSettingsInput();
    }

    /// <summary>
    /// Starts from the invoice form capabilities and overrides or adds list-specific function
    /// signatures. Each entry gives a return type and minimum and maximum argument counts; for
    /// example, MyInputBox accepts 3 to 6 arguments and ShowTableTSL exactly 6.
    /// </summary>
    private static PascalHostCapabilities BuildCapabilities()
    {
        var c = InvoiceFormPascalHost.Capabilities;
        var functions = new Dictionary<string, PascalHostFunctionSignature>(c.Functions, StringComparer.OrdinalIgnoreCase)
        {
            ["GetSelectedID"] = new("string", 0, 1, PropagatesHostNull: true),
            ["RefreshActiveTable"] = new("void", 0, 1, PropagatesHostNull: true),
            ["smel"] = new("void", 1, 2, PropagatesHostNull: true),
            ["GetSelectedGroups"] = new("string", 0, int.MaxValue, PropagatesHostNull: true),
            ["ImportujKursy"] = new("string", 0, 0, PropagatesHostNull: true) { NativeFirst = false },
            ["MyInputBox"] = new("string", 3, 6, PropagatesHostNull: true),
            ["ShowTableTSL"] = new("TStringList", 6, 6, PropagatesHostNull: true),
            ["ActiveTableVTS"] = new("TVirtualStringTree", 0, 0, PropagatesHostNull: true),
            ["VTSGetNodeData"] = new("Pointer", 2, 2, PropagatesHostNull: true),
            ["GetPVirtualNodeText"] = new("string", 2, 2, PropagatesHostNull: true),
            ["ShowAllegroAuction"] = new("void", 1, 1, PropagatesHostNull: true),
            ["VTSGetRecord"] = new("string", 2, 2, PropagatesHostNull: true),
            ["VTSGetNodeCSV"] = new("string", 2, 2, PropagatesHostNull: true),
            ["GetPVirtualNode"] = new("string", 1, 1, PropagatesHostNull: true),
            ["ifcloud"] = new("integer", 0, 0, PropagatesHostNull: true),
            ["YearOf"] = new("integer", 1, 1, PropagatesHostNull: true),
            ["MonthOf"] = new("integer", 1, 1, PropagatesHostNull: true),
            ["DaysInAMonth"] = new("integer", 2, 2, PropagatesHostNull: true),
            ["ActiveTableName"] = new("string", 0, 0, PropagatesHostNull: true),
            ["InputBox"] = new("string", 3, 3, PropagatesHostNull: true)
        };
        // These five functions are removed from the inherited set, so the signature table no
        // longer declares them for list scripts.
        foreach (var name in new[] { "ApplicationClose", "BinPOpen", "PobierzWage", "crugetconfig", "cruWithdraw" })
            functions.Remove(name);
        // The navigation host exposes every printing wrapper as well.
        foreach (var entry in SourcePrintHost.Functions) functions.TryAdd(entry.Key, entry.Value);
        var globals = new Dictionary<string, string>(c.Globals, StringComparer.OrdinalIgnoreCase)
        {
            ["MB_OKCANCEL"] = "integer",
            ["MB_OK"] = "integer"
        };
        // The tree and node types are declared as host objects; PVirtualNode and Pointer share an
        // opaque contract, so scripts can only pass them back to host calls.
        var objects = new Dictionary<string, PascalHostObjectSignature>(c.Objects, StringComparer.OrdinalIgnoreCase)
        {
            ["TVirtualStringTree"] = SourceListSelectionTree.TreeContract,
            ["PVirtualNode"] = SourceListSelectionTree.OpaqueContract,
            ["Pointer"] = SourceListSelectionTree.OpaqueContract
        };
        SourceHostContracts.Bind(functions);
        // Host calls and source call validation are deferred, so an unknown call fails at runtime
        // through Unsupported rather than when the script is checked.
        return new()
        {
            Functions = functions,
            Objects = objects,
            Globals = globals,
            ValueTypeAliases = c.ValueTypeAliases,
            DeferUnsupportedHostCalls = true,
            DeferSourceCallValidation = true,
            UseOleVariantOperators = true,
            UseTypedExceptionHandlers = true,
            UseNativeNilConversions = true,
            UseNativeLocalParameterShadowing = true,
            UseNativeVariantParameters = true,
            UseNativeGlobalLookup = true,
            UseNativeObjectAssignments = true,
            UseNativeRoutineLookup = c.UseNativeRoutineLookup,
            UseNativeLiteralSourceReferences = c.UseNativeLiteralSourceReferences,
            UseNativeDesktopBranches = true
        };
    }

    /// <summary>
    /// Computed once when the type is first used and shared by every instance.
    /// </summary>
    public static PascalHostCapabilities Capabilities { get; } = BuildCapabilities();

    /// <summary>
    /// Names are matched case-insensitively by lower-casing them. Message-box constants are
    /// returned as decimals, matching the numeric type used elsewhere. An unknown name goes to the
    /// parent form host and throws when there is no parent or the parent returns null.
    /// </summary>
    public object? GetGlobal(string name) => name.ToLowerInvariant() switch
    {
        "bindb" when SourceDatabaseAllowed => _listDatabase,
        "bindb" => throw Unsupported("database before list dialog"),
        "activehometablename" => _context.TableName,
        "activerecordformtablename" when ParentControls is not null => ParentControls.GetGlobal(name),
        "mb_ok" => 0m,
        "mb_okcancel" => 1m,
        "mb_yesno" => 4m,
        "mb_iconquestion" => 32m,
        "mb_iconerror" => 16m,
        "mb_iconexclamation" => 48m,
        "mb_iconasterisk" => 64m,
        "ofallowmultiselect" => 6m,
        _ => ParentControls?.GetGlobal(name) ?? throw Unsupported(name)
    };
    public bool TryInvokeAsync(string name, IReadOnlyList<object?> args, out ValueTask<object?> result)
    {
        // The function policy applies before any async handler, so a refused name never reaches
        // printing or the database.
        if (AllowsSourceFunction?.Invoke(name) == false)
            throw Unsupported("list dialog effect: " + name);
        // Planner reminders are queued only for this exact call: the named e-mail function called
        // from foninitialize in zadania_list.pas with the arguments dk_planner, autoemail and 0.
        // Any other argument set falls through to the normal handlers.
        if (QueuePlannerReminders is { } queuePlannerReminders
            && name.Equals("fwyslijEmailSi", StringComparison.OrdinalIgnoreCase)
            && _context.ActiveHostCallSite is { Routine: "foninitialize", SourcePath: var source }
            && string.Equals(Path.GetFileName(source), "zadania_list.pas", StringComparison.OrdinalIgnoreCase)
            && args.Count == 3
            && PascalDatabaseHost.Text(args[0]) == "dk_planner"
            && PascalDatabaseHost.Text(args[1]) == "autoemail"
            && PascalDatabaseHost.Text(args[2]) == "0")
        {
            result = QueuePlannerRemindersAsync(queuePlannerReminders);
            return true;
        }
        // Printing is tried before the database host, so a print wrapper wins over a database
        // function with the same name.
        if (Printing?.TryInvokeAsync(name, args, out result) == true)
            return true;
        return _database.TryInvokeAsync(name, args, out result);
    }

    /// <summary>
    /// Awaits the queued reminders and returns an empty string to the script instead of performing
    /// the call it intercepted.
    /// </summary>
    private static async ValueTask<object?> QueuePlannerRemindersAsync(Func<Task> queue)
    {
        await queue();
        return "";
    }

    /// <summary>
    /// Dispatch order matters: the margin rebuild, then the policy check, then clipboard and key
    /// emission, pure helpers, XML objects, indicators, printing, database globals, the switch, and
    /// finally the parent form host.
    /// </summary>
    public object? Invoke(string name, IReadOnlyList<object?> args)
    {
        // The margin rebuild is answered before the function policy check, so AllowsSourceFunction
        // is not consulted for it when DocumentMargin is bound.
        if (name.Equals("Fnc_odbuduj_narzut2", StringComparison.OrdinalIgnoreCase) && DocumentMargin is { } renewMargin) return renewMargin(args);
        if (AllowsSourceFunction?.Invoke(name) == false)
            throw Unsupported("list dialog effect: " + name);
        if (name.Equals("Clipboard", StringComparison.OrdinalIgnoreCase)) return SourceClipboard.Write(_context, args);
        if (name.Equals("GenerateKey", StringComparison.OrdinalIgnoreCase)) return SourceConnectionKey.Emit(_context, args);
        // Returns the fallback only when the argument index is past the end; a present null
        // argument becomes an empty string.
        string String(int index = 0, string fallback = "") => index < args.Count
            ? Convert.ToString(args[index], CultureInfo.InvariantCulture) ?? ""
            : fallback;
        // Accepts a comma as the decimal separator, so "12,5" parses as 12.5 using invariant
        // rules.
        decimal Num(int index) => decimal.Parse(String(index).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
        if (PascalPureHostFunctions.TryInvoke(name, args, out var pure)) return pure;
        if (PascalXmlObjects.TryCreate(_context, name, args, out var xmlObject)) return xmlObject;
        if (SourceIndicators.TryInvoke(_context, name, args, out var indicator)) return indicator;
        if (Printing is not null && SourcePrintHost.Functions.ContainsKey(name))
            // Nested list forms create their own report instances and must not inherit the
            // parent list form's report, printer or export state.
            return Printing.Invoke(name, args);
        // The database host answers its own globals. Only mailBlackList among them is treated as a
        // write here.
        if (_database.TryInvokeGlobal(name, args, out var database))
        {
            if (name.Equals("mailBlackList", StringComparison.OrdinalIgnoreCase)) _effects.MarkWrite();
            return database;
        }
        // Each case receives the raw argument list. Cases that read args[0] or args[1] directly
        // assume the caller passed at least that many arguments.
        switch (name.ToLowerInvariant())
        {
            // Requires the reference import receiver and no arguments. It first raises the
            // settings question on the database host, then asks a reference-data input; the answer
            // is not returned, and the script gets an empty string.
            case "importujkursy":
            {
                if (!ReferenceImportAvailable) throw Unsupported("ImportujKursy transactional receiver");
                if (args.Count != 0) throw Unsupported("ImportujKursy arguments");
                _database.SettingsQuestion(args);
                Answer(new("Import kursów", "", "", []) { Kind = "reference-data" });
                return "";
            }
            case "calljs":
                return SourceScannerCalls.Emit(_context, args);
            case "smel":
                if (!ListBannerAvailable) throw Unsupported("smel wymaga otwartego widoku listy.");
                // Banner text is limited to 32768 characters, and at most eight banners may exist
                // in the context. The optional second argument picks the colour, so "OK" becomes
                // success, "danger" stays danger, and any unknown word becomes info.
                if (args.Count is < 1 or > 2 || String().Length > 32768)
                    throw new ApiException(422, "list_banner_arguments", "Komunikat listy smel wymaga treści do 32768 znaków i opcjonalnego koloru.");
                if (_context.Messages.Count(message => message.Kind == "list-banner") >= 8)
                    throw new ApiException(422, "list_banner_limit", "Skrypt przekroczył limit komunikatów listy.");
                var aspect = String(1, "info").Trim().ToLowerInvariant() switch
                {
                    "error" or "danger" => "danger",
                    "ok" or "success" => "success",
                    "warning" => "warning",
                    _ => "info"
                };
                _context.Messages.Add(new("list-banner", String(), Color: aspect));
                return PascalNil.Instance;
            case "getselectedgroups":
                // The groups are read once per host, and later calls return the cached string
                // until Rebind clears it.
                return _selectedGroups ??= ReadSelectedGroups?.Invoke() ?? "";
            case "getsetcaption":
                return "";
            case "selectlastmodified":
                // Only an invoice parent can record the request; the flag accumulates with OR, so
                // one successful request keeps it set. Any other bound parent is refused, and no
                // parent makes this a no-op.
                if (ParentControls is InvoiceFormPascalHost invoice)
                {
                    LastModifiedSelectionRequested |= invoice.RequestLastModified(_context);
                }
                else if (ParentControls is not null)
                {
                    throw Unsupported("SelectLastModified bound parent form");
                }
                return PascalNil.Instance;
            case "selectdir" or "selectdirectory":
                // Folder questions are refused after a write, so a retried evaluation cannot
                // re-ask them after a change. An unanswered question yields an empty string.
                if (Wrote) throw Unsupported("directory dialog after a list write");
                return Answer(new("Wybierz folder", "Wybierz folder", "", []) { Kind = "directory" }) is { } folder
                    ? SourceDirectoryDialog.PathValue(folder)
                    : "";
            case "selectfile":
                // The dialog callback uses the first two arguments as caption and text, and
                // returns the literal #2 when no answer is given. File existence is checked
                // through the bound input-file probe.
                return SourceFileDialog.Select(new(args => {
                    if (Wrote) throw Unsupported("file dialog after a list write");
                    return Answer(new(Convert.ToString(args[0])!, Convert.ToString(args[1])!, "", []) { Kind = "file" }) ?? "#2";
                }, path => InputFileExists?.Invoke(path) == true, false), args);
            // Unlike SelectFile, the dialog kind comes from the fifth argument, and the dialog
            // object is returned to the script instead of being run immediately.
            case "getopendialog":
                return new SourceFileDialog(args => {
                    if (Wrote) throw Unsupported("file dialog after a list write");
                    return Answer(new(Convert.ToString(args[0])!, Convert.ToString(args[1])!, "", []) { Kind = Convert.ToString(args[4])! }) ?? "#2";
                }, path => InputFileExists?.Invoke(path) == true, false);
            // A save dialog reports every path as not existing and passes true as its last flag.
            // The third argument becomes the default value.
            case "getsavedialog":
                return new SourceFileDialog(args => {
                    if (Wrote) throw Unsupported("file dialog after a list write");
                    return Answer(new(Convert.ToString(args[0])!, Convert.ToString(args[1])!, Convert.ToString(args[2])!, []) { Kind = "text" }) ?? "#2";
                }, _ => false, true);
            case "activetablevts":
                // The script sees the selection tree itself, and the node functions below read the
                // same tree, so their answers follow its bound readers.
                return _selectionTree;
            case "vtsgetnodedata":
                return _selectionTree.NodeData(args[0], args[1]);
            case "vtsgetnodecsv" or "vtsgetrecord":
                return _selectionTree.Record(args[0], args[1]);
            case "getpvirtualnode":
                // PVirtualNode is an opaque node handle accepted and stored by the bound node function.
                return _selectionTree.DataRecord(args[0]);
            case "getpvirtualnodetext":
                return _selectionTree.Cell(args[0], args[1]);
            case "showallegroauction":
                // Requires exactly one argument and a bound offer-display callback; the argument
                // is converted to text before it is handed over.
                if (args.Count != 1 || ShowAllegroOffer is null)
                    throw Unsupported("ShowAllegroAuction poza źródłową listą Allegro");
                ShowAllegroOffer(PascalDatabaseHost.Text(args[0]));
                return PascalNil.Instance;
            case "googlecalendardeleteitem":
                return DeleteGoogleCalendarItem?.Invoke(args) ?? throw Unsupported("GoogleCalendarDeleteItem outside task deletion");
            // The guard calls the parent host, so FindField reaches the parent only once; a null
            // result falls to the next case and throws.
            case "findfield" when ParentControls?.Invoke(name, args) is { } own:
                return own;
            case "findfield":
                throw Unsupported("FindField without a bound parent form");
            // These parent-form calls return neutral defaults when no parent is bound: nil, an
            // empty string, false or 0, except SetGetFormChange, which throws.
            case "getvalue":
                return ParentControls?.Invoke(name, args) ?? PascalNil.Instance;
            case "setvalue":
                return ParentControls?.Invoke(name, args) ?? (object)"";
            case "setgetformchange":
                return ParentControls?.Invoke(name, args) ?? throw Unsupported("SetGetFormChange without a bound record form");
            case "getformchange":
                return ParentControls?.Invoke(name, args) ?? false;
            case "saveform":
                return ParentControls?.Invoke(name, args) ?? 0m;
            case "printpreviewclose":
                // The preview is closed on the print host first, and the close request is emitted
                // only when no parent handles the call.
                Printing?.ClosePreview();
                return ParentControls?.Invoke(name, args) ?? SourcePrintPreviewClose.Request(_context);
            case "getformid":
                // A record form yields its source ID as a number. Without one, the negated login
                // user ID is returned, so source ID 0 with user 17 gives -17.
                var id = SourceNavigationFormIdentity.SourceId(_context.RecordId, _context);
                return id != "0"
                    ? decimal.Parse(id, CultureInfo.InvariantCulture)
                    : -decimal.Parse(_context.LoginIdentity?.UserId ?? "0", CultureInfo.InvariantCulture);
            case "serialtype":
                // Requires a usable license; the edition is returned as a decimal.
                if (_license is not { CanUse: true }) throw Unsupported("SerialType license context");
                return (decimal)_license.EffectiveEdition;
            case "korektacs2d":
                // A missing second argument, or -1, means the decimal count comes from the
                // DokladnoscKwot option, and an unparsable option gives -1. Zero decimals also
                // passes the locale's currency decimals to the formatter.
                var decimalsText = String(1, "-1");
                if (decimalsText == "-1") decimalsText = _database.GetOptions("DokladnoscKwot", "-1");
                int decimals = int.TryParse(decimalsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedDecimals) ? parsedDecimals : -1;
                return PascalInvoiceNumbers.MoneyNumber(String(), decimals, decimals == 0 ? PascalNativeLocale.GetCurrencyDecimals() : null);
            case "getba":
                // Named and numbered buffers live in Buffers, which RebindInput shares with the
                // next host, so values survive a dialog round trip.
                return Buffers.GetNamed(String());
            case "setba":
                Buffers.SetNamed(String(), String(1));
                return 0m;
            case "getbuffer":
                return Buffers.Get(Convert.ToInt32(args[0], CultureInfo.InvariantCulture));
            case "setbuffer":
                // SetBuffer takes the value first and the slot number second; slot 0 is used when
                // the number is omitted.
                Buffers.Set(args.Count > 1 ? Convert.ToInt32(args[1], CultureInfo.InvariantCulture) : 0, String());
                return 0m;
            case "openform":
                // A virtual form opener wins. Otherwise any form except dk_send_sms goes to the
                // record form opener.
                if (OpenVirtualForm is not null) return OpenVirtualForm(args);
                if (String() != "dk_send_sms" && OpenRecordForm is not null) return OpenRecordForm(args);
                // Only a clean SMS hand-off with empty second, third and trailing arguments,
                // before any write, becomes a NavigationOpenRequired carrying the form name and
                // fourth argument. Every other shape is refused.
                if (!Wrote && String() == "dk_send_sms" && String(1) == ""
                    && String(2) == "" && args.Skip(4).All(a => Convert.ToString(a, CultureInfo.InvariantCulture) == ""))
                    throw new NavigationOpenRequired(String(), String(3));
                throw Unsupported("OpenForm list terminal handoff");
            case "openformmodal" or "openmodal":
                return OpenRecordForm?.Invoke(args) ?? throw Unsupported("OpenModal source list context");
            case "incmin":
                // An unparsable minute count adds nothing, so IncMin(t, "x") returns t formatted
                // as yyyy-mm-dd hh:nn:ss.
                int minutes = int.TryParse(String(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedMinutes)
                    ? parsedMinutes
                    : 0;
                var moment = PascalDates.Convert(args[0]);
                return PascalDateFormatting.Format("yyyy-mm-dd hh:nn:ss", moment.AddMinutes(minutes));
            case "strtodatedef" or "strtodatetimedef":
                return PascalDates.ConvertOrDefault(args[0], args[1]);
            case "datetimetostr":
                return PascalDateFormatting.Format("yyyy-mm-dd hh:nn:ss", PascalDates.NativeArgument(args[0]));
            case "encodedate":
                // Year, month and day are truncated from decimals; an invalid date such as month
                // 13 throws from the DateTime constructor.
                return new DateTime((int)Convert.ToDecimal(args[0], CultureInfo.InvariantCulture),
                    (int)Convert.ToDecimal(args[1], CultureInfo.InvariantCulture),
                    (int)Convert.ToDecimal(args[2], CultureInfo.InvariantCulture));
            case "yearof":
                return (decimal)PascalDates.Convert(PascalDates.NativeArgument(args[0])).Year;
            case "monthof":
                return (decimal)PascalDates.Convert(PascalDates.NativeArgument(args[0])).Month;
            case "daysinamonth":
                return (decimal)DateTime.DaysInMonth((int)Convert.ToDecimal(args[0], CultureInfo.InvariantCulture),
                    (int)Convert.ToDecimal(args[1], CultureInfo.InvariantCulture));
            case "copy":
                var text = String();
                // Implements Pascal Copy with a 1-based start. Copy("abcdef", 2, 3) gives index 1
                // and length 3, so "bcd". A start past the end gives an empty string, and the
                // length is clipped to the remaining text.
                int index = Math.Max(0, (int)Convert.ToDecimal(args[1], CultureInfo.InvariantCulture) - 1);
                int length = Math.Max(0, (int)Convert.ToDecimal(args[2], CultureInfo.InvariantCulture));
                return index < text.Length ? text.Substring(index, Math.Min(length, text.Length - index)) : "";
            case "strtoint":
                return (decimal)PascalNumbers.StrToInt(String());
            case "strtofloat":
                return PascalNumbers.StrToFloat(String());
            // Returns the UTF-16 code of the first character, so "A" gives 65. An empty string is
            // refused by the next case.
            case "mord" when String().Length > 0:
                return (decimal)String()[0];
            case "mord":
                throw Unsupported("mOrd empty string");
            case "abs":
                return Math.Abs(Num(0));
            case "assigned":
                // Only the PascalNil marker counts as unassigned; any other value, including an
                // empty string, is assigned.
                return args[0] is not PascalNil;
            case "date":
            {
                // Uses the context's local clock, not the server clock, so Date and Now follow the
                // user's time zone.
                var day = _context.LocalNow().Date;
                return day;
            }
            case "now":
                return _context.LocalNow();
            case "strtodatetime":
                // A DateTime argument is passed through unchanged; text is parsed with invariant
                // culture.
                return args[0] is DateTime existingDateTime ? existingDateTime : DateTime.Parse(String(), CultureInfo.InvariantCulture);
            case "strtodate":
                return (args[0] is DateTime existingDate ? existingDate : DateTime.Parse(String(), CultureInfo.InvariantCulture)).Date;
            case "incday":
                // The day count defaults to 1 and may be fractional because it goes through Num.
                return PascalDates.Convert(PascalDates.NativeArgument(args[0])).AddDays(args.Count > 1 ? (double)Num(1) : 1);
            case "formatfloat":
                // The format string is a .NET numeric format applied with invariant culture.
                var amount = Num(1);
                return amount.ToString(String(), CultureInfo.InvariantCulture);
            case "formatdatetime":
                return PascalDateFormatting.Format(String(), PascalDates.NativeArgument(args[1]));
            case "activetablename":
                return _context.TableName;
            case "getselectedid":
                // Lookup order: the bound field reader, then native keys for requests that name
                // the key itself or no real column, then a database read of the requested field
                // for the selected IDs. The field defaults to id.
                if (_selectedFieldValues is not null) return _selectedFieldValues(String(0, "id"));
                if (_nativeSelectionKeys is not null)
                {
                    string requested = String(0, "id");
                    // A valid identifier that is not a column of the current table is treated as a
                    // native key name, so it returns the native CSV instead of failing in SQL.
                    if (requested.Length == 0 || requested.Equals("id", StringComparison.OrdinalIgnoreCase)
                        || requested.Equals(_nativeSelectionField, StringComparison.OrdinalIgnoreCase)
                        || (FormCatalog.ValidIdentifier(requested) && !_database.Columns(_context.TableName).ContainsKey(requested)))
                        return NativeSelectionCsv();
                }
                return _database.SelectedValues(_context.TableName, _ids, String(0, "id"));
            case "ifcloud":
                return 0m;
            case "developermode":
                // The license decides when present; otherwise the context flag list:developer must
                // be present, and its absence is refused.
                if (_license is not null) return _license.Developer;
                if (_context.HostValues.TryGetValue("list:developer", out var developer)) return developer == "true";
                throw Unsupported("DeveloperMode(context)");
            case "tstringlist.create":
                return new PascalStringList();
            case "loginuserid":
                return _context.LoginIdentity?.UserId ?? throw Unsupported(name);
            case "loginuserstatus":
            {
                // UserId only accepts a positive integer, so the concatenated SQL holds digits
                // alone. A status that is not an integer is refused.
                string userId = UserId();
                string raw = _database.Scalar("SELECT status FROM dk_users WHERE id=" + userId, "-1", 0);
                if (!decimal.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var status)) throw Unsupported("LoginUserStatus");
                return status;
            }
            case "firmainfo":
                return _database.ReadInfo("dk_company", String(), null);
            case "userinfo":
                return _database.ReadInfo("dk_users", String(), UserId());
            case "ifczk":
                var permissions = _database.ReadInfo("dk_users", "opc_czk", UserId());
                return NavigationConditions.PermissionOptionEnabled(permissions);
            case "loginuseroddzial":
                return _context.LoginIdentity?.BranchId ?? "";
            case "gensymbol":
                // The symbol functions share NumberIdentity or Buffers, so the preview, increment
                // and current values reflect buffer state kept across dialogs.
                return LegacyPascalSymbols.Generate(_context, NumberIdentity(), args);
            case "getsymbolnext":
                return LegacyPascalSymbols.Preview(_database, _context, NumberIdentity(), args, Buffers);
            case "incsymbolnext":
                return LegacyPascalSymbols.Increment(_database, _context, args, Buffers);
            case "decsymbolnext":
                return LegacyPascalSymbols.Decrement(_database, _context, args, Buffers);
            case "getsymbolcurrent":
                return LegacyPascalSymbols.Current(_database, _context, args, Buffers);
            case "getsymbollast":
                return LegacyPascalSymbols.Last(_database, _context, NumberIdentity(), args, Buffers);
            case "loginusernazwa":
                // Returns the trimmed first and last name, or the login when both are empty. The
                // row is freed in finally even when the user is missing.
                var userRow = _database.Query("SELECT imie,nazwisko,login FROM dk_users WHERE id=" + UserId(), 1, 0);
                try { if (userRow.End) throw Unsupported(name); var full = (userRow.Cell(0) + " " + userRow.Cell(1)).Trim(); return full.Length == 0 ? userRow.Cell(2) : full; }
                finally { userRow.InvokeMember("Free", Array.Empty<object?>()); }
            case "refreshalltablesnomodal":
                // An invoice parent supplies the table to refresh, and no parent emits a refresh
                // for every table. Other parent kinds are refused.
                if (ParentControls is InvoiceFormPascalHost parentForm)
                    SourceNoModalRefresh.Emit(_context, parentForm.RefreshNoModal());
                else if (ParentControls is null)
                    SourceNoModalRefresh.Emit(_context, table: null);
                else throw Unsupported("RefreshAllTablesNoModal bound form context");
                return PascalNil.Instance;
            case "runviewattachment":
                throw Unsupported("RunViewAttachment wymaga formularza właściciela załącznika");
            case "notificationsrefresh":
                return SourceNotificationRefresh.Emit(_context);
            case "refreshnewmessages":
                return SourceMailUnreadRefresh.Emit(_context);
            case "parentformtablename":
                return ParentControls?.Invoke(name, args) ?? "";
            case "parentform":
                return ParentControls?.Invoke(name, args) ?? PascalNil.Instance;
            case "refreshalltables":
                Refresh = true;
                return PascalNil.Instance;
            // Progress calls are ignored only in press import; in other contexts the name reaches
            // the default case and is passed to the parent or refused.
            case "showprogresspos" or "showprogress" or "hideprogress" or "showprogressinfo"
                 when _context.PressImport:
                return PascalNil.Instance;
            case "refreshactivetable":
                // With no argument, or with any value other than "false" in any letter case, the
                // active table is marked for refresh.
                if (args.Count == 0 || !String().Equals("false", StringComparison.OrdinalIgnoreCase)) Refresh = true;
                return PascalNil.Instance;
            case "opentickiets":
                SourceSupportOpen.Emit(_context);
                return PascalNil.Instance;
            case "updateapp":
                SourceApplicationUpdates.Dialog(_context);
                return PascalNil.Instance;
            case "updateapplication":
                return SourceApplicationUpdates.Download(_context, args[0]);
            case "getactiveselectwindowpager":
                return (object?)_context.ActiveSelectWindowPager ?? PascalNil.Instance;
            case "showmessagewindow":
                SourceMessageOpen.Emit(_context, String());
                return PascalNil.Instance;
            case "refreshlist":
                SourceNamedListRefresh.Emit(_context, String());
                return PascalNil.Instance;
            case "createmenuitem":
                return PascalNil.Instance;
            case "odswiezkonta":
                throw Unsupported("OdswiezKonta wymaga hosta formularza i otwartej poczty");
            case "savestringlist":
                return SourceStringListExports.Save(_context, args);
            case "savetexttofile":
                return SourceTextExports.Save(_context, args);
            case "runfile":
                return SourceTextExports.Open(_context, args);
            // In batch mode at most twelve debug messages are kept, and later ones are dropped
            // without an error.
            case "showmessageinfo":
                // KSeF batches keep at most twelve debug messages.
                if (!_context.KsefBatch || _context.Messages.Count(message => message.Kind == "debug") < 12)
                    _context.Messages.Add(new("debug", String(), null, null));
                return PascalNil.Instance;
            case "setfocus":
                return PascalNil.Instance;
            case "tableenabled":
                return false;
            case "setsearchvalue":
                return false;
            case "loaddatatoform":
                return PascalNil.Instance;
            case "showmessageerror":
                // The caption is the third argument when it is non-empty, otherwise a fixed
                // default.
                string error = args.Count > 2 && String(2).Length > 0 ? String(2) : "Informacja!";
                _context.Messages.Add(new("error", String(), error, "red"));
                return PascalNil.Instance;
            case "sm":
                // The license's developer flag decides when a license exists; otherwise the
                // context flag list:developer does. The message is tagged developer-only.
                if ((_license?.Developer ?? _context.HostValues.GetValueOrDefault("list:developer") == "true"))
                    _context.Messages.Add(new("info", String()) { DeveloperOnly = true });
                return PascalNil.Instance;
            case "showmessage":
                _context.Messages.Add(new("info", String()));
                return PascalNil.Instance;
            case "balloonhint" or "bh":
            {
                // The third argument is a timeout in milliseconds, defaulting to 4000; title and
                // text are joined by a newline and trimmed.
                int balloonTimeout = args.Count > 2 && int.TryParse(String(2), CultureInfo.InvariantCulture, out var parsedTimeout)
                    ? parsedTimeout : 4_000;
                _context.Messages.Add(new("toast", (String() + "\n" + String(1)).Trim(), null, null, balloonTimeout));
                return PascalNil.Instance;
            }
            case "explodestring":
                return LegacyPascalStrings.Split(args);
            case "explodestringparams":
                return LegacyPascalStrings.SplitParameters(args);
            case "getstringparam":
                return LegacyPascalStrings.Parameter(args);
            case "explode":
            {
                var list = new PascalStringList();
                // Splits with the exact separator and keeps empty parts, so "a;;b" with ";" gives
                // three items.
                foreach (var value in String().Split(String(1), StringSplitOptions.None))
                    list.InvokeMember("Add", [value]);
                return list;
            }
            case "addtoreport":
            {
                // The report table must be the current table or the table of the bound report
                // list.
                var selected = _reportList is null ? null : SourceNavigationFormIdentity.Read(_reportList);
                if (_context.TableName != String() && selected?.Table != String())
                    throw new ApiException(403, "list_report_table",
                        "AddToReport: tabela raportu nie jest bieżącą tabelą ani zadeklarowanym celem tableedit.");
                // The second argument is resolved to a single physical record before any write, so
                // a native key that names several rows fails early.
                string reportOrigin = ReportPhysicalOwner(String(1));
                string callerOrigin = _context.RecordId;
                try
                {
                    // RecordId and _audit are swapped only around the insert, and finally restores
                    // both even when the insert throws, so later calls see the caller's record.
                    _context.RecordId = reportOrigin;
                    _audit = true;
                    var report = _database.AddSelectedReport(String(), String(1), String(2), reportOrigin, selected);
                    _effects.MarkWrite();
                    return report;
                }
                finally { _context.RecordId = callerOrigin; _audit = false; }
            }
            case "myinputbox":
            {
                // The prompt time comes from the operation clock when one is set, otherwise from
                // the local clock.
                var prompt = NativeSourceQuestion.ReadInput(args, _context.ActiveHostCallSite, _context.OperationNow ?? _context.LocalNow);
                string? answer = Answer(new(prompt.Caption, prompt.Text, prompt.DefaultValue ?? "", [])
                {
                    Kind = prompt.InputType ?? "text"
                });
                // Records whether the menu input was cancelled so the database host can observe
                // it; a cancelled question returns the prompt's cancel value.
                _database.MenuInputCancelled = answer is null;
                return answer ?? prompt.CancelValue;
            }
            case "inputbox":
                // An unanswered InputBox returns its own default value, the third argument.
                return Answer(new(String(), String(1), String(2), [])) ?? String(2);
            case "showconfirm":
            {
                var question = NativeSourceQuestion.ReadChoice(args, _context.ActiveHostCallSite);
                var table = SourceChoiceTable.Restore(question.ChoiceData);
                // Options are the table's row values followed by the fixed actions, with
                // duplicates removed. An unanswered question returns -2.
                var options = table.Rows.Select(row => row.Value).Concat(SourceChoiceTable.Actions)
                    .Distinct().Select(value => new NavigationInputOption(value.ToString(CultureInfo.InvariantCulture), ""))
                    .ToArray();
                return Convert.ToInt32(Answer(new(question.Caption, question.Text, "", options)
                {
                    Kind = "source-choice",
                    ChoiceTable = table
                }) ?? "-2", CultureInfo.InvariantCulture);
            }
            case "smex":
            case "showmessagetime":
            {
                var question = NativeSourceQuestion.ReadMessage(args, _context.ActiveHostCallSite,
                    name.Equals("ShowMessageTime", StringComparison.OrdinalIgnoreCase));
                // A message-ok question offers only option 1. Otherwise option 2 cancels, and an
                // unanswered question returns 2.
                var options = question.InputType == "message-ok"
                    ? new[] { new NavigationInputOption("1", question.PositiveCaption) }
                    : new[] {
                        new NavigationInputOption("1", question.PositiveCaption), new NavigationInputOption("2", "Anuluj")
                    };
                return Convert.ToInt32(Answer(new(question.Caption, question.Text, "", options) {
                    Kind = "message", TimeoutSeconds = question.TimeoutSeconds
                }) ?? "2", CultureInfo.InvariantCulture);
            }
            case "mymessagebox":
            {
                int flags = SourceMessageBox.Flags(args);
                // Only the low four bits choose the buttons. Flags 36 (4 plus 32) give kind 4,
                // that is Yes/No with values 6 and 7 and a close value of 7. Kind 1 gives
                // OK/Cancel with 1 and 2, and any other kind gives a single OK.
                int kind = flags & 0xF;
                var options = kind == 4
                    ? new[] { new NavigationInputOption("6", "Tak"), new NavigationInputOption("7", "Nie") }
                    : kind == 1
                        ? new[] { new NavigationInputOption("1", "OK"), new NavigationInputOption("2", "Anuluj") }
                        : new[] { new NavigationInputOption("1", "OK") };
                var fallback = kind == 4 ? "7"
                    : kind == 1 ? "2" : "1";
                return decimal.Parse(Answer(new(String(1), String(), "", options) {
                    Kind = "messagebox", MessageIcon = SourceMessageBox.Icon(flags), CloseValue = fallback
                }) ?? fallback, CultureInfo.InvariantCulture);
            }
            // Source selection takes precedence over the assignment picker. The true flag marks
            // the string-list form of the call.
            case "showtable" when SourceSelection is not null:
                return SourceSelection(args, false, Answer);
            case "showtabletsl" when SourceSelection is not null:
                return SourceSelection(args, true, Answer);
            case "showtable" when AssignmentPicker is not null:
                return AssignmentPicker(args, Answer);
            case "showtabletsl":
            {
                // Without a picker, ShowTableTSL is served only for the status tables of four list
                // tables. The arguments must be exactly the @-prefixed status table, its list_
                // name, a caption, two empty values and Temp.
                string? statusTable = _context.TableName switch
                {
                    "dk_zamowienia" => "dk_statusy_zam",
                    "dk_ks_koresp" => "dk_statusy_kk",
                    "dk_faktury" => "dk_statusy_fak",
                    "dk_planner" => "dk_statusy_zad",
                    _ => null
                };
                if (statusTable is null || String(0) != "@" + statusTable || String(1) != "list_" + statusTable
                    || String(3) != "" || String(4) != "" || String(5) != "Temp")
                    throw Unsupported("ShowTableTSL(profile)");
                // Invoice and planner statuses carry a sid column, which is returned alongside the
                // chosen id.
                bool hasSubject = statusTable is "dk_statusy_fak" or "dk_statusy_zad";
                // Reads up to 201 rows so that the 200-option limit below can detect an overflow
                // instead of silently truncating.
                var rows = _database.Query("SELECT id,nazwa" + (hasSubject ? ",sid" : "")
                    + " FROM " + statusTable + " WHERE ifnull(row_status,0)>=0 ORDER BY id LIMIT 201", 201, 0);
                var options = new List<NavigationInputOption>();
                var subjects = new Dictionary<string, string>(StringComparer.Ordinal);
                try
                {
                    while (!rows.End)
                    {
                        options.Add(new(rows.Cell(0), rows.Cell(1)));
                        if (hasSubject) subjects.Add(rows.Cell(0), rows.Cell(2));
                        rows.InvokeMember("Next", Array.Empty<object?>());
                    }
                }
                finally { rows.InvokeMember("Free", Array.Empty<object?>()); }
                if (options.Count > 200) throw Unsupported("ShowTableTSL(limit)");
                string? selected = Answer(new(String(2), "Wybierz status", "", options));
                // The answer must be one of the listed IDs; an unanswered question returns empty
                // id and sid values.
                if (selected is not null && !options.Any(o => o.Value == selected))
                    throw Unsupported("ShowTableTSL(selection)");
                var result = new PascalStringList();
                ((IPascalHostObject)result.GetMember("Values")).SetIndex(["id"], selected ?? "");
                if (hasSubject) ((IPascalHostObject)result.GetMember("Values")).SetIndex(["sid"], selected is null ? "" : subjects[selected]);
                return result;
            }
            default:
                // Unknown names fall to the parent form host; a null result from it is refused
                // like an unsupported function.
                return ParentControls?.Invoke(name, args) ?? throw Unsupported(name);
        }
    }

    private string? Answer(NavigationInput input)
    {
        // Once an image import has written, a question past the supplied answers is refused rather
        // than raising a new input request.
        if (_database.ImageImport is not null && Wrote && _input >= _answers.Count)
            throw Unsupported("input after an image import write");
        // A retained evaluator generation has no live nested-body state; the parent dialog supplies this answer.
        if (_flowReply is { } reply)
        {
            // The staged reply is cleared before it is validated, so a rejected reply cannot be
            // reused on the next call.
            _flowReply = null;
            if (input.Kind != reply.Input.Kind) throw new ApiException(409,
                "list_input_changed", "Rodzaj źródłowego pytania zmienił się podczas oczekiwania.");
            // A settings question accepts only an empty or null reply, and an option question
            // requires a listed value; both checks mirror the answer-list path below.
            if (input.Kind == "settings" && reply.Answer is not (null or "") || reply.Answer is not null
                && input.Options.Count > 0 && input.Options.All(option => option.Value != reply.Answer))
                throw Unsupported("source input selection");
            _input++;
            return reply.Answer;
        }
        // The observer sees every question asked from the answer list together with its position,
        // including ones that will throw for lack of an answer.
        ObserveInput?.Invoke(input, _input);
        // Running out of answers throws NavigationInputRequired with the question, so evaluation
        // stops at this call.
        if (_input >= _answers.Count) throw new NavigationInputRequired(input);
        string answer = _answers[_input++];
        if (input.Kind == "settings" && answer is not (null or ""))
            throw Unsupported("settings reply");
        // An answer to an option question must match an option value; with options 6 and 7, an
        // answer of 5 is refused.
        if (answer is not null && input.Options.Count > 0 && input.Options.All(option => option.Value != answer))
            throw Unsupported("source input selection");
        return answer;
    }

    /// <summary>
    /// Accepts only positive integers. A missing identity, zero or text is refused, which keeps
    /// user IDs in concatenated SQL numeric.
    /// </summary>
    private string UserId() => long.TryParse(_context.LoginIdentity?.UserId, out var id) && id > 0
        ? id.ToString(CultureInfo.InvariantCulture)
        : throw Unsupported("LoginUserID");

    private void ValidateWrite(string sql)
    {
        // Writes are accepted in order: image import, the AddToReport insert while _audit is set,
        // the selected-rows policy, and then the narrow UPDATE rule below. Each accepted path
        // marks a write.
        if (_database.ImageImport?.AllowsWrite(sql) == true) { _effects.MarkWrite(); return; }
        if (_audit && Regex.IsMatch(sql, @"\AINSERT INTO `dk_reports` ", RegexOptions.IgnoreCase)) { _effects.MarkWrite(); return; }
        if (SelectedWrites is not null)
        {
            SelectedWrites.Validate(sql);
            _effects.MarkWrite();
            return;
        }
        // Accepts a single UPDATE of one table with a WHERE on id equal to a number or IN a list
        // of numbers. For example, UPDATE dk_faktury SET status_platnosci='1', modyf_time=NOW()
        // WHERE id IN ('5','9') matches with table dk_faktury and ids '5','9'.
        var match = Regex.Match(sql,
            @"\A\s*UPDATE\s+`?(?<table>[a-z0-9_]+)`?\s+SET\s+(?<set>.+?)\s+WHERE\s+`?id`?\s*(?:=\s*(?<id>[0-9]+)|IN\s*\((?<ids>[0-9, '\s]+)\))\s*;?\s*\z",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // The updated table must be the current list table, and an empty selection permits no
        // update.
        if (!match.Success || match.Groups["table"].Value != _context.TableName || _ids.Count == 0)
            throw Unsupported("SQL list write scope");
        // Each list table has its own writable fields; any other table gets an empty list, so
        // every assignment is refused.
        string[] fields = _context.TableName switch
        {
            "dk_zamowienia" => [
                "status_platnosci", "modyf_time", "status", "data_zakonczenia", "id_opiekun"],
            "dk_faktury" => [
                "status_wyslania", "status_platnosci", "modyf_time", "id_opiekun"],
            "dk_ks_koresp" => ["status"],
            _ => []
        };
        // Each assignment must set a field to a parameter, a quoted string, an integer or NOW().
        // Concatenating the matches must rebuild the whole SET clause, so any extra text between
        // assignments is refused.
        var assignments = Regex.Matches(match.Groups["set"].Value,
            @"(?:\A|,)\s*`?(?<field>[a-z0-9_]+)`?\s*=\s*(?:@v[0-9]+|'(?:[^'\\]|''|\\.)*'|-?[0-9]+|NOW\(\))\s*(?=,|\z)",
            RegexOptions.IgnoreCase);
        // IN lists are split on commas and stripped of spaces and quotes, so "'5', '9'" becomes 5
        // and 9 before the selection check.
        var selected = match.Groups["id"].Success
            ? new[] { match.Groups["id"].Value }
            : match.Groups["ids"].Value.Split(',').Select(s => s.Trim().Trim('\'')).ToArray();
        if (assignments.Count == 0 || string.Concat(assignments.Select(m => m.Value)) != match.Groups["set"].Value
            || assignments.Any(m => !fields.Contains(m.Groups["field"].Value, StringComparer.OrdinalIgnoreCase)))
            throw Unsupported("SQL list fields");
        // Every updated ID must belong to the current selection, compared as exact strings.
        if (selected.Any(id => !_ids.Contains(id)))
            throw Unsupported("SQL list selected IDs");
        _effects.MarkWrite();
    }

    private static PascalRuntimeException Unsupported(string name)
    {
        // Four failure names map to write-scope and hand-off requirement codes; any other name
        // carries no requirement code.
        var diagnostic = new PascalDiagnostic("unsupported_list_host",
            "Funkcja listy wymaga adaptera G5: " + name)
        {
            HostRequirement = name switch
            {
                "SQL list write scope" => "list_write_scope",
                "SQL list fields" => "list_write_fields",
                "SQL list selected IDs" => "list_write_selection",
                "OpenForm list terminal handoff" => "list_form_handoff",
                _ => null
            }
        };
        return new([diagnostic]);
    }

    private InvoiceSymbolIdentity NumberIdentity()
    {
        // Builds the user and branch identity for numbering from dk_users and dk_oddzialy, freeing
        // both results in finally.
        var user = _database.Query("SELECT imie,nazwisko,login,skrot FROM dk_users WHERE id="
            + UserId(), 1, 0);
        try
        {
            if (user.End) throw Unsupported("numbering user");
            string userName = (user.Cell(0) + " " + user.Cell(1)).Trim();
            // The initial is the stored short name when present; otherwise it is the first letters
            // of the first and last names, so names starting with A and B give AB.
            string initial = user.Cell(3).Length > 0 ? user.Cell(3)
                : (user.Cell(0).Length > 0 ? user.Cell(0)[..1] : "")
                + (user.Cell(1).Length > 0 ? user.Cell(1)[..1] : "");
            string branchText = _context.LoginIdentity!.BranchId;
            // The branch must be an unsigned integer written without sign or spaces. A missing
            // branch row gives empty name and short name instead of failing.
            if (!long.TryParse(branchText, NumberStyles.None, CultureInfo.InvariantCulture, out var branch) || branch < 0)
                throw Unsupported("numbering branch");
            var unit = _database.Query("SELECT nazwa,skrot FROM dk_oddzialy WHERE id="
                + branch.ToString(CultureInfo.InvariantCulture), 1, 0);
            try
            {
                return new(userName.Length > 0 ? userName : user.Cell(2), initial, user.Cell(3), unit.End ? "" : unit.Cell(0),
                    unit.End ? "" : unit.Cell(1));
            }
            finally { unit.InvokeMember("Free", Array.Empty<object?>()); }
        }
        finally { user.InvokeMember("Free", Array.Empty<object?>()); }
    }

    /// <summary>
    /// Splits on semicolons outside single-quoted strings. UPDATE t SET a='x;y'; DELETE FROM t
    /// WHERE id=1; yields two statements, and blank statements are dropped.
    /// </summary>
    public static IReadOnlyList<string> SplitStatements(string sql)
    {
        var statements = new List<string>();
        var current = new StringBuilder();
        bool inString = false;
        for (int i = 0; i < sql.Length; i++)
        {
            char c = sql[i];
            // Inside a string, a backslash and the character after it are copied together, so an
            // escaped quote does not end the string.
            if (c == '\\' && inString && i + 1 < sql.Length) { current.Append(c).Append(sql[++i]); continue; }
            if (c == '\'')
            {
                // A doubled quote inside a string is an escaped quote and keeps the string open.
                if (inString && i + 1 < sql.Length && sql[i + 1] == '\'') { current.Append(c).Append(sql[++i]); continue; }
                inString = !inString;
            }
            if (c == ';' && !inString)
            {
                if (current.ToString().Trim().Length != 0) statements.Add(current.ToString().Trim());
                current.Clear();
            }
            else current.Append(c);
        }
        // Checked after the whole text is scanned: an unterminated string, more than 200 completed
        // statements or more than 200000 characters is refused.
        if (inString || statements.Count > 200 || sql.Length > 200_000) throw Unsupported("ExecSQL(boundary)");
        if (current.ToString().Trim().Length != 0) statements.Add(current.ToString().Trim());
        return statements;
    }

    /// <summary>Child print hooks may read only the identity of the selected row.</summary>
    internal void BindPrintSelection(string selectedId) => _selectedFieldValues = field =>
        field.Length == 0 || field.Equals("id", StringComparison.OrdinalIgnoreCase)
            ? selectedId ?? ""
            : throw new ApiException(422, "child_print_hook_field",
                "Zdarzenie wydruku podtabeli może pobrać identyfikator lub widoczne komórki wybranej pozycji.");

    /// <summary>
    /// Resets all native-key and field-reader state before binding, so a previous list's keys
    /// cannot leak into this one. Lists with source rows take the batch path; others read native
    /// keys lazily and project each selected ID on demand.
    /// </summary>
    internal void BindSelectionProjection(NavigationItem list, string ownerColumn = "id",
        IReadOnlySet<string>? deniedColumns = null, PascalExecutionContext? projectionContext = null)
    {
        _reportList = list;
        _selectionTree.OwnerColumn = ownerColumn;
        _nativeSelectionKeys = null;
        _nativeSelectionSnapshot = null;
        _nativeSelectionField = null;
        _selectionTree.ReadIdentity = null;
        _selectionTree.ReadPhysicalId = null;
        _selectedFieldValues = null;
        if (_sourceRows is not null)
        {
            BindNativeRowProjection(list, ownerColumn);
            return;
        }
        // A fieldid of plain id or table.id keeps physical IDs; any other field turns on native
        // keys for this list.
        string nativeField = (list.FilterAttributes.GetValueOrDefault("fieldid") ?? "id").Trim();
        if (!nativeField.Equals("id", StringComparison.OrdinalIgnoreCase)
            && !nativeField.Equals(list.Table + ".id", StringComparison.OrdinalIgnoreCase))
        {
            _nativeSelectionField = nativeField;
            IReadOnlyDictionary<string, string>? keys = null;
            // The keys are read once through the list's identity definition and cached in the
            // closure, in addition to the host-level snapshot.
            _nativeSelectionKeys = () => keys ??= SourceListIdentity.Read(list.Table, list.FilterAttributes)
                .ReadSelected(_database, _context, _ids);
            _selectionTree.ReadIdentity = key => ReadNativeSelectionKeys()[key];
        }
        // Project each selected key lazily through the list's own table and cache only the selected rows.
        var cached = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        // Counts cached characters across all projected rows of this binding, so the 8000000 total
        // applies to the whole selection.
        long characters = 0;
        _selectionTree.ReadProjection = id =>
        {
            // Only selected IDs of the current table may be projected; this also keeps the ID
            // concatenated into the SQL below to a value already in the selection.
            if (!_ids.Contains(id) || list.Table != _context.TableName)
                throw new ApiException(409, "list_tree_scope", "Wiersz nie należy do bieżącego zaznaczenia.");
            if (cached.TryGetValue(id, out var existing)) return existing;
            var schema = _database.Columns(list.Table);
            // List column expressions replace same-named physical columns, and expressions without
            // a physical column are appended. Blob columns are skipped.
            var expressions = list.InvoiceList?.Columns.ToDictionary(p => p.Name, p => p.Expression, StringComparer.OrdinalIgnoreCase)
                ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var columns = schema.Where(p => !p.Value.Contains("blob", StringComparison.OrdinalIgnoreCase))
                .Select(p => (expressions.TryGetValue(p.Key, out var expression)
                    ? "(" + expression + ")"
                    : PascalDatabaseHost.Identifier(list.Table) + "." + PascalDatabaseHost.Identifier(p.Key))
                    + " AS " + PascalDatabaseHost.Identifier(p.Key))
                .Concat(expressions.Where(p => !schema.ContainsKey(p.Key))
                    .Select(p => "(" + p.Value + ") AS " + PascalDatabaseHost.Identifier(p.Key))).ToArray();
            // More than 256 projected columns is refused before any query runs.
            if (columns.Length > 256) throw new ApiException(422, "list_tree_record_limit",
                "Projekcja listy przekracza limit 256 kolumn.");
            PascalTableObject rows;
            if (list.SourceProjection is { } sourceProjection)
            {
                // Tables missing from the database are left out of the available set so the
                // projection query can be built for the tables that exist.
                var availableTables = sourceProjection.Query.Tables.Where(_database.TableExists)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                var read = ReadSelectionQuery(sourceProjection, schema, availableTables);
                // The child context, when given, supplies parameter values in place of the list's
                // own context.
                var bound = read.Bind(_context.RecordId, projectionContext ?? _context);
                // Fetches at most two rows so that a projection yielding duplicates for one ID can
                // be detected below.
                rows = _database.QueryParameters("SELECT * FROM (" + bound.Sql + ") AS " + PascalDatabaseHost.Identifier(list.Table)
                    + " WHERE " + PascalDatabaseHost.Identifier(list.Table) + ".`id`=@g5_selected", 2, 0,
                    bound.Parameters.Append(("@g5_selected", (object)id)).ToArray());
            }
            else rows = _database.Query("SELECT " + string.Join(',', columns) + " FROM "
                + PascalDatabaseHost.Identifier(list.Table) + " AS " + PascalDatabaseHost.Identifier(list.Table) + list.InvoiceList?.Joins
                + " WHERE " + PascalDatabaseHost.Identifier(list.Table) + ".`id`=" + id, 2, 0);
            try
            {
                if (rows.End) throw new ApiException(409, "list_selection_changed", "Nie znaleziono zaznaczonego wiersza.");
                // Two rows for one ID is treated as ambiguous because the tree needs exactly one
                // row context.
                if (Convert.ToInt32(rows.GetMember("RowCount"), CultureInfo.InvariantCulture) != 1)
                    throw new ApiException(409, "list_tree_record_ambiguous", "Projekcja ma kilka wierszy dla tego ID. Wymagany jest jednoznaczny kontekst wiersza listy.");
                // Drops the hidden native key column, denied columns and blob columns before
                // caching.
                var values = rows.Columns.Select((name, i) => (Name: name, Value: rows.Cell(i)))
                    .Where(p => p.Name != "__g5_native_row_key"
                        && deniedColumns?.Contains(p.Name) != true
                        && !schema.GetValueOrDefault(p.Name, "").Contains("blob", StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);
                // A row costs the total length of its names and values. A single row over 500000
                // characters, or a running total over 8000000, is refused.
                long cost = values.Sum(p => p.Key.Length + (long)p.Value.Length);
                if (cost > 500_000 || characters + cost > 8_000_000)
                    throw new ApiException(422, "list_tree_record_limit", "Projekcja zaznaczenia przekracza limit pamięci.");
                characters += cost;
                cached.Add(id, values);
                return values;
            }
            finally { rows.InvokeMember("Free", Array.Empty<object?>()); }
        };
    }

    internal void BindChildSelectionProjection(string module, LegacyFormShowTable source,
        IReadOnlyDictionary<string, string> parentValues, IReadOnlySet<string> denied)
    {
        // Without a source or a parent link no projection is bound, and the previous binding stays
        // in place.
        if (source.Source is null || source.ParentLink is null) return;
        string executed = LegacyChildActions.Variant(source, null, false);
        var element = new XElement(source.Source);
        // The descriptor targets the child table and takes its filter attributes and projection
        // from the child source, so it flows through the normal projection path.
        var descriptor = new NavigationItem(module, "", "", source.Caption, source.ParentLink.ChildTable, executed, null,
            false, true, null, source.Columns.Select(column => SourceChildListCells.Field(column)).ToArray(),
            new Dictionary<string, string>(), [], [], [])
        {
            FilterAttributes = source.QueryAttributes,
            SourceProjection = SourceNavigationProjection.Read(element, module)
        };
        // The parent row values become the variables of a separate context used only to bind the
        // child projection's parameters.
        var projectionContext = new PascalExecutionContext(
            parentValues.ToDictionary(p => p.Key, p => p.Value), _context.RecordId, _context.TableName, "List")
        {
            LoginIdentity = _context.LoginIdentity
        };
        BindSelectionProjection(descriptor, deniedColumns: denied, projectionContext: projectionContext);
    }
    internal void BindAlternateDeletionSelection(string ownerColumn,
        Dictionary<string, Dictionary<string, string>> records)
    {
        // Copies the records case-insensitively by field and turns null values into empty strings.
        var selected = records.ToDictionary(row => row.Key,
            row => (IReadOnlyDictionary<string, string>)row.Value.ToDictionary(field => field.Key,
                field => field.Value ?? "", StringComparer.OrdinalIgnoreCase), StringComparer.Ordinal);
        _selectionTree.OwnerColumn = ownerColumn;
        // Looks up the copied records directly; an ID without a record throws a missing-key error
        // from the dictionary.
        _selectionTree.ReadProjection = id => selected[id];
        _selectedFieldValues = field =>
        {
            // A table-qualified field is reduced to its column, so dk_faktury.numer is read as
            // numer on the dk_faktury list.
            if (field.StartsWith(_context.TableName + ".", StringComparison.OrdinalIgnoreCase))
                field = field[(_context.TableName.Length + 1)..];
            // Project only the selected identities; an unknown field falls back to the selection CSV.
            return field.Length == 0 || field.Equals("id", StringComparison.OrdinalIgnoreCase)
                || field.Equals(ownerColumn, StringComparison.OrdinalIgnoreCase)
                || !selected.Values.First().ContainsKey(field)
                    ? NativeSelectionCsv()
                    : string.Join(';', _ids.Select(id => selected[id][field]));
        };
    }

    private static SourceReadTableQuery ReadSelectionQuery(SourceNavigationProjection source,
        IReadOnlyDictionary<string, string> schema, IReadOnlySet<string> available)
    {
        // Output columns are the non-blob physical columns of the list table.
        string[] outputs = [.. schema.Where(pair => !pair.Value.Contains("blob", StringComparison.OrdinalIgnoreCase)).Select(pair => pair.Key)];
        var identity = source.NativeIdentity;
        // Without a raw projection that needs the physical schema, the source query is used
        // directly for these outputs.
        if (identity?.RawProjection?.NeedsPhysicalSchema != true)
            return source.ForSchema(outputs, available).Item1;
        // Project the hidden key together with the non-binary physical columns.
        var resolved = source.ResolveSchema(schema.Keys.ToArray());
        // The resolved query is built over all columns, and the outer SELECT keeps the non-blob
        // outputs plus the resolved output names.
        var read = resolved.ForSchema(schema.Keys, available).Item1;
        // Columns excluded from the outputs, which are the blob ones, are also removed from the
        // resolved names.
        var additional = System.Linq.Enumerable.Except(schema.Keys, outputs, StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var selected = outputs.Concat(resolved.ReadOutputNames).Where(name => !additional.Contains(name))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        return new(read.Table, "SELECT " + string.Join(',', selected.Select(name => "g5_native_projection." + name)) + " FROM (" + read.Sql + ") AS g5_native_projection", read.Tables, read.PrimaryTables);
    }

    /// <summary>Resolves the single physical row behind a native key of the current selection.</summary>
    /// <param name="nativeId">Native ID returned by GetSelectedID('id').</param>
    private string ReportPhysicalOwner(string nativeId)
    {
        // Without native keys the argument must itself be a selected physical ID.
        if (_nativeSelectionKeys is null)
        {
            if (!_ids.Contains(nativeId, StringComparer.Ordinal))
                throw new ApiException(403, "list_report_scope", "AddToReport: wskazany rekord nie należy do bieżącego zaznaczenia.");
            return nativeId;
        }
        var current = ReadNativeSelectionKeys();
        string? selected = null;
        // Several selection keys may share one native value; they are accepted only if they
        // resolve to the same physical row. Two keys with value A and physical IDs 5 and 7 are
        // refused as ambiguous.
        foreach (var key in _selectionKeys)
        {
            if (current[key] != nativeId) continue;
            // Without a physical ID reader, the selection key itself is the physical ID.
            string physical = _selectionTree.ReadPhysicalId?.Invoke(key) ?? key;
            if (selected is not null && selected != physical)
                throw new ApiException(422, "list_report_scope",
                    "AddToReport: wybrany klucz wskazuje kilka fizycznych rekordów. Wybierz jednoznaczny wiersz.");
            selected = physical;
        }
        // A native value that matches no selection key is refused as outside the selection.
        return selected ?? throw new ApiException(403, "list_report_scope",
            "AddToReport: wskazany klucz nie należy do bieżącego zaznaczenia.");
    }

    /// <summary>Materializes the same parser-owned projection rows whose identities form the native scalar input.</summary>
    private void BindNativeRowProjection(NavigationItem list, string ownerColumn)
    {
        // Requires a projection, a native key field and source rows; each missing piece throws
        // before any reader is bound.
        var source = list.SourceProjection
            ?? throw new ApiException(422, "list_row_selection_unavailable", "Brak projekcji wybranych wierszy.");
        _nativeSelectionField = source.NativeIdentity?.Field
            ?? throw new ApiException(422, "list_row_selection_unavailable", "Brak natywnego klucza listy.");
        var selectedRows = _sourceRows
            ?? throw new ApiException(409, "list_row_selection_unavailable", "Brak zaznaczonych wierszy listy.");
        var rows = selectedRows.ToDictionary(row => row.Key, StringComparer.Ordinal);
        // Builds a new key map on each call, and ReadNativeSelectionKeys caches the first one as
        // the snapshot.
        _nativeSelectionKeys = () => rows.ToDictionary(pair => pair.Key, pair => pair.Value.NativeId, StringComparer.Ordinal);
        _selectionTree.ReadIdentity = key => ReadNativeSelectionKeys()[key];
        // Physical IDs come from the supplied rows, which AddToReport uses to resolve native keys.
        _selectionTree.ReadPhysicalId = key => rows[key].PhysicalId;
        Dictionary<string, IReadOnlyDictionary<string, string>>? cache = null;
        // Loads every selected row with one query and caches the result, so tree reads and field
        // reads share a single load.
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Batch()
        {
            if (cache is not null) return cache;
            var schema = _database.Columns(list.Table);
            var availableTables = source.Query.Tables.Where(_database.TableExists)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var read = ReadSelectionQuery(source, schema, availableTables);
            // The projection must output the owner column; otherwise rows cannot be matched to
            // selected keys.
            SourceListIdentity.RequireOwnerOutput(read, ownerColumn);
            // Parameters are bound with record ID 0 because the batch covers many rows rather than
            // one record.
            var bound = read.Bind("0", _context);
            string alias = PascalDatabaseHost.Identifier(list.Table);
            var parameters = bound.Parameters.ToList();
            string nativeColumn = alias + "." + PascalDatabaseHost.Identifier("__g5_native_row_key");
            var match = selectedRows.Select((row, index) =>
            {
                // Owner and native key values remain query parameters; only fixed placeholder names enter SQL.
                parameters.Add(("@g5_row_p" + index, row.PhysicalId));
                parameters.Add(("@g5_row_n" + index, row.NativeId));
                return "(" + alias + "." + PascalDatabaseHost.Identifier(ownerColumn) + "=@g5_row_p" + index
                    + " AND " + SourceListIdentity.KeyMatch(nativeColumn, "@g5_row_n" + index, row.NativeId) + ")";
            });
            // Reads up to one row more than selected, so an extra matching row reaches the
            // duplicate check instead of being cut off.
            var data = _database.QueryParameters("SELECT * FROM (" + bound.Sql + ") AS " + alias + " WHERE "
                + string.Join(" OR ", match), selectedRows.Count + 1, 0, parameters);
            var columns = data.Columns.ToList();
            // The owner and native key columns are found by name to rebuild each row's
            // SourceListRow key.
            int ownerColumnIndex = columns.FindIndex(name => name.Equals(ownerColumn, StringComparison.OrdinalIgnoreCase));
            int nativeColumnIndex = columns.FindIndex(name => name == "__g5_native_row_key");
            var values = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
            long characters = 0;
            try
            {
                while (!data.End)
                {
                    var key = new SourceListRow(data.Cell(ownerColumnIndex), data.Cell(nativeColumnIndex)).Key;
                    // Each returned row must map to a selected key, and each key may appear only
                    // once.
                    if (!rows.ContainsKey(key) || values.ContainsKey(key))
                        throw new ApiException(409, "list_tree_record_ambiguous",
                            "Wiersz projekcji zmienił się lub nie ma jednoznacznego klucza.");
                    var record = Enumerable.Range(0, columns.Count)
                        .Where(index => columns[index] != "__g5_native_row_key")
                        .ToDictionary(index => columns[index], data.Cell, StringComparer.OrdinalIgnoreCase);
                    long cost = record.Sum(pair => pair.Key.Length + (long)pair.Value.Length);
                    // Uses the same limits as the lazy projection: 500000 characters per row and
                    // 8000000 in total.
                    if (cost > 500_000 || (characters += cost) > 8_000_000)
                        throw new ApiException(422, "list_tree_record_limit", "Projekcja zaznaczenia przekracza limit pamięci.");
                    values.Add(key, record);
                    data.InvokeMember("Next", Array.Empty<object?>());
                }
            }
            finally { data.InvokeMember("Free", Array.Empty<object?>()); }
            // Every selected row must come back; a missing row means the selection changed.
            if (values.Count != rows.Count)
                throw new ApiException(409, "list_selection_changed", "Nie znaleziono wszystkich wybranych wierszy złączenia.");
            return cache = values;
        }
        _selectionTree.ReadProjection = key => Batch()[key];
        _selectedFieldValues = field =>
        {
            // An empty fieldid returns the selected IDs as CSV.
            if (field.Length == 0 || field.Equals("id", StringComparison.OrdinalIgnoreCase)
                || field.Equals(_nativeSelectionField, StringComparison.OrdinalIgnoreCase))
                return NativeSelectionCsv();
            // A script alias is resolved to its output name; a name that is not an alias is used
            // as it stands.
            string resolved = source.Aliases.GetValueOrDefault(field, field);
            if (!source.OutputNames.Contains(resolved, StringComparer.OrdinalIgnoreCase))
            {
                // A name that is neither a projection output nor a real column of the list table
                // returns the native CSV instead of failing.
                if (!FormCatalog.ValidIdentifier(resolved) || !_database.Columns(list.Table).ContainsKey(resolved))
                    return NativeSelectionCsv();
                var batch = Batch();
                // A physical column missing from any projected row also falls back to the native
                // CSV.
                if (!batch.Values.All(values => values.ContainsKey(resolved))) return NativeSelectionCsv();
                // Values are joined in selection-key order, so they line up with the native CSV
                // positions.
                return string.Join(';', _selectionKeys.Select(key => batch[key][resolved]));
            }
            var data = Batch();
            return string.Join(';', _selectionKeys.Select(key => data[key][resolved]));
        };
    }

    /// <summary>
    /// Wraps the database host for the bindb global and applies the list's member policy before
    /// each call.
    /// </summary>
    private sealed class ListDatabase : IPascalHostObject, IPascalAsyncHostObject
    {
        private readonly NavigationPascalHost _host;
        public ListDatabase(NavigationPascalHost host) => _host = host;

        private PascalDatabaseHost Database => _host._database;
        /// <summary>
        /// Throws when the database is not allowed. Otherwise it yields the member policy, and any
        /// non-null policy makes direct properties and indexes read-only.
        /// </summary>
        private Func<string, IReadOnlyList<object?>, bool>? MemberPolicy =>
            _host.SourceDatabaseAllowed ? _host.AllowsDatabaseMember
                : throw NavigationPascalHost.Unsupported("database before list dialog");
        public string PascalType => Database.PascalType;
        public object GetMember(string name) => MemberPolicy is not null
            ? throw NavigationPascalHost.Unsupported("read-only source database property: " + name)
            : Database.GetMember(name);
        public void SetMember(string name, object? value)
        {
            if (MemberPolicy is not null)
                throw NavigationPascalHost.Unsupported("read-only source database property: " + name);
            Database.SetMember(name, value);
        }
        public object GetIndex(IReadOnlyList<object?> indexes) => MemberPolicy is not null
            ? throw NavigationPascalHost.Unsupported("read-only source database index")
            : Database.GetIndex(indexes);
        public void SetIndex(IReadOnlyList<object?> indexes, object? value)
        {
            if (MemberPolicy is not null)
                throw NavigationPascalHost.Unsupported("read-only source database index");
            Database.SetIndex(indexes, value);
        }
        public bool TryInvokeMemberAsync(string name, IReadOnlyList<object?>? arguments, out ValueTask<object?> result)
        {
            // The policy sees the member name and arguments; a false result refuses the call
            // before any SQL is split.
            if (MemberPolicy?.Invoke(name, arguments ?? Array.Empty<object?>()) == false)
                throw NavigationPascalHost.Unsupported("read-only source database member: " + name);
            // Only ExecSQL with a single string is handled asynchronously; every other member
            // returns false so the synchronous InvokeMember handles it.
            if (name.Equals("ExecSQL", StringComparison.OrdinalIgnoreCase)
                && arguments is { Count: 1 } && arguments[0] is string sql)
            {
                var statements = NavigationPascalHost.SplitStatements(sql);
                // A single statement is passed to the database host's own async path unchanged.
                if (statements.Count == 1) return _host._database.TryInvokeMemberAsync(name, [statements[0]], out result);
                // Column repair sequences keep every statement's effect through bound SQL.
                if (Database.MenuColumnRepair is not null && statements.Any(statement =>
                        SourceSchemaSql.TryMenuColumnRepair(statement, out _, out _)))
                { result = ExecuteSequence(statements); return true; }
            }
            result = default;
            return false;
        }
        /// <summary>
        /// Sums the affected-row counts in order and uses the synchronous Execute for any statement
        /// the async path declines.
        /// </summary>
        private async ValueTask<object?> ExecuteSequence(IReadOnlyList<string> statements)
        {
            long affected = 0;
            foreach (string statement in statements)
            {
                long before = affected;
                affected = before + (_host._database.TryInvokeMemberAsync("ExecSQL", [statement], out var write)
                    ? Convert.ToInt64(await write, CultureInfo.InvariantCulture)
                    : _host._database.Execute(statement));
            }
            return affected;
        }
        /// <summary>
        /// The policy check runs again here because synchronous calls do not pass through
        /// TryInvokeMemberAsync.
        /// </summary>
        public object? InvokeMember(string name, IReadOnlyList<object?> arguments)
        {
            if (MemberPolicy?.Invoke(name, arguments) == false)
                throw NavigationPascalHost.Unsupported("read-only source database member: " + name);
            // String literals may contain semicolons; split the script once before executing each statement.
            if (!name.Equals("ExecSQL", StringComparison.OrdinalIgnoreCase))
                return Database.InvokeMember(name, arguments);
            // ExecSQL must receive exactly one string argument.
            if (arguments.Count != 1 || arguments[0] is not string sql)
                throw NavigationPascalHost.Unsupported("ExecSQL(arguments)");
            long affected = 0;
            // Each split statement runs in order, and the total affected count is returned; a
            // failing statement stops the loop, and statements already run are not undone here.
            foreach (var statement in NavigationPascalHost.SplitStatements(sql))
                affected += Database.Execute(statement);
            return affected;
        }
    }
}

#pragma warning restore S1199
