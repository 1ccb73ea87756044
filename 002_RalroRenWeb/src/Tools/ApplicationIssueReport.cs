/*
 * Merges a previous issue report with new error incidents and function test results into one
 * report, keyed by a SHA-256 digest of code, normalized source, routine and host. Build first
 * replays incidents in time order, then failing tests, through its local Observe, which adds
 * observations and updates each issue's state, responsibility and history. Observe shares the
 * issues dictionary and the freshCauses and failuresThisRun sets with a final pass. That pass uses
 * the latest test per target to mark issues verified, needs-reproduction or owner-needed.
 * Normalize and Target build the keys that link tests to issues, and Csv exports a finished
 * report.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Tools;

/// <summary>Idempotentny builder semantycznych problemów aplikacji z testów i rejestru błędów.</summary>
public static class ApplicationIssueReport
{
    /// <summary>
    /// Key that links a test to issue Targets: kind, normalized source and lowercased name, where
    /// functions keep only the part after the last dot. Kind "function", Name "Unit.DoIt", Source
    /// "Modules/A/B.pas" gives "function|a/b.pas|doit".
    /// </summary>
    public static string Target(ApplicationFunctionTest item) => $"{item.Kind}|{Normalize(item.DefinitionSource ?? item.Source)}|{(item.Kind == "function" ? item.Name[(item.Name.LastIndexOf('.') + 1)..] : item.Name).ToLowerInvariant()}";

    /// <summary>
    /// Lowercases and uses forward slashes. A Modules root is cut away, and otherwise the path is
    /// cut to start at src. "C:\app\Modules\Sales\Orders.pas" gives "sales/orders.pas", and
    /// "/repo/src/x.cs" gives "src/x.cs". Null gives "".
    /// </summary>
    public static string Normalize(string? value)
    {
        var text = (value ?? "").Replace('\\', '/');
        var root = text.LastIndexOf("/Modules/", StringComparison.OrdinalIgnoreCase);
        // The last match wins. 9 is the length of "/Modules/", so only the part below that folder
        // is kept.
        if (root >= 0) return text[(root + 9)..].ToLowerInvariant();
        if (text.StartsWith("Modules/", StringComparison.OrdinalIgnoreCase)) return text[8..].ToLowerInvariant();
        var source = text.IndexOf("/src/", StringComparison.OrdinalIgnoreCase);
        if (source >= 0) text = text[(source + 1)..];
        return text.ToLowerInvariant();
    }

    /// <summary>
    /// Serializing the array as JSON before hashing keeps the part boundaries, so ("a","bc") and
    /// ("ab","c") hash differently.
    /// </summary>
    private static string Digest(params string[] parts) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(parts))));

    /// <summary>
    /// Adds the unit prefix only when both values are set and the routine is not already qualified:
    /// ("U","Run") gives "U.Run", and ("U","X.Run") stays "X.Run".
    /// </summary>
    private static string Routine(string? unit, string? routine) => !string.IsNullOrEmpty(unit) && !string.IsNullOrEmpty(routine) && !routine.Contains('.') ? unit + '.' + routine : routine ?? "";

    public static ApplicationIssuesReport Build(
        ApplicationIssuesReport? previous,
        ErrorTestReportInput input,
        IReadOnlyList<ApplicationFunctionTest> tests,
        string runId,
        bool completedTest,
        string engine,
        DateTimeOffset now)
    {
        // Issues from the previous report carry over by Id. freshCauses holds ids that got a new
        // observation after any verification, and failuresThisRun holds ids that a test failed
        // after verification. Both sets steer the final pass.
        var issues = (previous?.Issues ?? []).ToDictionary(i => i.Id, StringComparer.Ordinal);
        var freshCauses = new HashSet<string>();
        var failuresThisRun = new HashSet<string>();

        void Observe(
            string code,
            string source,
            string routine,
            string host,
            int line,
            string message,
            string observation,
            string? incidentId,
            DateTimeOffset at,
            string location,
            string target,
            string responsibility,
            ApplicationFunctionTest? test = null)
        {
            source = Normalize(source);
            routine = routine.ToLowerInvariant();
            host = host.ToLowerInvariant();
            // Pascal routines keep only their last segment, so unit-qualified and bare names share
            // one id. Other routines have each "d__" plus digits collapsed to "d__". The match
            // times out after 50 ms.
            if (source.EndsWith(".pas", StringComparison.OrdinalIgnoreCase)) routine = routine[(routine.LastIndexOf('.') + 1)..];
            else routine = Regex.Replace(routine, @"d__\d+", "d__", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
            // Line and message are not part of the id, so one cause seen at different lines merges
            // into one issue.
            var id = Digest(code, source, routine, host);
            issues.TryGetValue(id, out var existing);
            var current = existing ?? new ApplicationIssue(id, code, source, routine, host, line, ErrorRedaction.Text(message, 1200)) { FirstSeen = at, LastSeen = at };
            var added = !current.Observations.Contains(observation, StringComparer.Ordinal);
            // A repeated observation string changes nothing. A new "run:" observation for a target
            // drops earlier "run:" entries ending in "|target", so each target keeps only its
            // newest run.
            var observations = added ? current.Observations.Where(o => !(observation.StartsWith("run:", StringComparison.Ordinal) && target.Length > 0 && o.StartsWith("run:", StringComparison.Ordinal) && o.EndsWith("|" + target, StringComparison.Ordinal))).Append(observation).ToArray() : current.Observations;
            var state = current.State;
            var reason = current.Reason;
            // State changes only for a genuinely new observation that is not older than the last
            // verification.
            if (added && (current.VerifiedAt is null || at > current.VerifiedAt))
            {
                freshCauses.Add(id);
                state = responsibility == "owner" ? "owner-needed" : existing is not null || observations.Length > 1 ? "recurring" : "new";
                reason = state == "owner-needed" ? "Źródła PAS/XML przekazane do decyzji właściciela; przeniesienie nie jest naprawą." : "Zgłoszona przyczyna nadal wymaga poprawki lub odtworzenia.";
            }
            // A line of 0 keeps the old line, LastSeen only moves forward, and owner
            // responsibility is sticky. TakeLast keeps the newest 50 incident ids and 20 locations
            // and targets.
            current = current with
            {
                State = state,
                Reason = reason,
                Line = line > 0 ? line : current.Line,
                LastSeen = at > current.LastSeen ? at : current.LastSeen,
                Responsibility = responsibility == "owner" || current.Responsibility == "owner" ? "owner" : responsibility,
                Observations = observations,
                IncidentIds = incidentId is null ? current.IncidentIds : current.IncidentIds.Append(incidentId).Distinct().TakeLast(50).ToArray(),
                Locations = current.Locations.Append(location).Where(s => s.Length > 0).Distinct().TakeLast(20).ToArray(),
                Targets = target.Length == 0 ? current.Targets : current.Targets.Append(target).Distinct().TakeLast(20).ToArray(),
            };
            // Owner issues stay owner-needed until verified, whatever the computed state was.
            if (current.Responsibility == "owner" && current.State != "verified") current = current with { State = "owner-needed" };
            if (test is not null)
            {
                if (current.VerifiedAt is null || test.CheckedAt > current.VerifiedAt) failuresThisRun.Add(id);
                // Uses >= so a test with the same timestamp still replaces the last status.
                if (current.LastTestAt is null || test.CheckedAt >= current.LastTestAt) current = current with { LastTestStatus = test.Status, LastTestAt = test.CheckedAt };
                if (current.VerifiedAt is null || test.CheckedAt > current.VerifiedAt)
                {
                    // These fields are what the final pass requires before it can set verified.
                    if (test.Status == "execution-error" && test.Attempts > 0 && test.ScenarioId is not null && test.ScenarioVersion is not null)
                        current = current with { FailingScenario = test.ScenarioId, ScenarioVersion = test.ScenarioVersion, FailedRun = runId };
                }
            }
            // A new issue has no previous state, so its first state is always recorded. History
            // keeps 20 events.
            if (existing?.State != current.State) current = current with { History = current.History.Append(new ApplicationIssueEvent(now, current.State, runId, engine)).TakeLast(20).ToArray() };
            issues[id] = current;
        }

        foreach (var incident in input.Incidents.OrderBy(i => i.OccurredAt))
        {
            // Incidents whose file sits directly in a folder named "wyjasnic_pascal" are assigned
            // to the owner.
            var apply = Path.GetFileName(Path.GetDirectoryName(incident.FilePath ?? "")) == "wyjasnic_pascal";
            var xml = string.Join(" · ", incident.Exceptions.SelectMany(e => e.XmlSource?.Sources ?? []).Take(4).Select(s => $"{s.File}:{s.Line}"));
            var diagnostics = incident.Exceptions.SelectMany(e => e.Diagnostics ?? []).ToArray();
            if (diagnostics.Length > 0)
            {
                // Each diagnostic is observed separately under the incident id. A second
                // diagnostic of the same incident in the same issue is therefore not a new
                // observation.
                foreach (var d in diagnostics) Observe(d.Code,
                    d.SourcePath ?? "",
                    Routine(d.UnitName, d.Routine),
                    d.HostFunction ?? d.Subject ?? "",
                    d.Line,
                    d.Message ?? incident.Message,
                    incident.Id,
                    incident.Id,
                    incident.OccurredAt,
                    d.SourcePath + ":" + d.Line + " · " + incident.Operation + " · " + xml,
                    "",
                    apply || d.Code is "allegro_webapi_retired" or "source_cloud_account_write" ? "owner" : d.Code == "unsupported_host_call" ? "exe" : "review");
            }
            else
            {
                var frames = incident.Exceptions.SelectMany(e => e.Frames ?? []).ToArray();
                // Prefers the first frame whose method starts with the "MeteorytDesktop." prefix,
                // and otherwise takes any first frame.
                var frame = frames.FirstOrDefault(f => f.Method.StartsWith("MeteorytDesktop.", StringComparison.Ordinal)) ?? frames.FirstOrDefault();
                var point = incident.Exceptions.SelectMany(e => e.XmlSource?.Sources ?? []).FirstOrDefault();
                var routine = frame?.Method ?? incident.Exceptions.SelectMany(e => e.Stack).FirstOrDefault(s => s.Contains("MeteorytDesktop.", StringComparison.Ordinal)) ?? incident.Invocation?.Function ?? incident.Exceptions.FirstOrDefault()?.Type ?? incident.Source;
                // A database error adds its type and SQL code and state to the host, so different
                // SQL failures become separate issues.
                var db = incident.Exceptions.FirstOrDefault(e => e.SqlCode is not null || e.SqlState is not null);
                Observe(incident.Code, frame?.SourcePath ?? point?.File ?? incident.UiContext?.SourceFile ?? "", routine, incident.Operation + (db is null ? "" : $"|{db.Type}|{db.SqlCode}|{db.SqlState}"), frame?.Line ?? point?.Line ?? 0, incident.Message, incident.Id, incident.Id, incident.OccurredAt, incident.FilePath ?? "", "", apply ? "owner" : "review");
            }
        }

        // Only checked tests or form tests with one of the failing statuses produce observations.
        foreach (var test in tests.Where(t => (t.CheckedAt is not null || t.Kind == "form") && t.Status is "source-error" or "execution-error" or "adapter-required" or "source-unavailable" or "special-context-required"))
        {
            // A failing test without diagnostics yields one diagnostic built from its own status,
            // detail, line, name and source.
            IReadOnlyList<PascalDiagnostic> diagnostics = test.Diagnostics.Count > 0 ? test.Diagnostics : [new(test.Status, test.Detail, test.Line, 0, test.Name, null, test.DefinitionSource ?? test.Source)];
            foreach (var d in diagnostics)
            {
                var ownerCode = PascalErrorDescription.OwnerCode(d, null);
                // When OwnerCode returns a code, it replaces the diagnostic code and makes the
                // issue owner-responsible. The observation is the test's ErrorId if set, and
                // otherwise, for example, "run:r7|function|a/b.pas|doit" or "catalog|…" for
                // unchecked tests.
                Observe(ownerCode ?? d.Code,
                    d.SourcePath ?? test.DefinitionSource ?? test.Source,
                    Routine(d.UnitName, d.Routine ?? test.Name),
                    d.HostFunction ?? d.Subject ?? "",
                    d.Line,
                    ownerCode is null ? d.Message : (PascalErrorDescription.Diagnostic(d).Message ?? d.Message),
                    test.ErrorId is { Length: > 0 } ? test.ErrorId : (test.CheckedAt is not null ? $"run:{runId}" : "catalog") + "|" + Target(test),
                    test.ErrorId,
                    test.CheckedAt ?? now,
                    $"{test.DefinitionSource ?? test.Source}:{test.Line} · {string.Join(" · ", (test.XmlSource?.Sources ?? []).Take(4).Select(s => s.File + ":" + s.Line))}",
                    Target(test),
                    ownerCode is not null ? "owner" : test.Status == "adapter-required" ? "exe" : "review",
                    test);
            }
        }

        // When a target repeats, the last test in list order wins.
        var latest = tests.GroupBy(Target).ToDictionary(g => g.Key, g => g.Last());
        foreach (var old in issues.Values.ToArray())
        {
            if (failuresThisRun.Contains(old.Id)) continue;
            var current = old.Targets.Where(latest.ContainsKey).Select(k => latest[k]).ToArray();
            // Verification needs an executed test with the recorded scenario id and version,
            // assertions equal to attempts and above zero, a check after LastSeen, and a failure
            // from an earlier run.
            var verified = current.FirstOrDefault(t => t.Status == "executed" && t.ScenarioId == old.FailingScenario && t.ScenarioVersion == old.ScenarioVersion && t.ScenarioId is not null && t.Assertions > 0 && t.Assertions == t.Attempts && t.CheckedAt > old.LastSeen && old.FailedRun != runId);
            var updated = old;
            if (input.Complete && completedTest && verified is not null && old.FailedRun is not null)
                updated = old with { State = "verified", VerifiedRun = runId, VerifiedAt = verified.CheckedAt, LastTestStatus = verified.Status, LastTestAt = verified.CheckedAt, VerifiedEngine = engine, VerifiedSourceVersion = verified.SourceVersion, Reason = "Ten sam scenariusz i niezmienione oczekiwania: błąd odtworzony wcześniej, następnie wykonanie z asercjami zakończone poprawnie." };
            else
            {
                // A verified issue must be shown again when the engine changes or when a current
                // test reports a different source version.
                if (old.State == "verified" && (old.VerifiedEngine != engine || current.Any(t => old.VerifiedSourceVersion is not null && t.SourceVersion != old.VerifiedSourceVersion)))
                    updated = old with { State = "needs-reproduction", Reason = "Potwierdzenie dotyczy wcześniejszej kompilacji lub wersji źródeł. Wymagane ponowne wykonanie scenariusza; poprzedni dowód zachowano." };
                else if (!freshCauses.Contains(old.Id) && old.State != "verified")
                    updated = old with
                    {
                        State = old.Responsibility == "owner" ? "owner-needed" : "needs-reproduction",
                        Reason = current.Length == 0 ? "Bieżący przebieg nie odtworzył tego zgłoszenia. Brak nowego pliku nie oznacza naprawy." : "Brak potwierdzenia tym samym scenariuszem z asercjami. Analiza lub próba syntetyczna nie zamyka błędu.",
                        LastTestStatus = current.FirstOrDefault()?.Status ?? old.LastTestStatus,
                        LastTestAt = current.FirstOrDefault()?.CheckedAt ?? old.LastTestAt,
                    };
            }
            if (updated.State != old.State) updated = updated with { History = updated.History.Append(new ApplicationIssueEvent(now, updated.State, runId, engine)).TakeLast(20).ToArray() };
            issues[old.Id] = updated;
        }
        // Exceeding 20,000 issues or 150,000 observations throws instead of returning a report.
        if (issues.Count > 20_000 || issues.Values.Sum(i => i.Observations.Length) > 150_000) throw new ApiException(422, "issue_report_limit", "Raport przekroczył limit historii. Zachowano poprzedni raport.");
        // Sorted with the newest LastSeen first and ties broken by Id, so output order is stable.
        return new ApplicationIssuesReport(1, runId, now, engine, input.Complete, input.Warnings, issues.Values.OrderByDescending(i => i.LastSeen).ThenBy(i => i.Id).ToArray()) { TestComplete = completedTest };
    }

    public static string Csv(ApplicationIssuesReport report)
    {
        // Quotes every field and doubles inner quotes. Text that starts with =, +, -, @, tab, CR
        // or LF gets a leading apostrophe, so spreadsheets show it as text. "-5" becomes "'-5"
        // inside the quotes.
        string Field(object? value)
        {
            var text = value?.ToString() ?? "";
            if (text.Length > 0 && "=+-@\t\r\n".Contains(text[0])) text = "'" + text;
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }
        var rows = new List<string> { "Id;Status;Odpowiedzialność;Kod;Plik;Funkcja;Linia;Adapter;Komunikat;Wyjaśnienie;Wystąpienia;Ostatni test;Scenariusz;Przebieg potwierdzenia;Id zgłoszeń" };
        // Values follow the header order. Incident ids are comma-joined inside one field, because
        // the field separator is a semicolon.
        rows.AddRange(report.Issues.Select(i => string.Join(';', new object?[] { i.Id,i.State,i.Responsibility,i.Code,i.Source,i.Routine,i.Line,i.Host,i.Message,i.Reason,i.Occurrences,i.LastTestStatus,i.FailingScenario,i.VerifiedRun,string.Join(',', i.IncidentIds) }.Select(Field))));
        // Rows end with CRLF, with no newline after the last row.
        return string.Join("\r\n", rows);
    }
}
