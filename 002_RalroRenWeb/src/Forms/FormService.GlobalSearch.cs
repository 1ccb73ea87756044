/*
 * Global search windows are kept in memory, each under a random 32-character hex token and tied to
 * the session's source thread scope, with a sliding expiry. Searches store their result rows in
 * the window under fresh random ids. A per-window revision counter makes slower, older searches or
 * opens fail with 409 instead of overwriting newer state. Opening a result re-runs the stored
 * query limited to that row, then the globalsearch.pas "goToEvent" routine fills the host with an
 * open command, which gets an open token. Closing runs the "Close" routine, which must set Hide.
 * The rest covers import schemes, dedicated-import inspection, implicit after-add hooks and
 * advance-invoice hook matching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Refused outright when "LanRemoteSession" is set. The owner is read before the lock so that
    /// no await happens while holding it.
    /// </summary>
    internal async Task<GlobalSearchWindow> OpenGlobalSearchAsync(CancellationToken ct)
    {
        if (_configuration.GetValue<bool>("LanRemoteSession")) throw GlobalSearchExpired();
        await RequireLicense(ct);
        var owner = SearchOwner(await _database.GetStatusAsync(ct));
        var token = Guid.NewGuid().ToString("N");
        lock (_globalSearchGate)
        {
            var now = DateTimeOffset.UtcNow;
            // Windows of any other owner are dropped along with expired ones, so the limit of 12
            // only counts the current owner's live windows; a 13th open returns 429.
            foreach (var expired in _globalSearch.Where(entry => entry.Value.Expires <= now || entry.Value.Owner != owner).ToArray())
                _globalSearch.Remove(expired.Key);
            if (_globalSearch.Count >= 12) throw new ApiException(429, "global_search_windows", "Zamknij inne okno wyszukiwania.");
            _globalSearch.Add(token, new SearchWindow(owner, now + SearchLifetime));
        }
        return new GlobalSearchWindow(token);
    }

    /// <summary>
    /// The query is trimmed first, so "  ab " has length 2 and is rejected.
    /// </summary>
    internal async Task<GlobalSearchHits> SearchGlobalAsync(GlobalSearchRequest request, CancellationToken ct)
    {
        var query = request.Query?.Trim() ?? "";
        if (query.Length is < 3 or > 100 || query.Any(char.IsControl))
            throw new ApiException(400, "global_search_text", "Wpisz od 3 do 100 znaków wyszukiwania.");
        var owner = SearchOwner(await _database.GetStatusAsync(ct));
        int revision;
        SearchWindow window;
        lock (_globalSearchGate)
        {
            window = RequireSearchWindow(request.Token, owner);
            // Bumping the revision and emptying the rows before the slow database call makes all
            // earlier result ids stale at once. If search A takes revision 1 and search B takes
            // revision 2, A later sees 2 ≠ 1 and throws rather than storing its older rows.
            revision = ++window.Revision;
            window.Rows = new Dictionary<string, GlobalSearchRow>();
        }
        var license = await RequireLicense(ct);
        var batch = await _database.SearchGlobalRecordsAsync(
            owner,
            query,
            (source, variant) => ResolveGlobalSearchForm(source, variant, license),
            ct);
        // Keys are new Guids in "N" format, which is 32 hex characters. That length is what the
        // result check in OpenGlobalSearchResultAsync expects, and the ids carry nothing of the
        // record itself.
        var rows = batch.Rows.ToDictionary(_ => Guid.NewGuid().ToString("N"), StringComparer.Ordinal);
        var status = await _database.GetStatusAsync(ct);
        // The session is read again after the awaits: if the owner changed during the search, the
        // results are discarded.
        if (SearchOwner(status) != owner) throw GlobalSearchExpired();
        lock (_globalSearchGate)
        {
            var current = RequireSearchWindow(request.Token, owner);
            if (current.Revision != revision) throw GlobalSearchExpired();
            current.Query = query;
            current.Rows = rows;
        }
        return new GlobalSearchHits(rows
            .Select(entry => new GlobalSearchHit(
                entry.Key,
                entry.Value.Source.Caption,
                entry.Value.Title,
                entry.Value.Detail,
                entry.Value.Date))
            .ToArray(), batch.Truncated);
    }

    /// <summary>
    /// The stored row is only a claim. The query saved with the window is run again with expected:
    /// row, and anything other than exactly one row back means the record no longer matches (404).
    /// The hook must then set host.Open. The revision is checked again at the end so that a newer
    /// search started meanwhile makes this open fail.
    /// </summary>
    internal async Task<FormOpenCommand> OpenGlobalSearchResultAsync(
        GlobalSearchResultRequest request, CancellationToken ct)
    {
        var status = await _database.GetStatusAsync(ct);
        var owner = SearchOwner(status);
        GlobalSearchRow row;
        string query;
        int revision;
        lock (_globalSearchGate)
        {
            var window = RequireSearchWindow(request.Token, owner);
            // Same 32-character rule as the keys made in SearchGlobalAsync; an unknown id is
            // reported as an expired window, not as a missing result.
            if (request.Result is null || request.Result.Length != 32
                || !window.Rows.TryGetValue(request.Result, out row!))
                throw GlobalSearchExpired();
            query = window.Query;
            revision = window.Revision;
        }
        var license = await RequireLicense(ct);
        var batch = await _database.SearchGlobalRecordsAsync(owner, query,
            (source, variant) => ResolveGlobalSearchForm(source, variant, license), ct, expected: row);
        if (batch.Rows.Count != 1) throw new ApiException(404, "global_search_result_missing",
            "Wynik nie jest już dostępny. Wyszukaj ponownie.");
        var host = new GlobalSearchHost(row);
        // The "default" variant is passed to the script as an empty string; other variants are
        // passed unchanged.
        RunGlobalSearchHook("goToEvent", host, ct,
            row.Form.Table, row.Form.Variant == "default" ? "" : row.Form.Variant, row.Id);
        var command = host.Open;
        if (command is null || SearchOwner(await _database.GetStatusAsync(ct)) != owner) throw GlobalSearchExpired();
        lock (_globalSearchGate)
        {
            if (RequireSearchWindow(request.Token, owner).Revision != revision) throw GlobalSearchExpired();
            // The scope uses the status captured at the start of the call, after the later owner
            // check confirmed the session is unchanged.
            var scope = FormSessionScope.From(status, command.Module, command.FormKey, command.RecordId);
            return command with { OpenToken = _sourceOpens.Issue(scope, command, new Dictionary<string, string>()) };
        }
    }

    internal async Task CloseGlobalSearchAsync(GlobalSearchWindow request, CancellationToken ct)
    {
        var owner = SearchOwner(await _database.GetStatusAsync(ct));
        // Validating here also extends the window's expiry before the hook runs.
        lock (_globalSearchGate) RequireSearchWindow(request.Token, owner);
        var host = new GlobalSearchHost(null);
        RunGlobalSearchHook("Close", host, ct);
        // If the script does not set Hide, the window stays registered and the caller gets 409.
        if (!host.Hide || SearchOwner(await _database.GetStatusAsync(ct)) != owner) throw GlobalSearchExpired();
        lock (_globalSearchGate)
        {
            // Checked again because the hook ran outside the lock and the window may have expired
            // or been removed meanwhile.
            RequireSearchWindow(request.Token, owner);
            _globalSearch.Remove(request.Token);
        }
    }

    /// <summary>
    /// A candidate form must be visible and allowed by ProgramAllows. The module check through
    /// _programs only applies when a license is present, and it passes when _programs is null.
    /// </summary>
    private XmlForm ResolveGlobalSearchForm(GlobalSearchTable source, string variant, LicenseStatus? license) => _catalog.ResolveTableForm(
        source.Table, variant, source.Module, form => !form.Hidden
            && ProgramAllows(form.Module, form.Table, license)
            && (license is null || (_programs?.AllowsModule(form.Module, license, true) ?? true)));

    /// <summary>
    /// The script is prepared again on every call, with only the requested routine exposed as a
    /// hook. The host object is how the routine reports back (Open or Hide).
    /// </summary>
    private void RunGlobalSearchHook(string routine, GlobalSearchHost host, CancellationToken ct, params string[] arguments)
    {
        var script = _pascal.WithHostCapabilities(GlobalSearchHost.Capabilities)
            .Prepare(_catalog.ResolveScript("00_system", "globalsearch.pas"), [routine]).ForHooks([routine]);
        var context = new PascalExecutionContext(new Dictionary<string, string>(), "0", "", "GlobalSearch")
        {
            Host = host, Cancellation = ct
        };
        script.Execute(routine, context, arguments);
    }

    /// <summary>
    /// Callers hold _globalSearchGate because this mutates the window. A null token, a wrong
    /// length, an unknown token, another owner or expiry all give the same 409. On success the
    /// expiry slides forward by SearchLifetime from now.
    /// </summary>
    private SearchWindow RequireSearchWindow(string token, string owner)
    {
        var now = DateTimeOffset.UtcNow;
        if (token is null || token.Length != 32 || !_globalSearch.TryGetValue(token, out var window)
            || window.Owner != owner || window.Expires <= now) throw GlobalSearchExpired();
        window.Expires = now + SearchLifetime;
        return window;
    }

    private static string SearchOwner(DatabaseStatus status)
    {
        var owner = status.SourceThreadScope;
        // Sessions with branch-limited navigation cannot use global search at all.
        if (owner is null || status.ApplicationSession?.BranchLimitedNavigation == true) throw GlobalSearchExpired();
        return owner;
    }

    private static ApiException GlobalSearchExpired() => new(409, "global_search_window",
        "Okno wyszukiwania wygasło lub bieżąca sesja nie udostępnia tej funkcji.");

    /// <summary>
    /// Returns no scripts for record id "0", non-native plans, read-only forms, or when the save
    /// button is unavailable. Otherwise each plan script is narrowed to the ImplicitAfterAdd hook,
    /// and only scripts that define it are kept.
    /// </summary>
    private static FormPreparedScript[] ImplicitAfterAddScripts(FormSessions.Lease lease, PascalExecutionContext context)
        => lease.Scope.RecordId == "0" || !lease.Plan.NativeHost || IsReadOnlyForm(context)
            || !SaveButtonAvailable(lease.Plan, context, false) ? [] : lease.Plan.Scripts
            .Select(script => new FormPreparedScript(script.Name, script.Script.ForHooks([ImplicitAfterAdd])))
            .Where(script => script.Script.HookSignatures.ContainsKey(ImplicitAfterAdd))
            .ToArray();

    private void RunImplicitAfterAdd(FormSessions.Lease lease, PascalExecutionContext parent,
        IReadOnlyList<FormPreparedScript> scripts, string table, string childId, string type, System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction transaction, ConnectionInfo info, LicenseStatus? license,
        List<HookRun> runs, CancellationToken ct)
    {
        // With no scripts, nothing is attached and the parent host is left untouched.
        if (scripts.Count == 0) return;
        var childHost = AttachNativeHost(lease.Plan, parent, connection, transaction, info,
            lease.Scope.RecordId, ct, license);
        var nativeDatabase = NativeDatabase(parent);
        // Any SQL write attempted through the native database during these hooks throws 422
        // instead of running.
        nativeDatabase.RestrictWrites(_ => throw new ApiException(422, "child_afteradd_parent_write",
            "fonafteradd może zmienić kontrolki rodzica. Zapis SQL wymaga adaptera dla tego powiązania. Wycofano dodawanie pozycji."));
        // The wrapper is only in place for the loop; the finally block leaves childHost as the
        // parent's host, not the host it had on entry.
        parent.Host = new WdbAfterAddHost(childHost, nativeDatabase, false, false, null, "onafteradd");
        try
        {
            foreach (var prepared in scripts)
            {
            var signature = prepared.Script.HookSignatures[ImplicitAfterAdd];
            // The hook must take exactly three by-value string parameters (type name compared
            // case-insensitively), in the order table, ID, type.
            if (signature.Parameters.Count != 3 || signature.Parameters.Any(parameter
                => parameter.ByReference || !parameter.Type.Equals("string", StringComparison.OrdinalIgnoreCase)))
                throw new ApiException(422, "child_afteradd_signature", "fonafteradd wymaga trzech argumentów tekstowych: tabela, ID, typ.");
            if (!prepared.Script.Analysis.IsSupported)
                throw new ApiException(422, "child_afteradd_source", $"Nie można przygotować fonafteradd w {prepared.Name}.",
                    new PascalRuntimeException(prepared.Script.Analysis.Diagnostics));
            // Recording the message count lets a rejection report only the messages this script
            // added.
            var first = parent.Messages.Count;
            var result = prepared.Script.Execute(ImplicitAfterAdd, parent, table, childId, type);
            runs.Add(new(ImplicitAfterAdd, prepared.Name, result.Result));
            RequireCompletedNativeDatabase(parent);
            // Only a result of "false" (any case) blocks the item; any other result value lets the
            // next script run.
            if (result.Result.Equals("false", StringComparison.OrdinalIgnoreCase))
                throw ApiUserMessages.HookRejected(parent.Messages.Skip(first), "fonafteradd zablokowała zapis pozycji.");
            }
            // Validation runs once, after all scripts, so a later script can correct what an
            // earlier one changed.
            lease.Plan.ValidateFields(parent);
            FormSessions.ValidateState(parent);
        }
        finally { parent.Host = childHost; }
    }

    /// <summary>
    /// Builds a private configuration that points FormDataTemplateStore at ImportSchemesPath, or at
    /// a local import-schemes.json when that setting is absent.
    /// </summary>
    private FormDataTemplateStore ImportSchemeStore()
    {
        var configuration = new Microsoft.Extensions.Configuration.ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["FormDataTemplatesPath"] = _configuration["ImportSchemesPath"] ?? ProductIdentity.LocalPath("import-schemes.json")
        }).Build();
        return new FormDataTemplateStore(configuration);
    }

    public async Task<object> ImportSchemeAsync(ImportSchemeMutation request, CancellationToken ct)
    {
        var license = await RequireLicense(ct);
        await RequireImportAccessAsync(license, ct);
        if (request.Scope is null) throw new ApiException(400, "import_scope", "Brak sesji kreatora.");
        // For a legacy scheme only deletion is possible. The id is passed without its "legacy:"
        // prefix, and a missing revision becomes an empty string.
        if (request.Id?.StartsWith("legacy:", StringComparison.Ordinal) == true)
        {
            if (!request.Delete) throw new ApiException(422, "import_scheme_legacy", "Starszy schemat można zapisać jako nowy schemat po sprawdzeniu mapowania.");
            await _database.DeleteLegacyImportSchemeAsync(request.Scope, request.Id["legacy:".Length..], request.Revision ?? "",
                _configuration, ct);
            return new { ok = true };
        }
        if (!request.Delete)
        {
            if (request.Settings is null) throw new ApiException(400, "import_scheme_values", "Wybierz mapowanie pól.");
            ImportWizardSchemes.Validate(request.Settings);
        }
        // Settings are validated only for saves; on delete they may be null and are passed through
        // as-is. The store is scoped by connection info and the wizard user's id, and a null
        // result from SaveAsync is answered with { ok = true }.
        return await _database.ImportWizardOperationAsync(request.Scope, async (connection, transaction, info, scope, token) =>
        {
            var saved = await ImportSchemeStore().SaveAsync(ImportWizardSchemes.Scope(info, scope.UserId),
                request.Id, request.Revision, request.Name, request.Settings!, request.Delete, token);
            return (object?)(saved is null ? new { ok = true }
                : new ImportWizardScheme(saved.Id, saved.Name, saved.Revision, saved.Values));
        }, ct);
    }

    /// <summary>
    /// Inspects an importer without running it: every path either throws or returns canRun = false.
    /// A fingerprint mismatch (409) means the catalog entry changed since the client read it.
    /// SingleOrDefault throws if two definitions share the same id.
    /// </summary>
    public async Task<object> PrepareDedicatedImportAsync(DedicatedImportRequest request, CancellationToken ct)
    {
        var license = await RequireLicense(ct);
        await RequireImportAccessAsync(license, ct);
        var definition = SourceImportCatalog.Read(_configuration).SingleOrDefault(d => d.Id == request.Id)
            ?? throw new ApiException(404, "import_definition", "Brak wybranego importera w modules/imports.");
        if (definition.Fingerprint != request.Fingerprint)
            throw new ApiException(409, "import_source_changed", $"Zmieniono {definition.XmlFile}. Otwórz katalog ponownie.");
        return await _database.ImportWizardOperationAsync<object>(request.Scope, async (connection, transaction, info, scope, token) =>
        {
            var context = await _database.GetNavigationPermissionContextAsync(connection, transaction, info,
                token, definition.Conditions, definition.Table);
            // Navigation conditions are enforced only when a license is present.
            if (license is not null)
            {
                var rejection = NavigationConditions.Rejection(definition.Conditions, license, context);
                if (rejection is not null) throw new ApiException(403, "import_condition", $"{rejection} XML: {definition.XmlFile}");
            }
            // Definitions already flagged with these statuses return their stored detail without
            // preparing the script.
            if (definition.Status is "source-error" or "source-missing" or "condition-review-required")
                return new { canRun = false, message = definition.Detail + " XML: " + definition.XmlFile, definition };
            await _database.RequireTableAllowedAsync(definition.Table, token, true);
            var script = _pascal.WithHostCapabilities(NavigationPascalHost.Capabilities)
                .Prepare(_catalog.ResolveScript("imports", definition.Script), ["frun"]);
            var signature = script.ForHooks(["frun"]).HookSignatures.GetValueOrDefault("frun");
            // Analysis diagnostics and host requirements for frun are merged, with duplicates
            // removed.
            var diagnostics = script.Analysis.Diagnostics.Concat(script.InspectHostRequirements(["frun"])).Distinct().ToArray();
            var requirements = script.InspectNativeCalls(["frun"]);
            // The explanation is chosen in priority order: missing frun, then diagnostics, then a
            // ready note. With six diagnostics, only the first four messages are joined with
            // spaces.
            var explanation = signature is null ? "Nie znaleziono frun w pliku ani jego uses."
                : diagnostics.Length > 0 ? string.Join(" ", diagnostics.Take(4).Select(diagnostic => diagnostic.Message))
                : "Funkcja frun istnieje. Importer wymaga adaptera wyboru pliku i transakcyjnego zapisu swoich tabel; nie uruchomiono zapisu.";
            return new
            {
                canRun = false,
                message = $"{definition.Caption}: {explanation} XML: {definition.XmlFile} Pascal: {definition.Script}",
                definition,
                signature,
                diagnostics,
                requirements
            };
        }, ct);
    }

    private static bool AdvanceIssueHook(XmlForm form, FormPreparedScript script, string hook)
    {
        // Only two forms have an expected hook. For dk_faktury/04_faktury/idsprzedazowa it is
        // fWystawKolejnaZaliczke, and for dk_zamowienia/05_zamowienia in any variant it is
        // utworzDokumentFakturaZaliczka. Every other form gets an empty string.
        var expected = (form.Table, form.Module, form.Variant) switch
        {
            ("dk_faktury", "04_faktury", "idsprzedazowa") => "fWystawKolejnaZaliczke",
            ("dk_zamowienia", "05_zamowienia", _) => "utworzDokumentFakturaZaliczka",
            _ => ""
        };
        // The invoice form also accepts the three final and proforma hooks. The script file name
        // must be "<table>.pas", and the hook's unit name must equal the table exactly. For
        // example, hook "UTWORZDOKUMENTFAKTURAZALICZKA" in "x/dk_zamowienia.pas" passes if its
        // unit is dk_zamowienia.
        return (hook.Equals(expected, StringComparison.OrdinalIgnoreCase)
                || expected == "fWystawKolejnaZaliczke"
                    && new[] { "fWystawKoncowa", "fWystawKolejnaZaliczkeProforma", "fWystawKoncowaProforma" }
                        .Contains(hook, StringComparer.OrdinalIgnoreCase))
            && Path.GetFileName(script.Name).Equals($"{form.Table}.pas", StringComparison.OrdinalIgnoreCase)
            && script.Script.HookSignatures.TryGetValue(hook, out var signature) && signature.UnitName == form.Table;
    }
}
