/*
 * Lets Pascal form scripts call into the web application. It does this through a case-insensitive
 * table of host function signatures and a choice of capability set per form, made in
 * CreateRuntime. It also provides static checks for which invoice forms and text fields are
 * handled natively. Host instances share state through the database host and the execution
 * context. Rebind copies bindings from another host, and BindSourceInputs must run before the
 * private question delegates are used, since they stay null until then.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Text.Json;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Forms;

/// <summary>Executes native Pascal 04_faktury handlers against the source database and form controls.</summary>
public sealed partial class InvoiceFormPascalHost : IPascalHost, IPascalAsyncHost
{
    /// <summary>
    /// Read by the BindSourceInputs lambdas each time they run, so the call site and clock they
    /// report are the ones active at the moment the script asks, not when the binding was made.
    /// </summary>
    private readonly PascalExecutionContext _context;
    private PascalExecutionContext? _parent;
    /// <summary>
    /// Reset to null by Rebind, so a control found under the earlier parent is not kept once the
    /// parent changes.
    /// </summary>
    private FormControl? _parentRecordControl;
    /// <summary>
    /// Shared with the file-access properties below, which store their delegates here instead of in
    /// fields of this host.
    /// </summary>
    private readonly PascalDatabaseHost _database;
    private readonly XmlForm _form;
    private readonly LegacyFormLayout _layout;
    private IConfiguration? _configuration;
    private LicenseStatus? _license;
    private int _blinkSleepMilliseconds;
    private SourceDynamicControls? _dynamicControls;
    private SourceListSelectionTree? _massSmsTree;

    /// <summary>
    /// Callbacks supplied by whoever creates the host; each stays null until assigned. Rebind
    /// copies only some of them (ReadColumnChoices, FiscalizeDocument, PrepareCartFiscalReceipt,
    /// ActiveTableTree, CompileCreatorDraft and the two file delegates), so the rest keep the
    /// values already bound to this host.
    /// </summary>
    internal Func<bool, long>? SaveCurrentForm { get; set; }
    internal string? InvoiceDiscountCalculationMode { get; set; }
    internal Action<string, string>? CompileCreatorDraft { get; set; }
    internal Action? RequestParentSave { get; set; }
    internal Func<ValueTask<string>>? SaveParent { get; set; }
    internal Func<ValueTask<object?>>? CloseCurrentForm { get; set; }
    internal Func<IReadOnlyList<object?>, string>? LoadCurrentForm { get; set; }
    internal SourcePrintHost? Printing { get; set; }
    internal SourceCallCenterEditor? CallCenterEditor { get; set; }
    internal Func<string, IReadOnlyList<LegacyFieldChoice>>? ReadColumnChoices { get; set; }
    /// <summary>
    /// These two hold no state of their own: get and set go straight to the database host.
    /// Assigning null passes null through, because the ! only silences the nullable warning.
    /// </summary>
    internal Func<string, byte[]>? ReadInputFile { get => _database.ReadInputFile; set => _database.ReadInputFile = value!; }
    internal Func<string, bool>? InputFileExists { get => _database.InputFileExists; set => _database.InputFileExists = value!; }
    internal Func<object?>? QueueFiscalDrawer { get; set; }
    internal Func<string, string>? FiscalizeDocument { get; set; }
    internal Func<string, string>? PrepareCartFiscalReceipt { get; set; }
    internal Func<object?>? ActiveTableTree { get; set; }
    internal Func<int, byte[], CancellationToken, byte[]>? ScaleExchange { get; set; }

    /// <summary>
    /// Takes over another host's configuration, license, parent, buffers and selected callbacks,
    /// while keeping this host's context, form, layout and the callbacks Rebind does not copy.
    /// </summary>
    internal void Rebind(InvoiceFormPascalHost next)
    {
        // The database host is rebound before the assignments of ReadInputFile and InputFileExists
        // further down. Those setters write into the database host, so the copied delegates end up
        // on it after its own rebind.
        _database.Rebind(next._database);
        _parent = next._parent; _parentRecordControl = null;
        _configuration = next._configuration; _license = next._license;
        // Uses next._configuration directly; this gives the same value as _configuration, which
        // was assigned on the previous line.
        _database.ThumbnailConfiguration = next._configuration;
        Buffers = next.Buffers; ReadColumnChoices = next.ReadColumnChoices;
        FiscalizeDocument = next.FiscalizeDocument;
        PrepareCartFiscalReceipt = next.PrepareCartFiscalReceipt;
        ActiveTableTree = next.ActiveTableTree; CompileCreatorDraft = next.CompileCreatorDraft;
        ReadInputFile = next.ReadInputFile; InputFileExists = next.InputFileExists;
        // Print delegates are copied only when this host already has a print host. If next has
        // none, both delegates become null rather than keeping their old values.
        if (Printing is not null)
        {
            Printing.RequirePrint = next.Printing?.RequirePrint;
            Printing.PrepareDefaultSnapshot = next.Printing?.PrepareDefaultSnapshot;
        }
    }

    /// <summary>
    /// Shorthand that fixes the fourth signature argument to true. FreeAndNil, Delete and Insert
    /// are built with new(...) and false instead, and these three are the only table entries that
    /// pass false.
    /// </summary>
    private static PascalHostFunctionSignature Function(string type, int min, int max)
        => new(type, min, max, true);

    /// <summary>
    /// Each entry gives a return type name, then the minimum and maximum argument counts;
    /// int.MaxValue means no upper limit. For example, GetValue takes 1 to 3 arguments and
    /// SelectDir takes 0 to 32. Keys compare case-insensitively, so "getvalue" finds GetValue,
    /// while fieldColor and FieldColor2 stay separate entries because their spellings differ beyond
    /// case.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, PascalHostFunctionSignature> Functions = new Dictionary<string, PascalHostFunctionSignature>(StringComparer.OrdinalIgnoreCase)
    {
        ["GetValue"] = Function("string", 1, 3),
        ["SetValue"] = Function("string", 2, 2),
        ["Clipboard"] = Function("void", 1, 1),
        ["GetFormID"] = Function("integer", 0, 0),
        ["GetClickID"] = Function("integer", 0, 0),
        ["GetBA"] = Function("string", 1, 3),
        ["SetBA"] = Function("integer", 2, 2),
        ["ApplicationClose"] = Function("variant", 0, 0),
        ["GetKSeFByKsefNumber"] = Function("void", 0, 0),
        ["UpdateXml"] = Function("void", 3, 3),
        ["BinPOpen"] = Function("variant", 0, 0),
        ["PobierzWage"] = Function("double", 0, 0),
        ["GetSelectedID"] = Function("string", 0, 1),
        ["SelectDir"] = Function("string", 0, 32),
        ["SelectDirectory"] = Function("string", 0, 32),
        ["BinPConnectPrinter"] = Function("string", 0, 0),
        ["BinPQueue"] = Function("integer", 0, 0),
        ["ifczk"] = Function("boolean", 0, 0),
        ["PrintParagon"] = Function("string", 1, 1),
        ["GetBuffer"] = Function("string", 0, 1),
        ["GetB"] = Function("string", 0, 1),
        ["SetBuffer"] = Function("integer", 1, 2),
        ["SetB"] = Function("integer", 1, 2),
        ["ClearBuffers"] = Function("integer", 0, 0),
        ["fncpl_zadanie_to_historia"] = Function("string", 0, 0),
        ["GoogleCalendarAddItem"] = Function("string", 10, 10),
        ["FirmaInfo"] = Function("string", 1, 1),
        ["UserInfo"] = Function("string", 1, 1),
        ["LoginUserStatus"] = Function("integer", 0, 0),
        ["GetSetCaption"] = Function("string", 1, 1),
        ["SetFocus"] = Function("void", 1, 3),
        ["TableEnabled"] = Function("boolean", 2, 2),
        ["SetSearchValue"] = Function("boolean", 2, 2),
        ["LoadDataToForm"] = Function("void", 3, 3),
        ["UserInfoRefresh"] = Function("void", 0, 0),
        ["UpdateOddzialy"] = Function("void", 0, 0),
        ["LoadVariables"] = Function("void", 1, 1),
        ["GetOptions"] = Function("string", 1, 3),
        ["LoginUserNazwa"] = Function("string", 0, 0),
        ["LoginUserLogin"] = Function("string", 0, 0),
        ["GetIDProgram"] = Function("string", 0, 0),
        ["GetProgramSerie"] = Function("integer", 0, 0),
        ["SerialType"] = Function("integer", 0, 0),
        ["GenSymbol"] = Function("string", 3, 3),
        ["GetSymbolNext"] = Function("string", 1, 3),
        ["IncSymbolNext"] = Function("string", 1, 2),
        ["GetSymbolLast"] = Function("string", 1, 1),
        ["GetSymbolCurrent"] = Function("string", 1, 1),
        ["DecSymbolNext"] = Function("string", 1, 1),
        ["ModuleExists"] = Function("boolean", 1, 1),
        ["GetConfig"] = Function("string", 3, 3),
        ["crugetconfig"] = Function("string", 1, 1),
        ["cruWithdraw"] = Function("boolean", 1, 1),
        ["SetConfig"] = Function("void", 3, 3),
        ["FindField"] = Function("TFormControl", 1, 2),
        ["FindFieldTxT"] = Function("TFormControl", 1, 1),
        ["ParentFindField"] = Function("TFormControl", 1, 1),
        ["ParentGetValue"] = Function("string", 1, 3),
        ["ParentSetValue"] = Function("string", 2, 2),
        ["GetParentID"] = Function("integer", 0, 0),
        ["ParentFormTableName"] = Function("string", 0, int.MaxValue),
        ["ParentForm"] = Function("TFormControl", 0, int.MaxValue),
        ["SelectLastModified"] = Function("variant", 0, int.MaxValue),
        ["ParentGetFormID"] = Function("integer", 0, 0),
        ["inBarCode"] = Function("boolean", 0, 0),
        ["StartBCL"] = Function("void", 0, 0),
        ["StopBCL"] = Function("void", 0, 0),
        ["FieldEnabled"] = Function("string", 1, 1),
        ["FieldDisabled"] = Function("string", 1, 1),
        ["FieldHide"] = Function("string", 1, 1),
        ["FieldShow"] = Function("string", 1, 1),
        ["FieldColor2"] = Function("string", 2, 2),
        ["ChangePage"] = Function("TFormControl", 1, 4),
        ["fieldColor"] = Function("void", 2, 2),
        ["ChangeParentField"] = Function("string", 2, 7),
        ["CreateButton"] = Function("TFormControl", 3, 11),
        ["DeleteButton"] = Function("void", 1, 1),
        ["SaveForm"] = Function("integer", 0, 1),
        ["InsertNewPage"] = Function("boolean", 1, 1),
        ["SaveFormToXML"] = Function("void", 2, 2),
        ["ParentSaveForm"] = Function("void", 0, 0),
        ["ParentSave"] = Function("string", 0, 0),
        ["calljs"] = Function("void", 1, 11),
        ["OpenForm"] = Function("string", 4, 16),
        ["OpenFormModal"] = Function("string", 4, 16),
        ["OpenModal"] = Function("string", 4, 16),
        ["OpenFormModalTSL"] = Function("TStringList", 4, int.MaxValue),
        ["OpenFormNoParent"] = Function("string", 4, int.MaxValue),
        ["LoadForm"] = Function("string", 1, 2),
        ["MyMessageBox"] = Function("integer", 3, 4),
        ["ShowConfirm"] = Function("integer", 3, 3),
        ["smex"] = Function("integer", 3, int.MaxValue),
        ["ShowMessageTime"] = Function("integer", 3, int.MaxValue),
        ["MyInputBox"] = Function("string", 3, 6),
        ["InputBox"] = Function("string", 3, 3),
        ["PrintBarCode"] = Function("variant", 0, 3),
        ["ReplaceEntities"] = Function("string", 1, 2),
        ["ShowTable"] = Function("string", 6, 7),
        ["ShowTableTSL"] = Function("TStringList", 6, 6),
        ["ShowAutoHint"] = Function("void", 3, 3),
        ["fsetTrash"] = Function("void", 1, 1),
        ["CloseAutoHint"] = Function("void", 0, 0),
        ["HideAutoHint"] = Function("void", 0, 0),
        ["LockFormSpec"] = Function("integer", 1, 1),
        ["UnLockFormSpec"] = Function("integer", 1, 1),
        ["AutoChangeForm"] = Function("boolean", 0, 0),
        ["BlockRelations"] = Function("void", 0, 1),
        ["OpenURL"] = Function("void", 1, 1),
        ["SelectFile"] = Function("string", 0, int.MaxValue),
        ["RunFile"] = Function("integer", 1, 2),
        ["ShowMessageInfo"] = Function("void", 1, 1),
        ["ShowMessageError"] = Function("void", 1, 3),
        ["ShowWait"] = Function("void", 0, 1),
        ["HideWait"] = Function("void", 0, 0),
        ["ShowWaitInfo"] = Function("void", 1, 1),
        ["ShowProgress"] = Function("void", 2, 3),
        ["ShowProgressPos"] = Function("void", 1, 1),
        ["ShowProgressInfo"] = Function("void", 1, 1),
        ["HideProgress"] = Function("void", 0, 0),
        ["sm"] = Function("void", 1, 1),
        ["DeveloperMode"] = Function("boolean", 0, 0),
        ["bh"] = Function("void", 1, int.MaxValue),
        ["BalloonHint"] = Function("void", 1, int.MaxValue),
        ["onlyNumbers"] = Function("string", 1, 1),
        ["mOrd"] = Function("integer", 1, 1),
        ["Sleep"] = Function("void", 1, 1),
        ["StripTags"] = Function("string", 1, 1),
        ["GetFormChange"] = Function("boolean", 0, 0),
        ["AddToReport"] = Function("string", 3, int.MaxValue),
        ["SetFormChange"] = Function("void", 0, 1),
        ["SetGetFormChange"] = Function("void", 1, 1),
        ["PrintPreviewClose"] = Function("void", 0, 0),
        ["StrToColor"] = Function("integer", 1, 1),
        ["GetContrastColor"] = Function("integer", 1, 1),
        ["panelHide"] = Function("void", 1, 1),
        ["panelShow"] = Function("void", 1, 1),
        ["RefreshAllTables"] = Function("void", 0, 0),
        ["ParentRefreshAllTables"] = Function("void", 0, 0),
        ["RefreshAllTablesNoModal"] = Function("void", 0, int.MaxValue),
        ["RefreshActiveTable"] = Function("void", 0, 1),
        ["RefreshList"] = Function("void", 1, 1),
        ["SaveTextToFile"] = Function("integer", 2, int.MaxValue),
        ["SaveStringList"] = Function("void", 2, int.MaxValue),
        ["CreateMenuItem"] = Function("TMenuItem", 3, 5),
        ["OpenTickiets"] = Function("void", 0, int.MaxValue),
        ["UpdateApp"] = Function("void", 0, int.MaxValue),
        ["UpdateApplication"] = Function("integer", 1, 1),
        ["RunViewAttachment"] = Function("string", 0, int.MaxValue),
        ["NotificationsRefresh"] = Function("string", 0, int.MaxValue),
        ["RefreshNewMessages"] = Function("integer", 0, int.MaxValue),
        ["ShowMessageWindow"] = Function("void", 1, 1),
        ["GetActiveSelectWindowPager"] = Function("TFormControl", 0, int.MaxValue),
        ["OdswiezKonta"] = Function("void", 0, 0),
        ["Explode"] = Function("TStringList", 2, 3),
        ["ExplodeString"] = Function("void", 4, 4),
        ["ExplodeStringParams"] = Function("void", 5, 5),
        ["GetStringParam"] = Function("string", 4, 4),
        ["Copy"] = Function("string", 3, 3),
        ["StrToInt"] = Function("integer", 1, 1),
        ["StrToFloat"] = Function("double", 1, 1),
        ["Round"] = Function("integer", 1, 1),
        ["Trunc"] = Function("integer", 1, 1),
        ["Abs"] = Function("double", 1, 1),
        ["Assigned"] = Function("boolean", 1, 1),
        ["FreeAndNil"] = new("void", 1, 1, false),
        ["Delete"] = new("void", 3, 3, false),
        ["Insert"] = new("string", 3, 3, false),
        ["Date"] = Function("TDateTime", 0, 0),
        ["Now"] = Function("TDateTime", 0, 0),
        ["StrToDateDef"] = Function("TDateTime", 2, 2),
        ["StrToDateTimeDef"] = Function("TDateTime", 2, 2),
        ["StrToDateTime"] = Function("TDateTime", 1, 1),
        ["StrToDate"] = Function("TDateTime", 1, 1),
        ["EncodeDate"] = Function("TDateTime", 3, 3),
        ["IncDay"] = Function("TDateTime", 1, 2),
        ["IncMin"] = Function("TDateTime", 2, 2),
        ["DateTimeToStr"] = Function("string", 1, 1),
        ["UnixToDateTime"] = Function("TDateTime", 1, 2),
        ["DateTimeToUnix"] = Function("int64", 1, 2),
        ["FormatFloat"] = Function("string", 2, 2),
        ["FormatDateTime"] = Function("string", 2, 2),
        ["TStringList.Create"] = Function("TStringList", 0, 0)
    };
    /// <summary>
    /// Maps eleven colour constant names to #rrggbb strings, with case-insensitive lookup. For
    /// example, clbtnface gives #f0f0f0, and both clWhite and clWindow give #ffffff.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Colors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["clBlack"] = "#000000", ["clWhite"] = "#ffffff", ["clRed"] = "#ff0000", ["clGreen"] = "#008000",
        ["clBlue"] = "#0000ff", ["clSkyBlue"] = "#a6caf0", ["clWindow"] = "#ffffff", ["clBtnFace"] = "#f0f0f0",
        ["clGray"] = "#808080", ["clSilver"] = "#c0c0c0", ["clYellow"] = "#ffff00"
    };

    /// <summary>
    /// Static initializers in this file run in textual order. The derived capability sets below
    /// read Capabilities, so they must stay after this line or they would be built from null.
    /// </summary>
    public static PascalHostCapabilities Capabilities { get; } = BuildCapabilities(false, false);
    /// <summary>
    /// Layered: reservation-print capabilities extend the reservation set, which in turn extends
    /// the base set.
    /// </summary>
    private static readonly PascalHostCapabilities ReservationCapabilities = SourceReservationDraft.AddCapabilities(Capabilities);
    private static readonly PascalHostCapabilities ReservationPrintCapabilities = SourceReservationPrintRedirect.AddCapabilities(ReservationCapabilities);
    internal static PascalHostCapabilities CartCapabilities { get; } = BuildCapabilities(true, false);
    private static PascalHostCapabilities MassSmsCapabilities { get; } = BuildCapabilities(false, true);
    private static PascalHostCapabilities CallCenterCapabilities { get; } = SourceCallCenterEditor.Capabilities(Capabilities);
    /// <summary>
    /// The base set plus one extra two-argument function, fnc_insert_dk_sklepy_crn, built with the
    /// false flag and added through Snapshot.
    /// </summary>
    private static PascalHostCapabilities CmsPromotionCapabilities { get; } = Capabilities.Snapshot(new Dictionary<string, PascalHostFunctionSignature>(
        StringComparer.OrdinalIgnoreCase)
    { ["fnc_insert_dk_sklepy_crn"] = new("integer", 2, 2, false) });

    /// <summary>
    /// The first matching test wins, so the order of the checks decides the result. A null form
    /// gets the base set. A form matching both the reservation-print and the reservation-draft
    /// tests gets the print set, which already contains the draft additions. A form matching no
    /// test also falls back to the base set.
    /// </summary>
    public static PascalRuntime CreateRuntime(PascalRuntime runtime, XmlForm? form = null)
        => runtime.WithHostCapabilities(form is null ? Capabilities
            : SourceReservationPrintRedirect.Applies(form) ? ReservationPrintCapabilities
            : SourceReservationDraft.Applies(form.Module, form.Table, form.Variant) ? ReservationCapabilities
            : SourceOperationalForms.UserCart(form) ? CartCapabilities
            : MassSmsRecipients(form) ? MassSmsCapabilities
            : PascalDatabaseHost.CmsPromotionForm(form) ? CmsPromotionCapabilities
            : SourceCallCenterEditor.Applies(form) || SourceCallCenterEditor.CampaignApplies(form) ? CallCenterCapabilities
            : Capabilities);

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, exactly two module/table/variant triples qualify:
    /// 04_faktury with dk_faktury and idsprzedazowa, or 04_faktury with dk_faktury_pr and sprzedaz.
    /// The comparisons are ordinal and case-sensitive.
    /// </summary>
    public static bool Supports(XmlForm form) => form.Module == "04_faktury" && form.Table == "dk_faktury" && form.Variant == "idsprzedazowa" || form.Module == "04_faktury" && form.Table == "dk_faktury_pr" && form.Variant == "sprzedaz";
    /// <summary>
    /// True when any of the three form families accepts the form.
    /// </summary>
    public static bool SharedNativeSupports(XmlForm form) => Supports(form) || SourceSetupForms.Supports(form) || SourceRecordForms.Supports(form);

    /// <summary>
    /// Returns true only for a text field of the dk_faktury:idsprzedazowa form whose option
    /// definition describes a free-text selectedit with caption values. Every other field,
    /// including fields in the dk_faktury_pr variant that Supports also accepts, gives false.
    /// </summary>
    public static bool NativeTextEditor(XmlForm form, LegacyFormLayoutField field, LegacyFieldOptionsDefinition? option)
    {
        // This exception exists only in that exact legacy invoice form.
        bool invoiceLabel = Supports(form)
                            && form.Table == "dk_faktury" && form.Key == "dk_faktury:idsprzedazowa"
                            && field.Type is "varchar" or "text" or "longtext";
        // Every test must hold. The field must be a visible selectedit, and exactly one form field
        // may share its name with a text type, selectedit editor and write access; zero or several
        // matches give false. Each visible, show or forcevisible condition must carry the literal
        // true or false, and any other condition must be known to NavigationConditions. An empty
        // condition list passes.
        var customerTreeEditor = invoiceLabel && field.Editor == "selectedit" && !field.Hidden && form.Fields.Count(item =>
                item.Name == field.Name &&
                item.Type is "varchar" or "text" or "longtext" && item.Editor == "selectedit" && !item.ReadOnly) == 1
            && field.Conditions.All(condition =>
                condition.Attribute is "visible" or "show" or "forcevisible"
                    ? condition.Value is "true" or "false"
                    : NavigationConditions.Known(new(condition.Attribute, condition.Value)))
            && option?.Supported == true && option.AllowsCustomValue && option.ValueSemantics == "caption"
            && option.Editor == "selectedit" && option.Module == form.Module && option.FormKey == form.Key
            && option.Field == field.Name && option.FieldType == field.Type
            && option.Constants.All(choice => choice.Value == choice.Caption);
        return customerTreeEditor;
    }

    /// <summary>
    /// Pairs each field with the first option whose Field equals the field name, so later
    /// duplicates are ignored and a field with no option gets null and fails. Returns the accepted
    /// names in input order.
    /// </summary>
    public static IReadOnlyList<string> NativeTextEditors(XmlForm form, IEnumerable<LegacyFormLayoutField> fields,
        IReadOnlyList<LegacyFieldOptionsDefinition> options)
        => fields.Where(field => NativeTextEditor(form, field,
                options.FirstOrDefault(option => option.Field == field.Name))).Select(field => field.Name).ToArray();

    internal PascalDatabaseHost Database => _database;
    // The host's HTTP channel is the one of its database host, with the same effect journal.
    internal SourceHttpClient Http => _database.Http;
    /// <summary>
    /// These action hooks stay null until assigned. The private ones below are filled only by
    /// BindSourceInputs.
    /// </summary>
    internal Action<IReadOnlyList<object?>>? OpenSourceForm { get; set; }
    internal Action<string>? OpenSourceUrl { get; set; }
    internal Func<ValueTask<object?>>? ImportKsefPurchase { get; set; }
    internal Func<IReadOnlyList<object?>, ValueTask<object?>>? RefreshKsefXml { get; set; }
    internal Func<IReadOnlyList<object?>, int>? ConfirmSourceAction { get; set; }
    internal Func<IReadOnlyList<object?>, string>? InputSourceAction { get; set; }
    private Func<string>? DirectorySourceAction { get; set; }
    private Func<IReadOnlyList<object?>, string>? StandardInputSourceAction { get; set; }
    private Func<IReadOnlyList<object?>, object?>? BarcodeSourceAction { get; set; }
    private Func<IReadOnlyList<object?>, bool, int>? MessageSourceAction { get; set; }
    private Func<IReadOnlyList<object?>, int>? ChoiceSourceAction { get; set; }

    /// <summary>
    /// Routes every question kind through one answer function, which is also handed to the database
    /// host as SettingsAnswer. Each lambda builds its question from the arguments and the call site
    /// current when it runs.
    /// </summary>
    internal void BindSourceInputs(Func<NativeSourceQuestion, string> answer)
    {
        _database.SettingsAnswer = answer;
        // The question gets the operation time when the context has one, and falls back to local
        // time when OperationNow is null.
        InputSourceAction = arguments => answer(NativeSourceQuestion.ReadInput(
            arguments, _context.ActiveHostCallSite, _context.OperationNow ?? _context.LocalNow));
        DirectorySourceAction = () => answer(SourceDirectoryDialog.Question(_context.ActiveHostCallSite));
        StandardInputSourceAction = arguments => answer(NativeSourceQuestion.ReadInputBox(
            arguments, _context.ActiveHostCallSite));
        // Message and choice answers are parsed as invariant-culture integers. A non-numeric
        // answer makes int.Parse throw FormatException, and one beyond the int range throws
        // OverflowException. The timed flag is passed through into the question unchanged.
        MessageSourceAction = (arguments, timed) => int.Parse(answer(NativeSourceQuestion.ReadMessage(
            arguments, _context.ActiveHostCallSite, timed)), System.Globalization.CultureInfo.InvariantCulture);
        ChoiceSourceAction = arguments => int.Parse(answer(NativeSourceQuestion.ReadChoice(
            arguments, _context.ActiveHostCallSite)), System.Globalization.CultureInfo.InvariantCulture);
        // The question object is kept because it is needed twice: once to ask, and once to turn
        // the raw answer string back into the value returned to the script via HostAnswer.
        BarcodeSourceAction = arguments =>
        {
            var question = NativeSourceQuestion.ReadBarcode(
                arguments, _context.ActiveHostCallSite);
            return question.HostAnswer(answer(question));
        };
    }
    /// <summary>
    /// BindSourceInputs does not set these two, so they stay null until assigned directly.
    /// </summary>
    internal Func<IReadOnlyList<object?>, string>? SelectSourceRecord { get; set; }
    internal Func<IReadOnlyList<object?>, object?>? SelectSourceList { get; set; }
}
