/*
 * Lets Pascal module-lifecycle scripts call global station functions on top of an inner
 * PascalDatabaseHost that the constructor creates and that many properties write through to. Calls
 * arrive through Invoke or TryInvokeAsync. Each of them first handles its own special cases, then
 * gives the call to the database host, and finally uses its own switch or throws
 * unsupported_lifecycle_host. Side effects are not carried out here. They are recorded as flags
 * and lists (backup, cron marker, error report, startup forms, list refresh, staged payment reset)
 * that the caller reads after the run. Wait and progress state lives under keys in the shared
 * _context.HostValues, and the static capability sets declare which functions each kind of script
 * may call.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;
using RalroRen.Web.Schema;

namespace RalroRen.Web.Modules;

/// <summary>Host Pascal zdarzeń cyklu życia modułów: globalne funkcje stacji nad hostem bazy danych.</summary>
public sealed class ModuleLifecycleDatabaseHost : IPascalHost, IPascalAsyncHost
{
    /// <summary>
    /// Inner host. The constructor creates it, and it receives the marker and payment-reset
    /// callbacks plus several forwarded properties, so both hosts share the same delegates.
    /// </summary>
    private readonly PascalDatabaseHost _database;
    private readonly PascalExecutionContext _context;
    /// <summary>
    /// Identity values returned by LoginUserStatus, GetIDProgram and SerialType.
    /// RebindSettingsSegment can replace them after construction.
    /// </summary>
    private int _userStatus, _program, _serialType;
    /// <summary>
    /// Taken from the license. When it is null, GetProgramSerie throws instead of returning a
    /// number.
    /// </summary>
    private int? _programSeries;
    private bool _developer;
    /// <summary>
    /// Question callback shared by MyMessageBox and SMEx. SMEx treats a return of 6 as the yes
    /// answer.
    /// </summary>
    private readonly Func<IReadOnlyList<object?>, int>? _confirm;
    private readonly bool _backupAvailable;
    private readonly Action<PascalMessage>? _notify;
    private readonly Action<ModuleLifecycleProgress>? _progress;
    /// <summary>
    /// Forms to open after login, collected by OpenForm without duplicates and exposed read-only
    /// through StartupForms.
    /// </summary>
    private readonly List<FormOpenCommand> _startupForms = [];
    internal Func<NativeSourceQuestion, ValueTask<string?>>? SettingsInput { get; set; }
    internal Func<ValueTask<string?>>? ReferenceInput { get; set; }
    /// <summary>
    /// Has no backing field of its own: it reads and writes the database host's
    /// HistoricalRebuildBoundary, so setting it here also arms the boundary there.
    /// </summary>
    internal Func<SourceSchemaRebuild, ValueTask<string?>>? SchemaRebuildInput
    {
        get => _database.HistoricalRebuildBoundary;
        set => _database.HistoricalRebuildBoundary = value;
    }
    internal Func<CancellationToken, Task>? PaymentDefaultsReset { get; set; }
    /// <summary>
    /// Set by the StagePaymentDefaultsDelete callback and cleared only after
    /// RestorePaymentDefaultsAsync succeeds.
    /// </summary>
    internal bool PaymentDefaultsDeleteStaged { get; private set; }
    internal bool ListRefreshEnabled { get; init; }
    internal bool StartupFormsEnabled { get; init; }
    internal bool BioSysCronEnabled { get; init; }
    /// <summary>
    /// Becomes true only through BioSYS_IO in a cron run. After that, SetUpdate from
    /// functions_wspolne may stage the BioSYS_IO key.
    /// </summary>
    internal bool BioSysCronRequested { get; private set; }
    internal const string BioSysCronMarker = "BioSYS_IO";
    internal IReadOnlyList<FormOpenCommand> StartupForms => _startupForms;
    internal bool OpenDatabaseMigrationEnabled { init => _database.OpenDatabaseMigrationEnabled = value; }
    internal Action<bool>? RowStatusMigrationProgress { init => _database.RowStatusMigrationProgress = value; }
    internal Func<SourceSchemaRebuild, ValueTask<string?>>? HistoricalColumnRepairInput
    {
        get => _database.HistoricalColumnRepairBoundary;
        set => _database.HistoricalColumnRepairBoundary = value;
    }
    internal Action? LegacyDocumentCleanupDeferred { init => _database.LegacyDocumentCleanupDeferred = value; }
    private bool _refreshLists;
    /// <summary>
    /// Read-and-clear. After a true result, later calls return false until RefreshAllTables runs
    /// again.
    /// </summary>
    internal bool TakeListRefresh() { bool value = _refreshLists; _refreshLists = false; return value; }
    internal Func<string, bool>? StageMaintenanceUpdate { get; init; }
    internal bool MaintenanceFormValues { get; init; }
    internal string? ExceptionMessage { get; init; }
    internal bool StructureRebuilt { get; set; }
    internal bool ReportRequested { get; private set; }
    /// <summary>
    /// One-shot. It returns true at most once per deferred marker, and only for a Views-mode
    /// rebuild request.
    /// </summary>
    internal bool TakePeriodicViewRebuildMarker(SourceSchemaRebuild request)
    {
        if (request.Mode != SchemaRebuildMode.Views || !_periodicViewRebuildDue) return false;
        _periodicViewRebuildDue = false;
        return true;
    }
    internal const string PeriodicViewRebuildMarker = "RebuildStructure2";
    private bool _periodicViewRebuildDue;
    private bool _reportConfirmed;
    private bool _backupWindowRequested;
    private bool _threadSource;
    private int _threadSleepMilliseconds;
    /// <summary>
    /// Swallows the RebuildStructure2 marker write only when a rebuild callback exists and the
    /// active host call site matches the given unit and routine. It then sets a flag that
    /// TakePeriodicViewRebuildMarker later consumes.
    /// </summary>
    private bool DeferPeriodicViewRebuildMarker(string key, string unit, string routine)
    {
        if (SchemaRebuildInput is null || key != PeriodicViewRebuildMarker) return false;
        PascalHostCallSite? call = _context.ActiveHostCallSite;
        if (call is null || !call.UnitName.Equals(unit, StringComparison.OrdinalIgnoreCase) || !call.Routine.Equals(routine, StringComparison.OrdinalIgnoreCase)) return false;
        _periodicViewRebuildDue = true;
        return true;
    }
    /// <summary>
    /// Moves this host onto another host's database binding, identity, buffers and input callbacks.
    /// Flags already raised here (backup, startup forms, cron interval, report) stay, and so do the
    /// readonly confirm, notify and progress delegates.
    /// </summary>
    internal void RebindSettingsSegment(ModuleLifecycleDatabaseHost next)
    {
        _database.Rebind(next._database);
        _userStatus = next._userStatus;
        _program = next._program;
        _serialType = next._serialType;
        _developer = next._developer;
        _programSeries = next._programSeries;
        Buffers = next.Buffers;
        SettingsInput = next.SettingsInput;
        ReferenceInput = next.ReferenceInput;
        // These two assignments write through to the inner database host, so that host points at
        // the new callbacks.
        SchemaRebuildInput = next.SchemaRebuildInput;
        HistoricalColumnRepairInput = next.HistoricalColumnRepairInput;
        PaymentDefaultsReset = next.PaymentDefaultsReset;
    }
    internal void RequireSettingsAccess() => _database.RequireSettingsAccess();
    public bool BackupRequested { get; private set; }
    /// <summary>
    /// True when StartBackupThread asked for a backup and ShowBackupWindow was never called. A
    /// window request makes this false even if a thread backup was also requested.
    /// </summary>
    public bool BackgroundBackupRequested => BackupRequested && !_backupWindowRequested;
    /// <summary>
    /// Always kept between 10 and 86,400 seconds, both by the constructor and by SetCronInterval.
    /// </summary>
    public int CronIntervalSeconds { get; private set; } = 30;
    public SourceRuntimeBuffers Buffers { get; set; } = new();
    public ModuleLifecycleDatabaseHost(DbConnection connection, DbTransaction transaction, ConnectionInfo info,
        PascalExecutionContext context, bool allowWrite, int userStatus, int program, int serialType,
        bool developer, string legacyVersion, CancellationToken ct,
        Func<IReadOnlyList<object?>, int>? confirm = null, bool backupAvailable = false,
        int cronIntervalSeconds = 30, Action<PascalMessage>? notify = null,
        Action<ModuleLifecycleProgress>? progress = null, Microsoft.Extensions.Configuration.IConfiguration? configuration = null,
        LicenseStatus? license = null)
    {
        _context = context; _userStatus = userStatus; _program = program; _serialType = serialType;
        _programSeries = license?.Series;
        _developer = developer; _confirm = confirm; _backupAvailable = backupAvailable;
        // Clamping example: a requested 5 becomes 10, and 100,000 becomes 86,400.
        CronIntervalSeconds = Math.Clamp(cronIntervalSeconds, 10, 86_400); _notify = notify;
        _progress = progress;
        _database = new PascalDatabaseHost(connection, transaction, info, context, allowWrite, ct);
        // Outside functions_wspolne.przywrocFormyStatusy this returns false. Inside it, a missing
        // PaymentDefaultsReset raises a 422, and otherwise the delete is marked staged so that the
        // following RebuildStructure of dk_forma_platnosci can run the reset.
        _database.StagePaymentDefaultsDelete = () =>
        {
            if (!IsPaymentDefaultsRoutine()) return false;
            if (PaymentDefaultsReset is null) throw new ApiException(422, "schema_payment_reset_context",
                "Formy płatności można przywrócić tylko w obsługiwanej operacji odtworzenia.");
            PaymentDefaultsDeleteStaged = true;
            return true;
        };
        // Accepts a marker key when the maintenance hook claims it, or when BioSYS_IO was
        // requested and functions_wspolne.SetUpdate writes that key. Any other key may still be
        // deferred as the periodic view-rebuild marker from the same routine.
        _database.StageUpdateMarker = key =>
        {
            if ((StageMaintenanceUpdate?.Invoke(key) ?? false) || (BioSysCronRequested && key == BioSysCronMarker
                && _context.ActiveHostCallSite is { } call
                && call.UnitName.Equals("functions_wspolne", StringComparison.OrdinalIgnoreCase)
                && call.Routine.Equals("SetUpdate", StringComparison.OrdinalIgnoreCase))) return true;
            return DeferPeriodicViewRebuildMarker(key, "functions_wspolne", "SetUpdate");
        };
        // Program information and module availability both come from the optional configuration
        // and license, so either may be null here.
        _database.ProgramInfo = PascalProgramInfo.FromConfiguration(configuration, legacyVersion);
        _database.BindModuleAvailability(configuration, license);
    }
    /// <summary>
    /// Puts the host into thread mode, which enables Sleep, the buffer functions, the short
    /// progress aliases and database-first routing of StartBackupThread. Call it before the script
    /// runs; record variables load only when asked.
    /// </summary>
    internal void PrepareThreadSource(string module, bool variables)
    {
        _threadSource = true;
        _database.SourceModule = module;
        if (variables) _database.LoadRecordVariables();
    }
    /// <summary>
    /// Starts from the database host's native functions with case-insensitive names. Later
    /// assignments replace earlier ones with the same name, which is why DeveloperMode, first
    /// declared as integer in the loop below, ends up boolean.
    /// </summary>
    private static PascalHostCapabilities CreateCapabilities(bool maintenance = false, bool cron = false,
        bool onException = false)
    {
        Dictionary<string, PascalHostFunctionSignature> functions = new(PascalDatabaseHost.NativeFunctions, StringComparer.OrdinalIgnoreCase);
        if (onException)
        {
            // Declared only for scripts that run inside an exception handler. Invoke also handles
            // these names only while ExceptionMessage is set.
            functions["SMEx"] = new("integer", 3, 3, true);
            functions["SendPost2"] = new("string", 2, 2, true);
            functions["BH"] = new("string", 1, 4, true);
            functions["Toast"] = new("string", 1, 2, true);
            functions["ClearBuffers"] = new("integer", 0, 0, true);
        }
        // BioSYS_IO is declared only for cron scripts and runs only when cron is enabled and
        // called from fnc_cron; a cron's BH is its toast, which the session publishes.
        if (cron) { functions[BioSysCronMarker] = new("string", 0, 0, true); functions["BH"] = new("string", 1, 4, true); }
        if (maintenance)
        {
            functions["GetValue"] = new("string", 1, 3, true);
            foreach (string maintenanceMutation in new[] { "GetUpdate", "SetUpdate" })
                functions[maintenanceMutation] = functions[maintenanceMutation] with { NativeFirst = false };
        }
        // Applied in every capability set, so these four update functions never keep the
        // NativeFirst value inherited from the database host.
        foreach (string updateSettingsMutation in new[] { "GetUpdate", "SetUpdate", "GetUpdateVal", "SetUpdateVal" })
            functions[updateSettingsMutation] = functions[updateSettingsMutation] with { NativeFirst = false };
        foreach (string noArgument in new[] { "LoginUserStatus", "GetIDProgram", "SerialType", "DeveloperMode","GetProgramVersion" })
            functions[noArgument] = new(noArgument == "GetProgramVersion" ? "string" : "integer", 0, 0, true);
        // Overrides the integer type given by the loop above so that the declaration matches
        // Invoke, which returns a bool for DeveloperMode.
        functions["DeveloperMode"] = new("boolean", 0, 0, true);
        functions["GetProgramSerie"] = new("integer", 0, 0, true);
        functions["MyMessageBox"] = new("integer", 3, 4, true);
        functions["ShowBackupWindow"] = new("string", 2, 3, true);
        functions["StartBackupThread"] = new("boolean", 0, 0, true);
        // A maximum of int.MaxValue accepts any number of arguments. Invoke answers both
        // SelectLastModified and ParentForm with nil.
        functions["SelectLastModified"] = new("variant", 0, int.MaxValue, true);
        functions["ImportujKursy"] = new("string", 0, 0, true) { NativeFirst = false };
        functions["RebuildStructure"] = new("void", 1, 2, true);
        functions["RefreshAllTables"] = new("void", 0, 0, true);
        functions["GetBA"] = new("string", 1, 3, true); functions["SetBA"] = new("integer", 2, 2, true);
        functions["GetOptions"] = new("string", 1, 3, true); functions["SetOptions"] = new("string", 2, 2, true);
        functions["Explode"] = new("TStringList", 2, 3, true);
        functions["Copy"] = new("string", 3, 3, true);
        functions["onlyNumbers"] = new("string", 1, 1, true);
        functions["StrToInt"] = new("integer", 1, 1, true); functions["StrToFloat"] = new("double", 1, 1, true);
        functions["ShowWait"] = new("void", 0, 1, true); functions["HideWait"] = new("void", 0, 0, true);
        functions["ShowWaitInfo"] = new("void", 1, 1, true);
        functions["IncMin"] = new("TDateTime", 2, 2, true); functions["IncDay"] = new("TDateTime", 1, 2, true);
        functions["FormatDateTime"] = new("string", 2, 2, true); functions["DateTimeToStr"] = new("string", 1, 1, true);
        functions["ShowProgress"] = new("void", 2, 3, true); functions["ShowProgressPos"] = new("void", 1, 1, true);
        functions["ShowProgressInfo"] = new("void", 1, 1, true); functions["HideProgress"] = new("void", 0, 0, true);
        functions["OpenForm"] = new("string", 4, 9, true);
        functions["sm"] = new("void", 1, 1, true);
        functions["ifcloud"] = new("integer", 0, 0, true);
        functions["UserInfo"] = new("string", 1, 1, true);
        functions["FirmaInfo"] = new("string", 1, 1, true);
        functions["SetCronInterval"] = new("string", 1, 1, true);
        functions["GetCronInterval"] = new("integer", 0, 0, true);
        functions["ParentForm"] = new("variant", 0, int.MaxValue, true);
        functions["Showmessageinfo"] = new("string", 1, 1, true);
        functions["TStringList.Create"] = new("TStringList", 0, 0, true);
        // String-list contracts are copied over the database object signatures, so an entry with
        // the same name comes from PascalStringList.
        Dictionary<string, PascalHostObjectSignature> objects = new(PascalDatabaseHost.ObjectSignatures, StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, PascalHostObjectSignature> contract in PascalStringList.ObjectContracts)
            objects[contract.Key] = contract.Value;
        // Every set caps a run at 1,000,000 instructions and declares BinDB and the two
        // message-box constants as globals.
        return new() { InstructionLimit = 1_000_000, UseNativeDesktopBranches = true,
            ValueTypeAliases=PascalNativeTypes.ValueAliases,
            DeferUnsupportedHostCalls=true,DeferSourceCallValidation=true,
            UseNativeNilConversions=true,UseNativeVariantParameters=true, UseNativeGlobalLookup=true,
            UseNativeLocalParameterShadowing=true, UseOleVariantOperators=true,
            UseTypedExceptionHandlers = true,
            Functions = functions, Objects = objects, Globals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            { ["BinDB"] = "TDatabase", ["MB_YESNO"] = "integer", ["MB_ICONQUESTION"] = "integer" } };
    }
    /// <summary>
    /// BinDB resolves to the inner database host. The constants are decimal 4 and 32, so MB_YESNO +
    /// MB_ICONQUESTION gives 36, the only flag value MyMessageBox accepts.
    /// </summary>
    public object? GetGlobal(string name) => name.ToLowerInvariant() switch
    { "bindb" => _database, "mb_yesno" => 4m,
      "mb_iconquestion" => 32m, _ => throw Unsupported(name) };
    /// <summary>
    /// Claims only RebuildStructure, ImportujKursy or OpenSettings when their callbacks are set,
    /// plus Sleep in thread mode. Every other name goes to the database host.
    /// </summary>
    public bool TryInvokeAsync(string name, IReadOnlyList<object?> args, out ValueTask<object?> result)
    {
        if (name.Equals("RebuildStructure", StringComparison.OrdinalIgnoreCase))
        {
            var rebuild = SchemaRebuildInput ?? throw new ApiException(422, "schema_rebuild_context",
                "Bieżące zdarzenie nie ma dostępu do odbudowy struktury.");
            // Parsing and the boundary check run synchronously, so their exceptions come out of
            // TryInvokeAsync itself and not out of the returned task.
            SourceSchemaRebuild request = SourceSchemaRebuild.Parse(args);
            _database.RequireSchemaRebuildBoundary();
            // Inside the payment-restore routine, a rebuild of dk_forma_platnosci runs the payment
            // reset instead of the rebuild callback.
            if (request.Table == "dk_forma_platnosci" && IsPaymentDefaultsRoutine())
            {
                result = RestorePaymentDefaultsAsync();
                return true;
            }
            result = Await(); return true;
            async ValueTask<object?> Await()
            {
                await rebuild(request); return PascalNil.Instance;
            }
        }
        if (name.Equals("ImportujKursy", StringComparison.OrdinalIgnoreCase) &&
            ReferenceInput is { } reference)
        {
            // Only the argument-less form is supported. The settings question built from an empty
            // list is discarded, because the reference callback takes no input.
            if (args.Count != 0) throw Unsupported(name);
            _database.SettingsQuestion([]);
            result = Await(); return true;
            async ValueTask<object?> Await()
            {
                await reference(); return "";
            }
        }
        if (name.Equals("OpenSettings", StringComparison.OrdinalIgnoreCase)
            && SettingsInput is { } input)
        {
            // The question is built from the script arguments before the callback is awaited, and
            // the script receives nil once the input completes.
            NativeSourceQuestion question = _database.SettingsQuestion(args);
            result = Await(); return true; async ValueTask<object?> Await() { await input(question); return PascalNil.Instance; }
        }
        // Sleep is handled here only in thread mode. Otherwise it falls through to the database
        // host like any other name.
        if (_threadSource && name.Equals("Sleep", StringComparison.OrdinalIgnoreCase))
        { result = ThreadSleepAsync(args); return true; }
        return _database.TryInvokeAsync(name, args, out result);
    }
    /// <summary>Najwyżej jedna godzina opóźnienia zadania, także przy wielu Sleep.</summary>
    private async ValueTask<object?> ThreadSleepAsync(IReadOnlyList<object?> args)
    {
        // The limit is one hour of Sleep in total per run. For example, after 3,000,000 ms have
        // been used, a request for 700,000 ms exceeds the remaining 600,000 and throws. The amount
        // is added before waiting, so an interrupted delay still counts.
        _context.Cancellation.ThrowIfCancellationRequested();
        if (args.Count != 1 || !int.TryParse(Convert.ToString(args[0], CultureInfo.InvariantCulture),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out int milliseconds)
            || milliseconds < 0 || milliseconds > 3_600_000 - _threadSleepMilliseconds)
            throw new PascalRuntimeException([new("thread_delay_limit",
                "Sleep zadania wymaga nieujemnej liczby milisekund; łącznie najwyżej godzina w jednym zadaniu.")]);
        _threadSleepMilliseconds += milliseconds;
        using CancellationTokenSource delay = CancellationTokenSource.CreateLinkedTokenSource(_context.Cancellation);
        if (_context.ExecutionDeadline is DateTimeOffset deadline)
        {
            TimeSpan remaining = deadline - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero) throw new PascalRuntimeException([new("execution_timeout",
                "Upłynął czas zadania Pascal.")]);
            delay.CancelAfter(remaining);
        }
        try { await Task.Delay(milliseconds, delay.Token); }
        catch (OperationCanceledException) when (!_context.Cancellation.IsCancellationRequested)
        { throw new PascalRuntimeException([new("execution_timeout", "Upłynął czas zadania Pascal.")]); }
        return 0m;
    }
    public object? Invoke(string name, IReadOnlyList<object?> args)
    {
        // An index past the end returns the fallback, and a null argument converts to an empty
        // string.
        string arg(int index, string fallback = "") => index < args.Count
            ? Convert.ToString(args[index], CultureInfo.InvariantCulture) ?? "" : fallback;
        bool present(int index) => arg(index).Length > 0;
        // In thread mode the short names sp, spi, spp and hp map to the progress functions before
        // any routing happens.
        if (_threadSource) name = name.ToLowerInvariant() switch
        { "sp" => "ShowProgress", "spi" => "ShowProgressInfo", "spp" => "ShowProgressPos",
            "hp" => "HideProgress", _ => name };
        // The single-argument SetUpdate with the view-rebuild marker from databases1.fopendatabase
        // is swallowed and returns "" without any write reaching the database host.
        if (name.Equals("SetUpdate", StringComparison.OrdinalIgnoreCase) && args.Count == 1
            && DeferPeriodicViewRebuildMarker(arg(0), "databases1", "fopendatabase")) return "";
        // Outside thread mode, StartBackupThread skips the database host, so the backup flags
        // below are set. In thread mode the database host gets it first.
        if (!name.Equals("StartBackupThread", StringComparison.OrdinalIgnoreCase) || _threadSource)
            if (_database.TryInvokeGlobal(name, args, out object? handled)) return handled;
        switch (name.ToLowerInvariant())
        {
            // Runs only in a cron run, with no arguments, from funkcje_cron.fnc_cron. Any other
            // BioSYS_IO call falls to the default case and throws.
            case "biosys_io" when BioSysCronEnabled && args.Count == 0
                && _context.ActiveHostCallSite is { } cronCall
                && cronCall.UnitName.Equals("funkcje_cron", StringComparison.OrdinalIgnoreCase)
                && cronCall.Routine.Equals("fnc_cron", StringComparison.OrdinalIgnoreCase):
                BioSysCronRequested = true; return "";
            // Reads the maintenance form values, using the second argument as the default when the
            // key is missing.
            case "getvalue" when MaintenanceFormValues: return _context.Values.GetValueOrDefault(arg(0), arg(1));
            case "selectlastmodified": return PascalNil.Instance;
            case "parentform": return PascalNil.Instance;
            case "openform":
                // Accepted only from databases1.fopendatabase with 4 to 9 arguments, an empty
                // second argument and empty arguments at indexes 3 through 6. Arguments 7 and 8
                // are not checked.
                if (!StartupFormsEnabled || _context.ActiveHostCallSite is not { } openCall
                    || !openCall.UnitName.Equals("databases1", StringComparison.OrdinalIgnoreCase)
                    || !openCall.Routine.Equals("fopendatabase", StringComparison.OrdinalIgnoreCase)
                    || args.Count is < 4 or > 9 || arg(1).Length != 0 || Enumerable.Range(3, 4).Any(present))
                    throw Unsupported("OpenForm (otwarcie po zalogowaniu)");
                // There are two targets. A form name of any case such as DK_Company with mode "1"
                // opens the company data, and dk_sprzedaz with mode "0" is accepted only with
                // exactly four arguments.
                FormOpenCommand command = (arg(0).ToLowerInvariant(), arg(2)) switch
                {
                    ("dk_company", "1") => new("00_system", "dk_company:default", "1", "Dane firmy"),
                    ("dk_sprzedaz", "0") when args.Count == 4 => new("04_sprzedaz", "dk_sprzedaz:default", "0", "Koszyk szybkiej sprzedaży"),
                    _ => throw Unsupported("OpenForm (cel startowy poza zakresem)")
                };
                // Duplicate detection relies on FormOpenCommand's equality, so repeated calls add
                // the command once.
                if (!_startupForms.Contains(command)) _startupForms.Add(command);
                return "";
            case "tstringlist.create": return new PascalStringList();
            // Numbers are returned as decimal throughout this host, so the parsed integer is
            // widened.
            case "strtoint": return (decimal)PascalNumbers.StrToInt(arg(0));
            case "strtofloat": return PascalNumbers.StrToFloat(arg(0));
            case "showwait" or "hidewait" or "showwaitinfo":
                UpdateWait(name, args);
                return PascalNil.Instance;
            case "copy":
            {
                string value = arg(0);
                // Pascal indexes from 1. Copy('abcdef', 3, 2) gives start 2 and length 2, so "cd".
                // A start of 0 or less clamps to 0, a start past the end gives "", and non-numeric
                // arguments throw from int.Parse.
                int start = Math.Max(0, checked(int.Parse(arg(1), CultureInfo.InvariantCulture) - 1));
                int length = Math.Max(0, int.Parse(arg(2), CultureInfo.InvariantCulture));
                return start >= value.Length ? "" : value.Substring(start, Math.Min(length, value.Length - start));
            }
            case "onlynumbers":
                // Keeps only the ASCII digits 0 to 9, so "12-a3" becomes "123".
                return new string(arg(0).Where(char.IsAsciiDigit).ToArray());
            case "incmin": return PascalDates.Convert(args[0]).AddMinutes(Convert.ToDouble(args[1],CultureInfo.InvariantCulture));
            // Without a second argument IncDay adds exactly one day, and fractional counts are
            // accepted.
            case "incday": return PascalDates.Convert(args[0]).AddDays(args.Count > 1 ? Convert.ToDouble(args[1],CultureInfo.InvariantCulture) : 1);
            case "formatdatetime": return PascalDateFormatting.Format(arg(0), args[1]);
            // DateTimeToStr always uses this fixed pattern rather than culture settings.
            case "datetimetostr": return PascalDateFormatting.Format("yyyy-mm-dd hh:nn:ss", args[0]);
            case "showprogress" or "hideprogress" or "showprogresspos" or "showprogressinfo":
                UpdateProgress(name, args);
                return PascalNil.Instance;
            case "explode":
                if (!OperatingSystem.IsWindows()) throw Unsupported("Explode (wymagana zgodna konwersja Windows Variant)");
                // Without a third argument the flag passed to Explode is true. A third argument
                // sets it only when it compares equal to "true" as a variant.
                return InvoiceFormPascalHost.Explode(arg(0), arg(1), args.Count == 2 || PascalOleVariants.Compare(args[2], "true") == 0);
            case "ifcloud": return 0m;
            // Inside an exception handler the text becomes a debug message. Otherwise it reaches
            // the developer-only notification in developer mode, and without developer mode it is
            // dropped silently.
            case "sm":
                if (ExceptionMessage is not null)
                {
                    _context.Messages.Add(new("debug", arg(0))); return "";
                }
                if (_developer)
                {
                    if (_notify is null) throw Unsupported("sm (brak transportu komunikatu developera)");
                    _notify(new("info", arg(0)) { DeveloperOnly = true });
                }
                return "";
            case "smex" when ExceptionMessage is not null:
                if (_confirm is null) throw Unsupported("SMEx (brak okna potwierdzenia)");
                // Appends a report question to the text, passes the title and flags 36, and
                // records whether the answer was 6. SendPost2 depends on this flag.
                _reportConfirmed = _confirm([arg(0) + Environment.NewLine +
                    "Czy wysłać zgłoszenie tego błędu?", arg(1), 36]) == 6;
                return _reportConfirmed ? 1m : 0m;
            case "sendpost2" when ExceptionMessage is not null:
                // Only marks ReportRequested and sends nothing. It requires the earlier
                // confirmation, the fixed endpoint and a body equal to the exception message,
                // ignoring case.
                if (!_reportConfirmed || arg(0) != "https://api.reports.example/bugs/bugs.php" || !arg(1).Equals(ExceptionMessage, StringComparison.OrdinalIgnoreCase))
                    throw Unsupported("SendPost2 (raport obsługiwanego błędu)");
                ReportRequested = true;
                return "";
            case "bh" when ExceptionMessage is not null:
                // In an exception handler, BH is shown as a visible wait box with position 50.
                _progress?.Invoke(new(true, 0, 0, 50, arg(0), arg(1), "wait"));
                return "";
            // Outside exception handlers, BH becomes a toast joining title and text with a
            // newline, then trimmed. BH("", "Saved") gives "Saved".
            case "bh": _context.Messages.Add(new("toast", (arg(0) + "\n" + arg(1)).Trim())); return "";
            case "toast" when ExceptionMessage is not null:
                _progress?.Invoke(new(true, 0, 0, 50, arg(0), "", "wait"));
                return "";
            case "clearbuffers" when ExceptionMessage is not null: Buffers.Clear(); return 0m;
            case "loginuserstatus": return (decimal)_userStatus;
            case "getidprogram": return (decimal)_program;
            case "getprogramserie": return (decimal)(_programSeries ?? throw Unsupported("GetProgramSerie license context"));
            case "serialtype": return (decimal)_serialType;
            case "developermode": return _developer;
            // Only in thread mode. A non-numeric index reads slot 0.
            case "getbuffer" or "getb" when _threadSource: return Buffers.Get(int.TryParse(arg(0),
                NumberStyles.Integer,CultureInfo.InvariantCulture,out int bufferIndex)?bufferIndex:0);
            // The value comes first and the slot second. A non-numeric slot writes slot 0.
            case "setbuffer" or "setb" when _threadSource: Buffers.Set(
                int.TryParse(arg(1),NumberStyles.Integer,CultureInfo.InvariantCulture,out int bufferSlot)?bufferSlot:0,arg(0)); return 0m;
            case "getba": return Buffers.GetNamed(arg(0));
            case "setba": Buffers.SetNamed(arg(0),arg(1)); return 0m;
            case "getoptions": return _database.InvokeMember("GetOptions", [arg(0), arg(1)]);
            case "setoptions":
                _database.SetConfigurationOption(arg(0), arg(1));
                // Returns the original second argument unconverted, not the stored string.
                return args[1];
            // UserInfo reads the logged-in user's row. With no login identity it reads the first
            // row by id, just as FirmaInfo does for the company table.
            case "userinfo": return RecordValue("dk_users", _context.LoginIdentity?.UserId, arg(0));
            case "firmainfo": return RecordValue("dk_company", null, arg(0));
            case "setcroninterval":
                // Anything above a day throws, and anything below 10 is raised to 10. For example,
                // 5 becomes 10 and -3 becomes 10.
                if (!int.TryParse(arg(0), NumberStyles.Integer, CultureInfo.InvariantCulture, out int seconds) || seconds > 86_400)
                    throw Unsupported("SetCronInterval (niepoprawny okres)");
                CronIntervalSeconds = Math.Max(10, seconds);
                return "";
            case "getcroninterval": return (decimal)CronIntervalSeconds;
            case "refreshalltables":
                // The request is recorded only when list refresh is enabled. TakeListRefresh then
                // consumes it.
                if (!ListRefreshEnabled) throw Unsupported("RefreshAllTables (brak właściciela odświeżenia list)");
                _refreshLists = true; return PascalNil.Instance;
            case "mymessagebox":
                // Accepts only flags 36 with an optional empty fourth argument, and returns the
                // callback's answer as a decimal.
                if (arg(2) != "36" || (args.Count == 4 && arg(3).Length != 0) || _confirm is null)
                    throw Unsupported("MyMessageBox (brak transportu pytania źródłowego)");
                return (decimal)_confirm(args);
            case "showbackupwindow":
                // Accepts only the arguments "1" and "1". It sets both flags, so
                // BackgroundBackupRequested becomes false.
                if (!_backupAvailable || arg(0) != "1" || arg(1) != "1" || (args.Count == 3 && arg(2).Length != 0))
                    throw Unsupported("ShowBackupWindow (wymagany adapter automatycznej kopii)");
                _backupWindowRequested = true;
                BackupRequested = true;
                return "";
            case "startbackupthread":
                // Returns false without raising a request when no backup adapter is available.
                if (!_backupAvailable) return false;
                BackupRequested = true;
                return true;
            case "showmessageinfo":
                _context.Messages.Add(new("debug", arg(0)));
                return "";
            default: throw Unsupported(name);
        }
    }
    /// <summary>
    /// Keeps wait state in HostValues under keys wait:Visible, wait:Text and wait:Info, and
    /// publishes a snapshot after each change. ShowWaitInfo is ignored while hidden. ShowWait on a
    /// hidden box clears the info and sets the text even when empty; on a visible box it replaces
    /// the text only with a non-empty one.
    /// </summary>
    private void UpdateWait(string name, IReadOnlyList<object?> args)
    {
        bool visible = _context.HostValues.GetValueOrDefault("wait:Visible") == "true";
        switch (name.ToLowerInvariant())
        {
            case "hidewait":
                _context.HostValues["wait:Visible"] = "false";
                _context.HostValues.Remove("wait:Text");
                _context.HostValues.Remove("wait:Info");
                // The hidden event carries fixed default text so that consumers receive a complete
                // value.
                _progress?.Invoke(new(false, 0, 100, 50, "Proszę czekać...", "", "wait"));
                return;
            case "showwaitinfo" when !visible: return;
        }
        string value = args.Count > 0 ? Convert.ToString(args[0], CultureInfo.InvariantCulture) ?? "" : "";
        if (name.Equals("showwait", StringComparison.OrdinalIgnoreCase))
        {
            if (!visible) _context.HostValues.Remove("wait:Info");
            if (!visible || value.Length > 0) _context.HostValues["wait:Text"] = value;
            _context.HostValues["wait:Visible"] = "true";
        }
        else _context.HostValues["wait:Info"] = value;
        _progress?.Invoke(new(true, 0, 0, 0, _context.HostValues.GetValueOrDefault("wait:Text", ""),
            _context.HostValues.GetValueOrDefault("wait:Info", ""), "wait"));
    }
    /// <summary>
    /// Keeps progress state in HostValues under progress:* keys. Only ShowProgress makes the bar
    /// visible, and ShowProgressPos or ShowProgressInfo is ignored while it is hidden. A newly
    /// shown bar starts at position 50, clamped into range: ShowProgress(0, 10) gives 10 and
    /// ShowProgress(100, 200) gives 100.
    /// </summary>
    private void UpdateProgress(string name, IReadOnlyList<object?> args)
    {
        string S(int i) => Convert.ToString(args[i], CultureInfo.InvariantCulture) ?? "";
        int N(int i) => (int)Convert.ToDecimal(args[i], CultureInfo.InvariantCulture);
        bool visible = _context.HostValues.GetValueOrDefault("progress:Visible") == "true";
        string normalized = name.ToLowerInvariant();
        if (normalized == "hideprogress")
        {
            _context.HostValues["progress:Visible"] = "false";
            _progress?.Invoke(new(false, 0, 100, 50, "Proszę czekać...", "", "progress"));
            return;
        }
        if (normalized != "showprogress" && !visible) return;
        if (normalized == "showprogress")
        {
            int min = N(0), max = N(1);
            // An inverted range throws. Equal bounds are allowed and pin the position to that
            // value.
            if (max < min) throw Unsupported("ShowProgress (niepoprawny zakres)");
            if (!visible)
            {
                _context.HostValues["progress:Text"] = args.Count > 2 && S(2).Length > 0 ? S(2) : "Proszę czekać...";
                _context.HostValues["progress:Position"] = "50";
                _context.HostValues["progress:Info"] = "";
            }
            _context.HostValues["progress:Visible"] = "true";
            _context.HostValues["progress:Min"] = min.ToString(CultureInfo.InvariantCulture);
            _context.HostValues["progress:Max"] = max.ToString(CultureInfo.InvariantCulture);
            // The stored position is clamped into the new range each time ShowProgress runs.
            // ShowProgressPos below stores its value without clamping.
            int position = int.Parse(_context.HostValues["progress:Position"], CultureInfo.InvariantCulture);
            _context.HostValues["progress:Position"] = Math.Clamp(position, min, max).ToString(CultureInfo.InvariantCulture);
        }
        else if (normalized == "showprogresspos") _context.HostValues["progress:Position"] = N(0).ToString(CultureInfo.InvariantCulture);
        else _context.HostValues["progress:Info"] = S(0);
        _progress?.Invoke(new(true, int.Parse(_context.HostValues["progress:Min"], CultureInfo.InvariantCulture),
            int.Parse(_context.HostValues["progress:Max"], CultureInfo.InvariantCulture),
            int.Parse(_context.HostValues["progress:Position"], CultureInfo.InvariantCulture),
            _context.HostValues["progress:Text"], _context.HostValues.GetValueOrDefault("progress:Info", ""), "progress"));
    }
    /// <summary>
    /// The field name must pass ValidIdentifier and an id must parse as a long before either
    /// reaches the SQL text. The id is also re-formatted from the parsed value. A missing table or
    /// column returns "" rather than failing.
    /// </summary>
    private object? RecordValue(string table, string? id, string field)
    {
        if (!FormCatalog.ValidIdentifier(field) || (id is not null && !long.TryParse(id, out _)))
            throw Unsupported(table + "." + field);
        if (!_database.TableExists(table) || !_database.Columns(table).ContainsKey(field)) return "";
        return _database.Scalar("SELECT `" + field + "` FROM `" + table + "`"
            + (id is { } key ? " WHERE id=" + long.Parse(key, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) : "")
            + " ORDER BY id LIMIT 1", "");
    }
    /// <summary>
    /// Every rejected or unknown call uses this one error code, with the function or variant name
    /// appended to the message.
    /// </summary>
    private static PascalRuntimeException Unsupported(string name) => new([new(
        "unsupported_lifecycle_host", "Brak adaptera efektu globalnego: " + name)]);

    /// <summary>Wykonuje odtworzenie form płatności po parze źródłowych poleceń usunięcia i odbudowy.</summary>
    private async ValueTask<object?> RestorePaymentDefaultsAsync()
    {
        // The reset runs only after the matching staged delete. The flag is cleared only on
        // success, and any failure, including the missing-pair error, is recorded on the database
        // host before being rethrown.
        try
        {
            if (!PaymentDefaultsDeleteStaged || PaymentDefaultsReset is null)
                throw new ApiException(422, "schema_payment_reset_context",
                    "Odtworzenie form płatności wymaga pary źródłowych poleceń usunięcia i odbudowy.");
            await PaymentDefaultsReset(_context.Cancellation);
            PaymentDefaultsDeleteStaged = false;
            return PascalNil.Instance;
        }
        catch (Exception exception)
        {
            _database.RememberSchemaResetFailure(exception);
            throw;
        }
    }

    /// <summary>
    /// Identifies the payment-restore routine by the active host call site, comparing unit and
    /// routine names without regard to case.
    /// </summary>
    private bool IsPaymentDefaultsRoutine() => _context.ActiveHostCallSite is { } call
        && call.UnitName.Equals("functions_wspolne", StringComparison.OrdinalIgnoreCase)
        && call.Routine.Equals("przywrocFormyStatusy", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Four fixed capability sets are built once: general, cron, maintenance (the positional true),
    /// and exception-handler.
    /// </summary>
    public static PascalHostCapabilities Capabilities { get; } = CreateCapabilities();
    internal static PascalHostCapabilities CronCapabilities { get; } = CreateCapabilities(cron: true);
    internal static PascalHostCapabilities MaintenanceCapabilities { get; } = CreateCapabilities(true);
    internal static PascalHostCapabilities ExceptionCapabilities { get; } = CreateCapabilities(false, false, true);
}
