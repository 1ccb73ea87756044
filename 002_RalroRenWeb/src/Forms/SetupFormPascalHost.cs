/*
 * Runs Pascal scripts for setup forms through a narrowed host that wraps an InvoiceFormPascalHost
 * and forwards most calls to it. The capability contract is built once: a named subset of the
 * inner host's functions, its date helpers, the math and random helpers, and four setup-only
 * calls. Attach checks the form's scope, records the setup profile, protects controls, creates the
 * inner host and installs this wrapper as the context's host. Invoke and TryInvokeAsync handle the
 * setup-specific calls and forward the rest. The first registry import that returns text takes a
 * snapshot of the form values, which RememberRegistryChanges later hands on.
 */
using System.Data.Common;
using Microsoft.Extensions.Configuration;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed class SetupFormPascalHost : IPascalHost, IPascalAsyncHost
{
    static readonly PascalHostCapabilities Contract = BuildCapabilities();
    static PascalHostCapabilities BuildCapabilities()
    {
        var window = InvoiceFormPascalHost.Capabilities;
        // The Where below filters the inner host's functions, so a name in this set that the inner
        // host lacks is simply left out of the contract.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "GetValue", "SetValue", "GetFormID", "GetBA", "SetBA", "LoginUserStatus",
            "SerialType", "GetIDProgram", "GetProgramSerie", "FindField", "FieldDisabled",
            "HideWait", "LockFormSpec", "UnLockFormSpec", "BlockRelations", "ExplodeString",
            "Explode", "Insert", "AddToReport", "bh", "BalloonHint", "onlyNumbers",
            "StrToColor", "GetContrastColor", "ImportMainTables", "StrToInt", "StrToFloat",
            "Copy", "Assigned", "FreeAndNil", "Delete", "TStringList.Create",
            "GetVariable", "OpenSettings", "OpenFormNoParent", "ImportujKursy", "GetCEIDG"
        };
        var functions = (IReadOnlyDictionary<string,PascalHostFunctionSignature>)window.Functions
            .Where(pair => names.Contains(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        // The read-only view is copied again into a mutable dictionary so that the additions below
        // can be made. The copy stays case-insensitive.
        var mutableFunctions = functions.ToDictionary(pair => pair.Key, pair => pair.Value,
            StringComparer.OrdinalIgnoreCase);
        foreach (var name in new[] { "IncD", "IncM", "IncY", "IncH", "IncMin", "IncSec",
            "IncMs", "GenDate", "GenDateTime", "BinTimeToStr" })
            mutableFunctions[name] = window.Functions[name];
        // Math and then random entries are added after the date helpers, so a later entry with the
        // same name overwrites an earlier one.
        foreach (var pair in PascalSystemMath.Functions) mutableFunctions[pair.Key] = pair.Value;
        foreach (var pair in PascalSystemRandom.Functions) mutableFunctions[pair.Key] = pair.Value;
        // Each signature gives a return type and a minimum and maximum argument count. For
        // example, SetOptions takes exactly two arguments and returns a string.
        mutableFunctions["SetOptions"] = new("string", 2, 2, true);
        mutableFunctions["RefreshFirmaInfo"] = new("void", 1, 1, true);
        mutableFunctions["LoadVariables"] = new("void", 1, 1, true);
        mutableFunctions["Sleep"] = new("void", 1, 1, true);
        var objects = (IReadOnlyDictionary<string, PascalHostObjectSignature>)window.Objects
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        var mutableObjects = objects.ToDictionary(pair => pair.Key, pair => pair.Value,
            StringComparer.OrdinalIgnoreCase);
        // The inner host's TDatabase signature is replaced by the setup variant. All other objects
        // are kept unchanged.
        mutableObjects["TDatabase"] = PascalDatabaseHost.SetupObjectSignature;
        return new PascalHostCapabilities
        {
            Functions = mutableFunctions,
            Objects = mutableObjects,
            Globals = window.Globals,
            ValueTypeAliases = window.ValueTypeAliases,
            DeferUnsupportedHostCalls = true,
            UseOleVariantOperators = true,
            UseTypedExceptionHandlers = true,
            UseNativeNilConversions = true,
            UseNativeLocalParameterShadowing = true,
            UseNativeVariantParameters = true,
            UseNativeGlobalLookup = true,
        };
    }
    /// <summary>
    /// Running total of script sleeps for this host instance. Invoke caps it at 5000, which allows
    /// fifty 100 ms waits.
    /// </summary>
    int _sleepMilliseconds;
    readonly InvoiceFormPascalHost _controls;
    readonly PascalExecutionContext _context;
    readonly XmlForm _form;
    readonly bool _allowWrite;
    /// <summary>
    /// Stays null until the first non-empty registry import. It then holds a copy of the form
    /// values taken after that import.
    /// </summary>
    Dictionary<string,string>? _beforeRegistryImport;

    internal PascalDatabaseHost Database => _controls.Database;
    internal InvoiceFormPascalHost WindowHost => _controls;
    public SourceRuntimeBuffers? Buffers { get => _controls.Buffers; set => _controls.Buffers = value; }
    public static PascalRuntime CreateRuntime(PascalRuntime runtime) => runtime.WithHostCapabilities(Contract);
    public static PascalHostCapabilities Capabilities => Contract;

    SetupFormPascalHost(InvoiceFormPascalHost controls, PascalExecutionContext context,
        XmlForm form, bool allowWrite)
    {
        _controls = controls;
        _context = context;
        _form = form;
        _allowWrite = allowWrite;
    }

    public static IPascalHost Attach(PascalExecutionContext context, DbConnection connection,
        DbTransaction transaction, ConnectionInfo info, XmlForm form, XDocument? source,
        bool allowWrite, CancellationToken token, LicenseStatus license,
        IConfiguration configuration,
        SetupDatabaseAuthorization authorization)
    {
        // Rejects forms without a setup adapter. A company form is accepted only for record "1" or
        // while a company is being created.
        if (!SourceSetupForms.Supports(form)
            || (SourceSetupForms.IsCompany(form) && authorization.RecordId != "1"
                && !authorization.IsCompanyCreation))
            throw new ApiException(422, "setup_host_scope", "Brak adaptera tego formularza konfiguracji.");
        context.HostValues["native:setupProfile"] =
            SourceSetupForms.IsCompany(form) ? "company" : "ceidg";
        // Control protection runs before the inner host is attached.
        SourceSetupForms.ProtectControls(form, context);
        var controls = InvoiceFormPascalHost.AttachSetup(context, connection, transaction,
            info, form, source, allowWrite, token, license, configuration, authorization);
        var host = new SetupFormPascalHost(controls, context, form, allowWrite);
        // The context is pointed at this wrapper rather than the inner host, so script calls pass
        // through the setup checks first.
        context.Host = host;
        return host;
    }

    internal void BindSettings(Func<NativeSourceQuestion, string> answer)
        => Database.SettingsAnswer = answer;

    internal void Rebind(SetupFormPascalHost next)
    {
        // The database authorization is rebound before the inner controls are rebound.
        Database.RebindSetupAuthorization(next.Database);
        _controls.Rebind(next._controls);
    }

    /// <summary>
    /// BinDB resolves to the setup database object. Every other global comes from the inner host.
    /// </summary>
    public object GetGlobal(string name)
        => name.Equals("BinDB", StringComparison.OrdinalIgnoreCase)
            ? _controls.Database.SetupObject
            : _controls.GetGlobal(name);
    public bool TryInvokeAsync(string name, IReadOnlyList<object> arguments,
        out ValueTask<object> result)
    {
        result = default;
        // Returning false for any other name leaves the call to the synchronous Invoke path.
        if (!name.Equals("GetCEIDG", StringComparison.OrdinalIgnoreCase)) return false;
        // GetCEIDG must meet four conditions: write access, a company form, a matching argument
        // count, and support from the inner host. Failing any of them raises an error instead of
        // falling back.
        if (!_allowWrite || !SourceSetupForms.IsCompany(_form)
            || !Contract.SupportsFunction(name, arguments.Count)
            || !_controls.TryInvokeAsync(name, arguments, out var lookup))
            throw Failure(name);
        result = ReadCompanyRegistryAsync(lookup);
        return true;
    }

    async ValueTask<object> ReadCompanyRegistryAsync(ValueTask<object> lookup)
    {
        var imported = await lookup;
        // The ??= keeps the first snapshot. Later imports reuse it, so they do not capture values
        // the earlier import wrote.
        if (imported is string { Length: > 0 })
            _beforeRegistryImport ??= new(_context.Values, StringComparer.OrdinalIgnoreCase);
        return imported;
    }

    internal void RememberRegistryChanges()
    {
        if (_beforeRegistryImport is not null)
            SourceSetupForms.RememberCompanyRegistryChanges(_form, _context, _beforeRegistryImport);
    }

    public object Invoke(string name, IReadOnlyList<object> arguments)
    {
        // The argument count is checked against the contract before any S(index) reads, so the
        // index accesses stay in range.
        if (!Contract.SupportsFunction(name, arguments.Count)) throw Failure(name);
        string S(int index) => PascalDatabaseHost.Text(arguments[index]);
        // A second argument starting with "%list%" fills a choice list instead of setting a value,
        // and the call returns an empty string.
        if (name.Equals("SetValue", StringComparison.OrdinalIgnoreCase)
            && S(1).StartsWith("%list%", StringComparison.Ordinal))
        {
            SourceSetupForms.ApplyChoiceList(_form, _context, S(0), S(1));
            return "";
        }
        if (name.Equals("Sleep", StringComparison.OrdinalIgnoreCase))
        {
            // Thanks to short-circuiting, the total grows only for company forms with a parsed
            // value of exactly 100. The increment happens before the limit test, so the 51st call
            // brings the total to 5100 and fails.
            if (!SourceSetupForms.IsCompany(_form)
                || !int.TryParse(S(0), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var milliseconds)
                || milliseconds != 100 || (_sleepMilliseconds += milliseconds) > 5000)
                throw Failure("Sleep bounded setup blink");
            InvoiceFieldBlink.Delay(_context, milliseconds);
            return PascalNil.Instance;
        }
        if (name.Equals("SetOptions", StringComparison.OrdinalIgnoreCase)
            || name.Equals("RefreshFirmaInfo", StringComparison.OrdinalIgnoreCase)
            || name.Equals("LoadVariables", StringComparison.OrdinalIgnoreCase))
        {
            // SetOptions passes on the database result. The other two calls run for their effect
            // and return nil.
            if (name.Equals("SetOptions", StringComparison.OrdinalIgnoreCase))
                return _controls.Database.SetSetupOptions(S(0), S(1));
            if (name.Equals("RefreshFirmaInfo", StringComparison.OrdinalIgnoreCase))
                _controls.Database.RefreshSetupCompanyInfo();
            else _controls.Database.LoadSetupVariables();
            return PascalNil.Instance;
        }
        // Everything else is forwarded unchanged, including the functions inherited from the inner
        // host's contract.
        return _controls.Invoke(name, arguments);
    }

    /// <summary>
    /// Every rejection in this class uses the diagnostic code unsupported_setup_host, with the
    /// detail text appended to the message.
    /// </summary>
    static PascalRuntimeException Failure(string detail) => new([new PascalDiagnostic(
        "unsupported_setup_host", "Nieobsługiwany efekt konfiguracji: " + detail)], null);
}
