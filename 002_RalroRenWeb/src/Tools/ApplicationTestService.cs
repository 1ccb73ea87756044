/*
 * Runs and reports a developer-only audit of the selected program's Pascal sources, XML forms,
 * context-menu actions and native adapter functions. Start, Retry and RefreshCatalog reset shared
 * state under one lock and launch a single long-running worker, either Run or RefreshInventory.
 * Status, Cancel and the issue methods read snapshots of the same item list under that lock. Run
 * first queues every declaration, then prepares each source and either records why a routine
 * cannot run or executes it on synthetic or scenario arguments, replacing queued entries as
 * results arrive. Each worker ends in SaveReport, which writes latest.json and CSV files that
 * RestoreReport reads back on construction or after a program switch.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Programs;
namespace RalroRen.Web.Tools;

/// <summary>
/// Holds at most one active run. Most mutable fields below are read and written inside lock(_gate),
/// because the worker thread and request threads share them.
/// </summary>
public sealed class ApplicationTestService : IDisposable
{
    private static readonly string IssueEngine = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(typeof(ApplicationTestService).Assembly.Location)));
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The same options are used to
    /// write and to restore latest.json, so a saved report reads back with the same property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Check-date filters compare calendar days in this zone. An item checked at 23:30 UTC on a
    /// winter day, when the offset is UTC+1, counts as the next day.
    /// </summary>
    private static readonly TimeZoneInfo Warsaw = TimeZoneInfo.FindSystemTimeZoneById("Europe/Warsaw");
    /// <summary>
    /// Catalog hash from CatalogVersion. Add stamps it onto every item, and it is null after a
    /// program switch resets state.
    /// </summary>
    private string? _catalogVersion;
    /// <summary>
    /// Counts from the last catalog refresh. Begin clears them, so they describe only a refresh
    /// result.
    /// </summary>
    private ApplicationCatalogUpdate? _catalogUpdate;
    private readonly DeveloperAccess _access;
    private readonly IConfiguration _configuration;
    private readonly ErrorJournal _errors;
    /// <summary>
    /// Absolute, case-insensitively distinct source roots. Relative(), the issue store and the
    /// runtimes all resolve paths against this list.
    /// </summary>
    private readonly string[] _roots;
    private readonly FormCatalog _catalog;
    private readonly LocalDesktopPreferences? _desktop;
    /// <summary>
    /// Either "test" or "refresh". SaveReport and RefreshIssues treat only a completed "test" as an
    /// executed run.
    /// </summary>
    private string _operation = "test";
    private readonly object _gate = new();
    private readonly ApplicationIssueStore _issueStore;
    /// <summary>
    /// Set only by a final SaveReport of a completed "test" operation. RefreshIssues needs it to
    /// tell the issue store whether the current items come from a full execution.
    /// </summary>
    private bool _issueRunExecutedHere;
    /// <summary>
    /// Takes the values idle, running, completed, cancelled and failed. The worker's catch blocks
    /// and RestoreReport move it out of "running".
    /// </summary>
    private string _state = "idle";
    /// <summary>
    /// Result list, limited to 30 000 entries by Add and by the refresh merge.
    /// </summary>
    private readonly List<ApplicationFunctionTest> _items = [];
    /// <summary>
    /// Text lines for the summary, such as the binary template check or the refresh note.
    /// </summary>
    private readonly List<string> _checks = [];
    /// <summary>
    /// Keys that Add accepted during the current run. In a retry run, retried keys absent from this
    /// set become "not-found". An unfinished run clears SourceVersion on every key listed here.
    /// </summary>
    private readonly HashSet<string> _updated = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One token source per run, each created with its own timeout: one hour for a test and five
    /// minutes for a refresh.
    /// </summary>
    private CancellationTokenSource? _cancel;
    private Task? _task;
    /// <summary>
    /// Program that the loaded report belongs to. CheckAccess and RequireDeveloper compare it with
    /// the configured selection to detect a program switch.
    /// </summary>
    private string? _reportProgramId;
    /// <summary>
    /// _id is the run id and also the temp file name used by SaveReport. _report is the path to
    /// latest.json once a final save succeeds. _failure is the message shown to the user.
    /// </summary>
    private string? _id, _report, _failure;
    /// <summary>
    /// Progress counters: the number of files in scope and the number of files already recorded.
    /// </summary>
    private int _files, _processed;
    /// <summary>
    /// Keys of failed items selected for a retry. Null means a full run.
    /// </summary>
    private HashSet<string>? _retry;
    /// <summary>
    /// Builds the root list, creates the issue store over the report directory, and loads any saved
    /// report for the configured program. This runs before any request, so it takes no lock.
    /// </summary>
    public ApplicationTestService(DeveloperAccess access, IConfiguration configuration, ErrorJournal errors, FormCatalog catalog, LocalDesktopPreferences? desktop = null)
    {
        _access = access; _configuration = configuration; _errors = errors; _catalog = catalog; _desktop = desktop;
        // Merged and script roots come from the form catalog and the fallback path from
        // configuration. Blank entries are dropped before GetFullPath, which would reject an empty
        // string.
        _roots = new[] { catalog.MergedRoot, catalog.ScriptRoot, configuration["LegacyScriptFallbackPath"] }
            .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => Path.GetFullPath(x!)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        _issueStore = new(ReportDirectory, _roots);
        _reportProgramId = configuration["SelectedProgramId"];
        RestoreReport();
    }

    /// <summary>
    /// Checks developer mode first. If the selected program changed and no worker is active, it
    /// drops every in-memory result and reloads the saved report for the new program. While a
    /// worker runs, state is left alone, and that worker's CheckAccess cancels it because
    /// _reportProgramId no longer matches.
    /// </summary>
    private void RequireDeveloper()
    {
        if (!_access.Current.Enabled) throw new ApiException(403, "developer_required", "Test aplikacji wymaga trybu developera.");
        lock (_gate)
        {
            string? selected = _configuration["SelectedProgramId"];
            // Example: the report is for program A, the user selects B, and the last task has
            // finished. The fields below are reset and RestoreReport looks for a report whose
            // programId is B.
            if (_reportProgramId == selected || _task is { IsCompleted: false }) return;
            _reportProgramId = selected;
            _items.Clear(); _checks.Clear(); _updated.Clear(); _catalogVersion = _id = _report = _failure = null; _files = _processed = 0;
            _state = "idle"; _operation = "test"; _catalogUpdate = null; _retry = null; _issueRunExecutedHere = false;
            RestoreReport();
        }
    }

    /// <summary>
    /// When configuration scopes modules to a program, a test or refresh without a selected program
    /// is refused with 409 before any state changes.
    /// </summary>
    private void RequireTestProgram()
    {
        if (ProgramSelection.HasModuleScope(_configuration) && _configuration["SelectedProgramId"] is null)
            throw new ApiException(409, "program_selection_required", "Wybierz program przed testem modułów.");
    }

    /// <summary>
    /// Full run: all items are rebuilt from scratch.
    /// </summary>
    public ApplicationTestPage Start()
    {
        return Begin(null);
    }

    /// <summary>
    /// Reruns only the failed non-form items that match the filter. Other results are kept.
    /// </summary>
    public ApplicationTestPage Retry(ApplicationTestFilter filter)
    {
        return Begin(filter);
    }

    /// <summary>
    /// Paging is limited to offset ≥ 0 and 1 ≤ limit ≤ 200. The snapshot is built under the lock so
    /// the worker cannot change _items while it is filtered.
    /// </summary>
    public ApplicationTestPage Status(int offset = 0, int limit = 100, string? query = null, string? status = null, string? result = null, DateOnly? checkedFrom = null, DateOnly? checkedTo = null)
    {
        RequireDeveloper();
        Validate(new(query, status, result, checkedFrom, checkedTo));
        if (offset < 0 || limit is < 1 or > 200 || query?.Length > 150 || status?.Length > 30)
            throw new ApiException(400, "test_page", "Nieprawidłowy zakres wyników testu.");
        lock (_gate)
        {
            return Snapshot(offset, limit, query ?? "", status ?? "", result, checkedFrom, checkedTo);
        }
    }

    /// <summary>
    /// Only signals the token. The worker notices it at its next CheckAccess, so the returned
    /// snapshot can still report "running".
    /// </summary>
    public ApplicationTestPage Cancel()
    {
        RequireDeveloper();
        lock (_gate)
        {
            _cancel?.Cancel();
            return Snapshot(0, 100, "", "");
        }
    }

    /// <summary>
    /// Shared start path for Start and Retry. The order matters: filter and program checks come
    /// before the busy check, and all state is reset only after every check has passed, so a
    /// refused request leaves the previous report intact.
    /// </summary>
    private ApplicationTestPage Begin(ApplicationTestFilter? filter)
    {
        RequireDeveloper();
        lock (_gate)
        {
            Validate(filter ?? new(null, null, null, null, null));
            RequireTestProgram();
            if (WorkerBusy) throw new ApiException(409, "test_running", "Test aplikacji już trwa.");
            // The retry set holds the keys of items with Ok == false that are not forms and that
            // match the filter. An empty set is rejected so that a retry never silently becomes a
            // full-looking no-op.
            _retry = filter is null ? null : _items.Where(x => x.Kind != "form" && x.Ok == false && Matches(x, filter)).Select(Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (_retry?.Count == 0) throw new ApiException(400, "test_no_errors", "Brak błędnych pozycji pasujących do filtrów.");
            // The one-hour timeout is the same limit named in Run's cancellation message. A new id
            // also names the temp file of this run's report.
            _cancel?.Dispose(); _cancel = new(TimeSpan.FromHours(1)); _id = Guid.NewGuid().ToString("N");
            _state = "running"; _report = _failure = null; _issueRunExecutedHere = false; _operation = "test"; _catalogUpdate = null; _files = _processed = 0;
            // A full run starts from an empty list. A retry keeps the list so untouched results
            // survive.
            if (_retry is null) _items.Clear();
            _checks.Clear(); _updated.Clear();
            // The id and token are captured in locals so the worker never reads fields that a
            // later run could replace.
            var id = _id; var token = _cancel.Token;
            // LongRunning gives the worker its own thread. CancellationToken.None ensures the task
            // always starts, so Run handles cancellation itself and still reaches its finally,
            // which saves a report.
            _task = Task.Factory.StartNew(() => Run(id, token), CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
            return Snapshot(0, 100, "", "");
        }
    }
    /// <summary>
    /// Starts a catalog-only worker with a five-minute limit. Unlike Begin it keeps _items and
    /// _updated, because RefreshInventory merges new entries into the existing list.
    /// </summary>
    public ApplicationTestPage RefreshCatalog()
    {
        RequireDeveloper();
        string id;
        CancellationToken token;
        lock (_gate)
        {
            RequireTestProgram();
            if (WorkerBusy) throw new ApiException(409, "test_running", "Test lub aktualizacja katalogu już trwa.");
            _cancel?.Dispose(); _cancel = new(TimeSpan.FromMinutes(5)); _id = Guid.NewGuid().ToString("N");
            _state = "running"; _operation = "refresh"; _failure = _report = null; _catalogUpdate = null; _files = _processed = 0; _checks.Clear(); _retry = null;
            id = _id; token = _cancel.Token;
            _task = Task.Factory.StartNew(() => RefreshInventory(id, token), CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
            return Snapshot(0, 100, "", "");
        }
    }

    /// <summary>
    /// Hashes the current source tree into one version string. Directories are walked with an
    /// explicit stack and a visited set. Each relevant file is hashed by content, and the sorted
    /// map makes the result independent of enumeration order. Any change in file content, engine
    /// binary, scope setting or selected program yields a different version.
    /// </summary>
    private string CatalogVersion(CancellationToken token)
    {
        var inventory = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var stack = SourceDirectories(); var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (stack.TryPop(out var directory))
        {
            CheckAccess(token);
            if (!visited.Add(directory)) continue;
            // Linked directories raise an error instead of being followed, so the walk stays
            // inside the configured roots.
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Katalog źródeł nie może być dowiązaniem.");
            foreach (var child in Directory.EnumerateDirectories(directory)) stack.Push(child);
            foreach (var file in Directory.EnumerateFiles(directory))
            {
                var extension = Path.GetExtension(file).ToLowerInvariant();
                if (extension is not (".pas" or ".mts" or ".xml" or ".mtl" or ".inc")) continue;
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("Źródło nie może być dowiązaniem.");
                // ".mts" files are keyed under the ".pas" name and ".mtl" files under the ".xml"
                // name, so a pair of such files contributes one entry.
                var source = extension == ".mts" ? Path.ChangeExtension(file, ".pas") : extension == ".mtl" ? Path.ChangeExtension(file, ".xml") : file;
                if (!inventory.ContainsKey(source)) inventory[source] = Convert.ToHexString(SHA256.HashData(ModuleFiles.ReadBytes(source, 50_000_000)));
                // More than 20 000 entries aborts the hash, and with it the whole refresh or run.
                if (inventory.Count > 20000) throw new IOException("Przekroczono limit źródeł katalogu. Nie opublikowano niepełnej aktualizacji.");
            }
        }
        inventory["@engine"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(typeof(ApplicationTestService).Assembly.Location)));
        inventory["@scope"] = _configuration["ApplicationTestMinimumSource"] ?? "";
        string? runProgram = _configuration["SelectedProgramId"];
        if (runProgram is not null) inventory["@program"] = runProgram;
        // Canonical text is one "key|hash" line per entry, joined with '\n', so the same tree
        // always produces identical bytes.
        var canonical = string.Join('\n', inventory.Select(e => e.Key + "|" + e.Value));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    /// <summary>
    /// True only for a context-required action with no Pascal signature whose handler is one of the
    /// five listed names and which calls that same handler with zero arguments.
    /// </summary>
    private static bool NativeContextEntry(SourceContextActionCheck action) =>
        action.Status == "context-required" && action.Signature is null &&
        (action.Handler.Equals("ImportujKursy", StringComparison.OrdinalIgnoreCase) ||
         action.Handler.Equals("przeniesDoPrzygotowanych", StringComparison.OrdinalIgnoreCase) ||
         action.Handler.Equals("wyslijZalacznikiGalveno", StringComparison.OrdinalIgnoreCase) ||
         action.Handler.Equals("pobierzWszystkieZalaczniki", StringComparison.OrdinalIgnoreCase) ||
         action.Handler.Equals("wyslijWszystkieZalaczniki", StringComparison.OrdinalIgnoreCase)) &&
        action.Calls.Any(c => c.Name.Equals(action.Handler, StringComparison.OrdinalIgnoreCase) && c.ArgumentCount == 0);

    /// <summary>
    /// The label is chosen in this order: native entry, XML update, declared parameters, then a
    /// placeholder. For example, parameters a: Integer and b: String give "(a: Integer; b:
    /// String)".
    /// </summary>
    internal static string ContextActionSignature(SourceContextActionCheck action) =>
        NativeContextEntry(action) ? "Funkcja natywna EXE ()" :
        action.Handler == "[XML UPDATE]" ? "SQL XML / zaznaczone rekordy" :
        action.Signature is { } signature ? "(" + string.Join("; ", signature.Parameters.Select(p => p.Name + ": " + p.Type)) + ")" : "Podpis wymaga analizy";

    /// <summary>
    /// Lazy iterator over audited context-menu actions. inspect=false, used during refresh, records
    /// only the XML binding. inspect=true, used by Run, reports that the entry function and list
    /// host were inspected. CheckAccess runs once per yielded item.
    /// </summary>
    private IEnumerable<ApplicationFunctionTest> CatalogContextActions(CancellationToken token, bool inspect)
    {
        var modules = new NavigationCatalog(_configuration);
        var runtime = new ModuleStartupRuntime(_configuration, new(new() { ModuleRoots = _roots }));
        foreach (var action in SourceContextActionAudit.Scan(modules, runtime, inspect, token))
        {
            CheckAccess(token);
            // The binding is disposed when the loop advances to the next action, so it covers only
            // the work done for this action.
            using var xmlBinding = XmlDiagnosticContext.Bind(action.XmlSource);
            var label = $"{action.Module}/{action.Menu}/{action.Item}/{action.Key} → {action.Handler}";
            var signature = ApplicationTestService.ContextActionSignature(action);
            // Source errors are journaled under a label built from module, menu, item, key and
            // handler, and the returned id links the row to the error journal.
            string? errorId = action.Status == "source-error" && action.Diagnostics.Count > 0
                ? _errors.RecordPascalDiagnosticsOnce("developer-test/context-menu/" + label, action.Diagnostics).Id
                : null;
            yield return new ApplicationFunctionTest(
                action.Source, label, action.SourceLine,
                signature,
                action.Status,
                inspect ? $"Opcja prawego przycisku: {action.Caption}" + (ApplicationTestService.NativeContextEntry(action) ? ". Rozpoznano funkcję natywną EXE; nie wymaga deklaracji Pascal. Wykonanie wymaga zalogowanego hosta i danych testowych." : action.Handler == "[XML UPDATE]" ? ". Odczytano polecenie SQL z XML; nie wykonano go. Wymaga scenariusza na danych testowych." : ". Zbadano funkcję wejściową i host listy; nie wykonano SQL ani akcji. Poprawna deklaracja wymaga odrębnego scenariusza na danych testowych.") : $"Opcja prawego przycisku: {action.Caption}. Wykryto powiązanie XML z funkcją listy; użyj Start.",
                0, 0, action.Diagnostics,
                action.Calls.Select(c => $"{c.Name}({c.ArgumentCount})").Distinct().Order().ToArray(),
                errorId) { Kind = "context-action", SourceVersion = _catalogVersion, XmlSource = action.XmlSource, DefinitionSource = action.Signature?.SourcePath is { } p ? Relative(p) : null };
        }
    }

    /// <summary>
    /// Lists each XML form as a context-required item without opening it. A module whose forms
    /// cannot be read yields one catalog-error item carrying the journal receipt id. Cancellation
    /// is not caught and passes through.
    /// </summary>
    private IReadOnlyList<ApplicationFunctionTest> CatalogForms(CancellationToken token)
    {
        var items = new List<ApplicationFunctionTest>();
        foreach (var module in _catalog.Modules())
        {
            CheckAccess(token);
            var catalogSource = module.Name + "/config.xml";
            try
            {
                foreach (var form in _catalog.ForModule(module.Name))
                    items.Add(new(catalogSource, $"{form.Module}/{form.Key}", 0, form.Caption, "context-required",
                        "Formularz XML wykryty. Wymaga scenariusza Otwórz → Zapisz → Drukuj na osobnej bazie testowej. " + string.Join(" ", form.Warnings), 0, 0,
                        [], [], null) { Kind = "form", SourceVersion = _catalogVersion });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                var receipt = _errors.RecordException(ex, "XML", "developer-test/catalog/" + module.Name, "application_test_catalog_source");
                items.Add(new(catalogSource, module.Name + "/(katalog formularzy)", 0, "XML", "catalog-error",
                    "Nie można odczytać formularzy modułu. Uzupełnij lub popraw źródła XML/include; nie uruchamiano formularzy.", 0, 0,
                    [], [], receipt.Id) { Kind = "form", SourceVersion = _catalogVersion });
            }
        }
        return items;
    }

    /// <summary>
    /// Rebuilds the catalog without executing anything. Sources are lexed, and forms, context
    /// actions and native adapters are gathered into a local list while only the counters are
    /// touched under the lock. A second version check confirms the tree did not change during the
    /// scan, and the merge into _items happens in one final lock block. Any exception before that
    /// block leaves the previous list untouched. The finally always saves a report.
    /// </summary>
    private void RefreshInventory(string id, CancellationToken token)
    {
        try
        {
        // The version is computed after the source list, and both describe the tree as it was at
        // the start of the refresh.
        var sources = Sources(token); var version = CatalogVersion(token); _catalogVersion = version;
        var found = new List<ApplicationFunctionTest>();
        lock (_gate) _files = sources.Count;
        foreach (var path in sources)
        {
            CheckAccess(token); var relative = Relative(path);
            try
            {
                // Lexing only, with no preparation. The unit name is the token after "unit", or
                // the file name if no unit header is found.
                var tokens = PascalLexer.Read(ModuleFiles.ReadText(path, 2_000_000), path, (_, _) => []);
                var unit = Path.GetFileNameWithoutExtension(path);
                int u = tokens.FindIndex(t => t.Is("unit"));
                if (u >= 0 && u + 1 < tokens.Count) unit = tokens[u + 1].Text;
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Only the first declaration of each name in a file is kept. Forward and
                // implementation headers of the same routine therefore give one item.
                for (int i = 0; i + 1 < tokens.Count; i++)
                    if ((tokens[i].Is("function") || tokens[i].Is("procedure")) && tokens[i + 1].Kind == TokenKind.Identifier && names.Add(tokens[i + 1].Text))
                        found.Add(new(relative, unit + "." + tokens[i + 1].Text, tokens[i + 1].Line, "Podpis wymaga analizy", "needs-test", "Wykryto deklarację. Nie wykonano testu; użyj Start.", 0, 0, [], [], null) { SourceVersion = version });
                if (names.Count == 0) found.Add(new(relative, "(plik)", 0, "", "needs-test", "Plik oczekuje na analizę. Nie wykonano testu.", 0, 0, [], [], null) { SourceVersion = version });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { found.Add(new(relative, "(plik — deklaracje niedostępne)", 0, "", "catalog-error", "Nie można odczytać deklaracji. Użyj Start, aby uzyskać diagnozę źródła.", 0, 0, [], [], null) { SourceVersion = version }); }
            lock (_gate) _processed++;
        }
        found.AddRange(CatalogForms(token));
        found.AddRange(CatalogContextActions(token, false));
        found.AddRange(CatalogNativeAdapters());
        // The 30 000 limit is checked before publishing, so an oversized catalog is never partly
        // applied.
        if (found.Count > 30_000) throw new IOException("Przekroczono limit 30 000 pozycji. Nie opublikowano niepełnego katalogu.");
        // Recomputing the version catches edits made during the scan. A mismatch throws, which
        // keeps the old list.
        if (CatalogVersion(token) != version) throw new IOException("Źródła zmieniły się podczas aktualizacji katalogu. Spróbuj ponownie.");
        CheckAccess(token);
        lock (_gate)
        {
            // Checked again inside the lock so a program switch between the last check and taking
            // the lock cannot publish a catalog for the wrong program.
            CheckAccess(token);
            var previous = _items.ToDictionary(Key, StringComparer.OrdinalIgnoreCase);
            var rebuilt = new List<ApplicationFunctionTest>();
            int inserted = 0, refreshed = 0, retained = 0, removed = 0;
            // Merge rules for each distinct key. A new key, or one previously marked removed, is
            // inserted fresh. An old item with the same version is retained with its results.
            // Otherwise the new item is used, and the old status and check time are kept as
            // history. Example: an old item at version v1 during a refresh to v2 is counted as
            // refreshed.
            foreach (var item in found.DistinctBy(Key, StringComparer.OrdinalIgnoreCase))
            {
                if (!previous.Remove(Key(item), out var old) || old.Status == "removed") { rebuilt.Add(item); inserted++; continue; }
                if (old.SourceVersion == version) { rebuilt.Add(old); retained++; continue; }
                rebuilt.Add(item with { PreviousStatus = old.PreviousStatus ?? old.Status, PreviousCheckedAt = old.CheckedAt ?? old.PreviousCheckedAt, Detail = item.Detail + " Zmieniły się źródła, zależności lub wersja hosta; poprzedni wynik jest historyczny." });
                refreshed++;
            }
            // Keys no longer found are kept as "removed" with results cleared but history
            // preserved. Only those not already removed are counted.
            foreach (var old in previous.Values)
            {
                if (old.Status != "removed") removed++;
                rebuilt.Add(old with { Status = "removed", SourceVersion = version, CheckedAt = null, PreviousStatus = old.PreviousStatus ?? old.Status, PreviousCheckedAt = old.CheckedAt ?? old.PreviousCheckedAt,
                    Detail = "Pozycji nie ma w bieżącym katalogu źródeł lub programu. Zachowano historię; nie zaliczono testu.", Attempts = 0, Milliseconds = 0, Diagnostics = [], NativeCalls = [], ErrorId = null });
            }
            if (rebuilt.Count > 30_000) throw new IOException("Katalog i historia przekraczają limit 30 000 pozycji.");
            _items.Clear();
            _items.AddRange(rebuilt);
            // Counts come from the freshly found items grouped by Kind. Forms that failed to read
            // are not counted as forms.
            _catalogUpdate = new(DateTimeOffset.UtcNow, inserted, refreshed, removed, retained, found.Count(i => i.Kind == "function"), found.Count(i => i.Kind == "form" && i.Status != "catalog-error"))
            {
                ContextActions = found.Count(i => i.Kind == "context-action"),
                NativeFunctions = found.Count(i => i.Kind == "native-function")
            };
            _checks.Add("Odświeżono katalog bez wykonywania funkcji, formularzy i SQL. Zmiana źródeł/importów lub hosta wymaga ponowienia testów.");
            _state = "completed";
        }
        }
        catch (OperationCanceledException) { lock (_gate) { _state = "cancelled"; _failure = "Przerwano aktualizację. Zachowano poprzednią listę i wyniki."; } }
        catch (Exception ex) { _errors.RecordException(ex, "exe", "developer-test/refresh", "application_test_catalog_failed"); lock (_gate) { _state = "failed"; _failure = "Nie zaktualizowano katalogu. Zachowano poprzednią listę; szczegóły w errors."; } }
        finally { SaveReport(id); }
    }

    /// <summary>
    /// The configured directory, or an "application-tests" folder next to the error journal
    /// directory.
    /// </summary>
    private string ReportDirectory => Path.GetFullPath(_configuration["ApplicationTestDirectory"] ?? Path.Combine(_errors.DirectoryPath, "..", "application-tests"));
    /// <summary>
    /// Opening is allowed only on Windows, with desktop preferences available, and outside a LAN
    /// remote session.
    /// </summary>
    private bool CanOpenReportDirectory => OperatingSystem.IsWindows() && (_desktop?.Available ?? false)
        && !_configuration.GetValue<bool>("LanRemoteSession");

    /// <summary>
    /// Opens the report folder in Windows Explorer. latest.json must exist. Explorer is started by
    /// its absolute path in the Windows folder, and the directory is passed through ArgumentList as
    /// one argument, so no manual quoting is needed. The process handle is disposed at once; the
    /// call does not wait.
    /// </summary>
    internal void OpenReportDirectory()
    {
        RequireDeveloper();
        if (!CanOpenReportDirectory)
            throw new ApiException(403, "test_report_desktop", "Folder raportów można otworzyć w Meteoryt Desktop na Windows.") { IsUserNotice = true };
        var directory = ReportDirectory;
        if (!File.Exists(Path.Combine(directory, "latest.json")))
            throw new ApiException(404, "test_report_missing", "Raport lokalny jest niedostępny w folderze testów.") { IsUserNotice = true };
        var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe")) { UseShellExecute = false };
        start.ArgumentList.Add(directory);
        try { Process.Start(start)?.Dispose(); }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException)
        { throw new ApiException(422, "test_report_open", "Nie udało się otworzyć folderu raportów w Eksploratorze Windows.", ex); }
    }

    /// <summary>
    /// Busy while the task is unfinished and either still running or not yet holding a saved
    /// report. After the state becomes "completed", the worker still runs SaveReport in its
    /// finally, and Begin has cleared _report, so the service stays busy until the final report
    /// exists.
    /// </summary>
    bool WorkerBusy => _task is { IsCompleted: false } && (_state == "running" || _report is null);

    /// <summary>
    /// Every reason to stop (token, program switch, developer mode turned off) surfaces as
    /// OperationCanceledException, so the workers handle all three in their cancelled branch.
    /// </summary>
    private void CheckAccess(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (_reportProgramId != _configuration["SelectedProgramId"]) throw new OperationCanceledException("Zmieniono program podczas testu modułów.", token);
        if (!_access.Current.Enabled) throw new OperationCanceledException("Tryb developera wyłączono.", token);
    }
    /// <summary>
    /// All under the lock. In a retry, items outside the retry set are ignored. Otherwise the key
    /// is recorded in _updated, the current catalog version is stamped, and functions or context
    /// actions with a real result get CheckedAt. The 30 000 check runs before the lookup, so a full
    /// list refuses replacements too. An existing key is replaced unless the new item is only
    /// "queued".
    /// </summary>
    private void Add(ApplicationFunctionTest item)
    {
        lock (_gate) { if (_retry is not null && !_retry.Contains(Key(item))) return; _updated.Add(Key(item)); item = item with { SourceVersion = _catalogVersion }; if (item.Status is not "queued" and not "needs-test" && item.Kind is "function" or "context-action") item = item with { CheckedAt = DateTimeOffset.UtcNow }; if (_items.Count >= 30_000) throw new InvalidOperationException("Przekroczono limit 30 000 funkcji. Raport jest niepełny."); int existingIndex = _items.FindIndex(existing => Key(existing).Equals(Key(item), StringComparison.OrdinalIgnoreCase)); if (existingIndex >= 0 && item.Status != "queued") { _items[existingIndex] = item; return; } _items.Add(item); }
    }
    /// <summary>
    /// Picks the first root that is a prefix followed by a separator, so root C:\src does not match
    /// C:\src2\a.pas. Example: root C:\m with path C:\m\sub\a.pas gives "sub/a.pas". A path outside
    /// every root is reduced to its file name.
    /// </summary>
    private string Relative(string path)
    {
        var root = _roots.FirstOrDefault(r => path.StartsWith(r.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        return root is null ? Path.GetFileName(path) : Path.GetRelativePath(root, path).Replace('\\', '/');
    }
    /// <summary>
    /// Status must match exactly. "ok", "false" and "unchecked" map to Ok being true, false or
    /// null. Date bounds use the local day in the zone above, and items never checked fail any date
    /// bound. The query searches a joined text that includes the check day as yyyy-MM-dd, so typing
    /// such a day finds items checked on it.
    /// </summary>
    private static bool Matches(ApplicationFunctionTest item, ApplicationTestFilter filter)
    {
        if (!string.IsNullOrEmpty(filter.Status) && item.Status != filter.Status) return false;
        if ((filter.Result == "ok" && item.Ok != true) || (filter.Result == "false" && item.Ok != false) || (filter.Result == "unchecked" && item.Ok is not null)) return false;
        var checkedDate = item.CheckedAt is { } checkedAt ? DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(checkedAt, Warsaw).DateTime) : (DateOnly?)null;
        if (filter.CheckedFrom is { } from && (checkedDate is null || checkedDate < from)) return false;
        if (filter.CheckedTo is { } to && (checkedDate is null || checkedDate > to)) return false;
        return string.IsNullOrEmpty(filter.Query) || (item.Source + " " + item.Name + " " + item.Detail + " " + checkedDate?.ToString("yyyy-MM-dd") + " " + string.Join(' ', item.Diagnostics.Select(d => d.SourcePath + " " + d.Routine + " " + d.Code + " " + d.Message)) + " " + string.Join(' ', item.NativeCalls)).Contains(filter.Query, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Result must be blank or one of three words. A from date after a to date is rejected, while a
    /// single open bound passes because a comparison with null is false.
    /// </summary>
    private static void Validate(ApplicationTestFilter filter)
    {
        if (filter.Query?.Length > 150 || filter.Status?.Length > 30 || filter.Result is not (null or "" or "ok" or "false" or "unchecked") || filter.CheckedFrom > filter.CheckedTo) throw new ApiException(400, "test_filter", "Nieprawidłowe filtry wyników testu.");
    }
    /// <summary>
    /// Caller must hold the lock. Status counts cover all items, but the error, unverified and
    /// missing-adapter totals cover only the filtered items. CoverageComplete needs a completed run
    /// in which every item passed or was marked analyzed or removed.
    /// </summary>
    private ApplicationTestPage Snapshot(int offset, int limit, string query, string status, string? result = null, DateOnly? checkedFrom = null, DateOnly? checkedTo = null)
    {
        var filtered = _items.Where(x => Matches(x, new(query, status, result, checkedFrom, checkedTo))).ToArray();
        return new(_id, _state, _files, _processed, filtered.Length, _items.GroupBy(x => x.Status).ToDictionary(g => g.Key, g => g.Count()), offset,
            filtered.Skip(offset).Take(limit).ToArray(), [.. _checks], _report, _failure)
        {
            ErrorTotal = filtered.Count(x => x.Ok == false),
            UnverifiedTotal = filtered.Count(x => x.Ok is null && x.Status is not ("analyzed" or "removed")),
            MissingAdapterTotal = filtered.Count(x => x.Status == "adapter-required"),
            CoverageComplete = _items.Count > 0 && _state == "completed" && _items.All(x => x.Ok == true || x.Status is "analyzed" or "removed"),
            Operation = _operation,
            CatalogUpdate = _catalogUpdate,
            CanOpenReportDirectory = _report is not null && CanOpenReportDirectory
        };
    }
    /// <summary>
    /// Adds a "queued" placeholder for each declaration so the page shows the full scope before
    /// execution starts. Run's per-file finally removes a file's placeholders once that file is
    /// recorded. Unreadable files also get a queued placeholder, so Run can produce the detailed
    /// diagnosis later.
    /// </summary>
    private void QueueCatalog(IReadOnlyList<string> sources, CancellationToken token)
    {
        foreach (var path in sources)
        {
            CheckAccess(token);
            try
            {
                var tokens = PascalLexer.Read(ModuleFiles.ReadText(path, 2_000_000), path, (_, _) => []);
                var unit = Path.GetFileNameWithoutExtension(path);
                for (int i = 0; i + 1 < tokens.Count; i++) if (tokens[i].Is("unit") && tokens[i + 1].Kind == TokenKind.Identifier) { unit = tokens[i + 1].Text; break; }
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i + 1 < tokens.Count; i++)
                    if ((tokens[i].Is("function") || tokens[i].Is("procedure")) && tokens[i + 1].Kind == TokenKind.Identifier && names.Add(tokens[i + 1].Text))
                        Add(new(Relative(path), unit + "." + tokens[i + 1].Text, tokens[i + 1].Line, "Podpis zostanie przeanalizowany", "queued", "Oczekuje na analizę. Nie wykonano.", 0, 0, [], [], null));
                if (names.Count == 0) Add(new(Relative(path), "(plik)", 0, "", "queued", "Oczekuje na analizę pliku.", 0, 0, [], [], null));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { Add(new(Relative(path), "(plik — deklaracje niedostępne)", 0, "", "queued", "Oczekuje na szczegółową diagnozę odczytu/składni.", 0, 0, [], [], null)); }
        }
    }

    /// <summary>
    /// Without module scope, every existing root is searched. With scope, only the module
    /// directories that ProgramSelection returns under each root are searched, and a linked root is
    /// rejected.
    /// </summary>
    private Stack<string> SourceDirectories()
    {
        var roots = _roots.Where(Directory.Exists);
        if (!ProgramSelection.HasModuleScope(_configuration)) return new(roots);
        var stack = new Stack<string>();
        foreach (var root in roots)
        {
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new IOException("Katalog źródeł nie może być dowiązaniem.");
            foreach (var directory in ProgramSelection.ModuleDirectories(_configuration, root, []))
                stack.Push(directory);
        }
        return stack;
    }

    /// <summary>
    /// Collects ".pas" and ".mts" files, normalized to ".pas" so a pair counts once, with a limit
    /// of 3000. They are sorted, and if ApplicationTestMinimumSource is set, only relative paths
    /// that compare ≥ it case-insensitively are kept. Example: minimum "m" keeps "m/a.pas" and
    /// "z.pas" but drops "a/b.pas".
    /// </summary>
    private IReadOnlyList<string> Sources(CancellationToken token)
    {
        var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var visitedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var directories = SourceDirectories();
        // Throws only when no root exists at all. Existing roots with an empty module scope just
        // produce an empty list.
        if (directories.Count == 0 && !_roots.Any(Directory.Exists)) throw new InvalidOperationException("Brak skonfigurowanych źródeł modułów.");
        while (directories.TryPop(out var directory))
        {
            CheckAccess(token);
            if (!visitedDirectories.Add(directory)) continue;
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Audyt nie przechodzi przez dowiązania katalogów modułów.");
            foreach (var child in Directory.EnumerateDirectories(directory)) directories.Push(child);
            foreach (var file in Directory.EnumerateFiles(directory))
            {
                var extension = Path.GetExtension(file);
                if (!extension.Equals(".pas", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".mts", StringComparison.OrdinalIgnoreCase)) continue;
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Dowiązanie pliku Pascal nie jest dozwolone.");
                all.Add(Path.ChangeExtension(file, ".pas"));
                if (all.Count > 3000) throw new InvalidOperationException("Przekroczono limit 3000 źródeł Pascal. Raport jest niepełny.");
            }
        }
        string? minimum = _configuration["ApplicationTestMinimumSource"];
        return all.Order(StringComparer.OrdinalIgnoreCase).Where(path => string.IsNullOrEmpty(minimum) ||
            StringComparer.OrdinalIgnoreCase.Compare(Relative(path), minimum) >= 0).ToArray();
    }
    /// <summary>
    /// Test worker. The binary template check runs first, then queueing and catalog items, then
    /// each source file in sorted order.
    /// </summary>
    private void Run(string id, CancellationToken token)
    {
        // The catch blocks set cancelled or failed. The finally, on any state other than
        // completed, clears SourceVersion on every item touched in this run so partial results
        // never look current, and then always saves the report.
        try
        {
            BinaryChecks();
            var sources = Sources(token); _catalogVersion = CatalogVersion(token);
            // A retry narrows the sources to files holding retried function items. A count
            // mismatch means one of those files has left the scope, so the run stops.
            if (_retry is not null) { HashSet<string> selected; lock (_gate) selected = _items.Where(x => x.Kind == "function" && _retry.Contains(Key(x))).Select(x => x.Source).ToHashSet(StringComparer.OrdinalIgnoreCase); sources = sources.Where(s => selected.Contains(Relative(s))).ToArray(); if (sources.Count != selected.Count) throw new InvalidOperationException("Nie odnaleziono części źródeł do ponowienia. Uruchom pełny test, aby odświeżyć katalog."); }
            lock (_gate) _files = sources.Count;
            // Queued placeholders and forms belong only to a full run. Context actions and
            // adapters are always offered, and Add discards those outside a retry set.
            if (_retry is null) QueueCatalog(sources, token);
            if (_retry is null) foreach (var item in CatalogForms(token)) Add(item);
            foreach (var item in CatalogContextActions(token, true)) Add(item);
            foreach (var item in CatalogNativeAdapters()) Add(item);
            // One runtime serves every file of the run.
            var runtime = new PascalRuntime(new() { ModuleRoots = _roots });
            var scenarios = ApplicationTestScenarios.Read();
            foreach (var path in sources)
            {
                CheckAccess(token); var relative = Relative(path); bool recorded = false;
                // Once a file is recorded, the finally below either removes its queued
                // placeholders (full run) or marks retried items of this file that Add never
                // touched as "not-found" (retry). It advances _processed only for recorded files.
                // A cancellation leaves recorded false, so the counter stops there.
                try
                {
                var tokens = PascalLexer.Read(ModuleFiles.ReadText(path, 2_000_000, true), path, (_, _) => []);
                // A first token of End means the file is empty or holds only comments. It is
                // recorded as analyzed, not as an error.
                if (tokens[0].Kind == TokenKind.End)
                {
                    Add(new(relative, "(plik)", 0, "", "analyzed", "Plik jest pusty albo zawiera wyłącznie komentarze. Nie deklaruje funkcji do wykonania.", 0, 0, [], [], null));
                    recorded = true;
                    continue;
                }
                // A file that starts with a declaration keyword instead of a unit header is
                // treated as a fragment needing a parent unit or include. Names are prefixed with
                // the file name and the items are context-required.
                if (tokens[0].Kind == TokenKind.Identifier && new[] { "var", "const", "type", "function", "procedure", "begin", "implementation" }.Any(tokens[0].Is))
                {
                    var unitlessNames = new List<(string Name, int Line)>();
                    for (int i = 0; i + 1 < tokens.Count; i++)
                        if ((tokens[i].Is("function") || tokens[i].Is("procedure")) && tokens[i + 1].Kind == TokenKind.Identifier)
                            unitlessNames.Add((Path.GetFileNameWithoutExtension(path) + "." + tokens[i + 1].Text, tokens[i + 1].Line));
                    if (unitlessNames.Count == 0) unitlessNames.Add(("(plik)", 0));
                    foreach (var name in unitlessNames.DistinctBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
                        Add(new(relative, name.Name, name.Line, "Fragment źródła", "context-required", "Fragment bez nagłówka unit wymaga jednostki nadrzędnej/include lub hosta. Nie wykonano i nie uznano braku nagłówka za błąd skryptu.", 0, 0, [], [], null));
                    recorded = true;
                    continue;
                }
                // The file is prepared once with a single placeholder hook name, and each routine
                // is narrowed with ForHooks below. The host-capability view is used only to
                // inspect host requirements and native calls.
                var unprepared = runtime.Prepare(path, ["__g5_test_inventory__"]);
                var prepared = unprepared.ForHostCapabilities(InvoiceFormPascalHost.Capabilities);
                var routineNames = unprepared.DeclaredRoutines.Select(r => r.UnitName + "." + r.Name).ToArray();
                var hostRequirements = prepared.InspectHostRequirements(routineNames);
                var nativeCalls = prepared.InspectNativeCalls(routineNames);
                // These hashes describe the files as prepared. They are compared with the disk
                // before the first execution in this file.
                var sourceHashes = unprepared.SourceHashes;
                bool snapshotValidated = false;
                // With no routines, diagnostics turn into a source failure, and a clean unit is
                // recorded as analyzed.
                if (unprepared.DeclaredRoutines.Count == 0)
                {
                    if (unprepared.Analysis.Diagnostics.Count > 0) SourceFailure(path, unprepared.Analysis.Diagnostics);
                    else Add(new(relative, "(plik)", 0, "", "analyzed", "Poprawnie odczytana jednostka bez funkcji do wykonania.", 0, 0, [], [], null));
                }
                foreach (var routine in unprepared.DeclaredRoutines)
                {
                    CheckAccess(token); var name = routine.UnitName + "." + routine.Name;
                    if (_retry is not null && !_retry.Contains(Key(relative, name))) continue;
                    // The native calls are those of this routine. The diagnostics are those
                    // without a routine, which are file-wide, plus those naming this routine in
                    // this unit.
                    var unresolved = nativeCalls.Where(c => c.UnitName.Equals(routine.UnitName, StringComparison.OrdinalIgnoreCase) && c.Routine.Equals(routine.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
                    var unresolvedDiagnostics = hostRequirements.Where(d => d.Routine is null || d.UnitName?.Equals(routine.UnitName, StringComparison.OrdinalIgnoreCase) == true && d.Routine.Equals(routine.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
                    // Up to 30 distinct "name(argumentCount)" labels, sorted, shown as missing
                    // profiles.
                    var missingProfiles = unresolved.Select(c => c.Name + "(" + c.ArgumentCount + ")").Distinct().Order().Take(30).ToArray();
                    // Example label: "(var x: Integer; s: String): Boolean".
                    string returnLabel = "(" + string.Join("; ", routine.Parameters.Select(p => (p.ByReference ? "var " : "") + p.Name + ": " + p.Type)) + "): " + routine.ReturnType;
                    var profileDiagnostics = unresolvedDiagnostics.Take(12).ToArray();
                    // A parsed body that calls something the evaluator does not accept needs a
                    // host, so the routine is recorded without running.
                    if (routine.BodyParsed && unresolved.Any(c => !PascalEvaluator.Accepts(c.Name, c.ArgumentCount)))
                    {
                        Add(new(Relative(path), name, routine.Line, returnLabel, "context-required", "Nie wykonano. Bezpośrednie wywołania wymagają hosta. Pokazano analizę adapterów formularza.", 0, 0, profileDiagnostics, missingProfiles, null));
                        continue;
                    }
                    // Narrowing to one hook exposes whether this routine alone is supported or
                    // needs outside context. A routine with a var parameter defaults to
                    // arguments-required instead of context-required.
                    var prepared2 = unprepared.ForHooks([name]);
                    if (!routine.BodyParsed || !prepared2.Analysis.IsSupported || prepared2.RequiresExternalContext)
                    {
                        var diags = unresolvedDiagnostics.Concat(prepared2.Analysis.Diagnostics).Distinct().ToArray();
                        profileDiagnostics = diags.Take(12).ToArray();
                        string classification = PascalAuditClassification.Unexecuted(diags, routine.Parameters.Any(p => p.ByReference) ? "arguments-required" : "context-required");
                        bool sourceError = classification == "source-error";
                        // Only source errors are journaled, once per routine label, and the id
                        // links the row to the journal.
                        string? sourceErrorId = sourceError && profileDiagnostics.Length > 0 ? _errors.RecordPascalDiagnosticsOnce($"developer-test/{name}", profileDiagnostics).Id : null;
                        Add(new(Relative(path), name, routine.Line, returnLabel,
                            classification,
                            sourceError ? "Nie wykonano: nieobsługiwana lub niepoprawna składnia źródła." :
                            classification == "source-unavailable" ? PascalMissingSource.Message(diags.Where(d => d.Code == "source_missing").ToArray()) :
                            classification == "arguments-required" ? "Nie wykonano. Potrzebne jawne argumenty/obiekty lub parametry var; wymagany kontekst pokazano w diagnostyce." :
                            "Nie wykonano. Potrzebny scenariusz z właściwym hostem, stanem lub danymi. Analiza adapterów dotyczy hosta formularzy.",
                            0, 0, profileDiagnostics, missingProfiles, sourceErrorId));
                        continue;
                    }
                    // A stored scenario for this file and routine overrides synthetic arguments.
                    // If the source changed since the scenario was written, nothing runs.
                    var scenario = ApplicationTestScenarios.Find(scenarios, Relative(path), name);
                    if (scenario is not null && !ApplicationTestScenarios.Current(scenario, path))
                    {
                        Add(new(Relative(path), name, routine.Line, returnLabel, "context-required", "Źródło zmieniło się: scenariusz " + scenario.Id + " wymaga przeglądu. Nie wykonano nieaktualnych przypadków.", 0, 0, profileDiagnostics, missingProfiles, null));
                        continue;
                    }
                    // Null vectors mean the parameters cannot be filled synthetically.
                    var vectors = scenario is null ? Vectors(routine.Parameters) : scenario.Cases.Select(ApplicationTestScenarios.Arguments).ToArray();
                    if (vectors is null) { Add(new(Relative(path), name, routine.Line, returnLabel, "arguments-required", "Nie wykonano. Potrzebne jawne argumenty/obiekty lub parametry var.", 0, 0, profileDiagnostics, missingProfiles, null)); continue; }
                    // The file hashes are checked once per file, just before its first execution.
                    // A file edited since preparation aborts the whole run instead of executing
                    // code that no longer matches the disk.
                    if (!snapshotValidated)
                    {
                        if (sourceHashes.Any(pair => !ModuleFiles.Exists(pair.Key) || Convert.ToHexString(SHA256.HashData(ModuleFiles.ReadBytes(pair.Key, 50_000_000))) != pair.Value))
                            throw new InvalidOperationException("Źródła zmieniły się podczas testu. Uruchom test ponownie.");
                        snapshotValidated = true;
                    }
                    var stopwatch = Stopwatch.StartNew(); int attempts = 0;
                    try
                    {
                        foreach (var values in vectors)
                        {
                            CheckAccess(token);
                            int vectorIndex = attempts++;
                            // Each vector gets a fresh context with a 250 ms deadline and the run
                            // token. vectorIndex is copied per iteration so the clock closure
                            // reads this case's LocalNow.
                            var context = new PascalExecutionContext(new(), "", "", "developer-test") { Cancellation = token,
                                ExecutionDeadline = DateTimeOffset.UtcNow.AddMilliseconds(250),
                                EntryFailureObserver = ErrorPascalInvocations.Attach,
                                LocalNow = scenario is null ? () => DateTime.Now : () => scenario.Cases[vectorIndex].LocalNow };
                            var result = prepared2.Execute(name, context, values);
                            // A missing hook or a result different from the scenario's expectation
                            // is thrown, so it is recorded as execution-error together with the
                            // attempt count so far.
                            if (!result.HookFound) throw new InvalidOperationException("Nie znaleziono funkcji przy wykonaniu.");
                            if (scenario is not null && result.Result != scenario.Cases[vectorIndex].Expected)
                                throw new PascalRuntimeException([new PascalDiagnostic("scenario_result", "Wynik nie zgadza się z oczekiwaniem scenariusza " + scenario.Id, routine.Line, 0, name, null, path)]);
                        }
                        // Attempts and elapsed time cover all vectors of the routine. For
                        // scenarios, the assertion count equals the number of cases run.
                        Add(new(Relative(path), name, routine.Line, returnLabel, "executed", scenario is null
                            ? "Wykonano na syntetycznych argumentach bez hosta. Brak wyjątku nie potwierdza wyniku biznesowego ani wszystkich gałęzi."
                            : "Scenariusz " + scenario.Id + ": sprawdzono " + attempts + " oczekiwane wyniki na poprawnych wejściach. Nie jest to dowód wszystkich gałęzi.", attempts, stopwatch.Elapsed.TotalMilliseconds, profileDiagnostics, missingProfiles, null) { ScenarioId = scenario?.Id, ScenarioVersion = scenario is null ? null : ApplicationTestScenarios.ExpectationVersion(scenario), Assertions = scenario is null ? 0 : attempts });
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // Every non-cancel failure is journaled. Diagnostics come from the runtime
                        // exception when it has them, and otherwise from the routine's profile.
                        var receipt = _errors.RecordException(ex, "pascal", "developer-test/" + name, "pascal_test_execution");
                        PascalDiagnostic[] diags = ex is PascalRuntimeException pr ? pr.Diagnostics.Take(12).ToArray() : profileDiagnostics;
                        Add(new(Relative(path), name, routine.Line, returnLabel, "execution-error", "Wyjątek na argumentach próby. Sprawdź warunki wejściowe i wskazane miejsce; zakres scenariusza wskazano osobno.", attempts, stopwatch.Elapsed.TotalMilliseconds, diags, missingProfiles, receipt.Id) { ScenarioId = scenario?.Id, ScenarioVersion = scenario is null ? null : ApplicationTestScenarios.ExpectationVersion(scenario) });
                    }
                }
                recorded = true;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Syntax failures and decoding failures become Pascal diagnostics. Other
                    // exceptions get one generic source_unavailable diagnostic. A journal entry is
                    // written only when the classification is not source-unavailable.
                    Exception diagnosable = ex is SyntaxFailure failure ? new PascalRuntimeException([failure.Diagnostic])
                        : ex is DecoderFallbackException ? new PascalRuntimeException([new("unsupported_encoding", "Kodowanie źródła nie jest obsługiwane. Oczekiwano UTF-8 lub pliku z BOM.", 0, 0, null, null, path)])
                        : ex;
                    var diagnostics = diagnosable is PascalRuntimeException runtimeFailure ? runtimeFailure.Diagnostics
                        : [new("source_unavailable", "Nie można odczytać lub przygotować źródła. Szczegóły w errors.", 0, 0, null, null, path)];
                    var receipt = PascalAuditClassification.Unexecuted(diagnostics, "source-error") == "source-unavailable" ? null : _errors.RecordException(diagnosable, "pascal", "developer-test/source", "pascal_test_source");
                    SourceFailure(path, diagnostics, receipt?.Id);
                    recorded = true;
                }
                finally { if (recorded) lock (_gate) { if (_retry is null) _items.RemoveAll(item => item.Status == "queued" && item.Source == relative); else for (int i = 0; i < _items.Count; i++) if (_items[i].Source == relative && _retry.Contains(Key(_items[i])) && !_updated.Contains(Key(_items[i]))) _items[i] = _items[i] with { Status = "not-found", CheckedAt = DateTimeOffset.UtcNow, Detail = "Nie odnaleziono poprzedniej deklaracji w aktualnym źródle. Uruchom pełny test, aby odświeżyć katalog.", Diagnostics = [], ErrorId = null, Attempts = 0 }; _processed++; } }
                // Every 25 processed files, latest.json is rewritten without the CSV files or the
                // issue-store update. This check is outside the lock and may repeat the same count
                // while files fail to record.
                if (_processed % 25 == 0) SaveReport(id, false);
            }
            // A final version check makes a run whose tree changed midway end as failed instead of
            // completed.
            if (CatalogVersion(token) != _catalogVersion) throw new InvalidOperationException("Źródła zmieniły się podczas testu. Uruchom test ponownie.");
            lock (_gate) _state = "completed";
        }
        catch (OperationCanceledException)
        {
            // This branch covers the token timeout, manual cancel, a program switch and developer
            // mode being turned off, all raised by CheckAccess or the token.
            lock (_gate) { _state = "cancelled"; _failure = "Przerwano test (anulowanie, limit 60 minut lub wyłączenie trybu developera). Raport jest częściowy; pozycje Oczekuje nie zostały wykonane."; }
        }
        catch (Exception ex)
        {
            _errors.RecordException(ex, "exe", "developer-test", "application_test_failed");
            lock (_gate) { _state = "failed"; _failure = "Nie udało się zakończyć testu. Raport jest częściowy; szczegóły w errors."; }
        }
        finally
        { lock (_gate) if (_state != "completed") foreach (int i in Enumerable.Range(0, _items.Count)) if (_updated.Contains(Key(_items[i]))) _items[i] = _items[i] with { SourceVersion = null }; SaveReport(id); }
    }
    /// <summary>
    /// Fills missing diagnostic paths with this file and classifies the failure. A source error is
    /// journaled once if no id was supplied. Declaration names are then recovered lexically, with
    /// lexing errors ignored, and one item is written per distinct name, or a single placeholder if
    /// none are found.
    /// </summary>
    private void SourceFailure(string source, IReadOnlyList<PascalDiagnostic> diagnostics, string? errorId = null)
    {
        diagnostics = diagnostics.Select(d => d with { SourcePath = d.SourcePath ?? source }).ToArray();
        var state = PascalAuditClassification.Unexecuted(diagnostics, "source-error");
        if (state == "source-error" && errorId is null)
            errorId = diagnostics.Count == 0 ? null : _errors.RecordPascalDiagnosticsOnce("developer-test/source", diagnostics).Id;
        var found = new List<(string Name, int Line)>();
        try
        {
            var lexed = PascalLexer.Read(ModuleFiles.ReadText(source, 2_000_000), source);
            int u = lexed.FindIndex(t => t.Is("unit"));
            var unit = u >= 0 && u + 1 < lexed.Count ? lexed[u + 1].Text : Path.GetFileNameWithoutExtension(source);
            for (int i = 0; i + 1 < lexed.Count; i++)
                if ((lexed[i].Is("function") || lexed[i].Is("procedure")) && lexed[i + 1].Kind == TokenKind.Identifier)
                    found.Add((unit + "." + lexed[i + 1].Text, lexed[i + 1].Line));
        }
        catch { }
        if (found.Count == 0) found.Add(("(plik — deklaracje niedostępne)", 0));
        foreach (var declaration in found.DistinctBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
            Add(new(Relative(source), declaration.Name, declaration.Line, "Podpis niedostępny", state, "Nie wykonano. Nie można przygotować źródła lub jego importów. Nazwa odzyskana leksykalnie nie potwierdza poprawności funkcji.", 0, 0, diagnostics.Take(12).ToArray(), [], errorId));
    }
    /// <summary>
    /// Builds three argument rows for up to six by-value parameters. Row i takes the i-th sample of
    /// each parameter's type. Example: (Integer, Boolean) gives [0,false], [1,true], [2,true]. An
    /// unknown type makes the whole result null. Zero parameters give one empty row.
    /// </summary>
    private static object[][]? Vectors(IReadOnlyList<PascalParameterSignature> parameters)
    {
        if (parameters.Count > 6 || parameters.Any(p => p.ByReference)) return null;
        if (parameters.Count == 0) return [Array.Empty<object>()];
        object? Value(string type, int i) => type.ToLowerInvariant() switch
        {
            "string" or "ansistring" or "widestring" => new[] { "", "0", "Żółć 001" }[i],
            "integer" or "longint" or "int64" or "byte" or "word" or "cardinal" => new long[] { 0, 1, 2 }[i],
            "double" or "single" or "extended" or "currency" => new double[] { 0, 1, 1.25 }[i],
            "boolean" => i != 0,
            "char" => new[] { "0", "a", "ą" }[i],
            _ => null
        };
        var rows = Enumerable.Range(0, 3).Select(i => parameters.Select(p => Value(p.Type, i)).ToArray()).ToArray();
        return rows.Any(r => r.Any(v => v is null)) ? null : rows.Select(r => r.Cast<object>().ToArray()).ToArray();
    }
    /// <summary>
    /// Quotes every field and doubles inner quotes: a"b becomes "a""b", and null becomes "".
    /// </summary>
    private static string Csv(object? value) => "\"" + (value?.ToString() ?? "").Replace("\"", "\"\"") + "\"";
    /// <summary>
    /// Renders a fixed template over XML containing a binary-marked value and encoded text, and
    /// compares the HTML byte for byte with the expected string. Any difference throws before any
    /// source is touched.
    /// </summary>
    private void BinaryChecks()
    {
        var logo = "%binary%" + """
        89504E470D0A1A0A0000FF
        """.Trim();
        var xml = XElement.Parse("<body><logo>" + logo + "</logo><text>" + PascalBinaryText.Encode("Żółć") + "</text></body>");
        var renderer = new LegacyTemplateRenderer();
        var source = new LegacyTemplateSource("developer-binary.tpl", "{@if logo!''}<img src=\"{logo|image}\" />{@/if}{text}");
        var result = renderer.Render(source, new()
        {
            Data = xml,
            DecodeBinary = PascalBinaryText.DecodeTemplate,
            Formatting = new LegacyTemplateImageAdapter(new LegacyTemplateFormatAdapter(new() { ThousandsSeparator = " ", CurrencyDecimals = 2 }))
        });
        if (result.Html != "<img src=\"data:image/png;base64,iVBORw0KGgoAAP8=\" />Żółć") throw new InvalidOperationException("Niepoprawny wynik próby binarnej TPL.");
        lock (_gate) _checks.Add("PASS: warunek TPL na BLOB, obraz PNG bez zmiany bajtów i polski tekst UTF-8.");
    }
    /// <summary>
    /// Takes a snapshot and an item copy under the lock, then writes outside it. Each file is
    /// written to a temp file named by the run id and moved over the target, so a reader sees
    /// either the old or the new whole file. A final save also writes the errors and responsibility
    /// CSV files, updates the issue store and publishes _report.
    /// </summary>
    private void SaveReport(string id, bool final = true)
    {
        try
        {
            var directory = ReportDirectory; Directory.CreateDirectory(directory);
            ApplicationTestPage page; ApplicationFunctionTest[] items;
            lock (_gate) { page = Snapshot(0, 1, "", ""); items = _items.ToArray(); }
            var path = Path.Combine(directory, "latest.json"); var temp = Path.Combine(directory, id + ".tmp");
            File.WriteAllText(temp, JsonSerializer.Serialize(new { completedAt = DateTimeOffset.UtcNow, summary = page, functions = items, sourceRoots = _roots,
                programId = _reportProgramId, scopeFrom = _configuration["ApplicationTestMinimumSource"], reusableScenarios = true, retentionLimited = false, purgeOnClientClosed = false }, Json));
            File.Move(temp, path, true);
            if (final)
            {
                var csvLines = new List<string> { "Plik;Linia;Kolumna;Funkcja;Kod;Błąd;Ostatnie sprawdzenie;Id błędu;Element;Argumenty oczekiwane min;Argumenty oczekiwane max;Argumenty przekazane;XML" };
                foreach (var item in items.Where(x => x.Ok == false))
                {
                    // A failed item without diagnostics still gets one CSV row, built from its
                    // status, detail and line.
                    var rows = item.Diagnostics.Count > 0 ? item.Diagnostics : [new PascalDiagnostic(item.Status, item.Detail, item.Line, 0, item.Name, null, item.DefinitionSource ?? item.Source)];
                    foreach (var d in rows) csvLines.Add(string.Join(';', new object?[] { d.SourcePath ?? item.Source, d.Line, d.Column, d.Routine ?? item.Name, d.Code, d.Message, item.CheckedAt?.ToString("O"), item.ErrorId, d.Subject, d.MinimumArguments, d.MaximumArguments, d.ActualArguments, item.XmlSource is null ? null : string.Join(" | ", XmlDiagnosticContext.Lines(item.XmlSource)) }.Select(Csv)));
                }
                var errorsCsv = Path.Combine(directory, "latest-errors.csv");
                // UTF-8 with a BOM, for spreadsheet tools reading these semicolon-separated files.
                File.WriteAllLines(temp, csvLines, new UTF8Encoding(true)); File.Move(temp, errorsCsv, true);
                var ownerLines = new List<string> { "Rodzaj;Plik;Linia;Funkcja;Status;Odpowiedzialność;Szczegóły;Diagnostyka" };
                foreach (var item in items)
                    ownerLines.Add(string.Join(';', new object?[] { item.Kind, item.DefinitionSource ?? item.Source, item.Line, item.Name, item.Status, PascalAuditClassification.Responsibility(item.Status, item.Diagnostics), item.Detail,
                        string.Join(" | ", item.Diagnostics.Select(d => (d.SourcePath ?? item.Source) + ":" + d.Line + ":" + d.Column + " " + d.Code + ": " + d.Message)) }.Select(Csv)));
                File.WriteAllLines(temp, ownerLines, new UTF8Encoding(true)); File.Move(temp, Path.Combine(directory, "latest-responsibility.csv"), true);
                var report = _errors.ReadForTestReport();
                // The issue store is told that execution was complete only for a completed "test"
                // operation.
                _issueStore.Update(report, items, id, _operation == "test" && page.State == "completed", IssueEngine);
                lock (_gate) { _issueRunExecutedHere = _operation == "test" && page.State == "completed"; _report = path; }
            }
        }
        catch (Exception ex)
        { _errors.RecordException(ex, "exe", "developer-test/report", "application_test_report_failed"); lock (_gate) { if (final) _state = "failed"; _failure = "Nie udało się zapisać raportu. Wyniki są nadal dostępne w oknie testera."; } }
    }
    /// <summary>
    /// Loads latest.json only if it matches the current context. It must be at most 64 000 000
    /// bytes, belong to the same program, have the same roots (unless it is a legacy file without
    /// sourceRoots), have the same scope setting and hold at most 30 000 items. A report saved
    /// while running is loaded as cancelled. Any error is journaled and leaves a message.
    /// </summary>
    private void RestoreReport()
    {
        try
        {
            var path = Path.Combine(ReportDirectory, "latest.json");
            if (!File.Exists(path) || new FileInfo(path).Length > 64_000_000) return;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            // Scoped configuration with no program selected loads nothing.
            if (ProgramSelection.HasModuleScope(_configuration) && _reportProgramId is null) return;
            if ((root.TryGetProperty("programId", out var program) ? program.GetString() : null) != _reportProgramId) return;
            bool legacy = !root.TryGetProperty("sourceRoots", out var savedRoots);
            if (!legacy && !(JsonSerializer.Deserialize<string[]>(savedRoots, Json) ?? []).SequenceEqual(_roots, StringComparer.OrdinalIgnoreCase)) return;
            if (root.GetProperty("scopeFrom").GetString() != _configuration["ApplicationTestMinimumSource"]) return;
            var functions = JsonSerializer.Deserialize<ApplicationFunctionTest[]>(root.GetProperty("functions"), Json)!;
            if (functions.Length > 30_000) return;
            if (legacy)
            {
                // For legacy files without sourceRoots, every diagnostic path must lie under a
                // current root, and a file with no diagnostic paths is not loaded.
                var paths = functions.SelectMany(i => i.Diagnostics).Select(d => d.SourcePath).Where(p => !string.IsNullOrEmpty(p)).ToArray();
                if (paths.Length == 0 || paths.Any(p => !_roots.Any(r => p!.StartsWith(r.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))) return;
                for (int i = 0; i < functions.Length; i++)
                {
                    var item = functions[i];
                    // A rooted source path or one with "." or ".." parts rejects the whole file
                    // instead of combining it with a root.
                    if (Path.IsPathRooted(item.Source) || item.Source.Split('/', '\\').Any(p => p is ".." or ".")) return;
                    // Placeholder names start with "(", and dotted names are already qualified.
                    // Bare names get the unit name from the file's header so Key matches current
                    // items.
                    if (!item.Name.Contains('.') && !item.Name.StartsWith('('))
                    {
                        var file = _roots.Select(r => Path.Combine(r, item.Source)).FirstOrDefault(ModuleFiles.Exists);
                        if (file is not null)
                        {
                            try
                            {
                                var tokens = PascalLexer.Read(ModuleFiles.ReadText(file, 2_000_000), file, (_, _) => []);
                                if (tokens.Count > 1 && tokens[0].Is("unit")) functions[i] = item with { Name = tokens[1].Text + "." + item.Name };
                            }
                            catch { }
                        }
                    }
                }
            }
            // Summary fields are restored only after all items are accepted, so a rejected file
            // changes nothing above.
            var summary = JsonSerializer.Deserialize<ApplicationTestPage>(root.GetProperty("summary"), Json)!;
            _items.AddRange(functions);
            _id = summary.Id;
            _state = summary.State == "running" ? "cancelled" : summary.State;
            _operation = summary.Operation;
            _catalogUpdate = summary.CatalogUpdate;
            _files = summary.Files;
            _processed = summary.ProcessedFiles;
            _checks.AddRange(summary.Checks);
            _failure = summary.State == "running" ? "Wczytano częściowy raport przerwanego testu. Pozycje Oczekuje nie zostały sprawdzone." : summary.Failure;
            _report = path;
        }
        catch (Exception ex)
        {
            _errors.RecordException(ex, "exe", "developer-test/restore", "application_test_restore_failed");
            _failure = "Nie udało się wczytać poprzedniego raportu. Możesz rozpocząć nowy test.";
        }
    }
    /// <summary>
    /// Paging and filtering are done by the issue store after the developer check.
    /// </summary>
    public ApplicationIssuesPage Issues(int offset = 0, int limit = 100, string? query = null, string? state = null)
    {
        RequireDeveloper();
        return _issueStore.Page(offset, limit, query, state);
    }

    public object ExportIssues(string format)
    {
        RequireDeveloper();
        return _issueStore.Export(format);
    }

    /// <summary>
    /// Copies items and the run id under the lock, reads the error journal outside it, then
    /// rechecks developer mode. It updates the store only if no new run started in between, judged
    /// by an unchanged id and an idle worker. "errors-only" stands in for the id when no run has
    /// taken place.
    /// </summary>
    public ApplicationIssuesPage RefreshIssues()
    {
        RequireDeveloper();
        ApplicationFunctionTest[] items;
        string runId;
        bool executionComplete;
        lock (_gate)
        {
            if (WorkerBusy) throw new ApiException(409, "test_running", "Poczekaj na zakończenie testu; raport błędów zaktualizuje się automatycznie.");
            items = _items.ToArray();
            runId = _id ?? "errors-only";
            executionComplete = _issueRunExecutedHere && _operation == "test" && _state == "completed";
        }
        var errors = _errors.ReadForTestReport();
        RequireDeveloper();
        lock (_gate)
        {
            if ((_id ?? "errors-only") != runId || WorkerBusy)
                throw new ApiException(409, "test_running", "W międzyczasie rozpoczął się nowy test. Poczekaj na jego raport.");
            return _issueStore.Update(errors, items, runId, executionComplete, IssueEngine);
        }
    }
    /// <summary>
    /// Only signals cancellation. The worker finishes on its own thread and still saves its report.
    /// </summary>
    public void Dispose() { lock (_gate) _cancel?.Cancel(); }

    /// <summary>
    /// Drops the unit prefix, so "sub/a.pas" with "Unit1.Foo" gives "sub/a.pas|Foo". Items
    /// therefore match across unit renames and legacy names without a unit.
    /// </summary>
    static string Key(string source, string name) => source + "|" + name.Substring(name.LastIndexOf('.') + 1);
    /// <summary>
    /// Forms, context actions and native functions keep their full name and are prefixed with their
    /// kind, so they never collide with function keys.
    /// </summary>
    static string Key(ApplicationFunctionTest item) => item.Kind is "form" or "context-action" or "native-function" ? item.Kind + "|" + item.Source + "|" + item.Name : Key(item.Source, item.Name);
    /// <summary>
    /// One context-required item per adapter definition, sourced as "exe/" plus the profile.
    /// Example signature: minimum 1 and an unbounded maximum give "1…* → " followed by the return
    /// type.
    /// </summary>
    private IEnumerable<ApplicationFunctionTest> CatalogNativeAdapters()
    {
        foreach (var definition in NativeAdapterCatalog.Read())
        {
            var source = "exe/" + definition.Profile;
            var name = definition.Profile + "/" + definition.Name;
            yield return new(source, name, 0,
                $"{definition.MinimumArguments}…{(definition.MaximumArguments == int.MaxValue ? "*" : definition.MaximumArguments.ToString())} → {definition.ReturnType}",
                "context-required",
                "Funkcja EXE z rzeczywistego rejestru adapterów (" + definition.Kind + "). Sama deklaracja nie potwierdza implementacji ani wykonania. Wymaga testu kontraktu i scenariusza z właściwym hostem; nie uruchamiano na bazie użytkownika.",
                0, 0, [], [definition.Name], null) { Kind = "native-function", SourceVersion = _catalogVersion };
        }
    }
}
