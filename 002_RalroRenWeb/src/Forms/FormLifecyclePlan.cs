/*
 * Builds and runs the lifecycle of one XML-defined form whose behaviour lives in Pascal scripts.
 * The constructor finds the form's table element in the source XML, prepares each declared script
 * for the mandatory and XML auto hooks, resolves which event hooks the scripts declare, gathers
 * the field defaults and collects the diagnostics that decide whether the form is supported. Open
 * and Reload then drive a fixed hook order on a PascalExecutionContext: create, clear,
 * clear-after, load-before, load and load-after, with defaults and stored values assigned in bulk
 * between them. Event maps print, field, page, button and window requests to prepared hooks, and
 * Buttons and Events reuse it as a dry run to report what can run. The static Run helpers execute
 * one hook across the scripts and turn a false or close result into an error or a recorded close
 * request.
 */
using System.Data;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Modules;

namespace RalroRen.Web.Forms;

public sealed partial class FormLifecyclePlan
{
    /// <summary>
    /// Host-value key set to "true" once fonload has run and removed by CompleteLoadCoreAsync after
    /// fonloadafter, so a deferred load-after runs at most once per reload.
    /// </summary>
    private const string PendingLoadAfter = "lifecycle:load-after-pending";
    /// <summary>
    /// Hooks needed to open a record; the constructor uses them to build reduced opening scripts
    /// for record forms whose other hooks fail analysis.
    /// </summary>
    private static readonly string[] OpeningHooks =
        ["foncreate", "fonclear", "fonclearafter", "fonloadbefore", "fonload", "fonloadafter"];
    /// <summary>
    /// Every script is prepared for at least these hooks plus the XML auto hooks; native hosts bind
    /// empty arguments for all of them except fonclearafter.
    /// </summary>
    public static readonly string[] MandatoryHooks =
        [.. OpeningHooks, "fonsavebefore", "fonsaveafter"];
    /// <summary>
    /// Table-level "default" attribute values and navigation defaults, keyed by field name;
    /// assigned after fonclear.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _defaults;
    /// <summary>
    /// Per-field default_interface or default expressions from physical table fields; assigned
    /// after foncreate once the values have been cleared.
    /// </summary>
    private readonly IReadOnlyList<SourceFormDefaults.ControlDefault> _controlDefaults;
    /// <summary>
    /// Compiled default_sql expressions, kept only for visible, persisted, editable fields and
    /// assigned only when a new record (id "0") opens.
    /// </summary>
    private readonly IReadOnlyList<SourceFormDefaults.SqlDefault> _sqlDefaults;
    /// <summary>
    /// Filled as a side effect of XmlFunctionDiagnostic while XmlSaveEvents is inspected; maps an
    /// XML function hook to the scripts declaring it, or to an empty list when the hook is absent
    /// only because a script file is missing.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<FormPreparedScript>> _xmlFunctionScripts =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Action names of the XML event declarations under the table and form elements, compared
    /// case-insensitively.
    /// </summary>
    private readonly HashSet<string> _xmlEvents;
    /// <summary>
    /// Handler named by the form's onshow attribute; runs before foncreate.
    /// </summary>
    private readonly string? _autoCreate;
    /// <summary>
    /// Handler named by the onload attribute; runs after the stored values are assigned and before
    /// fonload.
    /// </summary>
    private readonly string? _autoLoad;
    private readonly SourceAfterLoad _afterLoad;
    /// <summary>
    /// Handler named by the onclose attribute; appended after fonclose when a close event is
    /// dispatched.
    /// </summary>
    private readonly string? _autoClose;
    private readonly ErrorJournal? _errors;
    private readonly PascalRuntime _runtime;
    private readonly IReadOnlyDictionary<string, string>? _navigationDefaults;
    /// <summary>
    /// The hook list the scripts were prepared for, kept so ReloadSources can prepare again with
    /// the same list.
    /// </summary>
    private readonly string[] _sourceHooks;
    /// <summary>
    /// Parallel to Scripts, in the same order; ExpandSourceForm zips the two to reuse file scripts
    /// by path.
    /// </summary>
    private readonly IReadOnlyList<ScriptSource> _scriptSources;
    /// <summary>
    /// Every dispatchable callback name that some available script declares; it drives
    /// RequiresSession, the print and window checks and the event bindings.
    /// </summary>
    private readonly HashSet<string> _resolvedEventHooks;
    /// <summary>
    /// Cache keyed by "field|kind"; the Lazy wrapper makes concurrent callers share one inspection
    /// per key.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<FieldPreflight>> _fieldPreflights =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A non-null Code means the field event is refused with that code and Diagnostic; Scripts is
    /// then still the prepared set.
    /// </summary>
    private sealed record FieldPreflight(
        IReadOnlyList<FormPreparedScript> Scripts,
        string? Code = null,
        string? Diagnostic = null);
    /// <summary>
    /// Inline is set for Pascal embedded in the XML, and Path is then the file that holds the XML
    /// rather than a script file.
    /// </summary>
    private sealed record ScriptSource(string Path, string Name, PascalInlineSource? Inline = null);
    /// <summary>
    /// Replaces the "$:relid:" marker in table defaults when the plan is built for a child record.
    /// </summary>
    internal string? ParentRelationId { get; }
    public XmlForm Form { get; }
    public LegacyFormLayout Layout { get; }
    public IReadOnlyList<FormPreparedScript> Scripts { get; }
    /// <summary>
    /// Set only for native record forms whose full scripts fail analysis while the opening-hook
    /// subsets pass; CanOpen then lets existing records open.
    /// </summary>
    private readonly IReadOnlyList<FormPreparedScript>? _openingScripts;
    private IReadOnlyList<FormPreparedScript> OpeningScripts => _openingScripts ?? Scripts;
    /// <summary>
    /// Scripts whose only diagnostics report a missing source file are left out, so hook lookups
    /// and dispatch ignore them instead of failing.
    /// </summary>
    private IEnumerable<FormPreparedScript> AvailableScripts => Scripts.Where(script =>
        !RalroRen.Web.Pascal.PascalMissingSource.OnlyMissing(script.Script.Analysis.Diagnostics));

    /// <summary>
    /// Key events require a Windows key code in 0..65535 and other kinds must have none; a null
    /// kind runs both change hooks. For field "nip", kind "keyup" and code 13 the result is
    /// ["fonkeyup_donip"].
    /// </summary>
    internal static string[] FieldHooks(string field, string kind, int? keyCode)
    {
        if (kind is "keyup" or "keyupafter" or "keydown" or "keydownafter" or "keypress")
        {
            // The pattern also rejects a null code, so a key event without a code fails here.
            if (keyCode is not (>= 0 and <= 65535))
                throw new ApiException(400, "form_event_key",
                    "Zdarzenie klawisza wymaga poprawnego kodu klawisza Windows.");
        }
        else if (keyCode != null)
            throw new ApiException(400, "form_event_key",
                "Kod klawisza nie odpowiada temu rodzajowi zdarzenia.");
        return kind switch
        {
            null => ["fonchange_do" + field, "fonchangeafter_do" + field],
            "change" => ["fonchange_do" + field],
            "changeafter" => ["fonchangeafter_do" + field],
            "keyup" => ["fonkeyup_do" + field],
            "keyupafter" => ["fonkeyupafter_do" + field],
            "keydown" => ["fonkeydown_do" + field],
            "keydownafter" => ["fonkeydownafter_do" + field],
            "keypress" => ["fonkeypress_do" + field],
            "enter" => ["fonenter_do" + field],
            "exit" => ["fonexit_do" + field],
            _ => throw new ApiException(400, "form_event_kind",
                "Nieobsługiwany rodzaj zdarzenia pola.")
        };
    }

    /// <summary>
    /// Recognises one button whose handler only opens its two-item menu: the module, form key,
    /// button name, XML source kind and handler, and the exact order of the menu handlers must all
    /// match. Buttons then reports it as having no primary action.
    /// </summary>
    private bool IsContractDocumentsMenu(PascalButton button)
    {
        return NativeHost
            && Form.Module == "03_rejestr_umow_user"
            && Form.Key == "dk_rejestr_umow:default"
            && button.Name == "dodajDok"
            && SourceXmlButtons.ObjectSource(button.Name, null, Layout) is
            {
                Kind: "xml-button",
                Handler: "UstawieniaWydrukufak"
            }
            && button.Handler == "UstawieniaWydrukufak"
            && button.Items.Select(item => item.Handler)
                .SequenceEqual(["mnUtworzZlecenie", "mnUtworzFakture"]);
    }

    /// <summary>
    /// Builds the client view of each button the scripts have not detached, deciding per button and
    /// per menu item whether its action is supported, and overlaying the enabled, visible, hint and
    /// size values that scripts write into HostValues.
    /// </summary>
    public IReadOnlyList<FormScriptButton> Buttons(PascalExecutionContext context)
    {
        return context.Buttons
            .Where(button => context.HostValues.GetValueOrDefault(
                $"button:{button.Name}:Detached") != "true")
            .Select(button =>
            {
                int? menuOrdinal = null;
                var objectSource = SourceXmlButtons.ObjectSource(button.Name, menuOrdinal, Layout);
                // An object action kind is computed only when the button has an XML object source
                // and either SourceXmlButtons does not support the handler or the source carries a
                // "special" attribute; otherwise it stays null.
                var support = objectSource == null || (SourceXmlButtons
                    .HandlerSupported(button.Handler) && !objectSource.Attributes.ContainsKey("special"))
                    ? null : SourceObjectCommands.Kind(button.Handler, objectSource.Attributes);
                // A blank handler, or the contract documents menu, means clicking the button
                // itself does nothing beyond opening items.
                var hasPrimaryAction = button.Handler.Trim().Length != 0
                    && !IsContractDocumentsMenu(button);
                // A table button counts as routed when its handler reads as a table select that
                // matches the layout's select for that table.
                bool routed;
                if (objectSource?.Kind == "xml-table-button"
                    && SourceTableSelect.Source(Layout, objectSource.Name) is { } select)
                    routed = SourceWdbTableSelect.Read(button.Handler)
                        ?.Matches(select, false) == true;
                else routed = false;
                (bool, IReadOnlyList<string>) enabledByModel = routed
                    || objectSource?.Supported == true && support is
                        "envelope" or "browser" or "planner" or "open" or "list" or "values" or "picker" or "print"
                    ? (true, Array.Empty<string>())
                    : objectSource?.CommandDiagnostic is { } routeReason
                        && button.Handler == objectSource.Handler
                        ? (false, new[] { routeReason })
                        : hasPrimaryAction ? ButtonDiagnostics(null) : (false, Array.Empty<string>());
                // Only the literal "false" disables the button; a missing host value leaves it
                // enabled.
                var enabled = context.HostValues.GetValueOrDefault($"button:{button.Name}:Enabled") != "false";
                var (supported, diagnostics) = enabledByModel;
                // Height stays null when the design has none, while width, left and top fall back
                // to the design values.
                var scriptButton = new FormScriptButton(
                    button.Name,
                    button.Caption,
                    supported,
                    diagnostics)
                {
                    ObjectAction = support,
                    DynamicVisibility = objectSource?.Attributes.GetValueOrDefault("dynamicvisible"),
                    HasPrimaryAction = hasPrimaryAction,
                    Enabled = enabled,
                    Visible = context.HostValues.GetValueOrDefault(
                        $"button:{button.Name}:Visible") != "false",
                    Parent = button.Parent,
                    Width = ReadButtonSize(context, button, "Width", button.Width),
                    Height = button.Height is { } height
                        ? ReadButtonSize(context, button, "Height", height)
                        : null,
                    Left = ReadButtonSize(context, button, "Left", button.Left),
                    Top = ReadButtonSize(context, button, "Top", button.Top),
                    ImageIndex = button.ImageIndex,
                    Hint = context.HostValues.GetValueOrDefault(
                        $"button:{button.Name}:Hint", button.Hint),
                    Items = button.Items
                        .Where(item => item.Caption.Length != 0 && item.Visible)
                        .Select(item =>
                    {
                        // Menu items take their XML object source by item index, so each item can
                        // map to its own source entry.
                        int? ordinal = item.Index;
                        var menuSource = SourceXmlButtons.ObjectSource(button.Name, ordinal, Layout);
                        var menuSupport = menuSource == null || (SourceXmlButtons
                            .HandlerSupported(item.Handler) && !menuSource.Attributes.ContainsKey("special"))
                            ? null : SourceObjectCommands.Kind(item.Handler, menuSource.Attributes);
                        // Menu items accept the same action kinds as the button except "picker";
                        // any other item is dry-run through ButtonDiagnostics.
                        var menu = menuSource?.Supported == true
                            && menuSupport is "envelope" or "browser" or "planner" or "open" or "list" or "values" or "print"
                            ? (true, Array.Empty<string>())
                            : ButtonDiagnostics(ordinal);
                        // An item is enabled only when both the button and the item are enabled.
                        return new FormScriptButtonItem(
                            item.Index,
                            item.Caption,
                            menu.Item1,
                            enabled && item.Enabled,
                            menu.Item2)
                        {
                            ObjectAction = menuSupport,
                        };
                    }).ToArray()
                };
                return scriptButton;

                (bool, IReadOnlyList<string>) ButtonDiagnostics(int? item)
                {
                    try
                    {
                        Event(new FormEventRequest(
                            "", new Dictionary<string, string>(), null,
                            null, null, button.Name, item), context, true);
                        return (true, Array.Empty<string>());
                    }
                    catch (ApiException error)
                    {
                        // Expected refusals are not journalled; RecordInspectionError filters them
                        // out.
                        RecordInspectionError(error, "inspect/buttons");
                        return (false, [error.Message]);
                    }
                }
            })
            .ToArray();
    }

    /// <summary>
    /// Scripts may move or resize buttons through HostValues; the value is parsed as an invariant
    /// integer, so "120" gives 120 while "12.5" or a missing value gives the design fallback.
    /// </summary>
    private static int ReadButtonSize(PascalExecutionContext context, PascalButton button,
        string property, int fallback)
    {
        return int.TryParse(
            context.HostValues.GetValueOrDefault($"button:{button.Name}:{property}"),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var value) ? value : fallback;
    }
    /// <summary>
    /// A form with any diagnostic is unsupported, which blocks new records in CanOpen.
    /// </summary>
    public bool Supported => Diagnostics.Count == 0;
    public IReadOnlyList<LegacyFieldOptionsDefinition> Options { get; }
    public IReadOnlyList<string> Diagnostics { get; }
    /// <summary>
    /// True when a script declares fonshow or fonactivate, or when an available script prepared for
    /// those hooks fails analysis, so the client must call in for the show event.
    /// </summary>
    internal bool RequiresShowEvent => RequiresWindowHooks(["fonshow", "fonactivate"]);
    internal bool RequiresCloseEvent
    {
        get
        {
            // An XML onclose attribute or a fonclose XML save event always needs the close event;
            // otherwise it depends on the scripts' close hooks.
            if (_autoClose == null &&
                !XmlSaveEvents.Events.Any(entry => entry.Action == "fonclose"))
                return RequiresWindowHooks(["foncanclose", "fonclose"]);
            return true;
        }
    }
    /// <summary>
    /// Unsupported scripts count as requiring the hooks, so their failure surfaces when the event
    /// runs.
    /// </summary>
    private bool RequiresWindowHooks(string[] hooks) =>
        hooks.Any(_resolvedEventHooks.Contains)
        || AvailableScripts.Any(script =>
            !script.Script.ForHooks(hooks).Analysis.IsSupported);
    /// <summary>
    /// New records (id "0") need a fully supported plan; existing records may also open through the
    /// reduced opening scripts.
    /// </summary>
    internal bool CanOpen(string id) => Supported || (id != "0" && _openingScripts != null);
    public string? MissingSourceMessage { get; }
    public bool NativeInvoice { get; }
    public bool NativeRecord { get; }
    public SourceFormXmlEventPlan XmlSaveEvents { get; }
    public bool NativeSetup { get; }
    public bool NativeHost => NativeInvoice || NativeSetup || NativeRecord;
    /// <summary>
    /// Only the native invoice host on the invoice table can serve the radio document-type field
    /// named id_dl.
    /// </summary>
    internal bool SupportsInvoiceTypeChoice(FormField field) =>
        NativeInvoice && Form.Table == "dk_faktury"
        && field?.Name == "id_dl" && field.Editor == "radio";
    public XElement SourceTable { get; }
    internal XmlDefinitionDiagnostic FormDiagnosticSource { get; }
    public XDocument Source { get; }
    /// <summary>
    /// Carried over through init when ReloadSources or ExpandSourceForm build a new plan, so
    /// derived plans keep the first plan's source.
    /// </summary>
    internal XDocument OwnerSource { get; private init; }
    /// <summary>
    /// True when opening or running the form may need database or host state: SQL defaults,
    /// persistent scripts, any resolved hook other than the two save hooks, XML buttons, starred
    /// button codes, XML events, additional fields or XML auto hooks.
    /// </summary>
    public bool RequiresSession =>
        // A source default may perform a real DBSelect while the record window opens.
        _sqlDefaults.Any(value => value.Select != null)
        || Scripts.Any(s => s.Script.RequiresPersistentState)
        || _resolvedEventHooks.Any(h =>
            !h.Equals("fonsavebefore", StringComparison.OrdinalIgnoreCase) &&
            !h.Equals("fonsaveafter", StringComparison.OrdinalIgnoreCase))
        || Layout.Actions.Any(a => a.Kind is "xml-button" or "xml-field-button" or "xml-table-button")
        || Layout.Fields.Any(f => f.Attributes.GetValueOrDefault("btncode", "").StartsWith('*'))
        || _xmlEvents.Count > 0
        || Form.AdditionalFieldsVersion != null
        || _autoCreate != null || _autoLoad != null || _autoClose != null;

    /// <summary>
    /// Encodes the picked values as semicolon-separated quoted "do&lt;name&gt;=&lt;value&gt;"
    /// entries, passes the id field, table and that string to each script's fOnImportAsBefore, and
    /// parses the final string back into values for fields of this form.
    /// </summary>
    internal IReadOnlyDictionary<string, string> PickerImportBefore(
        PascalExecutionContext context, string idField, string table,
        IReadOnlyDictionary<string, string> values, List<HookRun> runs)
    {
        const string hook = "fOnImportAsBefore";
        var scripts = AvailableScripts.Select(script => new FormPreparedScript(
            script.Name, script.Script.ForHooks([hook]))).ToArray();
        foreach (var script in scripts)
        {
            // Every script must pass analysis and each declared signature must take exactly three
            // by-value string parameters, checked before any script runs.
            if (!script.Script.Analysis.IsSupported || script.Script.HookSignatures.Values.Any(signature =>
                signature.ArgumentCount != 3
                || signature.Parameters.Any(p => p.ByReference
                    || !p.Type.Equals("string", StringComparison.OrdinalIgnoreCase))))
            {
                throw new ApiException(422, "field_picker_import_hook",
                    $"Zdarzenie {hook} wymaga obsługi swojej sygnatury/wywołań Pascala.");
            }
        }
        // For {nazwa: A"B} the encoded string is "donazwa=A""B" wrapped in quotes, since
        // QuoteParameter doubles inner quotes.
        var encoded = string.Join(';',
            values.Select(pair => QuoteParameter("do" + pair.Key + "=" + pair.Value)));
        foreach (var script in scripts)
        {
            var result = script.Script.Execute(hook, context, idField, table, encoded);
            if (!result.HookFound) continue;
            runs.Add(new HookRun(hook, script.Name, result.Result));
            // A non-blank result replaces the encoded string, so each later script receives the
            // previous script's output.
            if (result.Result.Trim().Length > 0) encoded = result.Result.Trim();
        }
        var parsed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var entry = new System.Text.StringBuilder();
        var quoted = false;
        // Splits an entry at its first '=', strips a leading "do" and keeps it only for a known
        // field other than "id"; entries without '=' are dropped.
        void Store()
        {
            var parts = entry.ToString().Split('=', 2);
            entry.Clear();
            if (parts.Length != 2) return;
            var name = parts[0].StartsWith("do", StringComparison.Ordinal)
                ? parts[0][2..] : parts[0];
            if (name != "id" && Form.Fields.Any(f => f.Name == name)) parsed[name] = parts[1];
        }
        // A quote toggles quoting, a doubled quote inside quotes becomes one literal quote, and a
        // semicolon outside quotes ends an entry; "doa=1;2" in quotes followed by ;dob=3 gives a =
        // "1;2" and b = "3".
        for (var index = 0; index < encoded.Length; index++)
        {
            if (encoded[index] == '"')
            {
                if (quoted && index + 1 < encoded.Length && encoded[index + 1] == '"')
                {
                    entry.Append('"');
                    index++;
                }
                else quoted = !quoted;
            }
            else if (encoded[index] == ';' && !quoted) Store();
            else entry.Append(encoded[index]);
        }
        // An unbalanced quote means the hook returned a malformed list, which is refused instead
        // of being half-parsed.
        if (quoted)
            throw new ApiException(422, "field_picker_import_hook",
                $"{hook} zwrócił niepoprawny zapis pól.");
        // The text after the last semicolon is the final entry and is stored here.
        Store();
        return parsed;
    }
    /// <summary>
    /// Doubles inner quotes, the inverse of the parser in PickerImportBefore.
    /// </summary>
    internal static string QuoteParameter(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
    internal bool HasNativeFieldHook(string hook) => AvailableScripts.Any(script =>
        script.Script.ContainsHookDeclaration(hook));
    /// <summary>
    /// Prepares every available script for one field-button hook and requires each of its
    /// signatures to take argumentCount by-value string parameters; with required set, a hook that
    /// no script declares is refused.
    /// </summary>
    internal IReadOnlyList<FormPreparedScript> NativeFieldHook(
        string hook, int argumentCount, bool required = false)
    {
        var scripts = AvailableScripts.Select(script => new FormPreparedScript(
            script.Name, script.Script.ForHooks([hook]))).ToArray();
        var signatures = scripts.SelectMany(script => script.Script.HookSignatures.Values).ToArray();
        if (required && signatures.Length == 0)
            throw new ApiException(422, "field_action_hook_missing",
                "Formularz nie zawiera źródłowej funkcji fonget_ceidg do wczytania danych firmy.");
        if (scripts.Any(script => !script.Script.Analysis.IsSupported)
            || signatures.Any(signature =>
                signature.ArgumentCount != argumentCount
                || signature.Parameters.Any(parameter => parameter.ByReference
                    || !parameter.Type.Equals("string", StringComparison.OrdinalIgnoreCase))))
        {
            throw new ApiException(422, "field_action_hook_unsupported",
                "Źródłowa funkcja przycisku pola wymaga dalszej obsługi Pascala.");
        }
        return scripts;
    }
    /// <summary>
    /// Public entry point; scripts are prepared fresh by the runtime for each path.
    /// </summary>
    public FormLifecyclePlan(XmlForm form, XDocument source, PascalRuntime runtime,
        IReadOnlyDictionary<string, string>? navigationDefaults = null,
        ErrorJournal? errors = null, string? parentRelationId = null)
        : this(form, source, runtime, navigationDefaults,
            (path, hooks) => runtime.Prepare(path, hooks), errors, parentRelationId)
    { }
    /// <summary>
    /// The resolver decides where file scripts come from, which lets ExpandSourceForm reuse
    /// prepared snapshots instead of reading files again.
    /// </summary>
    internal FormLifecyclePlan(XmlForm form, XDocument source, PascalRuntime runtime,
        IReadOnlyDictionary<string, string>? navigationDefaults,
        Func<string, string[], PascalPreparedScript> snapshotResolver,
        ErrorJournal? errors = null, string? parentRelationId = null)
    {
        using (OperationTrace.Measure("form.plan-build"))
        {
            _errors = errors;
            ParentRelationId = parentRelationId;
            _runtime = runtime;
            // Copied so later changes to the caller's dictionary do not alter the defaults of a
            // plan rebuilt by ReloadSources.
            _navigationDefaults = navigationDefaults == null
                ? null : new Dictionary<string, string>(navigationDefaults);
            // Each native flag needs both the form's support check and a runtime host function.
            NativeInvoice = InvoiceFormPascalHost.Supports(form) && runtime.HasHostFunction("GetBA");
            NativeRecord = SourceRecordForms.Supports(form) && runtime.HasHostFunction("GetBA");
            NativeSetup = SourceSetupForms.Supports(form) && runtime.HasHostFunction("LoadVariables");
            // Source is a clone of the XML, while the layout, table lookup and options below read
            // the original document.
            Source = XmlSourceLocations.Clone(source);
            OwnerSource = Source;
            Form = form;
            using (OperationTrace.Measure("form.plan-layout"))
                Layout = LegacyFormLayoutCatalog.Parse(source, form.Module, form.Table, form.Variant);
        // A table matches by name and by idname, which defaults to "default"; taking two is enough
        // to detect a duplicate identity.
        var table = source.Descendants("tables")
            .Elements("table")
            .Where(t => (string?)t.Attribute("name") == form.Table
                && ((string?)t.Attribute("idname") ?? "default") == form.Variant)
            .Take(2)
            .ToArray();
        // No matching table element ends construction with a 404.
        var tableElement = table.FirstOrDefault()
            ?? throw new ApiException(404, "unknown_form",
                "Nie znaleziono formularza w źródłowym XML.");
        // SourceTable is a detached copy, so later inspection cannot change the source document.
        SourceTable = new XElement(tableElement);
        _afterLoad = new SourceAfterLoad(tableElement, form);
        // Assumes the matched table has a form element.
        var formElement = tableElement.Element("form")!;
        var diagnostics = new List<string>();
        FormDiagnosticSource = XmlDiagnosticContext.Describe(formElement,
            form.Module, "", form.Key, form.Caption, form.Table);
        // Script declarations are form/script and form/scripts/script elements; their order fixes
        // the order of Scripts.
        var declarations = formElement.Elements("script")
            .Concat(formElement.Elements("scripts").Elements("script")).ToArray();
        // Any other nested script element with inline code and no src cannot run here, so it
        // blocks the form instead of being skipped.
        if (formElement.Descendants("script")
            .Except(declarations)
            .Any(script => string.IsNullOrWhiteSpace((string?)script.Attribute("src"))
                && !string.IsNullOrWhiteSpace(script.Value)))
            diagnostics.Add(
                "Kod Pascal zapisany wewnątrz XML wymaga adaptera skryptu inline; nie można pominąć jego działań.");
        // Duplicate table identities are still planned from the first match but make the form
        // unsupported.
        if (table.Length != 1)
            diagnostics.Add(
                "Tożsamość tabeli i wariantu formularza powtarza się w XML; zdarzenia wymagają jednoznacznego adaptera.");
        // Fields without supported choice behaviour block the form unless a native host covers
        // them: the invoice type radio, read-only setup fields, or record fields with supported
        // choices.
        foreach (var field in form.Fields.Where(f => !f.ChoiceBehaviorSupported))
            if (!SupportsInvoiceTypeChoice(field)
                && !(NativeSetup && field.ReadOnly)
                && !(NativeRecord
                    && SourceRecordChoices.SupportsField(form, tableElement, field)))
                diagnostics.Add(
                    $"Pole {field.Name} wymaga adaptera źródłowych warunków lub numeracji wyboru; zapis zablokowano przed wykonaniem Pascala.");
        // Symbol-numbered fields need a native numbering host: nrdok on invoices or a supported
        // record numbering field.
        foreach (var field in form.Fields.Where(f => f.Editor.Equals("symbol", StringComparison.OrdinalIgnoreCase)
            || f.Editor.StartsWith("#symbols#", StringComparison.OrdinalIgnoreCase)))
            if (!(NativeInvoice && field.Name == "nrdok")
                && !(NativeRecord && SourceRecordNumbering.SupportsField(form, tableElement, field)))
                diagnostics.Add(
                    $"Pole {field.Name} wymaga adaptera źródłowej numeracji dokumentu; zapis zablokowano przed wykonaniem Pascala.");
        (_autoCreate, _autoLoad, _autoClose) = (
            AutoHook((string?)formElement.Attribute("onshow"), "onshow", diagnostics),
            AutoHook((string?)formElement.Attribute("onload"), "onload", diagnostics),
            AutoHook((string?)formElement.Attribute("onclose"), "onclose", diagnostics));
        // Mandatory hooks plus the onshow and onload handlers, deduplicated case-insensitively;
        // the onclose handler is prepared later when a close event is dispatched.
        var hooks = MandatoryHooks
            .Concat(new[] { _autoCreate, _autoLoad }
                .OfType<string>())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Kept for ReloadSources so a reload prepares for the same hooks.
        _sourceHooks = hooks;
        // Must come before PrepareScripts, which reads _scriptSources.
        _scriptSources = ScriptSources(form, declarations);
        using (OperationTrace.Measure("form.plan-scripts"))
            Scripts = Array.AsReadOnly(PrepareScripts(hooks, snapshotResolver));
        // Pairs each XML attribute with its handler so a missing handler can be reported by
        // attribute name.
        var callbacks = new[]
        {
            ("onshow", _autoCreate), ("onload", _autoLoad)
        };
        // Every hook name the form could dispatch: lifecycle and window hooks, nine per-field
        // kinds and a change hook per layout section; a field "kwota" yields names such as
        // fonchange_dokwota and fonexit_dokwota.
        var callbackNames = MandatoryHooks
            .Concat(["fonshow", "fonactivate", "foncancel", "foncanclose",
                "fonclose", "fonkeydown", "fonclick", "fonprint", "fonprintbefore"])
            .Concat(form.Fields.SelectMany(field => new[]
                {
                    "change", "changeafter", "keyup", "keyupafter", "keydown",
                    "keydownafter", "keypress", "enter", "exit"
                }
                .Select(kind => $"fon{kind}_do{field.Name}")))
            .Concat(Layout.Sections.Select(section => $"fonchange_sct{section.Name}"))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        // Only names that some available script declares are kept, so scripts with missing files
        // do not contribute.
        using (OperationTrace.Measure("form.plan-hook-lookup"))
            _resolvedEventHooks = callbackNames
                .Where(name => AvailableScripts.Any(script =>
                    script.Script.ContainsHookDeclaration(name)))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Runs after Scripts is prepared because the XmlFunctionDiagnostic callback reads
        // AvailableScripts and fills _xmlFunctionScripts.
        XmlSaveEvents = SourceFormXmlEvents.Inspect(SourceTable, XmlFunctionDiagnostic);
        var scriptDiagnostics = new List<string>();
        // Scripts missing only their file contribute nothing; the others add their analysis
        // diagnostics and one message for each incompatible hook signature.
        foreach (var script in Scripts)
        {
            if (RalroRen.Web.Pascal.PascalMissingSource.OnlyMissing(script.Script.Analysis.Diagnostics))
                continue;
            scriptDiagnostics.AddRange(script.Script.Analysis.Diagnostics.Select(d =>
                RalroRen.Web.Pascal.PascalMissingSource.Describe(d, script.Name)));
            foreach (var hook in script.Script.HookSignatures)
                if (!CompatibleHook(script, hook))
                    scriptDiagnostics.Add($"{script.Name}: niezgodna sygnatura zdarzenia {hook.Key}.");
        }
        // A missing handler for onshow or onload is reported only when no script file is missing,
        // since the handler could be in the missing file.
        foreach (var callback in callbacks)
            if (callback.Item2 != null
                && !Scripts.Any(s => RalroRen.Web.Pascal.PascalMissingSource.OnlyMissing(s.Script.Analysis.Diagnostics))
                && !Scripts.Any(script =>
                    script.Script.HookSignatures.ContainsKey(callback.Item2)))
                diagnostics.Add($"Zdarzenie XML {callback.Item1} wskazuje nieistniejący handler Pascal: {callback.Item2}.");
        var defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var controlDefaults = new Dictionary<string, SourceFormDefaults.ControlDefault>(
            StringComparer.OrdinalIgnoreCase);
        var sqlDefaults = new Dictionary<string, SourceFormDefaults.SqlDefault>(
            StringComparer.OrdinalIgnoreCase);
        // The table "default" attribute is split on ';' with empty entries removed; "a=1;
        // b=$:relid:" gives a = "1" and b = the parent relation id when one is given, otherwise
        // the literal marker.
        foreach (var raw in ((string?)tableElement.Attribute("default") ?? "").Split(
            ';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pair = raw.Split('=', 2, StringSplitOptions.None);
            // An entry without '=' is reported, and names that match no form field are ignored.
            if (pair.Length != 2) diagnostics.Add("Nieobsługiwana składnia wartości domyślnej tabeli.");
            else if (form.Fields.FirstOrDefault(field =>
                field.Name.Equals(pair[0].Trim(), StringComparison.OrdinalIgnoreCase))
                    is { } field)
                defaults[field.Name] = pair[1].Trim() == "$:relid:" && ParentRelationId != null
                    ? ParentRelationId : pair[1].Trim();
        }
        // default_interface wins over default when both are present; the control default keeps
        // both expressions, with the SQL one as an empty string when absent.
        foreach (var field in FormCatalog.PhysicalFields(tableElement))
        {
            var interfaceExpression = (string?)field.Attribute("default_interface");
            var sqlExpression = (string?)field.Attribute("default");
            var expression = interfaceExpression ?? sqlExpression;
            if (expression != null
                && form.Fields.FirstOrDefault(f => f.Name == (string?)field.Attribute("name")) is { } control)
                controlDefaults[control.Name] = new SourceFormDefaults.ControlDefault(
                    control, expression,
                    SourceFormDefaults.InterfaceVariable(interfaceExpression),
                    sqlExpression ?? "");
            // A default_sql value is compiled only for a field that is visible, persisted and
            // editable; other fields ignore it.
            var sql = field.Attribute("default_sql")?.Value;
            if (sql is { Length: > 0 }
                && form.Fields.FirstOrDefault(f => f.Name == (string?)field.Attribute("name")) is
                { Visible: true, Persist: true, ReadOnly: false } storedField)
                sqlDefaults[storedField.Name] = SourceFormDefaults.SqlDefault.Compile(
                    storedField.Name, field.Attribute("default_sql")!.Value);
        }
        // The compiled SQL defaults are stored before navigation defaults are merged, which add
        // only to the table defaults.
        _sqlDefaults = sqlDefaults.Values.ToArray();
        // Navigation defaults override table defaults for the same field, skipping unknown fields
        // and incompatible additional fields.
        if (navigationDefaults is not null)
            foreach (var pair in navigationDefaults)
            {
                var field = form.Fields.FirstOrDefault(field =>
                    field.Name.Equals(pair.Key, StringComparison.OrdinalIgnoreCase));
                if (field is null || form.IncompatibleAdditionalFields?
                    .Contains(field.Name) == true) continue;
                defaults[field.Name] = pair.Value;
            }
        // A default needing an adapter always blocks the form, and a dynamic default that
        // SourceFormDefaults supports is accepted only under a native host.
        foreach (var pair in defaults)
            if (SourceFormDefaults.NeedsAdapter(pair.Value)
                || (!NativeHost && SourceFormDefaults.Supported(pair.Value)))
                diagnostics.Add($"Dynamiczna wartość domyślna pola {pair.Key} wymaga adaptera starego hosta.");
        // A control default that names an interface variable needs a native host; other
        // expressions follow the same rule as table defaults.
        foreach (var value in controlDefaults.Values)
            if ((value.Variable != null
                    ? !NativeHost
                    : SourceFormDefaults.NeedsAdapter(value.Value)
                      || (!NativeHost && SourceFormDefaults.Supported(value.Value))))
                diagnostics.Add($"Dynamiczna wartość domyślna pola {value.Field.Name} wymaga adaptera starego hosta.");
        _defaults = new ReadOnlyDictionary<string, string>(defaults);
        _controlDefaults = controlDefaults.Values.ToArray();
        // Events may be declared under both the table and the form element; both sets are merged
        // here.
        var xmlEvents = tableElement.Elements("events").Concat(
            formElement.Elements("events")).Elements().ToArray();
        // An event element without an action blocks the form, since its type attribute alone
        // cannot name the host action.
        foreach (var config in xmlEvents.Where(config =>
            config.Name.LocalName == "event"
            && string.IsNullOrWhiteSpace(SourceFormXmlEvents.DeclaredAction(config))))
            diagnostics.Add(
                $"Deklaracja zdarzenia XML {(string?)config.Attribute("name") ?? "event"} nie ma atrybutu action; type nie zastępuje nazwy akcji starego hosta.");
        // Actions fall back to the element name, so a child named after the action also counts;
        // blank names are dropped.
        _xmlEvents = xmlEvents.Select(e => (SourceFormXmlEvents.DeclaredAction(e) ?? e.Name.LocalName).Trim())
            .Where(action => action.Length != 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // XML save events are accepted only under a native host, and then only if the save-event
        // inspection raised no diagnostics.
        if (_xmlEvents.Contains("onsavebefore") || _xmlEvents.Contains("onsaveafter"))
        {
            if (NativeHost)
                diagnostics.AddRange(XmlSaveEvents.Diagnostics);
            else diagnostics.Add("Zdarzenia XML zapisu wymagają adaptera starego hosta; zapis zablokowano przed wykonaniem Pascala.");
        }
        // Fallback for native record forms whose only problems are in scripts: the scripts are
        // prepared again for opening hooks alone, and if every subset passes with compatible
        // signatures, existing records can still open.
        if (NativeRecord && diagnostics.Count == 0 && scriptDiagnostics.Count > 0)
        {
            var openingHooks = OpeningHooks
                .Concat(new[] { _autoCreate, _autoLoad }.OfType<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var opening = Scripts.Select(script => new FormPreparedScript(
                script.Name, script.Script.ForHooks(openingHooks))).ToArray();
            if (opening.All(script => script.Script.Analysis.IsSupported
                && script.Script.HookSignatures.All(hook => CompatibleHook(script, hook))))
                _openingScripts = Array.AsReadOnly(opening);
        }
        // Form-level diagnostics come first, then script diagnostics, with exact duplicates
        // removed.
        Diagnostics = diagnostics.Concat(scriptDiagnostics)
            .Distinct(StringComparer.Ordinal).ToArray();
        // Options are parsed for editable select and selectedit fields; a parse failure becomes an
        // unsupported definition carrying the error message rather than failing the whole plan.
        Options = Array.AsReadOnly(form.Fields.Where(f => !f.ReadOnly
            && f.Editor is "select" or "selectedit")
            .Select(field =>
            {
                try
                {
                    return LegacyFieldOptionsService.Parse(source, form.Module,
                        form.Table, form.Variant, field.Name);
                }
                catch (ApiException ex)
                {
                    RecordInspectionError(ex, "inspect/field-options");
                    return new LegacyFieldOptionsDefinition(form.Module, form.Key,
                        field.Name, field.Editor, false, false, "unsupported", field.Type,
                        [], [], [ex.Message]);
                }
            }).ToArray());
        // Any missing script file yields a notice that Open adds to each context's messages.
        var missing = Scripts.SelectMany(script => script.Script.Analysis.Diagnostics)
            .Where(d => d.Code == "source_missing").ToArray();
        if (missing.Length > 0)
            MissingSourceMessage = RalroRen.Web.Pascal.PascalMissingSource.Message(missing);

        // Returns null when the XML function can run and a diagnostic otherwise; on success it
        // stores the matching scripts for RunXmlEvent.
        string? XmlFunctionDiagnostic(SourceXmlFunction function)
        {
            var prepared = AvailableScripts.Select(s => new FormPreparedScript(
                s.Name, s.Script.ForHooks([function.Hook]))).ToArray();
            var matching = prepared.Where(s =>
                s.Script.HookSignatures.ContainsKey(function.Hook)).ToArray();
            if (matching.Length == 0)
            {
                // When no script declares the hook but some script file is missing, the function
                // is mapped to no scripts and not reported.
                if (Scripts.Any(s => RalroRen.Web.Pascal.PascalMissingSource.OnlyMissing(
                    s.Script.Analysis.Diagnostics)))
                {
                    _xmlFunctionScripts[function.Hook] = Array.Empty<FormPreparedScript>();
                    return null;
                }
                return "Nie znaleziono funkcji Pascal: " + function.Hook;
            }
            if (matching.Any(s => !s.Script.Analysis.IsSupported))
                return "Funkcja XML nie przeszła analizy Pascala: " + function.Hook;
            // Each matching signature must have as many by-value string parameters as the XML
            // passes arguments.
            if (matching.Any(s =>
                s.Script.HookSignatures[function.Hook].ArgumentCount != function.Arguments.Count
                || s.Script.HookSignatures[function.Hook].Parameters.Any(p => p.ByReference
                    || !p.Type.Equals("string", StringComparison.OrdinalIgnoreCase))))
                return "Niezgodna sygnatura funkcji XML: " + function.Hook;
            _xmlFunctionScripts[function.Hook] = matching;
            return null;
        }

        // fonclearafter may take zero parameters or one (the record id); other hooks must take
        // none unless a native host can supply empty arguments for that signature.
        bool CompatibleHook(FormPreparedScript script,
            KeyValuePair<string, PascalHookSignature> hook) =>
            hook.Key.Equals("fonclearafter", StringComparison.OrdinalIgnoreCase)
                ? hook.Value.ArgumentCount is 0 or 1
                : hook.Value.ArgumentCount == 0
                  || (NativeHost && NativeEmptyHookArguments.Compatible(
                      script.Script, hook.Value));
        }
    }
    /// <summary>
    /// Prepares the scripts again through the runtime and compares them by reference with the
    /// current ones; any difference builds a fresh plan that keeps OwnerSource, otherwise this plan
    /// is returned.
    /// </summary>
    public FormLifecyclePlan ReloadSources()
    {
        var resolved = PrepareScripts(_sourceHooks);
        var changed = Scripts.Zip(resolved).Any(pair =>
            !ReferenceEquals(pair.First.Script, pair.Second.Script));
        return changed ? new FormLifecyclePlan(Form, Source, _runtime,
            _navigationDefaults, _errors, ParentRelationId) { OwnerSource = OwnerSource } : this;
    }
    /// <summary>
    /// Equal only when the declared script files, the script count and each pair's source snapshot
    /// all match.
    /// </summary>
    internal bool SameScriptSnapshot(FormLifecyclePlan other) =>
        Form.Scripts.SequenceEqual(other.Form.Scripts)
        && Scripts.Count == other.Scripts.Count
        && Scripts.Zip(other.Scripts).All(pair =>
            pair.First.Script.SameSourceSnapshot(pair.Second.Script));
    /// <summary>
    /// Builds a plan for another form from the same source while reusing this plan's file scripts
    /// by path, prepared for the new hooks; inline scripts and unknown paths are prepared by the
    /// runtime.
    /// </summary>
    internal FormLifecyclePlan ExpandSourceForm(XmlForm form, XDocument source,
        IReadOnlyDictionary<string, string>? defaults, string? parentRelationId)
    {
        var snapshots = Scripts
            .Zip(_scriptSources)
            .Where(pair => pair.Second.Inline == null)
            .ToDictionary(pair => pair.Second.Path,
                pair => pair.First.Script, StringComparer.OrdinalIgnoreCase);
        return new FormLifecyclePlan(form, source, _runtime, defaults,
            (path, hooks) => snapshots.TryGetValue(path, out var script)
                ? script.ForHooks(hooks) : _runtime.Prepare(path, hooks),
            _errors, parentRelationId) { OwnerSource = OwnerSource };
    }
    /// <summary>
    /// Walks the declarations in order: each src declaration takes the next entry of form.Scripts,
    /// inline code becomes an inline source, and unused form.Scripts entries are appended.
    /// Declarations [src, inline, src] with files a, b, c give a, the inline script, b, then c.
    /// </summary>
    private static IReadOnlyList<ScriptSource> ScriptSources(
        XmlForm form, IReadOnlyList<XElement> declarations)
    {
        var scripts = new List<ScriptSource>();
        var fileDeclarations = new Queue<string>(form.Scripts);
        for (var ordinal = 0; ordinal < declarations.Count; ordinal++)
        {
            var declaration = declarations[ordinal];
            if (!string.IsNullOrWhiteSpace((string?)declaration.Attribute("src")))
            {
                // A src declaration with no file entry left is skipped.
                if (fileDeclarations.TryDequeue(out var declared))
                    scripts.Add(new ScriptSource(declared, Path.GetFileName(declared)));
                continue;
            }
            var inline = declaration.Value;
            if (string.IsNullOrWhiteSpace(inline)) continue;
            // The source location's file is split at its first '/'; the part after it is the file,
            // otherwise the module's config.xml.
            var point = XmlSourceLocations.Find(declaration).FirstOrDefault();
            var sourceParts = point?.File.Split('/', 2);
            var file = sourceParts is [_, { } relative]
                ? relative
                : Path.Combine(form.Module, "config.xml");
            // The declaration's position labels an inline script, giving it a stable inline key
            // and default name.
            var label = ordinal.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A valid identifier in the name attribute names the script; otherwise it is "script"
            // plus the position, e.g. "config.xml / script1".
            var name = (string?)declaration.Attribute("name");
            scripts.Add(new ScriptSource(file,
                Path.GetFileName(file) + " / " + (FormCatalog.ValidIdentifier(name)
                    ? name! : "script" + label),
                new PascalInlineSource(
                    form.Module + "/" + form.Key + "/" + label,
                    inline,
                    Math.Max(1, point?.Line ?? 1))));
        }
        scripts.AddRange(fileDeclarations.Select(file =>
            new ScriptSource(file, Path.GetFileName(file))));
        return scripts;
    }
    /// <summary>
    /// Inline sources are always prepared by the runtime; only file sources go through the supplied
    /// resolver, which defaults to runtime.Prepare.
    /// </summary>
    private FormPreparedScript[] PrepareScripts(
        string[] hooks, Func<string, string[], PascalPreparedScript>? files = null)
    {
        files ??= (path, names) => _runtime.Prepare(path, names);
        return _scriptSources
            .Select(source => new FormPreparedScript(source.Name, source.Inline is { } inline
                ? _runtime.PrepareInline(source.Path, inline, hooks)
                : files(source.Path, hooks)))
            .ToArray();
    }

    /// <summary>
    /// Only hooks declared by available scripts count, so a missing script file hides the print
    /// hooks.
    /// </summary>
    public bool HasPrintHooks =>
        _resolvedEventHooks.Contains("fonprint") || _resolvedEventHooks.Contains("fonprintbefore");

    /// <summary>
    /// Prepares fonprintbefore and fonprint fresh and refuses a missing file, failed analysis or a
    /// wrong signature before anything runs; the print command is the event's single argument.
    /// </summary>
    internal FormLifecycleEvent PrintEvent(string command, string templateId)
    {
        var hooks = new[] { "fonprintbefore", "fonprint" };
        var scripts = PrepareScripts(hooks);
        foreach (var script in scripts)
        {
            if (RalroRen.Web.Pascal.PascalMissingSource.OnlyMissing(
                script.Script.Analysis.Diagnostics))
                throw new ApiException(422, "pascal_file_missing",
                    RalroRen.Web.Pascal.PascalMissingSource.Message(
                        script.Script.Analysis.Diagnostics));
            if (!script.Script.Analysis.IsSupported)
                throw new ApiException(422, "pascal_print_unsupported",
                    string.Join(" ", script.Script.Analysis.Diagnostics.Select(d =>
                        $"{d.SourcePath ?? d.UnitName}:{d.Line}:{d.Column} " +
                        $"{d.Routine}: {d.Message}")));
            foreach (var signature in script.Script.HookSignatures)
            {
                var parameters = signature.Value.Parameters;
                // Native hosts check print signatures with their own adapter; otherwise
                // fonprintbefore takes two by-value strings and fonprint takes one.
                var invalid = NativeHost
                    ? !NativePrintHookArguments.Compatible(signature.Value)
                    : signature.Value.ArgumentCount != (signature.Key.Equals(
                          "fonprintbefore", StringComparison.OrdinalIgnoreCase) ? 2 : 1)
                      || parameters.Any(parameter => parameter.ByReference
                          || !parameter.Type.Equals("string", StringComparison.OrdinalIgnoreCase));
                if (invalid)
                    throw new ApiException(422, "pascal_print_signature",
                        $"Zdarzenie {signature.Key} ma niezgodną sygnaturę wydruku.");
            }
        }
        return new FormLifecycleEvent(scripts, hooks, [command])
        {
            IsPrint = true,
            PrintTemplateId = templateId,
        };
    }
    /// <summary>
    /// Strips spaces and leading '%' marks, so "%MyProc" gives "MyProc"; a blank attribute gives
    /// null, and anything that is not an identifier adds a diagnostic and also gives null.
    /// </summary>
    private static string? AutoHook(string? source, string attribute, List<string> diagnostics)
    {
        if (string.IsNullOrWhiteSpace(source)) return null;
        var name = source.Trim().TrimStart('%');
        if (FormCatalog.ValidIdentifier(name)) return name;
        diagnostics.Add($"Zdarzenie XML {attribute} wymaga adaptera kodu hosta.");
        return null;
    }
    /// <summary>
    /// Synchronous wrapper; it blocks on the core open with scripts run synchronously.
    /// </summary>
    public PascalExecutionContext Open(
        string id,
        IReadOnlyDictionary<string, string>? stored,
        List<HookRun> runs,
        Func<DateTime>? clock = null,
        PascalLoginIdentity? loginIdentity = null,
        Func<PascalExecutionContext, IPascalHost>? hostFactory = null,
        LegacyFormLayout? contextualLayout = null,
        bool deferLoadAfter = false)
        => OpenCoreAsync(id, stored, runs, clock, loginIdentity, hostFactory, contextualLayout,
            deferLoadAfter, false, default, null).GetAwaiter().GetResult();

    internal PascalExecutionContext OpenWithCancellation(string id,
        IReadOnlyDictionary<string, string>? stored, List<HookRun> runs,
        CancellationToken cancellation, Func<DateTime>? clock = null,
        PascalLoginIdentity? loginIdentity = null,
        Func<PascalExecutionContext, IPascalHost>? hostFactory = null,
        LegacyFormLayout? contextualLayout = null,
        bool deferLoadAfter = false)
        => OpenCoreAsync(id, stored, runs, clock, loginIdentity, hostFactory, contextualLayout,
            deferLoadAfter, false, cancellation, null).GetAwaiter().GetResult();

    public Task<PascalExecutionContext> OpenAsync(
        string id,
        IReadOnlyDictionary<string, string>? stored,
        List<HookRun> runs,
        Func<DateTime>? clock = null,
        PascalLoginIdentity? loginIdentity = null,
        Func<PascalExecutionContext, IPascalHost>? hostFactory = null,
        LegacyFormLayout? contextualLayout = null,
        bool deferLoadAfter = false)
        => OpenCoreAsync(id, stored, runs, clock, loginIdentity, hostFactory, contextualLayout,
            deferLoadAfter, true, default, null);

    /// <summary>
    /// The only open variant that accepts afterClear, which runs between fonclear and the table
    /// defaults.
    /// </summary>
    internal Task<PascalExecutionContext> OpenWithCancellationAsync(
        string id,
        IReadOnlyDictionary<string, string>? stored,
        List<HookRun> runs,
        CancellationToken cancellation,
        Func<DateTime>? clock = null,
        PascalLoginIdentity? loginIdentity = null,
        Func<PascalExecutionContext, IPascalHost>? hostFactory = null,
        LegacyFormLayout? contextualLayout = null,
        bool deferLoadAfter = false,
        Func<PascalExecutionContext, Task>? afterClear = null)
        => OpenCoreAsync(id, stored, runs, clock, loginIdentity, hostFactory, contextualLayout,
            deferLoadAfter, true, cancellation, afterClear);

    /// <summary>
    /// Opens a new (id "0") or existing record: fresh context, auto create and foncreate, cleared
    /// values with control and SQL defaults, fonclear, table defaults, fonclearafter, then the
    /// reload sequence for existing records.
    /// </summary>
    private async Task<PascalExecutionContext> OpenCoreAsync(
        string id,
        IReadOnlyDictionary<string, string>? stored,
        List<HookRun> runs,
        Func<DateTime>? clock,
        PascalLoginIdentity? loginIdentity,
        Func<PascalExecutionContext, IPascalHost>? hostFactory,
        LegacyFormLayout? contextualLayout,
        bool deferLoadAfter,
        bool asynchronous,
        CancellationToken cancellation,
        Func<PascalExecutionContext, Task>? afterClear)
    {
        cancellation.ThrowIfCancellationRequested();
        // Only the first five diagnostics go into the refusal message.
        if (!CanOpen(id)) throw new ApiException(422, "pascal_unsupported", string.Join(" ", Diagnostics.Take(5)));
        // Every form field starts as an empty string; the record id starts at "0" even for an edit
        // until ReloadCoreAsync sets it.
        var context = new PascalExecutionContext(
            Form.Fields.ToDictionary(f => f.Name, f => "", StringComparer.OrdinalIgnoreCase),
            "0", Form.Table, id == "0" ? "Add" : "Edit")
        {
            LocalNow = clock ?? (() => DateTime.Now),
            LoginIdentity = loginIdentity,
            FormIdName = Form.Variant,
            Cancellation = cancellation,
        };
        // A missing script file is shown as a notice instead of blocking the open, since those
        // scripts are skipped when hooks run.
        if (MissingSourceMessage is { } missing)
            context.Messages.Add(new PascalMessage(
                "pascal-file-missing", missing, null, null) { Notice = true });
        // fonclearafter is left out because its one optional argument is the record id, passed
        // explicitly below.
        if (NativeHost) NativeEmptyHookArguments.Bind(context,
            MandatoryHooks.Where(h => h != "fonclearafter")
                .Concat(new[] { _autoCreate, _autoLoad }
                    .OfType<string>()));
        NormalizeNativeControls(context);
        // Fields disabled by their rules are marked before any hook runs, so scripts see the state
        // and may change it.
        foreach (var field in Form.Fields.Where(f => !f.Rules.Enabled))
            context.HostValues[$"field:{field.Name}:Enabled"] = "false";
        // A contextual layout replaces the plan's layout for buttons and for SQL default
        // visibility.
        SourceXmlButtons.Create(context, contextualLayout ?? Layout, contextualLayout != null);
        if (hostFactory != null)
        {
            context.Host = hostFactory(context);
            hostFactory = null;
        }
        // The XML onshow handler runs before foncreate.
        if (_autoCreate != null)
            await RunLoadHooks(asynchronous, OpeningScripts, _autoCreate, context, runs);
        await RunLoadHooks(asynchronous, OpeningScripts, "foncreate", context, runs);
        // Values are cleared again after the create hooks, so values written by foncreate do not
        // survive; control defaults follow, and SQL defaults only for new records whose field is
        // visible in the layout.
        ApplyBulk(context, () =>
        {
            foreach (var field in context.Values.Keys.ToArray()) context.Values[field] = "";
            foreach (var value in _controlDefaults)
                context.Values[value.Field.Name] = NativeHost
                    ? value.Resolve(context) : value.Value;
            if (id == "0")
                foreach (var value in _sqlDefaults)
                    if (FormRequiredFields.Visible(
                            value.Field, contextualLayout ?? Layout, context))
                        value.Apply(context);
            NormalizeNativeControls(context);
        });
        // A false result from fonclear throws in AppendRun and aborts the open.
        await RunLoadHooks(asynchronous, OpeningScripts, "fonclear", context, runs);
        if (afterClear != null) await afterClear(context);
        // Table and navigation defaults come after fonclear, so they win over values fonclear
        // assigned.
        ApplyBulk(context, () =>
        {
            foreach (var pair in _defaults) context.Values[pair.Key] = NativeHost
                ? SourceFormDefaults.Resolve(pair.Value,
                    Form.Fields.First(field => field.Name == pair.Key), context)
                : pair.Value;
            NormalizeNativeControls(context);
        });
        // Each script gets fonclearafter separately, with no arguments or the record id depending
        // on its own declared parameter count.
        foreach (var script in OpeningScripts)
            if (script.Script.HookSignatures.TryGetValue(
                    "fonclearafter", out var signature))
                await RunLoadHooks(
                    asynchronous, new[] { script }, "fonclearafter", context, runs,
                    signature.ArgumentCount == 0 ? [] : [id]);
        NormalizeNativeControls(context);
        // Existing records need stored values; a null dictionary throws.
        if (id != "0")
            await ReloadCoreAsync(context, id, stored ?? throw new ArgumentNullException(nameof(stored)),
                runs, resetChanges: false, deferLoadAfter: deferLoadAfter, asynchronous: asynchronous);
        // A close requested while loading returns the context unvalidated and, for new records,
        // without a baseline.
        if (SourceLoadClose.Requested(context)) return context;
        ValidateFields(context);
        // New records take their baseline here with the report-first flag set; existing records
        // took theirs in ReloadCoreAsync.
        if (id == "0") CaptureBaseline(context, true);
        return context;
    }
    public void Reload(PascalExecutionContext context, string id,
        IReadOnlyDictionary<string, string> stored, List<HookRun> runs, bool resetChanges = false,
        bool deferLoadAfter = false)
        => ReloadCoreAsync(context, id, stored, runs, resetChanges, deferLoadAfter, false)
            .GetAwaiter().GetResult();
    public Task ReloadAsync(PascalExecutionContext context, string id,
        IReadOnlyDictionary<string, string> stored, List<HookRun> runs, bool resetChanges = false,
        bool deferLoadAfter = false)
        => ReloadCoreAsync(context, id, stored, runs, resetChanges, deferLoadAfter, true);

    /// <summary>
    /// Loads stored values into an open context: fonloadbefore, stored values and after-load rules,
    /// the baseline, the onload handler, fonload, and then fonloadafter unless deferred.
    /// </summary>
    private async Task ReloadCoreAsync(PascalExecutionContext context, string id,
        IReadOnlyDictionary<string, string> stored, List<HookRun> runs, bool resetChanges,
        bool deferLoadAfter, bool asynchronous)
    {
        // Clears a close request from an earlier load, so only this load's hooks can abort it.
        SourceLoadClose.Reset(context);
        context.RecordId = id;
        CaptureStartValues(context, stored);
        // Native hosts read the record being opened from this host value.
        if (NativeHost) context.HostValues["native:clickId"] = id;
        await RunLoadHooks(asynchronous, OpeningScripts, "fonloadbefore", context, runs);
        // A close requested by fonloadbefore abandons the load and returns the context to record
        // id "0".
        if (SourceLoadClose.Requested(context))
        {
            context.RecordId = "0";
            return;
        }
        ApplyBulk(context, () =>
        {
            // Only keys that are form fields are copied; native hosts decode the stored text, and
            // null becomes empty.
            foreach (var pair in stored)
                if (context.Values.ContainsKey(pair.Key))
                    context.Values[pair.Key] = NativeHost
                        ? PascalBinaryText.Decode(pair.Value ?? "")
                        : pair.Value ?? "";
            NormalizeNativeControls(context);
            _afterLoad.Apply(context);
        });
        // Dirty tracking compares against this database/default snapshot instead of requiring
        // the loading hooks to preserve values.
        CaptureBaseline(context, first: false);
        // The onload handler sees the stored values and baseline and runs before fonload.
        if (_autoLoad != null) await RunLoadHooks(asynchronous, OpeningScripts, _autoLoad, context, runs);
        bool gatewayProbeDeferred = false;
        try
        {
            // For one system configuration form, fonload may ask to defer a gateway probe; the
            // callback is cleared in finally so it cannot outlive this hook.
            if (Form is not null && Form.Module == "00_system"
                && Form.Table == "dk_extdb" && Form.Variant == "ksef")
                context.KsefGatewayProbeDeferred = () => gatewayProbeDeferred = true;
            await RunLoadHooks(asynchronous, OpeningScripts, "fonload", context, runs);
        }
        finally { context.KsefGatewayProbeDeferred = null; }
        // When the probe was deferred, the status caption and colours set during load are dropped
        // and an info message explains that the connection was not checked.
        if (gatewayProbeDeferred)
        {
            context.HostValues.Remove("field:status:Caption");
            context.HostValues.Remove("field:status:FontColor");
            context.HostValues.Remove("native:field:status:FontColor");
            context.Messages.Add(new PascalMessage("info",
                "Połączenie z bramką KSeF nie było sprawdzane przy otwarciu konfiguracji.", null, null));
        }
        // Marked pending before the optional call, so a deferred load can be completed later with
        // CompleteLoad.
        context.HostValues[PendingLoadAfter] = "true";
        if (!deferLoadAfter) await CompleteLoadCoreAsync(context, runs, asynchronous);
        NormalizeNativeControls(context);
        ValidateFields(context);
        // With resetChanges, values written by the load hooks become the new baseline instead of
        // counting as edits.
        if (resetChanges) CaptureBaseline(context, first: false);
    }

    public void CompleteLoad(PascalExecutionContext context, List<HookRun> runs)
        => CompleteLoadCoreAsync(context, runs, false).GetAwaiter().GetResult();

    public Task CompleteLoadAsync(PascalExecutionContext context, List<HookRun> runs)
        => CompleteLoadCoreAsync(context, runs, true);

    /// <summary>
    /// Does nothing when a load close was requested or no load is pending; otherwise runs
    /// fonloadafter once and clears the pending marker.
    /// </summary>
    private async Task CompleteLoadCoreAsync(
        PascalExecutionContext context, List<HookRun> runs, bool asynchronous)
    {
        if (SourceLoadClose.Requested(context)) return;
        if (context.HostValues.GetValueOrDefault(PendingLoadAfter) != "true") return;
        await RunLoadHooks(asynchronous, OpeningScripts, "fonloadafter", context, runs);
        NormalizeNativeControls(context);
        ValidateFields(context);
        context.HostValues.Remove(PendingLoadAfter);
    }

    /// <summary>
    /// Chooses the synchronous Run or the asynchronous RunAsync; the synchronous path completes
    /// before returning.
    /// </summary>
    private static ValueTask RunLoadHooks(
        bool asynchronous, IEnumerable<FormPreparedScript> scripts,
        string hook, PascalExecutionContext context, List<HookRun> runs,
        params object[] arguments)
    {
        if (!asynchronous)
        {
            Run(scripts, hook, context, runs, arguments);
            return ValueTask.CompletedTask;
        }
        return new ValueTask(RunAsync(scripts, hook, context, runs, arguments));
    }

    /// <summary>
    /// Loads stored values without any hooks: optionally clears and reapplies control and table
    /// defaults, then copies the decoded stored values, applies after-load rules and takes a
    /// baseline.
    /// </summary>
    internal void ReloadWithoutHooks(PascalExecutionContext context, string id,
        IReadOnlyDictionary<string, string> stored, bool noClear)
    {
        context.RecordId = id;
        CaptureStartValues(context, stored);
        context.HostValues["native:clickId"] = id;
        ApplyBulk(context, () =>
        {
            if (!noClear)
            {
                foreach (var field in context.Values.Keys.ToArray()) context.Values[field] = "";
                foreach (var value in _controlDefaults)
                    context.Values[value.Field.Name] = value.Resolve(context);
                foreach (var pair in _defaults) context.Values[pair.Key] =
                    SourceFormDefaults.Resolve(pair.Value,
                        Form.Fields.First(field => field.Name == pair.Key), context);
            }
            foreach (var pair in stored)
                if (context.Values.ContainsKey(pair.Key))
                    context.Values[pair.Key] = PascalBinaryText.Decode(pair.Value ?? "");
            NormalizeNativeControls(context);
            _afterLoad.Apply(context);
        });
        CaptureBaseline(context, first: false);
        ValidateFields(context);
    }

    /// <summary>
    /// Native hosts only; start values from an earlier record are removed first, so only the keys
    /// of this stored row remain.
    /// </summary>
    private void CaptureStartValues(
        PascalExecutionContext context, IReadOnlyDictionary<string, string> stored)
    {
        if (!NativeHost) return;
        foreach (var key in context.HostValues.Keys.Where(k =>
            k.StartsWith("native:startValue:", StringComparison.OrdinalIgnoreCase)).ToArray())
            context.HostValues.Remove(key);
        foreach (var pair in stored)
            context.HostValues["native:startValue:" + pair.Key] = pair.Value ?? "";
    }

    /// <summary>
    /// Native hosts only; snapshots every form field's current value for dirty tracking, with first
    /// marking a new record.
    /// </summary>
    private void CaptureBaseline(PascalExecutionContext context, bool first)
    {
        if (!NativeHost) return;
        foreach (var field in Form.Fields)
            context.HostValues["native:baseline:" + field.Name] =
                context.Values.GetValueOrDefault(field.Name, "");
        context.HostValues["native:baselineCaptured"] = "true";
        context.HostValues["native:reportFirst"] = first ? "true" : "false";
    }
    /// <summary>
    /// Optional select fields on forms shared with the native invoice host, where an empty value
    /// becomes "0".
    /// </summary>
    public static bool NativeNoSelectionField(XmlForm form, FormField field) =>
        InvoiceFormPascalHost.SharedNativeSupports(form)
        && field.Editor == "select" && !field.Required;

    /// <summary>
    /// Empty values of those selects and of radio fields become "0"; missing keys are left absent.
    /// </summary>
    public static void NormalizeNativeSelections(XmlForm form,
        IDictionary<string, string> values)
    {
        foreach (var field in form.Fields.Where(field =>
            NativeNoSelectionField(form, field)
            || (field.Editor == "radio" && InvoiceFormPascalHost.SharedNativeSupports(form))))
            if (values.TryGetValue(field.Name, out var value) && value.Length == 0)
                values[field.Name] = "0";
    }

    /// <summary>
    /// An empty SQL date or "0" becomes the unchecked-date sentinel; a date, with or without a
    /// time, keeps only the date part, and other text is returned unchanged.
    /// </summary>
    public static string NativeDateCheckValue(string value)
    {
        if (SourceTemporalFields.IsEmptySqlDate(value) || value == "0") return "1900-12-30";
        return DateTime.TryParseExact(value, ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss"],
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var date)
            ? date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : value;
    }

    /// <summary>
    /// Turns the input form "yyyy-MM-ddTHH:mm" (with or without seconds) into "yyyy-MM-dd
    /// HH:mm:ss"; anything else is returned unchanged.
    /// </summary>
    public static string NativeDateTimeValue(string value)
    {
        return DateTime.TryParseExact(value, ["yyyy-MM-dd'T'HH:mm", "yyyy-MM-dd'T'HH:mm:ss"],
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var dateTime)
            ? dateTime.ToString("yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture)
            : value;
    }

    /// <summary>
    /// Unix-masked fields use their display conversion; date and datetime fields are first
    /// converted from the T form, then datecheck and empty datetimecheck values map to the sentinel
    /// and date editors drop any time part.
    /// </summary>
    public static string NativeTemporalValue(FormField field, string value)
    {
        if (SourceTemporalFields.UnixMask(field))
            return SourceTemporalFields.Display(field, value);
        if (field.Type is not ("date" or "datetime")) return value;
        value = NativeDateTimeValue(value);
        if (field.Editor == "datecheck") return NativeDateCheckValue(value);
        if (field.Editor == "datetimecheck" && NativeDateCheckValue(value) == "1900-12-30")
            return "1900-12-30 00:00:00";
        return field.Editor == "date" && DateTime.TryParseExact(
            value, ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss"],
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var date)
            ? date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : value;
    }

    /// <summary>
    /// Only on forms the native invoice host shares; a null value is converted only for optional
    /// temporal fields, as an empty string.
    /// </summary>
    public static void NormalizeNativeDateTimes(XmlForm form,
        IDictionary<string, string> values)
    {
        if (!InvoiceFormPascalHost.SharedNativeSupports(form)) return;
        foreach (var field in form.Fields.Where(field =>
            field.Type is "date" or "datetime" || SourceTemporalFields.UnixMask(field)))
            if (values.TryGetValue(field.Name, out var value)
                && (value != null || SourceTemporalFields.Optional(field)))
                values[field.Name] = NativeTemporalValue(field, value ?? "");
    }

    /// <summary>
    /// Visible, editable date or datetime pickers holding an empty or zero-like value get the local
    /// current time when defaultToCurrent is set, formatted to the editor's precision.
    /// </summary>
    public static string NativePickerValue(FormField field, string value, DateTime localNow,
        bool defaultToCurrent = true)
    {
        value = NativeTemporalValue(field, value);
        if (defaultToCurrent && field.Visible && !field.ReadOnly
            && field.Type is "date" or "datetime" && field.Editor is "date" or "datetime"
            && (value is "0" or "0000-00-00" or "1970-01-01" or "1899-12-30"
                or "0000-00-00 00:00:00" or "1970-01-01 00:00:00" or "1899-12-30 00:00:00" or ""))
        {
            return localNow.ToString(field.Editor == "date" ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture);
        }
        return value;
    }

    /// <summary>
    /// Unlike NormalizeNativeSelections, radio fields here get "0" for null or empty on every form,
    /// and field rules normalize the values last.
    /// </summary>
    public static void NormalizeSourceInput(XmlForm form, IDictionary<string, string> values)
    {
        NormalizeNativeDateTimes(form, values);
        foreach (var field in form.Fields.Where(field =>
            NativeNoSelectionField(form, field)
            || field.Editor == "radio"))
            if (values.TryGetValue(field.Name, out var value) && string.IsNullOrEmpty(value))
                values[field.Name] = "0";
        SourceFieldRules.Normalize(form, values);
    }

    /// <summary>
    /// Native hosts only; empty optional selects become "0", temporal values are normalized, with
    /// pickers defaulting to now only for new records, and each optional date control's Checked
    /// flag follows whether its value is the sentinel.
    /// </summary>
    private void NormalizeNativeControls(PascalExecutionContext context)
    {
        if (!NativeHost) return;
        NormalizeNativeSelections(Form, context.Values);
        foreach (var field in Form.Fields.Where(
            field => field.Type is "date" or "datetime"
                || SourceTemporalFields.UnixMask(field)))
            if (context.Values.TryGetValue(field.Name, out var value))
                context.Values[field.Name] = NativePickerValue(
                    field, value, context.LocalNow(), context.RecordId == "0");
        foreach (var field in Layout.Fields.Where(field =>
            Form.Fields.FirstOrDefault(item => item.Name == field.Name) is { } data
            && SourceTemporalFields.Optional(data)))
        {
            context.Values[field.Name] = NativeTemporalValue(
                Form.Fields.Single(f => f.Name == field.Name),
                context.Values.GetValueOrDefault(field.Name, ""));
            context.HostValues[$"field:{field.Name}:Checked"] =
                NativeDateCheckValue(context.Values.GetValueOrDefault(field.Name)) == "1900-12-30"
                    ? "false" : "true";
        }
    }
    /// <summary>
    /// Sets AutoChangeForm for the assignment and restores the previous value in finally, so nested
    /// or failing assignments leave the outer state intact.
    /// </summary>
    internal static void ApplyBulk(PascalExecutionContext context, Action assignment)
    {
        var outer = context.AutoChangeForm;
        context.AutoChangeForm = true;
        try { assignment(); }
        finally { context.AutoChangeForm = outer; }
    }
    internal PascalPreparedScript ContactSaveSource() =>
        _runtime.PrepareSharedLibrary("SprawdzDaneKontaktoweExt");
    internal PascalPreparedScript StatusSmsSource() =>
        _runtime.PrepareSharedLibrary("fwyslijSMSprzycisk");
    /// <summary>
    /// The action is current when a fresh preparation of its contract source reports the same
    /// source state as the one captured in the action.
    /// </summary>
    internal bool SameContractActionSource(FormLifecycleEvent action) =>
        (action.ContractInvoice ? SourceContractInvoice.Prepare(_runtime)
            : SourceContractOrder.Prepare(_runtime)) is { } fresh
        && SourceContractOrder.SourceState(fresh)
            == SourceContractOrder.SourceState(action);
    internal PascalPreparedScript VehicleCepikSource() =>
        _runtime.PrepareModuleScript("01_rejestr_pojazdow", "dk_rej_pojazdow.pas", "fGetCEPIK");
    public FormLifecycleEvent Event(FormEventRequest request, PascalExecutionContext context) =>
        Event(request, context, false);

    /// <summary>
    /// The form-event dispatcher: maps a request (a print, a field event, a page change, a button
    /// or menu item, or a window event) to the hooks it runs and their arguments. With inspect set
    /// it is the dry run of the event and button lists, which only asks whether the event can run.
    /// </summary>
    private FormLifecycleEvent Event(FormEventRequest request, PascalExecutionContext context, bool inspect)
    {
        // Print requests need a template id and are handled entirely by PrintEvent.
        if (request.Print)
            return PrintEvent(request.Button ?? "print", request.PrintTemplateId
                ?? throw new ApiException(400, "form_event_print", "Wydruk wymaga wskazania szablonu."));
        if (request.Field is { } name)
        {
            var field = Form.Fields.FirstOrDefault(field => field.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ApiException(400, "form_event_field", "Pole zdarzenia nie istnieje w źródłowym formularzu.");
            // The event kind is passed through as given, so a request without a kind runs both
            // change hooks for the field.
            var hooks = FieldHooks(field.Name, request.EventKind!, request.KeyCode);
            // The preparation of a field's hooks is cached per field and event kind.
            var preflight = _fieldPreflights.GetOrAdd(field.Name + "|" + (request.EventKind ?? ""),
                _ => new Lazy<FieldPreflight>(() => InspectField(field.Name, hooks))).Value;
            // A cached refusal is rethrown on each request without inspecting the scripts again.
            if (preflight.Code is { } code)
                throw new ApiException(422, code, preflight.Diagnostic ?? "Zdarzenie pola nie jest obsługiwane.");
            RequireSupported(preflight.Scripts);
            return new FormLifecycleEvent(preflight.Scripts, hooks,
                request.KeyCode is { } key ? [(decimal)key] : [])
            { NativeKeyCode = request.KeyCode };
        }
        // A page change needs both a known section and a page within it; the hook is named after
        // the section only.
        if (request.Page is not null || request.Section is not null)
        {
            var section = Layout.Sections.FirstOrDefault(section => section.Name == request.Section);
            if (section is null || !section.Pages.Any(page => page.Name == request.Page))
                throw new ApiException(400, "form_event_page", "Zakładka zdarzenia nie istnieje w źródłowym formularzu.");
            return Prepared(["fonchange_sct" + section.Name], []);
        }
        if (request.Button is { } buttonName)
        {
            var button = context.Buttons.FirstOrDefault(button => button.Name == buttonName)
                ?? throw new ApiException(400, "form_event_button", "Przycisk nie istnieje w formularzu.");
            // A menu item uses its own handler, otherwise the button's; either must be a plain
            // identifier.
            var handler = (request.ButtonItem is { } index
                ? (button.Items.FirstOrDefault(item => item.Index == index)
                    ?? throw new ApiException(400, "form_event_button", "Pozycja menu przycisku nie istnieje.")).Handler
                : button.Handler).Trim();
            if (!FormCatalog.ValidIdentifier(handler))
                throw new ApiException(422, "form_event_unsupported", "Przycisk nie ma obsługiwanej akcji skryptu.");
            // Fixed source actions are matched first and run through their own prepared helpers
            // instead of the form scripts.
            var source = SourceXmlButtons.ObjectSource(button.Name, request.ButtonItem, Layout);
            // Fixed source actions run through their own prepared helpers.
            if (SourceContactSave.Match(Form, source, handler)?.Prepare(ContactSaveSource()) is { } contact)
                return contact;
            if (SourceContractInvoice.Matches(Form, source, handler) && SourceContractInvoice.Prepare(_runtime) is { } invoice)
                return invoice;
            if (SourceContractOrder.Matches(Form, source, handler) && SourceContractOrder.Prepare(_runtime) is { } order)
                return order;
            // The handler must be declared by an available script, so a handler in a missing file
            // is refused here.
            if (!AvailableScripts.Any(script => script.Script.ContainsHookDeclaration(handler)))
                throw new ApiException(422, "form_event_handler_missing", "Skrypt formularza nie zawiera procedury przycisku: " + handler + ".");
            var selection = SourceButtonSelection.Prepare(Layout, request);
            return Prepared([handler], []) with
            {
                ButtonSelection = selection,
                ContractLineCopy = SourceContractLineCopy.Matches(Form, source, handler),
                EmptyNativeArguments = NativeHost,
            };
        }
        // A keydown without a key code in 0..65535 falls through to the default branch and is
        // refused.
        string[] window = request.Lifecycle switch
        {
            "show" => ["fonshow"],
            "activate" => ["fonactivate"],
            "click" => ["fonclick"],
            "keydown" when request.KeyCode is >= 0 and <= 65535 => ["fonkeydown"],
            "canclose" => ["foncanclose"],
            "cancel" => ["foncancel"],
            // The XML onclose handler runs after the form's own close hook.
            "close" => _autoClose is { } auto ? ["fonclose", auto] : ["fonclose"],
            _ => throw new ApiException(400, "form_event_kind", "Nieobsługiwany rodzaj zdarzenia formularza.")
        };
        // Window events pass the key code as a decimal argument when one is given.
        return Prepared(window, request.KeyCode is { } windowKey ? [(decimal)windowKey] : []) with
        {
            Lifecycle = request.Lifecycle,
            NativeKeyCode = request.Lifecycle == "keydown" ? request.KeyCode : null,
        };
    }

    /// <summary>
    /// Prepares every available script for the given hooks and refuses the set before returning if
    /// any script is missing or unsupported.
    /// </summary>
    private FormLifecycleEvent Prepared(string[] hooks, object?[] arguments)
    {
        var scripts = Array.AsReadOnly(AvailableScripts.Select(script => new FormPreparedScript(
            script.Name, script.Script.ForHooks(hooks))).ToArray());
        RequireSupported(scripts);
        return new FormLifecycleEvent(scripts, hooks, arguments);
    }

    /// <summary>
    /// A missing script file and an unsupported hook are refused with their diagnostics, before
    /// anything runs.
    /// </summary>
    private static void RequireSupported(IReadOnlyList<FormPreparedScript> scripts)
    {
        // Only the first missing script's message is used.
        var missing = scripts.Where(script => RalroRen.Web.Pascal.PascalMissingSource.OnlyMissing(
            script.Script.Analysis.Diagnostics)).ToArray();
        if (missing.Length > 0)
            throw new ApiException(422, "pascal_file_missing",
                RalroRen.Web.Pascal.PascalMissingSource.Message(missing[0].Script.Analysis.Diagnostics));
        // At most three failure messages go into the error.
        var failures = scripts.Where(script => !script.Script.Analysis.IsSupported)
            .SelectMany(script => script.Script.Analysis.Diagnostics).ToArray();
        if (failures.Length > 0)
            throw new ApiException(422, "form_event_unsupported", string.Join(" ", failures.Take(3)
                .Select(failure => failure.Message)));
    }

    /// <summary>
    /// Field hooks that call ShowAutoHint need auto-hint callbacks from this plan; when those are
    /// unavailable the preflight carries the refusal instead of throwing.
    /// </summary>
    private FieldPreflight InspectField(string field, string[] hooks)
    {
        using var _ = OperationTrace.Measure("form.inspect-field");
        var prepared = Array.AsReadOnly(AvailableScripts.Select(script => new FormPreparedScript(
            script.Name, script.Script.ForHooks(hooks))).ToArray());
        if (prepared.SelectMany(script => script.Script.InspectNativeCalls(hooks))
            .Any(call => call.Name.Equals("ShowAutoHint", StringComparison.OrdinalIgnoreCase)))
            try { SourceAutoHints.RequireCallbacks(this); }
            catch (ApiException ex) { return new FieldPreflight(prepared,
                "form_event_unsupported_autohint", ex.Message); }
        return new FieldPreflight(prepared);
    }

    /// <summary>
    /// Lists the field, page and window events the client should send, each dry-run through Binding
    /// so it carries whether the event is supported and whether the field can take input.
    /// </summary>
    public IReadOnlyList<FormEventBinding> Events(PascalExecutionContext context)
    {
        using var _ = OperationTrace.Measure("form.event-bindings");
        var names = _resolvedEventHooks;
        var result = new List<FormEventBinding>();
        // On one sales invoice form the discount field gets only a changeafter binding and no key
        // bindings, regardless of the scripts.
        var draftDiscount = Form.Module == "04_faktury"
            && Form.Key == "dk_faktury:idsprzedazowa";
        // Change bindings come from declared change hooks, or under the native record host from
        // fields with supported choices or specific dates.
        foreach (var field in Form.Fields.Where(field =>
            names.Contains("fonchange_do" + field.Name)
            || (NativeRecord && (SourceRecordChoices.SupportsField(Form, SourceTable, field)
                || SourceSpecificDates.Has(field)))))
            result.Add(Binding(
                "field", field.Name, null,
                new FormEventRequest("", new(), field.Name, null, null,
                    null, null, "change"), context));
        foreach (var kind in new[] { "changeafter", "keyup", "keyupafter", "keydown", "keydownafter", "keypress", "enter", "exit" })
        {
            // Key kinds are inspected with key code 0, since FieldHooks requires a code for them.
            int? keyCode = kind is "keyup" or "keyupafter" or "keydown" or "keydownafter" or "keypress"
                ? 0 : null;
            // Besides declared hooks, an XML event with the matching action also creates a
            // binding; for changeafter the XML action name is onchange_do plus the field name.
            foreach (var field in Form.Fields.Where(field => draftDiscount
                && field.Name == "rabat" && kind is "changeafter" or "keyup" or "keyupafter"
                    ? kind == "changeafter"
                    : names.Contains("fon" + kind + "_do" + field.Name)
                        || _xmlEvents.Contains(kind == "changeafter"
                            ? "onchange_do" + field.Name : "fon" + kind + "_do" + field.Name)))
                result.Add(Binding(kind, field.Name, null,
                    new FormEventRequest("", new(), field.Name, null, null, null, null, kind, keyCode), context));
        }
        // Each page of a section with a change hook gets its own binding.
        foreach (var section in Layout.Sections.Where(section => names.Contains("fonchange_sct" + section.Name)))
            foreach (var page in section.Pages)
                result.Add(Binding("page", page.Name, section.Name,
                    new FormEventRequest("", new(), null, page.Name, section.Name), context));
        if (names.Contains("fonactivate"))
            result.Add(Binding("window", "activate", null,
                new FormEventRequest("", new(), null, null, null, null, null, null, null, null,
                    null, null, null, null, null, false, null, null, "activate"), context));
        if (names.Contains("fonkeydown"))
            result.Add(Binding("window", "keydown", null,
                new FormEventRequest("", new(), null, null, null, null, null, null, 0, null,
                    null, null, null, null, null, false, null, null, "keydown"), context));
        if (names.Contains("fonclick"))
            result.Add(Binding("window", "click", null,
                new FormEventRequest("", new(), null, null, null, null, null, null, null, null,
                    null, null, null, null, null, false, null, null, "click"), context));
        return result;
    }
    /// <summary>
    /// Dry-runs the request; a refusal becomes an unsupported binding with the message, while
    /// availability comes separately from the field's layout control.
    /// </summary>
    private FormEventBinding Binding(
        string kind, string name, string? section, FormEventRequest request,
        PascalExecutionContext context)
    {
        var unavailable = request.Field is { } field ? FieldUnavailable(field) : null;
        try
        {
            Event(request, context, true);
            return new FormEventBinding(kind, name, section, true, []) {
                Available = unavailable == null, UnavailableReason = unavailable,
            };
        }
        catch (ApiException ex)
        {
            RecordInspectionError(ex, "inspect/events");
            return new FormEventBinding(kind, name, section, false, [ex.Message])
            {
                Available = unavailable == null,
                UnavailableReason = unavailable,
            };
        }
    }

    /// <summary>
    /// Checks in order: exactly one layout control, not hidden, known to the form, and not
    /// read-only; the first failure gives the reason.
    /// </summary>
    private string? FieldUnavailable(string name)
    {
        var matches = Layout.Fields.Where(field => field.Name == name).Take(2).ToArray();
        if (matches.Length != 1)
            return "Pole nie ma jednoznacznej kontrolki w źródłowym formularzu.";
        if (matches[0].Hidden)
            return "Pole jest ukryte w źródłowym formularzu.";
        var field = Form.Fields.FirstOrDefault(field => field.Name == name);
        if (field == null)
            return "Pole nie istnieje w źródłowym formularzu.";
        return field.ReadOnly
            ? "Pole jest tylko do odczytu w źródłowym formularzu."
            : null;
    }

    /// <summary>
    /// Expected refusals are not journalled: errors without an inner exception, below 500, whose
    /// code contains "unsupported" or starts with "form_event_".
    /// </summary>
    private void RecordInspectionError(ApiException error, string operation)
    {
        if (error.InnerException == null && error.StatusCode < 500
            && (error.Code.Contains("unsupported", StringComparison.Ordinal)
                || error.Code.StartsWith("form_event_", StringComparison.Ordinal))) return;
        _errors?.RecordException(error, "forms", operation, error.Code);
    }

    /// <summary>
    /// Fails when the scripts added a value key that is not a form field, compared
    /// case-insensitively.
    /// </summary>
    public void ValidateFields(PascalExecutionContext context)
    {
        if (context.Values.Keys.Any(k => !Form.Fields.Any(f => f.Name.Equals(k, StringComparison.OrdinalIgnoreCase))))
            throw new ApiException(422, "script_unknown_field", "Pascal zmienił pole spoza źródłowego formularza XML.");
    }
    /// <summary>
    /// Runs an XML save event synchronously; each XML function runs in the scripts stored for it by
    /// XmlFunctionDiagnostic, and only runs that found the hook are recorded.
    /// </summary>
    internal void RunXmlEvent(string action, PascalExecutionContext context,
        PascalDatabaseHost database, List<HookRun> runs)
        => SourceFormXmlEvents.RunAsync(XmlSaveEvents, action, context, database,
            (hook, args) =>
            {
                foreach (var script in _xmlFunctionScripts[hook])
                {
                    var result = script.Script.Execute(hook, context, args);
                    if (result.HookFound) runs.Add(new HookRun(hook, script.Name, result.Result));
                }
                return ValueTask.CompletedTask;
            }).GetAwaiter().GetResult();

    internal ValueTask<int> RunXmlEventAsync(string action, PascalExecutionContext context,
        PascalDatabaseHost database, List<HookRun> runs) =>
        SourceFormXmlEvents.RunAsync(XmlSaveEvents, action, context, database,
            async (hook, args) =>
            {
                foreach (var script in _xmlFunctionScripts[hook])
                {
                    var result = await script.Script.ExecuteAsync(hook, context, args);
                    if (result.HookFound) runs.Add(new HookRun(hook, script.Name, result.Result));
                }
            });

    /// <summary>
    /// Maps a request to the XML event action that accompanies it: change, changeafter, keyupafter,
    /// enter and exit field events, or fonclose for close and cancel; other requests have none.
    /// </summary>
    internal string? XmlAction(FormEventRequest request) => request.Field != null
        ? request.EventKind switch
        {
            null or "changeafter" => "onchange_do" + request.Field,
            "keyupafter" => "fonkeyupafter_do" + request.Field,
            "enter" => "fonenter_do" + request.Field,
            "exit" => "fonexit_do" + request.Field,
            _ => null
        }
        : (request.Lifecycle is "close" or "cancel" ? "fonclose" : null);

    /// <summary>
    /// Synchronous entry point for running one hook across scripts.
    /// </summary>
    public static void Run(
        IEnumerable<FormPreparedScript> scripts,
        string hook,
        PascalExecutionContext context,
        List<HookRun> runs,
        params object[] arguments)
        => RunCoreAsync(scripts, hook, context, runs, arguments, false)
            .GetAwaiter().GetResult();

    public static Task RunAsync(
        IEnumerable<FormPreparedScript> scripts,
        string hook,
        PascalExecutionContext context,
        List<HookRun> runs,
        params object[] arguments)
        => RunCoreAsync(scripts, hook, context, runs, arguments, true);

    /// <summary>
    /// Runs the hook in each script in order, skipping scripts whose file is missing, and stops
    /// early when a load or save hook requests a close.
    /// </summary>
    private static async Task RunCoreAsync(
        IEnumerable<FormPreparedScript> scripts,
        string hook,
        PascalExecutionContext context,
        List<HookRun> runs,
        object[] arguments,
        bool asynchronous)
    {
        foreach (var script in scripts)
        {
            if (RalroRen.Web.Pascal.PascalMissingSource.OnlyMissing(
                script.Script.Analysis.Diagnostics)) continue;
            using var _ = OperationTrace.Measure(
                $"hook.{Path.GetFileNameWithoutExtension(script.Name)}.{hook}");
            // Native empty-argument bindings may replace the supplied arguments for this script
            // and hook.
            var hookArguments = NativeEmptyHookArguments.Resolve(
                script, hook, context, arguments);
            // The sales invoice's own fonsavebefore in dk_faktury.pas is checked for delegation to
            // ffonsavebefore.
            var delegating = hook.Equals("fonsavebefore", StringComparison.OrdinalIgnoreCase)
                && context.TableName == "dk_faktury"
                && context.FormIdName == "idsprzedazowa"
                && Path.GetFileName(script.Name).Equals("dk_faktury.pas", StringComparison.OrdinalIgnoreCase)
                && script.Script.HookSignatures.TryGetValue(hook, out var signature)
                && signature.UnitName == "dk_faktury";
            var direct = delegating && script.Script.HasDirectDelegation(hook, "ffonsavebefore");
            // A delegating hook that discards the result of its call is refused before running.
            if (delegating && !direct && script.Script.HasDiscardedSourceCall(hook, "ffonsavebefore"))
                throw new ApiException(422, "invoice_before_delegation_changed",
                    "Źródłowy hook odrzuca wynik zapisu w nietransparentnym wywołaniu. Wymaga sprawdzenia adaptera przed zapisem.");
            // Messages added from here on belong to this run and go into a rejection error.
            var messageStart = context.Messages.Count;
            var result = asynchronous
                ? direct
                    ? await script.Script.ExecuteDelegatingHookAsync(
                        hook, "ffonsavebefore", context, hookArguments)
                    : await script.Script.ExecuteAsync(hook, context, hookArguments)
                : direct
                    ? script.Script.ExecuteDelegatingHook(hook, "ffonsavebefore", context, hookArguments)
                    : script.Script.Execute(hook, context, hookArguments);
            AppendRun(script, hook, context, runs, result, messageStart);
            // A close requested by fonloadbefore stops the remaining scripts.
            if (hook.Equals("fonloadbefore", StringComparison.OrdinalIgnoreCase)
                && SourceLoadClose.Requested(context))
                return;
            if (hook.ToLowerInvariant() is "fonsavebefore" or "fonsaveafter"
                && SourceSaveClose.Requested(context)) return;
        }
    }

    /// <summary>
    /// Records a run that found its hook, then interprets its result: close captures come first, a
    /// "false" from a blocking hook throws with the run's messages, and close-like results without
    /// a capture are refused.
    /// </summary>
    private static void AppendRun(
        FormPreparedScript script,
        string hook,
        PascalExecutionContext context,
        List<HookRun> runs,
        PascalExecutionResult result,
        int messageStart)
    {
        if (!result.HookFound) return;
        runs.Add(new HookRun(hook, script.Name, result.Result));
        var status = result.Result.ToLowerInvariant();
        // A false foncanclose while the application is closing is recorded without blocking.
        if (hook.Equals("foncanclose", StringComparison.OrdinalIgnoreCase)
            && status == "false" && SourceApplicationClose.Requested(context))
            return;
        if (SourceLoadClose.Capture(hook, status, context)) return;
        if (SourceSaveClose.Capture(hook, status, context)) return;
        // Only these hooks can block the operation with "false"; other hooks returning it are
        // recorded only.
        if (status == "false"
            && hook.ToLowerInvariant() is "fonsavebefore" or "fonclear"
                or "fonloadbefore" or "foncancel" or "foncanclose" or "fonclose")
            throw ApiUserMessages.HookRejected(
                context.Messages.Skip(messageStart),
                "Pascal zablokował operację formularza.");
        // A close-like result that neither close capture handled is refused, so the form cannot be
        // closed by the hook.
        if (status is "falseclose" or "trueclose" or "close")
            throw new ApiException(422, "hook_close_unsupported",
                "Źródłowy hook żąda zamknięcia formularza; ten efekt wymaga adaptera hosta.");
    }
}
