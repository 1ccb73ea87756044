/*
 * Resolves the component names a Pascal script asks for to host control objects, and keeps UI
 * state (active pages, enabled flags, refresh and page revisions, date-check state, lock reasons)
 * as string entries in the execution context's HostValues. Control objects are created lazily and
 * cached in _controls under a key, so repeated lookups of the same name return the same instance.
 * FindComponent checks dynamic controls, images, toolbar buttons, child tables, pages, sections,
 * panels and labels in turn, and falls back to Find for buttons and data fields. Other helpers
 * read CRU options and user and branch names from the database, split delimited strings, and parse
 * numbers with the invariant culture.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class InvoiceFormPascalHost : IPascalHost, IPascalAsyncHost
{
    /// <summary>
    /// Optional callback that takes a string and returns a bool; it stays null until something
    /// assigns it.
    /// </summary>
    internal Func<string, bool>? StageCruWithdrawal { get; set; }

    /// <summary>
    /// Only the contract-register form, with a logged-in user, may read these options, and only two
    /// keys. The key is lowercased, so "JSFP_REGON" is accepted. An empty options string or an
    /// absent or null key yields "", while malformed stored data becomes a 422 error.
    /// </summary>
    private string ReadCruConfiguration(string key)
    {
        if (_form.Module != "03_rejestr_umow" || _form.Table != "dk_rejestr_umow" || _context.LoginIdentity is null)
        {
            throw new ApiException(403, "cru_configuration_scope", "Konfigurację podglądu CRU odczytuje formularz Rejestru umów.");
        }
        var normalizedKey = key.ToLowerInvariant();
        if (normalizedKey != "jsfp_regon" && normalizedKey != "jsfp_komorka_wewnetrzna")
        {
            throw new ApiException(403, "cru_configuration_field", "To pole konfiguracji jest niedostępne dla podglądu CRU.");
        }
        var options = _database.GetOptions("cru", "");
        if (options.Length == 0)
        {
            return "";
        }
        try
        {
            // Oversized input throws JsonException here so that it reaches the same 422 handler as
            // a real parse failure.
            if (options.Length > 65536)
            {
                throw new JsonException();
            }
            // MaxDepth 16 makes deeply nested documents fail to parse and report as invalid
            // configuration.
            using var document = JsonDocument.Parse(options, new JsonDocumentOptions { MaxDepth = 16 });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new JsonException();
            }
            if (!document.RootElement.TryGetProperty(normalizedKey, out var element) || element.ValueKind == JsonValueKind.Null)
            {
                return "";
            }
            // A non-string value is rejected rather than converted: a number stored under
            // jsfp_regon, or a string longer than 512 characters, ends in the 422 error.
            if (element.ValueKind != JsonValueKind.String || element.GetString() is not { } value || value.Length > 512)
            {
                throw new JsonException();
            }
            return value;
        }
        catch (JsonException)
        {
            throw new ApiException(422, "cru_configuration_invalid", "Sprawdź konfigurację CRU. Zapisane dane podglądu mają niepoprawny format.");
        }
    }

    /// <summary>
    /// Precondition: the context must have a login identity, because the null-forgiving operator
    /// passes it on unchecked.
    /// </summary>
    public InvoiceSymbolIdentity NumberIdentity() => ReadNumberIdentity(_database, _context.LoginIdentity!);

    /// <summary>
    /// Builds the full name, the short code, the raw shortcut, and the branch name and shortcut.
    /// For example, imie "Ab", nazwisko "Cd" and an empty skrot give "Ab Cd" and "AC". With no
    /// branch, both branch parts are "" and no branch lookup is made.
    /// </summary>
    internal static InvoiceSymbolIdentity ReadNumberIdentity(PascalDatabaseHost database, PascalLoginIdentity identity)
    {
        var user = identity.UserId;
        var firstName = database.ReadInfo("dk_users", "imie", user);
        var lastName = database.ReadInfo("dk_users", "nazwisko", user);
        // Trim removes the joining space when one part is empty, so two empty parts give length 0
        // and the login is used instead.
        var fullName = (firstName + " " + lastName).Trim();
        var user1 = fullName.Length == 0
            ? database.ReadInfo("dk_users", "login", user)
            : fullName;
        var shortcut = database.ReadInfo("dk_users", "skrot", user);
        // A stored shortcut wins; otherwise the first letters of the first and last names are
        // joined, and a missing name part adds nothing.
        var user2 = shortcut.Length > 0
            ? shortcut
            : (firstName.Length > 0 ? firstName[..1] : "")
              + (lastName.Length > 0 ? lastName[..1] : "");
        var branch = identity.BranchId;
        return new InvoiceSymbolIdentity(
            user1,
            user2,
            shortcut,
            branch == null ? "" : database.ReadInfo("dk_oddzialy", "nazwa", branch),
            branch == null ? "" : database.ReadInfo("dk_oddzialy", "skrot", branch));
    }

    /// <summary>
    /// Splits text on an ordinal separator and trims each item. A single leading separator is
    /// skipped, so ",x,y" with "," gives "x" and "y". Text over 500000 characters, or an empty or
    /// over-100-character separator, is rejected.
    /// </summary>
    internal static PascalStringList Explode(string text, string separator, bool keepEmpty)
    {
        if (text.Length > 500000 || separator.Length > 100 || separator.Length == 0)
        {
            throw Unsupported("Explode size or separator");
        }
        // Double quotes are masked as "&quot" while splitting and restored on every item added, so
        // a quote never reaches the separator search or Trim as-is. A literal "&quot" already in
        // the text comes back as a quote too.
        text = text.Replace("\"", "&quot", StringComparison.Ordinal);
        var start = text.StartsWith(separator, StringComparison.Ordinal) ? separator.Length : 0;
        var result = new PascalStringList();
        while (true)
        {
            var next = text.IndexOf(separator, start, StringComparison.Ordinal);
            // The loop stops when no separator remains or, with keepEmpty false, when a separator
            // directly follows the previous one. Whatever lies after start is then added by the
            // tail step below.
            if (next < 0 || next == start && !keepEmpty)
            {
                break;
            }
            var value = text[start..next].Trim();
            // With keepEmpty false, pieces that are empty or whitespace-only after Trim are
            // dropped.
            if (value.Length > 0 || keepEmpty)
            {
                result.InvokeMember("Add", [value.Replace("&quot", "\"", StringComparison.Ordinal)]);
            }
            start = next + separator.Length;
        }
        // Text that ends in the separator leaves start equal to the length, so no trailing empty
        // item is added, even with keepEmpty.
        if (start < text.Length)
        {
            result.InvokeMember("Add", [text[start..].Trim().Replace("&quot", "\"", StringComparison.Ordinal)]);
        }
        return result;
    }

    /// <summary>
    /// Accepts 1 to 200 characters, starting with a letter or underscore and continuing with
    /// letters, digits or underscores. For example "_btn1" passes, while "1btn" and "a-b" fail.
    /// char.IsLetter also accepts non-ASCII letters.
    /// </summary>
    private static bool ComponentIdentifier(string name) =>
        name.Length is > 0 and <= 200
        && (char.IsLetter(name[0]) || name[0] == '_')
        && name.All(c => char.IsLetterOrDigit(c) || c == '_');

    /// <summary>
    /// Throws Unsupported when there is no logged-in user. It uses the same first-name, last-name
    /// and login fallback as ReadNumberIdentity, but reads through Info.
    /// </summary>
    private string UserName()
    {
        var user = _context.LoginIdentity?.UserId ?? throw Unsupported("LoginUserNazwa");
        var name = (Info("dk_users", "imie", user) + " " + Info("dk_users", "nazwisko", user)).Trim();
        return name.Length == 0 ? Info("dk_users", "login", user) : name;
    }

    /// <summary>
    /// A host-set caption takes precedence. Otherwise each {name} placeholder is replaced by the
    /// current value, or "" when absent, and the '|' parts are trimmed, emptied ones dropped, and
    /// the rest joined with ": ". So "Faktura | {numer}" with an empty numer gives "Faktura".
    /// </summary>
    private string FormCaption()
    {
        if (_context.HostValues.TryGetValue("field:$form:Caption", out var host))
        {
            return host;
        }
        var template = Regex.Replace(
            _layout.Caption,
            @"\{([a-zA-Z0-9_]+)\}",
            match => _context.Values.GetValueOrDefault(match.Groups[1].Value, ""));
        return string.Join(": ", template.Split('|')
            .Select(part => part.Trim())
            .Where(part => part.Length > 0));
    }

    private string Info(string table, string field, string? id = null) => _database.ReadInfo(table, field, id);

    /// <summary>
    /// Buttons take priority over fields with the same name. The returned FormControl comes from
    /// the shared cache, so state set through it is seen by later lookups.
    /// </summary>
    private object? Find(string name)
    {
        if (_context.Buttons.Any(button => button.Name == name))
        {
            return Control("$button:" + name);
        }
        // A "do" or "dl" prefix is stripped only when the full name is not itself a value key, so
        // "doKwota" resolves to "Kwota".
        var fieldName = !_context.Values.ContainsKey(name) && (name.StartsWith("do", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("dl", StringComparison.OrdinalIgnoreCase)) ? name[2..] : name;
        var resolvedField = _form.Fields.FirstOrDefault(item => item.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase))?.Name
            ?? fieldName;
        // Names that are not values fall back to panels, "pgr"+section names and show tables, all
        // matched against the unstripped name; anything else yields PascalNil.
        if (!_context.Values.ContainsKey(fieldName))
        {
            return _layout.Panels.Any(p => p.Name == name)
                || _layout.Sections.Any(p => "pgr" + p.Name == name)
                || _layout.ShowTables.Any(p => p.Name == name)
                ? Control("$" + name)
                : PascalNil.Instance;
        }
        return Control(resolvedField);
    }

    /// <summary>
    /// Hints are offered only on the sales invoice lines, default order lines, or user cart forms.
    /// The table must be "" or dk_magazyn, and the field nazwa or symbol, or kodkreskowy on the
    /// cart. The field must also be visible and editable on the form.
    /// </summary>
    internal static bool SupportsProductAutoHint(XmlForm form, string table, string field) =>
        (form.Module == "04_faktury" && form.Table == "dk_faktury_pr" && form.Variant == "sprzedaz"
            || form.Module == "05_zamowienia" && form.Table == "dk_zamowienia_pr" && form.Variant == "default"
            || SourceOperationalForms.UserCart(form))
        && table is "" or "dk_magazyn"
        && (field is "nazwa" or "symbol" || SourceOperationalForms.UserCart(form) && field == "kodkreskowy")
        && form.Fields.Any(candidate => candidate.Name == field && candidate.Visible && !candidate.ReadOnly);

    /// <summary>
    /// Expects at least three arguments: table, field and search text. The field name is mapped to
    /// the form's own casing before RequireField validates it, and the result of
    /// SupportsProductAutoHint is passed on with the prompt.
    /// </summary>
    private void ShowSourceAutoHint(IReadOnlyList<object?> arguments)
    {
        var table = Text(arguments[0]).Trim();
        var requestedField = Text(arguments[1]);
        var searchText = Text(arguments[2]);
        var field = _form.Fields.FirstOrDefault(candidate => candidate.Name.Equals(requestedField, StringComparison.OrdinalIgnoreCase))?.Name
            ?? requestedField;
        SourceAutoHints.RequireField(_form, _layout, _context, field);
        SourceAutoHints.OpenPrompt(_context, table, field, searchText, SupportsProductAutoHint(_form, table, field));
    }

    /// <summary>
    /// Lazy cache: the first request creates a FormControl bound to this host, and later requests
    /// with the same key return that instance.
    /// </summary>
    private object? Control(string name)
    {
        if (_controls.TryGetValue(name, out var existing))
        {
            return existing;
        }
        _controls[name] = new FormControl(_context, name, this);
        return _controls[name];
    }

    /// <summary>
    /// Names that are not form fields pass through unchanged. An empty value becomes "0" on
    /// no-selection fields, and on numeric types it becomes "0" before picker and normalization
    /// rules apply. The last argument is true when the record is new, i.e. its id is "0".
    /// </summary>
    private string NativeControlValue(string name, string value)
    {
        var field = _form.Fields.FirstOrDefault(field => field.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (field is null)
        {
            return value;
        }
        if (value.Length == 0 && FormLifecyclePlan.NativeNoSelectionField(_form, field))
        {
            return "0";
        }
        if (value.Length == 0 && field.Type.ToLowerInvariant() is "int" or "integer" or "decimal" or "bigint" or "double" or "real" or "currency" or "float")
        {
            value = "0";
        }
        return SourceFieldRules.NormalizeValue(field, FormLifecyclePlan.NativePickerValue(
            field,
            value,
            _context.LocalNow(),
            _context.RecordId == "0"));
    }

    /// <summary>
    /// True only for a form field with exactly this name (case-sensitive) that SourceTemporalFields
    /// treats as optional.
    /// </summary>
    private bool DateCheck(string name) => _form.Fields.Any(field => field.Name == name && SourceTemporalFields.Optional(field));

    /// <summary>
    /// Unchecking saves the current date under native:dateValue unless it is already the 1900-12-30
    /// sentinel, then writes the sentinel in date or datetime form. Checking a sentinel value
    /// restores the saved date, or the local now in the editor's format when nothing was saved.
    /// </summary>
    private void SetDateChecked(string name, bool check)
    {
        if (!DateCheck(name))
        {
            throw Unsupported("Checked requires an actual datecheck control");
        }
        // Single is reached only after DateCheck has confirmed that the name exists.
        var field = _form.Fields.Single(f => f.Name == name);
        _context.Values[name] = FormLifecyclePlan.NativeTemporalValue(field, _context.Values.GetValueOrDefault(name, ""));
        _context.HostValues["field:" + name + ":Checked"] = check ? "true" : "false";
        if (!check)
        {
            if (FormLifecyclePlan.NativeDateCheckValue(_context.Values.GetValueOrDefault(name)) != "1900-12-30")
            {
                _context.HostValues["native:dateValue:" + name] = _context.Values[name];
            }
            _context.Values[name] = field.Editor == "datetimecheck" ? "1900-12-30 00:00:00" : "1900-12-30";
        }
        else if (FormLifecyclePlan.NativeDateCheckValue(_context.Values.GetValueOrDefault(name)) == "1900-12-30")
        {
            _context.Values[name] = _context.HostValues.GetValueOrDefault(
                "native:dateValue:" + name,
                _context.LocalNow().ToString(field.Editor == "datetimecheck" ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Lookup order matters: a dynamic control, image action, toolbar button, "tbl" child table,
    /// page, "sct" section, "cp" panel or "lb" label shadows a field of the same name, and Find is
    /// the last resort. An empty name yields PascalNil, and an ambiguous match throws.
    /// </summary>
    private object? FindComponent(string name)
    {
        if (name.Length == 0)
        {
            return PascalNil.Instance;
        }
        if (DynamicControls.Find(name) is { } dynamic)
        {
            return dynamic;
        }
        var imageCandidates = _layout.Actions.Where(action =>
            action.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
            && SourceFormImages.Supports(action.Kind, action.Attributes)).ToArray();
        if (imageCandidates.Length > 1)
        {
            throw Unsupported("FindComponent ambiguous image");
        }
        if (imageCandidates.Length == 1)
        {
            // Images are cached by source identity, not by the requested name, so differently
            // cased names share one instance.
            var key = "$image:" + imageCandidates[0].SourceIdentity;
            return _controls.TryGetValue(key, out var image)
                ? image
                : _controls[key] = new SourceFormImages.Image(_context, imageCandidates[0]);
        }
        var standardButton = _layout.StandardButtons.FirstOrDefault(button => button.Component.Equals(name, StringComparison.OrdinalIgnoreCase));
        // When the layout defines no btnOpcje component, the options button, or a default "Opcje
        // formularza" button, is given that component name.
        if (standardButton is null && name.Equals("btnOpcje", StringComparison.OrdinalIgnoreCase))
        {
            standardButton = _layout.OptionsButton is { } optionsButton
                ? optionsButton with { Component = "btnOpcje" }
                : new LegacyStandardButton("option", "btnOpcje", "Opcje formularza", false, true, []);
        }
        if (standardButton is not null)
        {
            var key = "$toolbar:" + standardButton.Component;
            return _controls.TryGetValue(key, out var button)
                ? button
                : _controls[key] = new NativeToolbarButton(_context, standardButton);
        }
        var pageCandidates = _layout.Sections.SelectMany(section => section.Pages)
            .Where(page => page.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        var childTableCandidates = _layout.ShowTables
            .Where(table => ("tbl" + table.Name).Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (childTableCandidates.Length > 1) throw Unsupported("FindComponent ambiguous child table");
        if (childTableCandidates.Length == 1) return Control("$table:" + childTableCandidates[0].SourceIdentity);
        if (pageCandidates.Length > 1) throw Unsupported("FindComponent ambiguous page");
        if (pageCandidates.Length == 1) return Control("$page:" + pageCandidates[0].Name);
        // SingleOrDefault throws if two sections, or below two panels, match the prefixed name.
        var section = _layout.Sections.SingleOrDefault(section => ("sct" + section.Name).Equals(name, StringComparison.OrdinalIgnoreCase));
        if (section is not null)
        {
            return Control("$section:" + section.Name);
        }
        var panel = _layout.Panels.SingleOrDefault(panel => ("cp" + panel.Name).Equals(name, StringComparison.OrdinalIgnoreCase));
        if (panel is not null)
        {
            return Control("$panel:" + panel.Name);
        }
        var labelCandidates = _layout.Fields.Where(field =>
            field.Type == "empty" && field.Editor == "label" && ("lb" + field.Name).Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (labelCandidates.Length > 1)
        {
            throw Unsupported("FindComponent ambiguous label");
        }
        if (labelCandidates.Length == 1)
        {
            return Control(labelCandidates[0].Name);
        }
        return Find(name);
    }

    /// <summary>
    /// A page's parent is the one section containing it, since Single throws on none or several. A
    /// section's parent is the "$form" control. Every other name is unsupported.
    /// </summary>
    private object? ComponentParent(string name)
    {
        if (name.StartsWith("$page:", StringComparison.Ordinal))
        {
            var section = _layout.Sections.Single(s => s.Pages.Any(p => p.Name == name[6..]));
            return Control("$section:" + section.Name);
        }
        if (name.StartsWith("$section:", StringComparison.Ordinal))
        {
            return Control("$form");
        }
        throw Unsupported("Control.Parent component tree");
    }

    /// <summary>
    /// Caches are cleared before the refresh is emitted. A child form also signals its parent
    /// context, and the command is then read back from this context.
    /// </summary>
    internal SourceNoModalRefreshCommand RefreshNoModal()
    {
        _database.RefreshNoModalCaches();
        SourceNoModalRefresh.Emit(
            _context,
            _form.Table,
            _parent is null
                ? [_context]
                : [_context, _parent]);
        return SourceNoModalRefresh.Read(_context);
    }

    /// <summary>
    /// Requests are copied only into a different list context. The result says whether the layout
    /// has child tables at all.
    /// </summary>
    internal bool RequestLastModified(PascalExecutionContext? listContext = null)
    {
        SourceLastModifiedSelection.Emit(_context, _layout);
        if (listContext is not null && !ReferenceEquals(listContext, _context))
        {
            SourceLastModifiedSelection.CopyRequests(_context, listContext, _layout);
        }
        return _layout.ShowTables.Count > 0;
    }

    /// <summary>
    /// Bumps a per-table counter for adapters whose data can be reloaded, e.g. a missing key reads
    /// "0" and becomes "1". checked makes an overflow throw instead of wrapping.
    /// </summary>
    private void RefreshTables()
    {
        foreach (var table in _layout.ShowTables.Where(t => t.Adapter is "invoice-lines"
            or "source-records" or "source-context" or "source-query"
            or "communication-closures"))
        {
            var key = "table:" + table.SourceIdentity + ":RefreshRevision";
            _context.HostValues[key] = checked(long.Parse(_context.HostValues.GetValueOrDefault(key, "0"),
                System.Globalization.CultureInfo.InvariantCulture) + 1)
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Only visible pages in visible sections count, and exactly one must match; otherwise a 422
    /// error is raised.
    /// </summary>
    internal static void ActivateSourcePage(PascalExecutionContext context, LegacyFormLayout layout, string name)
    {
        var matches = layout.Sections.Where(section => !section.Hidden)
            .SelectMany(section => section.Pages.Select(page => (section, page)))
            .Where(item => item.page.Name == name && !item.page.Hidden).ToArray();
        if (matches.Length != 1)
        {
            throw new ApiException(422, "form_open_page", "Źródłowa zakładka formularza jest niedostępna.");
        }
        SetActivePage(
            context,
            matches[0].section.Name,
            matches[0].section.Pages.Select(page => page.Name),
            name);
    }

    /// <summary>
    /// Both controls must come from this host's naming scheme. [9..] removes "$section:" and [6..]
    /// removes "$page:" to get the layout names.
    /// </summary>
    private void ActivatePage(string sectionName, FormControl page)
    {
        if (!sectionName.StartsWith("$section:", StringComparison.Ordinal) || !ReferenceEquals(page.Owner, this)
            || !page.Name.StartsWith("$page:", StringComparison.Ordinal))
        {
            throw Unsupported("ActivePage component tree");
        }
        var section = _layout.Sections.Single(s => s.Name == sectionName[9..]);
        var selected = section.Pages.SingleOrDefault(p => p.Name == page.Name[6..]) ?? throw Unsupported("ActivePage parent");
        SetActivePage(_context, section.Name, section.Pages.Select(a => a.Name), selected.Name);
    }

    /// <summary>
    /// Writes the active page under two keys and sets a true/false flag on each page of the
    /// section. It then bumps the shared page revision, e.g. "4" to "5", and stamps it on the
    /// selected page so a reselection is still a change.
    /// </summary>
    private static void SetActivePage(PascalExecutionContext context, string section, IEnumerable<string> pages, string selected)
    {
        context.HostValues["section:" + section + ":ActivePage"] = selected;
        context.HostValues["field:$section:" + section + ":ActivePage"] = selected;
        foreach (var pagesPage in pages)
        {
            context.HostValues["page:" + pagesPage + ":Active"] = pagesPage == selected ? "true" : "false";
        }
        var revision = checked(long.Parse(context.HostValues.GetValueOrDefault("native:pageRevision", "0"),
            System.Globalization.CultureInfo.InvariantCulture) + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        context.HostValues["native:pageRevision"] = revision;
        context.HostValues["page:" + selected + ":ActiveRevision"] = revision;
    }

    /// <summary>
    /// Visible and Enabled arrive as "true"/"false" text and are converted to bools, while other
    /// properties pass through as given. Names that don't resolve to a FormControl are ignored, and
    /// the return value is always "".
    /// </summary>
    private string SetField(string name, string property, object? value)
    {
        if (Find(name) is FormControl control)
        {
            control.SetMember(property, property is "Visible" or "Enabled" ? Text(value) == "true" : value);
        }
        return "";
    }

    /// <summary>
    /// Disabling adds an info message. When the call comes from functions3.fBlokada and
    /// ilosc_dni_blokada parses (default 60), the message names the day limit. Enabling clears
    /// LockReason to "".
    /// </summary>
    private void SetFormEnabled(bool enabled)
    {
        _context.HostValues["field:$form:Enabled"] = enabled ? "true" : "false";
        var reason = "";
        if (!enabled)
        {
            var source = _context.ActiveHostCallSite;
            reason = "Formularz został zablokowany.";
            if (source is not null
                && source.UnitName.Equals("functions3", StringComparison.OrdinalIgnoreCase)
                && source.Routine.Equals("fBlokada", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(_database.GetVariable("ilosc_dni_blokada", "60", true), out var days))
            {
                reason = $"Upłynął termin edycji dokumentu ({days} dni).";
            }
            _context.Messages.Add(new PascalMessage(
                "info",
                reason,
                null,
                null,
                null)
            {
                DeveloperDetail = (_license?.Developer ?? false) && source is not null
                    ? source.UnitName + "." + source.Routine + " (LockFormSpec)"
                    : null
            });
        }
        _context.HostValues["field:$form:LockReason"] = reason;
        foreach (var field in _form.Fields)
        {
            // A field is enabled only when the form is, the field is not read-only, and no policy
            // block is recorded for it.
            var value = enabled && !field.ReadOnly && !_context.HostValues.ContainsKey("policy:blocked:" + field.Name);
            SetField(field.Name, "Enabled", value ? "true" : "false");
            SetField(field.Name, "Color", PascalNativeColors.GetColorConstant(value ? "clWindow" : "clBtnFace"));
        }
        // Buttons placed in pnlBtnLeft keep their state.
        foreach (var button in _context.Buttons.Where(button => button.Parent != "pnlBtnLeft"))
        {
            _context.HostValues["button:" + button.Name + ":Enabled"] = enabled ? "true" : "false";
        }
        foreach (var table in _layout.ShowTables)
        {
            _context.HostValues["table:" + table.SourceIdentity + ":Enabled"] = enabled ? "true" : "false";
        }
    }

    /// <summary>
    /// Takes the host-set identity first, then a saved record id, then a draft relation id. Failing
    /// those, it uses the negated user id, e.g. user "12" gives -12, or 0 without a login.
    /// </summary>
    internal static decimal RecordId(PascalExecutionContext context) =>
        context.HostValues.TryGetValue("native:form:identity", out var atom) ? Number(atom) :
        context.RecordId != "0" ? Number(context.RecordId) :
        context.DraftRelationId ?? -Number(context.LoginIdentity?.UserId ?? "0");

    /// <summary>
    /// Null becomes "", and numbers format with the invariant culture, so decimals use '.'.
    /// </summary>
    private static string Text(object? value) => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Outside wysiwyg editors only ordinary spaces are removed, e.g. "1 234,50" becomes "1234,50";
    /// tabs and other whitespace are only trimmed at the ends.
    /// </summary>
    private static string ChangeText(string value, FormField field) =>
        field.Editor.Equals("wysiwyg", StringComparison.OrdinalIgnoreCase)
            ? value
            : value.Replace(" ", "", StringComparison.Ordinal).Trim();

    /// <summary>
    /// A comma decimal separator is mapped to '.', so "1,5" parses as 1.5. NumberStyles.Float
    /// allows a sign and an exponent but no group separators, and unparsable text throws
    /// FormatException.
    /// </summary>
    private static decimal Number(object? value) =>
        decimal.Parse(Text(value).Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture);

}
