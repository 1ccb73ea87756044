/*
 * Serves the help menu: catalog and about data, help pages looked up by id with the support page
 * filled from the current program, an auto-submitting HTML form that posts that page's fields, and
 * local plain-text diagnostic reports. CreateReport builds a report from runtime logs and optional
 * fiscal entries, then stores it in memory under a random id. Report returns it by that id until
 * it expires. The report table and its insertion queue are shared state guarded by one lock, and
 * at most MaximumReports are kept, with the oldest evicted first.
 */
using RalroRen.Web;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Programs;
using Microsoft.Extensions.Configuration;
using System.Globalization;
using System.Net;
using System.Text;

namespace RalroRen.Web.Tools;

/// <summary>
/// Every constructor dependency but runtime is optional; programs, fiscalLogs and developer are
/// read with null-conditional access, so a missing one acts as absent data or a disabled feature.
/// </summary>
public sealed class HelpService(UtilityRuntime runtime, IConfiguration? configuration = null, ProgramSelection? programs = null, FiscalDiagnosticLog? fiscalLogs = null, DeveloperAccess? developer = null)
{
    public const int MaximumReports = 5;
    public static readonly TimeSpan ReportLifetime = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Size cap for a report's UTF-8 text; the HTTP log loop stops 128 bytes below it, leaving room
    /// for the trailing omitted-count line.
    /// </summary>
    private const int ReportBytes = 128 * 1024;
    private static readonly string[] ReportScope =
    [
        "Lokalny dziennik operacji bieżącego procesu z ostatnich 24 godzin, do 600 wpisów.",
        "Wersja G5 i .NET, czas uruchomienia oraz czas działania procesu.",
        "Wpisy zawierają czas, stały szablon trasy API, metodę i kod HTTP.",
        "Treści żądań HTTP i rekordów, parametry URL, nagłówki, hasła, dane firmy, nazwy baz oraz pliki starego programu nie są zbierane.",
        "Raport pozostaje lokalny. Jego przekazanie wybranemu odbiorcy wykonujesz samodzielnie.",
    ];
    private const string FiscalScope = "Diagnostyka drukarek fiskalnych z ostatnich 24 godzin obejmuje ustawienia połączenia, model, polecenia, czasy i wyniki. Wpisy z rzeczywistej sprzedaży zawierają wyłącznie dane techniczne operacji.";
    /// <summary>
    /// _reports and _order hold the same ids, and _order keeps insertion order so eviction removes
    /// the oldest; both change only under _gate.
    /// </summary>
    private readonly Dictionary<string, HelpReport> _reports = new(StringComparer.Ordinal);
    private readonly Queue<string> _order = [];
    private readonly object _gate = new();

    public HelpCatalog Catalog() =>
        new(UtilityTools.DisplayVersion, HelpContent.Actions, HelpContent.Guide, HelpContent.Releases);

    public object About() => new
    {
        Name = ProductIdentity.Brand.DisplayName,
        Version = UtilityTools.DisplayVersion,
        Technology = "C# / ASP.NET Core",
        Runtime = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
        Uptime = runtime.Uptime(),
        Features = new[]
        {
            "Własne okno HTML w Windows oraz wariant przeglądarkowy.",
            "Połączenia MariaDB, MySQL, SQLite i MSSQL w zakresie obsługiwanym przez dany adapter.",
            "Formularze i struktura z XML, obsługiwane skrypty Pascal, podgląd wydruków, kopie i migracja danych. Nieobsługiwana operacja otrzymuje komunikat diagnostyczny.",
            "Dostęp przez sieć lokalną z odrębnym logowaniem przeglądarek. Praca równoległa podlega licencji."
        },
        License = "Wspólny okres próbny dla wszystkich programów trwa 7 dni od pierwszego uruchomienia. Po wygaśnięciu okresu próbnego lub licencji nadal można przeglądać i drukować zapisane dokumenty. Rejestracja wymaga numeru zgodnego z wybranym programem i serią. Aktualny stan sprawdzisz w oknie licencji."
    };

    public HelpResource Resource(string? id)
    {
        if (id is null || !HelpContent.Resources.TryGetValue(id, out var resource))
            throw new ApiException(404, "help_resource_not_found", "Nie znaleziono tej strony pomocy.");
        // The addons page gives 403 unless developer access exists and is currently enabled; a
        // null developer counts as disabled.
        if (id == "addons" && developer?.Current.Enabled != true)
            throw new ApiException(403, "developer_mode_required", "Dodatki w menu Pomoc są dostępne w trybie developera.") { IsValidation = true };
        // Every page but support is returned unchanged from the content table.
        if (id != "support")
            return resource;
        // The current program selection wins over configuration. The identity joins the non-blank
        // name, title and series with spaces, so name X, blank title and series 5 give "X 5"; with
        // no program the brand name is used.
        var program = programs?.Current ?? PascalProgramInfo.FromConfiguration(configuration).Program;
        var identity = program is null ? ProductIdentity.Brand.DisplayName : string.Join(" ", new[] { program.Name, program.Title, program.Series.ToString(CultureInfo.InvariantCulture) }.Where(value => !string.IsNullOrWhiteSpace(value)));
        // The with expression copies the record, replacing only Url and PostFields; the program id
        // field is empty when no program is known.
        return resource with
        {
            Url = "https://support.example/login/datacheck",
            PostFields = new Dictionary<string, string>
            {
                ["asystent_appname_ltn"] = identity,
                ["asystent_programid_ltn"] = program?.Id.ToString(CultureInfo.InvariantCulture) ?? "",
                ["asystent_wersja_ltn"] = PascalProgramInfo.FromConfiguration(configuration).Version,
                ["wsparcie_techniczne"] = "1",
            }
        };
    }

    public static string SupportLaunchHtml(HelpResource resource)
    {
        // Accepts only the exact support resource Resource builds: the same id and URL, and
        // exactly the four expected field names. Anything else gets 422 before any HTML is
        // produced.
        if (resource.Id != "support" || resource.Url != "https://support.example/login/datacheck" || resource.PostFields.Count != 4 || resource.PostFields.Keys.Any(key => key is not ("asystent_appname_ltn" or "asystent_programid_ltn" or "asystent_wersja_ltn" or "wsparcie_techniczne")))
            throw new ApiException(422, "support_context_invalid", "Niepoprawny kontekst systemu zgłoszeń.");
        // Names and values are HTML-encoded into hidden inputs, and the script submits the form on
        // load, posting them to the support URL without a referrer.
        return $"<!doctype html><html lang=pl><meta charset=utf-8><meta name=referrer content=no-referrer><title>Wsparcie Meteoryt</title><form id=support method=post action=\"{resource.Url}\">{string.Concat(resource.PostFields.Select(field => $"<input type=hidden name=\"{WebUtility.HtmlEncode(field.Key)}\" value=\"{WebUtility.HtmlEncode(field.Value)}\">"))}<button>Otwórz system zgłoszeń</button></form><script>document.getElementById('support').requestSubmit();</script></html>";
    }

    public HelpReport CreateReport()
    {
        var now = DateTimeOffset.UtcNow;
        var logs = runtime.SupportLogs(now);
        // The fiscal entries of the last 24 hours, as the scope line says; at most 475 of them, the
        // same cap as the developer log snapshot.
        var fiscal = fiscalLogs?.SupportEntries(now, 86_400_000, 475, DateTimeOffset.MinValue) ?? Array.Empty<DeveloperLogEntry>();
        // The fiscal scope line is added only when fiscal entries exist, so the listed scope
        // matches what the report contains.
        var scope = fiscal.Length == 0 ? ReportScope : [.. ReportScope, FiscalScope];
        var builder = new StringBuilder()
            .Append("Meteoryt Desktop — lokalny raport diagnostyczny\n\n")
            .Append("Wersja: ").Append(UtilityTools.Version).Append('\n')
            .Append("Runtime: ").Append(System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription).Append('\n')
            .Append("Wygenerowano (UTC): ").Append(now.ToString("O", CultureInfo.InvariantCulture)).Append('\n')
            .Append("Uruchomiono (UTC): ").Append(runtime.StartedAt.ToString("O", CultureInfo.InvariantCulture)).Append('\n')
            .Append("Czas działania (s): ").Append(Math.Max(0.0, (now - runtime.StartedAt).TotalSeconds).ToString("F1", CultureInfo.InvariantCulture))
            .Append("\n\nZakres raportu:\n")
            .AppendJoin('\n', scope.Select(line => "- " + line));
        if (fiscal.Length > 0)
            builder.Append("\n\nDiagnostyka drukarek fiskalnych (w kolejności wykonania):\n")
                .AppendJoin('\n', fiscal.Select(DeveloperLogCapture.Line));
        builder.Append("\n\nDziennik operacji (od najnowszej):\n")
            .Append("Lp. | Czas UTC | Poziom | Metoda | Operacja | HTTP\n");
        if (logs.Length == 0)
            builder.Append("Brak wpisów w tym okresie.\n");
        // Running UTF-8 byte count of the header and fiscal section, which the size check below
        // builds on.
        var bytes = Encoding.UTF8.GetByteCount(builder.ToString());
        var included = 0;
        // Logs are read in reverse to match the newest-first heading, and the loop stops at the
        // first line that would pass the limit, so older entries are dropped. Example: a 2000-byte
        // header and 100-byte lines fit while the total stays at or below 130944 bytes, giving
        // 1289 lines.
        foreach (var entry in Enumerable.Reverse(logs))
        {
            var line = FormattableString.Invariant($"{entry.Sequence} | {entry.Timestamp:O} | {entry.Level} | {entry.Method} | {entry.Route} | {entry.Status}\n");
            var lineBytes = Encoding.UTF8.GetByteCount(line);
            if (bytes + lineBytes > ReportBytes - 128) break;
            builder.Append(line);
            bytes += lineBytes;
            included++;
        }
        // Only HTTP log lines are trimmed; fiscal entries are always written in full.
        if (included != logs.Length)
            builder.Append("Liczba starszych wpisów HTTP pominiętych z powodu rozmiaru raportu: ").Append(logs.Length - included).Append('\n');
        var text = builder.ToString();
        // The size is recounted on the final text, so it includes the omitted-count line.
        bytes = Encoding.UTF8.GetByteCount(text);
        var id = Guid.NewGuid().ToString("N");
        // The file name uses the UTC time and the first 8 hex characters of the id. The entry
        // count adds the included log lines to all fiscal entries, and the report expires 15
        // minutes after creation.
        var report = new HelpReport(id, $"asystent-g5-diagnostyka-{now:yyyyMMdd-HHmmss}-{id[..8]}.txt", now, now + ReportLifetime, bytes, included + fiscal.Length, text, scope);
        lock (_gate)
        {
            // Evicts the oldest ids until there is room, keeping at most MaximumReports. Add would
            // throw on a duplicate key, which a fresh Guid id avoids.
            while (_order.Count >= MaximumReports)
                _reports.Remove(_order.Dequeue());
            _reports.Add(id, report);
            _order.Enqueue(id);
        }
        return report;
    }

    public HelpReport Report(string? id)
    {
        lock (_gate)
        {
            if (id is null || !_reports.TryGetValue(id, out var report))
                throw new ApiException(404, "help_report_not_found", "Raport nie jest dostępny. Przygotuj nowy raport.");
            // An expired report gets 410, but it stays stored until later CreateReport calls evict
            // it.
            if (DateTimeOffset.UtcNow >= report.ExpiresAt)
                throw new ApiException(410, "help_report_expired", "Raport wygasł. Przygotuj nowy raport.");
            return report;
        }
    }
}
