/*
 * Resolves which form, list module, tab and SQL query a source selection list should use, and
 * serves scanner replies and selection pages built from that resolution. SelectionAsync validates
 * the request, acquires the session lease and calls SelectionTarget, which searches configs,
 * catalog forms and program permissions and returns a SelectionDefinition. That definition carries
 * the rewritten query, a SHA-256 fingerprint of the list module's config bytes and the tab
 * metadata. ScannerAsync looks up a pending scanner entry by token and session scope, then hands
 * the validated value to EventAsync. RequireScannerChildActionAsync gates scanner child actions on
 * the same navigation permission context that builds context menus.
 */
using System.Data.Common;
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Programs;
using RalroRen.Web.Navigation;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Rebuilds the child-action menu for the lease and source, then rejects the call with 403
    /// unless the action whose key matches the origin is present, supported and visible.
    /// </summary>
    private async Task RequireScannerChildActionAsync(
        ScannerChildOrigin origin, FormSessions.Lease lease,
        LegacyFormShowTable source, string table, DbConnection c, DbTransaction tx,
        ConnectionInfo info, LicenseStatus license, CancellationToken ct)
    {
        var actions = ChildActions(lease, source);
        // Permission lookup is given every distinct condition from all child actions plus the
        // source child-list requirements, so a single context covers the whole menu.
        var permissions = await _database.GetNavigationPermissionContextAsync(c, tx, info, ct,
            [.. actions.SelectMany(action => action.Conditions)
                .Concat(SourceChildListCells.Requirements(source)).Distinct()], table);
        // SingleOrDefault throws if two actions share the origin key, instead of picking one of
        // them.
        var current = NavigationContextMenus.Context(actions, license, permissions)
            .SingleOrDefault(action => action.Key == origin.Key);
        if (current == null || !current.Supported || !current.Visible)
            throw new ApiException(403, "source_scanner_disabled",
                "Źródłowa opcja podtabeli skanera jest obecnie niedostępna.");
    }

    public async Task<FormEventResult?> ScannerAsync(
        string module, string key, string id, SourceFormScannerReply reply,
        CancellationToken ct = default)
    {
        var status = await _database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(status, module, key, id);
        // The entry is fetched only when both the scope and the session id match the reply, and
        // this lookup runs before the cancel check below.
        var entry = _formScanners.Take(reply.Token, item =>
            item.Scope == scope && item.SessionId == reply.SessionId);
        // A cancelled reply or a missing value ends with a null result and raises no form event.
        if (reply.Cancel || reply.Value is null) return null;
        // The value passes through the stored call's validation before it reaches the form event
        // pipeline.
        var value = entry.Call.Validate(reply.Value);
        // The event carries an empty field dictionary; the scanner payload travels in ScannerEntry
        // together with the plan, the revisions and the child info captured when the entry was
        // stored.
        return await EventAsync(module, key, id,
            new FormEventRequest(reply.SessionId, new Dictionary<string, string>())
        {
            ScannerEntry = new ScannerFormEntry(entry.Scope, entry.Plan, entry.Revision,
                entry.ParentRevision, value, entry.Child)
        }, ct);
    }

    /// <summary>
    /// Matches a list by caption or by name. Take(2) lets callers tell none, exactly one and
    /// ambiguous apart without scanning every list.
    /// </summary>
    private static XElement[] NamedSelectionLists(XDocument config, string name) => config
        .Descendants("lists_tables").Elements("list")
        .Where(list => (string?)list.Attribute("caption") == name ||
            (string?)list.Attribute("name") == name)
        .Take(2).ToArray();

    /// <summary>
    /// Returns the idname of the single table marked maintable="true" with this name, or "default"
    /// when that table has no idname. Zero or several matches give null.
    /// </summary>
    private static string? SelectionMainTableVariant(XDocument config, string table)
    {
        var tables = config.Descendants("tables").Elements("table").Where(element =>
            (string?)element.Attribute("name") == table &&
            (string?)element.Attribute("maintable") == "true").Take(2).ToArray();
        return tables is [var main] ? (string?)main.Attribute("idname") ?? "default" : null;
    }

    /// <summary>
    /// Picks the module that registers a list. Under an enabled program with a license only that
    /// program's schema modules are searched; otherwise every catalog module is searched. In both
    /// cases the modules must also pass ProgramSelection.ConfiguredModule.
    /// </summary>
    private string? RegisteredSelectionOwner(string list, LicenseStatus? license)
    {
        var programScoped = _programs?.Enabled == true && license != null;
        var schemaModules = programScoped
            ? _programs!.SchemaModules(license!)
            : [.. _catalog.Modules().Select(module => module.Name)];
        var owners = _catalog.SelectionListModules(list,
            [.. schemaModules.Where(name => ProgramSelection.ConfiguredModule(_configuration, name))]);
        if (owners.Count == 0) return null;
        // Without program scoping an owner list of two or more is ambiguous and is rejected. Under
        // a program the last owner is taken.
        if (!programScoped && owners.Count > 1)
            throw SelectionUnsupported("Lista „" + list + "” występuje w kilku modułach. Wybierz program zawierający jej właściwy wariant.");
        return owners[^1];
    }

    // A physical candidate is one whose form is not declared under a virtual table.
    private static bool IsPhysicalForm((XmlForm Form, XElement[] Variants) entry)
        => entry.Variants[0].Parent?.Attribute("maintable")?.Value != "virtual";

    /// <summary>
    /// 422 with IsUserNotice, raised when no form can be resolved or when a named list is missing
    /// and named fallback is allowed.
    /// </summary>
    private static ApiException NamedSelectionUnavailable()
        => new(422, "form_selection_list", "Źródłowa lista nie jest dostępna w bieżącym programie.") { IsUserNotice = true };

    /// <summary>
    /// Resolves in stages: physical table from the list, registered idname variant, catalog form
    /// lookups with fallbacks, owner-module recursion, then list, tab and query validation and
    /// building of the where clause. Any inconsistency raises an ApiException.
    /// </summary>
    private SelectionDefinition SelectionTarget(
        NativeSourceSelection selection, LicenseStatus? license, int tab = 0,
        bool allowNamedFallback = false)
    {
        var resolved = selection;
        var physicalModule = resolved.ListModule ?? resolved.OriginModule;
        // When the list module (or the origin module) holds exactly one matching list with exactly
        // one direct query naming a valid table, that table replaces the requested one and the
        // module becomes the list module.
        if (physicalModule.Length > 0)
        {
            var physicalConfig = _catalog.ReadConfig(physicalModule);
            var physicalList = NamedSelectionLists(physicalConfig, resolved.List);
            if (physicalList is [var listElement])
            {
                if (listElement.Elements("query").ToArray() is [var physicalQuery])
                {
                    var physicalTable = (string?)physicalQuery.Attribute("table");
                    if (physicalTable is not null && FormCatalog.ValidIdentifier(physicalTable))
                    {
                        resolved = resolved with { Table = physicalTable, ListModule = physicalModule };
                    }
                }
            }
        }

        byte[]? definitionBytes = null;
        XDocument? selectionConfig = null;
        string? registeredTarget = null;
        // definitionBytes is filled only here or at the later ReadConfig, and the fingerprint is
        // computed from it.
        var registeredVariant = resolved.ListModule is { } selectedModule
            ? _catalog.ReadConfig(selectedModule, out definitionBytes)
            : null;
        if (registeredVariant is not null)
        {
            selectionConfig = registeredVariant;
            if (NamedSelectionLists(registeredVariant, resolved.List) is [var registeredList])
            {
                // Searches direct queries first, then tab queries, for the first one on the
                // resolved table; its idname becomes the preferred form variant.
                registeredTarget = registeredList.Elements("query")
                    .Concat(registeredList.Elements("tab").Elements("query"))
                    .FirstOrDefault(query => (string?)query.Attribute("table") == resolved.Table)?
                    .Attribute("idname")?.Value;
            }
        }
        // Example: with no valid registered idname, table dk_oferty resolves to variant
        // "wychodzaca", CampaignContact to "idfirma", and anything else to "default".
        var variant = FormCatalog.ValidIdentifier(registeredTarget) ? registeredTarget!
            : resolved.Table == "dk_oferty" ? "wychodzaca"
            : resolved.Table == CampaignContact ? "idfirma" : "default";
        // CampaignContact with no list module always uses the fixed dk_firmy:idfirma form. Other
        // tables go through ResolveTableForm, filtered by program access.
        var fastForeign = resolved.Table == CampaignContact && resolved.ListModule == null
            ? _catalog.Get("02_dane_kontaktowe", "dk_firmy:idfirma")
            : _catalog.ResolveTableForm(resolved.Table, variant,
                resolved.ListModule ?? resolved.OriginModule,
                form => ProgramAllows(form.Module, form.Table ?? "", license));
        if (fastForeign is null && resolved.ListModule is { } registeredModule &&
            ProgramAllows(registeredModule, resolved.Table, license))
        {
            // Fallback inside the list's own module: the single main-table variant if one is
            // declared, otherwise a synthetic "selection" form, but only when the list has an
            // update query.
            if (SelectionMainTableVariant(selectionConfig!, resolved.Table) is { } mainVariant)
            {
                fastForeign = _catalog.Get(registeredModule, resolved.Table + ":" + mainVariant);
            }
            else if (NamedSelectionLists(selectionConfig!, resolved.List) is [var registeredList]
                && registeredList.Elements("query").Any(query =>
                    (string?)query.Attribute("operation") == "update"))
            {
                fastForeign = new XmlForm(resolved.Table + ":selection", registeredModule,
                    resolved.Table, "selection", resolved.Caption, [], [], [], []);
            }
        }
        if (fastForeign is null)
        {
            // Last-resort search over the catalog, skipping the galeon module. Per module it
            // prefers forms with a null Table, then the lowest key by ordinal order, and keeps
            // only modules whose config declares exactly one form element with this table name.
            var fastForeignCandidates = _catalog.ForTable(resolved.Table)
                .Where(form => form.Module != "galeon")
                .GroupBy(form => form.Module, StringComparer.Ordinal)
                .Select(group => (Form: group.OrderBy(f => f.Table is null ? 0 : 1)
                    .ThenBy(f => f.Key, StringComparer.Ordinal).First(),
                    Variants: _catalog.ReadConfig(group.Key)
                        .Descendants("form").Where(item => (string?)item.Attribute("name") == resolved.Table).ToArray()))
                .Where(entry => entry.Form is not null && entry.Variants is [_])
                .Select(entry => (Form: entry.Form!, entry.Variants))
                .ToArray();
            // Candidates under a virtual table are dropped whenever at least one physical
            // candidate remains.
            var physicalCandidates = fastForeignCandidates.Where(IsPhysicalForm).ToArray();
            if (physicalCandidates.Length != 0) fastForeignCandidates = physicalCandidates;
            // Keeps candidates whose source file path has at least three segments with the form's
            // own module as the second segment.
            var moduleCandidates = fastForeignCandidates.Where(entry =>
                XmlSourceLocations.Find(entry.Variants[0]).Any(point =>
                    point.File.Replace('\\', '/').Split('/') is { Length: >= 3 } parts &&
                    parts[1] == entry.Form.Module)).ToArray();
            // Succeeds only with a single candidate overall or a single module-matched candidate;
            // two or more of each leave the form unresolved.
            fastForeign = fastForeignCandidates is [var onlyForm] ? onlyForm.Form
                : moduleCandidates is [var moduleForm] ? moduleForm.Form : null;
        }
        // With no list module yet, a registered owner triggers a second pass with ListModule set.
        // That pass cannot recurse again because ListModule is then non-null.
        if (resolved.ListModule == null &&
            RegisteredSelectionOwner(resolved.List, license) is { } ownerModule)
            return SelectionTarget(resolved with { ListModule = ownerModule }, license, tab,
                allowNamedFallback);
        if (fastForeign is null) throw NamedSelectionUnavailable();
        RequireProgramAccess(fastForeign, license);
        // A list kept in another module than its form needs its own program permission for the
        // table.
        var selectionModule = resolved.ListModule ?? fastForeign.Module;
        if (selectionModule != fastForeign.Module &&
            !ProgramAllows(selectionModule, resolved.Table, license))
            throw new ApiException(403, "form_selection_restricted",
                "Bieżący program nie udostępnia modułu listy „" + resolved.List + "”.")
            { IsUserNotice = true };
        // selectionConfig is set only when ListModule was set, and then selectionModule equals
        // ListModule, so the fingerprint bytes always belong to the config read here.
        var config = selectionConfig ?? _catalog.ReadConfig(selectionModule, out definitionBytes);
        var matches = NamedSelectionLists(config, resolved.List);
        // A missing list becomes a user notice only when named fallback is allowed; otherwise zero
        // or several matches are unsupported.
        if (matches.Length == 0 && allowNamedFallback) throw NamedSelectionUnavailable();
        if (matches.Length != 1) throw SelectionUnsupported();
        var list = matches[0];
        // Taking 33 tabs is enough to detect lists with more than 32.
        var elementTabs = list.Elements("tab").Take(33).ToArray();
        // Tab is zero-based. Example: with three tabs, tab 2 selects the third and tab 3 is
        // rejected. A list without tabs accepts only tab 0, and a list with tabs must not also
        // hold a direct query.
        if (tab < 0 || elementTabs.Length > 32
            || (elementTabs.Length == 0 && tab != 0)
            || (elementTabs.Length > 0 && (tab >= elementTabs.Length
                || list.Elements("query").Any())))
            throw SelectionUnsupported();
        var active = elementTabs.Length == 0 ? list : elementTabs[tab];
        if (active.Elements("query").Count() != 1) throw SelectionUnsupported();
        var query = active.Element("query")!;
        // The where attribute is matched case-insensitively, so WHERE or Where count too. Two such
        // attributes make the query ambiguous.
        var predicates = query.Attributes().Where(attribute =>
            attribute.Name.Namespace == XNamespace.None &&
            attribute.Name.LocalName.Equals("where", StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
        var predicate = predicates.FirstOrDefault();
        var predicateDiagnostic = predicate == null ? null : XmlDiagnosticContext.Describe(
            predicate, selectionModule, null, (string?)active.Attribute("name"),
            (string?)active.Attribute("caption") ?? resolved.List,
            (string?)query.Attribute("table"));
        // The diagnostic scope is bound before the throw so the error points at the offending
        // attribute.
        if (predicates.Length > 1)
        {
            using var scope = XmlDiagnosticContext.Bind(predicateDiagnostic!);
            throw NavigationPredicate.Unsupported(
                "Podano więcej niż jeden atrybut where w tym samym zapytaniu.");
        }
        var attachmentDelete = SourceSelectionAttachmentDelete.Supported(active, query);
        var flatRead = SourceFlatNavigation.Requested(query.Attributes()
            .ToDictionary(a => a.Name.LocalName, a => a.Value));
        // A raw <query sql> is refused here as on every other source read path.
        var unsupported = query.Attributes().FirstOrDefault(a => a.Name.LocalName == "sql");
        if (unsupported != null)
            throw SelectionUnsupported(
                "Nieobsługiwany atrybut query/" + unsupported.Name.LocalName +
                "; lista " + resolved.List + ", tabela " + resolved.Table + ".");
        var queryTable = (string?)query.Attribute("table") ?? "";
        // Without tabs the query must read the resolved table; tab queries may name other tables,
        // limited only by AllowedTables.
        if (!FormCatalog.ValidIdentifier(queryTable) ||
            (queryTable != resolved.Table && elementTabs.Length == 0))
            throw SelectionUnsupported();
        if (resolved.AllowedTables is { } allowed && !allowed.Contains(queryTable))
            throw SelectionUnsupported("Ta akcja nie przyjmuje rekordów z tabeli " +
                queryTable + ".");
        // Hex SHA-256 of the whole module config. A non-empty expected fingerprint that differs
        // yields 409, which asks the user to bind the list again.
        var fingerprint = Convert.ToHexString(SHA256.HashData(definitionBytes!));
        if (resolved.TargetFingerprint.Length != 0 && fingerprint != resolved.TargetFingerprint)
            throw new ApiException(409, "form_selection_changed",
                "Definicja listy zmieniła się. Kliknij Powiąż ponownie.");
        var sql = new XElement(query);
        // The predicate is moved to a lowercase where attribute on the copy, so later steps see a
        // single spelling.
        if (predicate != null && predicate.Name != "where")
        {
            sql.Attribute(predicate.Name)!.Remove();
            sql.SetAttributeValue("where", predicate.Value);
        }
        // Example: where "a=1" becomes "(a=1) AND deleted_time IS NULL"; an empty or blank where
        // becomes just "deleted_time IS NULL".
        if (attachmentDelete)
        {
            var current = (string?)sql.Attribute("where") ?? "";
            sql.SetAttributeValue("where", (current.Trim().Length == 0 ? "" : "(" + current + ") AND ") +
                "deleted_time IS NULL");
        }
        // The caller's filter is ANDed in last with both sides in parentheses, so OR inside either
        // side cannot widen the result.
        if (resolved.Where.Length > 0)
        {
            var current = (string?)sql.Attribute("where") ?? "";
            sql.SetAttributeValue("where", current.Trim().Length > 0
                ? "(" + current + ") AND (" + resolved.Where + ")"
                : resolved.Where);
        }
        // Marks the selection as a report row whenever the query or any field uses an attribute
        // checked here, such as fieldid, leftjoin, getfields, field sql, czk, a show value other
        // than false or an if-prefixed attribute.
        var reportRow = query.Attribute("fieldid") != null
            || query.Attributes().Any(a => a.Name.LocalName.Contains("leftjoin", StringComparison.Ordinal))
            || query.Attribute("fieldoddzial") != null || query.Attribute("tableoddzial") != null
            || query.Attribute("pominoddzialy") != null
            || active.Elements("field").Any(f =>
                f.Attribute("sql") != null || (string?)f.Attribute("czk") == "true"
                || SourceChildLookupPlans.Needed((string?)f.Attribute("name") ?? "",
                    SourceFieldPicker.Editor(f))
                || (!string.IsNullOrEmpty((string?)f.Attribute("show"))
                    && (string?)f.Attribute("show") != "false")
                || f.Attributes().Any(a => a.Name.LocalName.StartsWith("if", StringComparison.Ordinal)))
            || !string.IsNullOrEmpty((string?)query.Attribute("getfields"));
        // Tab indexes are one-based for display. Labels use the caller's list name, not the
        // resolved one, and a tab is enabled only if it holds exactly one query.
        var tabs = elementTabs.Select((element, index) => new FormSelectionTab(
            index + 1, selection.List.Length == 0
                ? selection.Caption : selection.List + ": " + ((string?)element.Attribute("name") ?? "(" + (index + 1) + ")"),
            element.Elements("query").Count() == 1)).ToArray();
        // Conditions from the list, the active element and the query are merged without
        // duplicates. The tab name stays empty when the list has no tabs.
        return new SelectionDefinition(fastForeign, selectionModule, new XElement(active),
            sql, fingerprint, [.. SourceFieldPicker.Conditions(list)
                .Concat(SourceFieldPicker.Conditions(active)).Concat(SourceFieldPicker.Conditions(query)).Distinct()],
            elementTabs.Length == 0 ? "" : (string?)active.Attribute("name") ?? "", reportRow, tabs, tab)
        { PredicateSource = predicateDiagnostic };
    }

    public async Task<FormSelectionPage> SelectionAsync(
        string module, string key, string id, FormSelectionRequest request,
        CancellationToken ct)
    {
        // The search must be present and at most 200 characters, and the offset must lie in 0 to
        // 5000; anything else is rejected with 400 before any session or database work.
        if (request.Search == null || request.Search.Length > 200 ||
            request.Offset < 0 || request.Offset > 5000)
            throw new ApiException(400, "form_selection_page",
                "Niepoprawne wyszukiwanie lub strona wyboru.");
        ValidateId(id, true);
        var license = await RequireLicense(ct);
        var status = await _database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(status, module, key, id);
        // The lease is held until the page is returned, so the session stays acquired while the
        // query runs.
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        RequireProgramAccess(lease.Plan.Form, license);
        var selection = _selections.Inspect(request.Token, lease);
        var target = SelectionTarget(selection, license, request.Tab);
        // Errors raised while querying the page are attributed to the list's where attribute.
        using var xml = XmlDiagnosticContext.Bind(target.PredicateSource);
        var page = await _database.QueryAsync<FormSelectionPage>((c, tx, info, token) =>
            SelectionPageAsync(c, tx, info, request, license, lease, selection, target, token), ct);
        // Tab, fingerprint and label-sheet data come from the resolved target, not from the page
        // query.
        return page with
        {
            Tabs = target.Tabs,
            ActiveTab = target.Tab,
            Fingerprint = target.Fingerprint,
            LabelSheet = SelectionLabelAction(target) is not null
        };
    }

}
