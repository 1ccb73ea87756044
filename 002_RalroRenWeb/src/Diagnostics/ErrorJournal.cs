/*
 * Writes, lists and reads back redacted JSON error incidents in one configured folder, and appends
 * deduplicated daily warnings to a text file in the same folder. Exceptions, Pascal diagnostics,
 * client reports and plain diagnostics are each turned into lists of ErrorExceptionDetail and
 * passed to Write. Write bounds the JSON to MaximumIncidentBytes, creates a new uniquely named
 * file under _gate, then calls Notify, which feeds a process-wide queue of at most 512 notices and
 * raises Recorded. List, Get and ReadForTestReport read files back through ReadFile. The warning
 * methods share one per-day key set guarded by WarningGate.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Tools;

namespace RalroRen.Web.Diagnostics;

public sealed partial class ErrorJournal
{
    /// <summary>
    /// Upper bound for one serialized incident: 64 * 1024 = 65,536 bytes. Write trims an incident
    /// and then refuses it if it is still larger, and ReadFile skips any file longer than this.
    /// </summary>
    public const long MaximumIncidentBytes = 64 * 1024;

    /// <summary>
    /// Static, so every ErrorJournal instance shares this one notice queue, and NoticeGate guards
    /// every access to it.
    /// </summary>
    private static readonly object NoticeGate = new();
    private static readonly Queue<ErrorJournalNotice> Notices = new();
    /// <summary>
    /// Raised after each successful Write, outside NoticeGate. A handler that throws is ignored and
    /// does not stop the others.
    /// </summary>
    public static event Action<ErrorJournalNotice>? Recorded;

    /// <summary>
    /// Returns the queued incidents for one folder, oldest first. The argument is normalized with
    /// GetFullPath so that it matches the full path Notify receives from Write, and the comparison
    /// ignores case. A path that cannot be normalized gives an empty list.
    /// </summary>
    public static IReadOnlyList<ErrorIncident> RecentFor(string directory)
    {
        try { directory = Path.GetFullPath(directory); } catch { return Array.Empty<ErrorIncident>(); }
        lock (NoticeGate)
            return Notices
                .Where(n => n.Directory.Equals(directory, StringComparison.OrdinalIgnoreCase))
                .Select(n => n.Incident)
                .ToArray();
    }

    private static void Notify(string directory, ErrorIncident incident)
    {
        var notice = new ErrorJournalNotice(directory, incident);
        // The loop dequeues until fewer than 512 notices remain, so the queue never holds more
        // than 512 after the enqueue.
        lock (NoticeGate)
        {
            while (Notices.Count >= 512) Notices.Dequeue();
            Notices.Enqueue(notice);
        }
        // The delegate is copied before the null check so that an unsubscribe cannot clear it in
        // between. Each handler is called on its own through GetInvocationList, so one that throws
        // does not skip the rest.
        var handlers = Recorded;
        if (handlers is null) return;
        foreach (var handler in handlers.GetInvocationList().Cast<Action<ErrorJournalNotice>>())
            try { handler(notice); }
            catch { }
    }
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The same options serve Write
    /// and ReadFile, so files round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Matches the names Write builds: an optional pascal, XML or exe prefix, a UTC stamp of 8
    /// digits, T, 9 digits and Z, then the 32-hex id and .json.
    /// </summary>
    private static readonly Regex IncidentFileName = new(
        @"^(?:(?:pascal|XML|exe)_)?(?<timestamp>\d{8}T\d{9}Z)_[a-f0-9]{32}\.json$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Holds the full path resolved in the constructor, or the raw configured text when that path
    /// could not be resolved.
    /// </summary>
    private readonly string _directory;
    /// <summary>
    /// Set only when the configured path could not be resolved. Every public entry then returns or
    /// fails without touching the disk.
    /// </summary>
    private readonly bool _invalidConfiguration;
    /// <summary>
    /// Follows debug mode. When it is false, stack traces are built without file information and
    /// source paths are left out of frames.
    /// </summary>
    private readonly bool _includeSourceLocations;
    private readonly object _gate = new();
    /// <summary>
    /// Maps a SHA-256 of the operation plus the serialized diagnostics to the receipt of its first
    /// persisted write. It holds at most 256 entries.
    /// </summary>
    private readonly Dictionary<string, ErrorReceipt> _preflightReceipts = new(StringComparer.Ordinal);
    /// <summary>
    /// Set after each file is written and cleared when a write fails or is too large. It is changed
    /// only under _gate.
    /// </summary>
    private bool _writable = true;
    public static string DefaultDirectory => ProductIdentity.LocalPath("errors");

    /// <summary>
    /// Converts a runtime frame into a redacted ErrorStackFrame and keeps the file name only when
    /// source locations are enabled. Line and column are 0 when no symbol information exists.
    /// </summary>
    private ErrorStackFrame ToDiagnosticFrame(System.Diagnostics.StackFrame frame) =>
        new(ErrorRedaction.Method(frame.GetMethod()),
            _includeSourceLocations ? ErrorRedaction.LocalPath(frame.GetFileName()) : null,
            frame.GetFileLineNumber(), frame.GetFileColumnNumber());

    public string DirectoryPath => _directory;

    public ErrorJournal(IConfiguration configuration, LegacyRuntimeMode? runtimeMode = null)
    {
        // An explicit runtime mode wins; otherwise one is built from the same configuration.
        _includeSourceLocations = (runtimeMode ?? new(configuration)).DebugMode;

        // An empty or whitespace ErrorDirectory uses DefaultDirectory, a rooted path is used as
        // given, and a relative path is taken from the application base directory, so "logs" under
        // base /app/ becomes /app/logs.
        var configured = configuration["ErrorDirectory"];
        // If GetFullPath throws, the raw text is kept and the journal is marked invalid and
        // unwritable, so no later call writes or lists files.
        try { _directory = Path.GetFullPath(string.IsNullOrWhiteSpace(configured) ? DefaultDirectory : (Path.IsPathRooted(configured) ? configured : Path.Combine(AppContext.BaseDirectory, configured))); }
        catch { _directory = configured ?? ""; _writable = false; _invalidConfiguration = true; }
    }

    /// <summary>
    /// Works like RecordPascalDiagnostics, but the same operation and diagnostic list is written
    /// only once while its digest stays cached. Repeated calls return the first receipt.
    /// </summary>
    public ErrorReceipt RecordPascalDiagnosticsOnce(string operation, IReadOnlyList<PascalDiagnostic> diagnostics)
    {
        // Diagnostics that only report missing source files are not journalled. An empty id with
        // Persisted false tells the caller that nothing was written.
        if (PascalMissingSource.OnlyMissing(diagnostics))
            return new("", false);
        // The newline separates the operation from the JSON, so the digest covers both parts, and
        // equal inputs always give the same hex key.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            operation + "\n" + JsonSerializer.Serialize(diagnostics))));
        // Locking the dictionary serializes the lookup, the write and the insert, so two threads
        // with the same digest cannot both write a file.
        lock (_preflightReceipts)
        {
            if (_preflightReceipts.TryGetValue(digest, out var cached)) return cached;
            var receipt = RecordPascalDiagnostics(operation, diagnostics);
            // Only persisted receipts are cached, so a write that failed is attempted again on the
            // next call.
            if (receipt.Persisted)
            {
                // At 256 entries one key is removed before adding, which keeps the cache at 256.
                if (_preflightReceipts.Count >= 256)
                    _preflightReceipts.Remove(_preflightReceipts.Keys.First());
                _preflightReceipts.Add(digest, receipt);
            }
            return receipt;
        }
    }

    /// <summary>
    /// Keyed by exception identity without keeping exceptions alive. The Lazy ensures one capture
    /// per exception object even when several callers record it at once.
    /// </summary>
    private readonly ConditionalWeakTable<Exception, Lazy<ErrorReceipt>> _captured = new();
    /// <summary>
    /// Holds the per-day dedup keys of every warning method in this class.
    /// </summary>
    private readonly HashSet<string> _columnWarnings = new(StringComparer.Ordinal);
    /// <summary>
    /// Static, so every instance uses the same lock around _columnWarnings and the append to the
    /// daily warnings file.
    /// </summary>
    private static readonly object WarningGate = new();

    /// <summary>
    /// Later calls with the same exception object return the first receipt, even when source,
    /// operation or code differ.
    /// </summary>
    public ErrorReceipt RecordException(Exception error, string source, string operation, string? code = null, int? status = null, string? traceId = null)
    {
        // A missing Pascal file is not journalled. This covers an ApiException with that code and
        // a runtime exception whose diagnostics only report missing sources.
        if (error is ApiException { Code: "pascal_file_missing" } ||
            error is PascalRuntimeException runtime && PascalMissingSource.OnlyMissing(runtime.Diagnostics))
            return new("", false);
        // ExecutionAndPublication runs CaptureException only once per exception, so the arguments
        // of the first caller are the ones stored.
        return _captured.GetValue(error, exception => new Lazy<ErrorReceipt>(
            () => CaptureException(exception, source, operation, code, status, traceId),
            LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }
    /// <summary>
    /// Optional late source of UI context that Write consults on each call. Setting a new provider
    /// replaces the previous one.
    /// </summary>
    private Func<ErrorUiContext?>? _uiContextProvider;
    public void SetUiContextProvider(Func<ErrorUiContext?> provider) => _uiContextProvider = provider;

    /// <summary>
    /// Walks the exception and its inner exceptions breadth-first and builds at most 8 redacted
    /// details. It then picks a summary message and a file prefix and passes everything to Write.
    /// Any exception during capture gives an unpersisted receipt with an empty id.
    /// </summary>
    private ErrorReceipt CaptureException(Exception error, string source, string operation, string? code, int? status, string? traceId)
    {
        using var timed = OperationTrace.Measure("errors.capture");
        try
        {
            var details = new List<ErrorExceptionDetail>();
            var xml = false;
            var pascal = false;
            ErrorPascalInvocation? invocation = null;
            var queue = new Queue<Exception>();
            // Reference equality skips an exception that is reachable twice, such as a shared
            // inner exception, and stops cycles.
            var visited = new HashSet<Exception>(ReferenceEqualityComparer.Instance);
            queue.Enqueue(error);
            // Capture stops at 8 details. An aggregate with 20 inner exceptions records the
            // aggregate itself and then 7 of its inners.
            while (queue.Count > 0 && details.Count < 8)
            {
                var current = queue.Dequeue();
                if (!visited.Add(current)) continue;
                // Keeps the first 30 frames and drops those without a method. GetFrames can return
                // null, which gives an empty array.
                var frames = new StackTrace(current, _includeSourceLocations).GetFrames()?
                    .Take(30)
                    .Where(frame => frame.GetMethod() is not null)
                    .Select(frame => new ErrorStackFrame(
                        ErrorRedaction.Method(frame.GetMethod()),
                        _includeSourceLocations ? ErrorRedaction.LocalPath(frame.GetFileName()) : null,
                        frame.GetFileLineNumber(),
                        frame.GetFileColumnNumber()))
                    .ToArray() ?? Array.Empty<ErrorStackFrame>();
                // Method names alone form the stored stack and drive the XML check below.
                var stack = frames.Select(frame => frame.Method).ToArray();
                // The flags accumulate over the whole chain. XML is set by an XmlException or any
                // frame in ModuleXmlIncludes. Pascal is set by Pascal runtime or database-abort
                // exceptions, or by an ApiException with a Pascal location.
                xml |= current is XmlException ||
                    stack.Any(frame => frame.StartsWith(typeof(Modules.ModuleXmlIncludes).FullName + ".", StringComparison.Ordinal));
                pascal |= current is PascalRuntimeException or PascalDatabaseAbortException or ApiException { PascalLocation: not null };
                // Keeps the first Pascal invocation found while walking the chain.
                invocation ??= ErrorPascalInvocations.Get(current);
                // Only Pascal and ApiException messages are kept, and those are redacted. MySQL
                // errors and every other type get a fixed text, so raw exception messages are not
                // written.
                var message = current is PascalRuntimeException runtimeError
                    ? ErrorRedaction.Text(PascalErrorDescription.Summary(runtimeError.Diagnostics) + PascalErrorDescription.Cause(runtimeError.InnerException))
                    : current is ApiException { PascalLocation: not null } apiPascal
                        ? PascalErrorDescription.Summary(apiPascal)
                        : current is ApiException
                        ? ErrorRedaction.Text(current.Message)
                        : current is MySqlException
                            ? "Błąd dostawcy SQL; szczegóły identyfikują kod i SQLSTATE."
                            : "Treść wyjątku pominięta; typ i stos wskazują przyczynę bez zapisywania danych użytkownika.";
                // The error number and SQLSTATE come only from MySQL or Pascal database-abort
                // exceptions. Source diagnostics come from Pascal (up to 10), an XML parse
                // position or a template location. HResult is kept only for IO, access and Win32
                // errors, and the HTTP status only when the request exception has one.
                details.Add(new(
                    ErrorRedaction.Text(current.GetType().FullName ?? current.GetType().Name, 300),
                    message, stack,
                    current is MySqlException mysql ? mysql.Number :
                    current is PascalDatabaseAbortException paradox ? paradox.SqlCode : null,
                    current is MySqlException systemSql ? ErrorRedaction.Identifier(systemSql.SqlState, 8) :
                    current is PascalDatabaseAbortException sqlState ? ErrorRedaction.Identifier(sqlState.SqlState, 8) : null,
                    current is ApiException { PascalLocation: not null } apiPascalFailure
                        ? new[] { PascalErrorDescription.Diagnostic(apiPascalFailure) }
                        : current is PascalRuntimeException pascalFailure
                            ? pascalFailure.Diagnostics.Take(10).Select(PascalErrorDescription.Diagnostic).ToArray()
                        : current is XmlException xmlFailure
                            ? new[] { new ErrorSourceDiagnostic("xml_parse", xmlFailure.LineNumber, xmlFailure.LinePosition, null, null, ErrorRedaction.Text(xmlFailure.SourceUri, 500), null, null) }
                        : current is LegacyTemplateException print
                            ? new[] { new ErrorSourceDiagnostic(ErrorRedaction.Identifier(print.Code), print.Line, print.Column, null, ErrorRedaction.Text(print.SourceName, 150), null, null, null) }
                        : null,
                    _includeSourceLocations ? frames : null,
                    current is ApiException { ResourceDiagnostic: { } resource } ? Resource(resource) : null) { XmlSource = current is ApiException apiSource ? apiSource.XmlSource : (current as PascalRuntimeException)?.SourceContext as XmlDefinitionDiagnostic, Service = current is ApiException { ServiceDiagnostic: { } service } ? Service(service) : null, HResult = current is IOException or UnauthorizedAccessException or Win32Exception ? current.HResult : null, HttpStatus = current is System.Net.Http.HttpRequestException http && http.StatusCode is { } httpStatus ? (int)httpStatus : null });
                // An aggregate enqueues all of its inner exceptions; any other exception enqueues
                // only its InnerException.
                if (current is AggregateException aggregate)
                    foreach (var inner in aggregate.InnerExceptions) queue.Enqueue(inner);
                else if (current.InnerException is { } inner) queue.Enqueue(inner);
            }
            // The summary is the message of the first detail that carries a diagnostic with a
            // message. Otherwise it is the redacted text of an ApiException, or else a generic
            // message.
            var safeMessage = details.FirstOrDefault(detail => detail.Diagnostics?.Any(d => d.Message is not null) == true)?.Message
                ?? (error is ApiException ? ErrorRedaction.Text(error.Message) : "Wystąpił błąd. Sprawdź typ, stos i kod dostawcy.");
            // Developer test runs use synthetic arguments, so their message gets a prefix saying
            // the failure is not confirmed on valid data.
            if (code == "pascal_test_execution" && operation.StartsWith("developer-test/", StringComparison.Ordinal))
                safeMessage = "Test na syntetycznych argumentach (nie potwierdza awarii na poprawnych danych): " + safeMessage;
            // The code falls back to the ApiException code and then to "exception". XML wins over
            // pascal when both flags are set, and a null prefix lets Write derive it from source
            // and code.
            return Write(source, operation, code ?? (error is ApiException apiError ? apiError.Code : "exception"), status, safeMessage,
                details, traceId, xml ? "XML" : pascal ? "pascal" : null, null, invocation);
        }
        catch { return new("", false); }
    }

    /// <summary>
    /// Returns a bounded copy: identifiers are redacted to fixed lengths, attempt is clamped to
    /// 0..10, upstream status is kept only within 100..599, response bytes are clamped to 0..1 MiB,
    /// elapsed seconds to 0..3600 with non-finite values becoming 0, and program series is kept
    /// only within 1900..9999. For example, Attempt 12 becomes 10 and status 42 becomes null.
    /// </summary>
    private static ApiServiceDiagnostic Service(ApiServiceDiagnostic service) => new(
        ErrorRedaction.Identifier(service.Service, 50),
        ErrorRedaction.Identifier(service.Stage, 50),
        Math.Clamp(service.Attempt, 0, 10),
        service.UpstreamStatus is >= 100 and <= 599 ? service.UpstreamStatus : null,
        ErrorRedaction.Identifier(service.ResponseKind, 60),
        ErrorRedaction.Identifier(service.ContentKind, 40),
        Math.Clamp(service.ResponseBytes, 0, 1024 * 1024),
        double.IsFinite(service.ElapsedSeconds) ? Math.Clamp(service.ElapsedSeconds, 0, 3600) : 0,
        service.ProgramSeries is >= 1900 and <= 9999 ? service.ProgramSeries : null);

    /// <summary>
    /// Redacts a copy of the resource. Only the first 10 expected files are kept, and any that
    /// redaction turns into null are dropped.
    /// </summary>
    private static ApiResourceDiagnostic Resource(ApiResourceDiagnostic resource) => resource with
    {
        ConfigurationKey = ErrorRedaction.Identifier(resource.ConfigurationKey, 100),
        Directory = ErrorRedaction.LocalPath(resource.Directory) ?? "",
        ExpectedFiles = resource.ExpectedFiles.Take(10).Select(ErrorRedaction.LocalPath).OfType<string>().ToArray(),
        Hint = ErrorRedaction.Text(resource.Hint, 1200)
    };

    /// <summary>
    /// Writes a message-only incident with no exception details. Its file prefix comes from
    /// DiagnosticPrefix.
    /// </summary>
    public ErrorReceipt RecordDiagnostic(string source, string operation, string code, string message, int? status = null)
    {
        return Write(source, operation, code, status, ErrorRedaction.Text(message), Array.Empty<ErrorExceptionDetail>(),
            null);
    }

    /// <summary>
    /// Writes preflight diagnostics as one synthetic detail with status 422, up to 10 diagnostics
    /// and the current XML diagnostic context. Source "pascal" gives the pascal prefix.
    /// </summary>
    public ErrorReceipt RecordPascalDiagnostics(string operation, IReadOnlyList<PascalDiagnostic> diagnostics)
    {
        if (PascalMissingSource.OnlyMissing(diagnostics)) return new("", false);
        return Write("pascal", operation, "pascal_preflight", 422, PascalErrorDescription.Summary(diagnostics),
            new[] { new ErrorExceptionDetail("PascalPreflight", PascalErrorDescription.Summary(diagnostics), Array.Empty<string>(), null, null,
                diagnostics.Take(10).Select(PascalErrorDescription.Diagnostic).ToArray(), null, null) { XmlSource = XmlDiagnosticContext.Current } },
            null);
    }

    /// <summary>
    /// Client codes outside the allow-list become "javascript_" plus the reported source, so code
    /// "custom" from source "window" becomes javascript_window. The error type is limited to
    /// standard JavaScript error names, else JavaScriptError. Source "javascript" writes the file
    /// without a prefix.
    /// </summary>
    public ErrorReceipt RecordClient(ClientErrorReport report)
    {
        var message = ErrorRedaction.ClientMessage(report.Message);
        var stack = ErrorRedaction.ClientStack(report.Stack);
        var code = report.Code is "javascript_error" or "javascript_rejection" or "api_response_invalid"
            or "api_network_failed" or "script_load_failed" or "navigation_item_unavailable" or "navigation_form_missing"
                ? report.Code
                : "javascript_" + report.Source;
        return Write("javascript", ErrorRedaction.Route(report.Operation), code, null, message, new[]
        {
            new ErrorExceptionDetail(report.ErrorType is "Error" or "TypeError" or "ReferenceError" or "SyntaxError" or "RangeError" or "URIError" ? report.ErrorType : "JavaScriptError",
                message, stack, null, null, null, null, null)
        }, null, uiContext: ErrorUiContext.Clean(report.UiContext));
    }

    /// <summary>
    /// The newest incidents of the journal folder, at most limit (1 to 500) of them. Files that
    /// cannot be read are skipped; a missing folder gives an empty list.
    /// </summary>
    public IReadOnlyList<ErrorIncident> List(int limit)
    {
        if (limit is < 1 or > 500)
            throw new ApiException(400, "errors_limit", "Podaj liczbę zgłoszeń od 1 do 500.") { IsValidation = true };
        // Only the top folder is listed, although Get and ReadForTestReport also search the done
        // and wyjasnic subfolders. Files are not matched against IncidentFileName here.
        lock (_gate)
        {
            if (_invalidConfiguration || !Directory.Exists(_directory)) return Array.Empty<ErrorIncident>();
            // Throws IOException if the folder is a reparse point, and that exception reaches the
            // caller.
            RejectLinks(_directory);
            // Every file is read before sorting, so the cost grows with the folder size whatever
            // the limit is.
            return Directory.EnumerateFiles(_directory, "*.json", SearchOption.TopDirectoryOnly)
                .Select(file => ReadFile(file) is { } incident ? incident with { FilePath = file } : null)
                .OfType<ErrorIncident>()
                .OrderByDescending(incident => incident.OccurredAt)
                .Take(limit)
                .ToArray();
        }
    }

    /// <summary>
    /// Reads one incident file; a file over the incident size limit, unreadable or not an incident
    /// gives null, so one bad file does not stop a listing.
    /// </summary>
    private static ErrorIncident? ReadFile(string path)
    {
        try
        {
            // FileShare.Delete lets other processes move or delete the file while it is open for
            // reading.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            if (stream.Length > MaximumIncidentBytes) return null;
            return JsonSerializer.Deserialize<ErrorIncident>(stream, Json);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        { return null; }
    }

    /// <summary>
    /// Builds the incident, shrinks it once if it is too large, and writes it to a new file. The id
    /// is made before the try so that failure receipts also carry one, but Persisted false means
    /// that no file exists.
    /// </summary>
    private ErrorReceipt Write(string source, string operation, string code, int? status, string message, IReadOnlyList<ErrorExceptionDetail> exceptions, string? traceId, string? originPrefix = null, ErrorUiContext? uiContext = null, ErrorPascalInvocation? invocation = null)
    {
        using var timed = OperationTrace.Measure("errors.write-file");
        var id = Guid.NewGuid().ToString("N");
        try
        {
            if (_invalidConfiguration) return new(id, false);
            var at = DateTimeOffset.UtcNow;
            // The ambient UI context wins. The provider fills it when it is absent, and the
            // provider's clicks are borrowed only when the ambient context has none and both
            // actors share a session.
            var currentUi = ErrorUiContext.Current;
            var lateCapturedUi = _uiContextProvider?.Invoke();
            if (currentUi is null) currentUi = lateCapturedUi;
            else if (currentUi.Clicks is null && currentUi.Actor is { } actor && lateCapturedUi?.Actor?.Session == actor.Session)
                currentUi = currentUi with { Clicks = lateCapturedUi.Clicks };
            // Blank values get fallbacks, so every incident has a source, operation, code and
            // message.
            var incident = new ErrorIncident(
                id, at, UtilityTools.Version, Nonempty(ErrorRedaction.Identifier(source, 64), "application"),
                Nonempty(ErrorRedaction.Route(operation), "operation"),
                Nonempty(ErrorRedaction.Identifier(code, 100), "error"), status,
                Nonempty(message, "Wystąpił błąd."), exceptions, Environment.ProcessId, ErrorRedaction.Identifier(traceId)) {
                // An explicit context, such as one from a client report, keeps its own data, but
                // its actor comes from MatchActor against the ambient actor. Ambient clicks are
                // added only when that match is non-null and the report has no clicks.
                Invocation = invocation,
                Sql = ErrorSqlCapture.Snapshot(),
                UiContext = uiContext is null ? currentUi
                    : uiContext with { Actor = ErrorUiContext.MatchActor(uiContext, currentUi?.Actor),
                        Clicks = uiContext.Clicks ?? (ErrorUiContext.MatchActor(uiContext, currentUi?.Actor) is null ? null : currentUi?.Clicks) } };
            var bytes = JsonSerializer.SerializeToUtf8Bytes(incident, Json);
            if (bytes.Length > MaximumIncidentBytes)
            {
                // This is the second attempt. It compacts the SQL and keeps at most 4 exceptions,
                // each with a 300-character message, 4 stack entries, 2 diagnostics and 4 frames.
                incident = incident with
                {
                    Sql = ErrorSqlText.Compact(incident.Sql),
                    Exceptions = exceptions.Take(4).Select(exception => exception with
                    {
                        Message = ErrorRedaction.Text(exception.Message, 300),
                        Stack = exception.Stack.Take(4).ToArray(),
                        Diagnostics = exception.Diagnostics?.Take(2).ToArray(),
                        Frames = exception.Frames?.Take(4).ToArray()
                    }).ToArray()
                };
                bytes = JsonSerializer.SerializeToUtf8Bytes(incident, Json);
            }
            // If the incident is still over the limit, nothing is written and the result counts as
            // a failed write.
            if (bytes.Length > MaximumIncidentBytes)
            {
                lock (_gate) _writable = false;
                return new(id, false);
            }
            lock (_gate)
            {
                // The folder is created on the first write, and the reparse check comes after
                // creation so that an existing link at the path is refused.
                Directory.CreateDirectory(_directory);
                RejectLinks(_directory);
                var prefix = originPrefix ?? DiagnosticPrefix(source, code);
                // The name is an optional prefix plus underscore, the UTC time to milliseconds,
                // and the id. This is the shape that IncidentFileName and Get's wildcard expect.
                var path = Path.Combine(_directory, $"{(prefix.Length == 0 ? "" : prefix + "_")}{at.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture)}_{id}.json");
                // CreateNew throws if the name already exists, so an existing file is never
                // overwritten, and the catch reports the failure.
                using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                stream.Write(bytes);
                _writable = true;
            }
            // Notify runs outside _gate, so slow handlers do not hold up other writers.
            Notify(_directory, incident);
            return new(id, true);
        }
        catch
        {
            lock (_gate) _writable = false;
            return new(id, false);
        }
    }

    /// <summary>
    /// Searches the top folder and then done, wyjasnic and wyjasnic_pascal, and returns the first
    /// readable file whose content id matches. An invalid id gives 400, an unresolved configuration
    /// or an IO error gives 503, and no match gives 404.
    /// </summary>
    public ErrorIncident Get(string id)
    {
        // Exactly 32 lowercase hex characters, which keeps wildcard and path characters out of the
        // search pattern built below.
        if (!Regex.IsMatch(id, "^[a-f0-9]{32}$"))
            throw new ApiException(400, "error_id", "Niepoprawny identyfikator błędu.");
        if (_invalidConfiguration) throw new ApiException(503, "error_read_failed", "Niepoprawna konfiguracja katalogu dziennika.");
        try
        {
            if (Directory.Exists(_directory))
            {
                RejectLinks(_directory);
                foreach (var folder in new[] { "", "done", "wyjasnic", "wyjasnic_pascal" })
                {
                    var path = folder.Length == 0 ? _directory : Path.Combine(_directory, folder);
                    if (!Directory.Exists(path)) continue;
                    RejectLinks(path);
                    foreach (var file in Directory.EnumerateFiles(path, "*_" + id + ".json",
                        SearchOption.TopDirectoryOnly))
                    {
                        var incident = ReadFile(file);
                        // The name and the content must agree, so a file whose JSON holds another
                        // id is skipped.
                        if (incident?.Id == id) return incident with { FilePath = file };
                    }
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new ApiException(503, "error_read_failed", "Nie można odczytać pliku dziennika.", error);
        }
        throw new ApiException(404, "error_not_found", "Nie znaleziono zapisanego błędu.");
    }

    /// <summary>
    /// Checks that a parsed incident has the shape Write produces: a name that matches the pattern
    /// and the id, a UTC time, a positive process id, and every required string present and within
    /// its limit. It also requires at most 8 exceptions, 30 frames and 10 diagnostics each, SQL
    /// state limited to four values, and an invocation with up to 4 arguments.
    /// </summary>
    private static bool ValidIncident(ErrorIncident? incident, string fileName)
        => incident is not null && IncidentFileName.IsMatch(fileName) &&
        incident.Id is not null && Regex.IsMatch(incident.Id, "^[a-f0-9]{32}$") &&
        fileName.EndsWith("_" + incident.Id + ".json", StringComparison.Ordinal) &&
        incident.OccurredAt != default && incident.OccurredAt.Offset == TimeSpan.Zero &&
        incident.ProcessId > 0 &&
        Bounded(incident.Version, 40) && Bounded(incident.Source, 64) &&
        Bounded(incident.Operation, 240) && Bounded(incident.Code, 100) &&
        Bounded(incident.Message, 1800) && incident.Exceptions is not null &&
        incident.Exceptions.Count <= 8 &&
        (incident.Sql is not { } sql || !new[] { sql.Failed, sql.Last, sql.Planned }.Any(query =>
            query is not null &&
            (query.Sql is null || query.Sql.Length > 8192 || query.Provider?.Length > 64 ||
                query.State is not ("ok" or "error" or "running" or "not_executed") ||
                query.ErrorCode?.Length > 100 || query.Note?.Length > 600 ||
                !double.IsFinite(query.DurationMs) || query.DurationMs < 0))) &&
        (incident.Invocation is not { } invocation ||
            (Bounded(invocation.UnitName, 150) && Bounded(invocation.Function, 100) &&
             !(invocation.ActionKey?.Length > 200) && !(invocation.Caption?.Length > 200) &&
             invocation.Arguments is not null && invocation.Arguments.Count <= 4 &&
             invocation.Arguments.All(a => a is not null && Bounded(a.Name, 100) && Bounded(a.Type, 80) && a.Value is not null && a.Value.Length <= 300))) &&
        incident.Exceptions.All(exception =>
            exception is not null && Bounded(exception.Type, 300) && Bounded(exception.Message, 1800) &&
            exception.Stack is not null && exception.Stack.Count <= 30 &&
            exception.Stack.All(frame => Bounded(frame, 240)) &&
            (exception.Diagnostics is not { } diagnostics || (diagnostics.Count <= 10 &&
                !diagnostics.Any(diagnostic => diagnostic is null || !Bounded(diagnostic.Code, 100) ||
                    diagnostic.Line < 0 || diagnostic.Column < 0 || diagnostic.Routine?.Length > 100 ||
                    diagnostic.UnitName?.Length > 150 || diagnostic.SourcePath?.Length > 500 ||
                    diagnostic.Message?.Length > 1200 || diagnostic.HostFunction?.Length > 200))) &&
            (exception.Frames is not { } frames || (frames.Count <= 30 &&
                !frames.Any(frame => frame is null || !Bounded(frame.Method, 240) || frame.SourcePath?.Length > 500 ||
                    frame.Line < 0 || frame.Column < 0))) &&
            (exception.Resource is not { } resource || (Bounded(resource.ConfigurationKey, 100) &&
                Bounded(resource.Directory, 500) && Bounded(resource.Hint, 1200) &&
                resource.ExpectedFiles is not null && resource.ExpectedFiles.Count <= 10 &&
                !resource.ExpectedFiles.Any(file => !Bounded(file, 500)))));

    /// <summary>
    /// Null or empty text fails, so Bounded also requires the value to be present.
    /// </summary>
    private static bool Bounded(string? text, int length) => !string.IsNullOrEmpty(text) && text.Length <= length;

    /// <summary>
    /// Pascal is checked before XML, so source "xml" with code "pascal_x" gives pascal. Source
    /// "api" with code xml_schema gives XML, javascript gets no prefix, and anything else gets exe.
    /// </summary>
    private static string DiagnosticPrefix(string source, string code)
    {
        if (source.Equals("pascal", StringComparison.OrdinalIgnoreCase) ||
            code.StartsWith("pascal_", StringComparison.OrdinalIgnoreCase))
            return "pascal";
        if (source.Equals("xml", StringComparison.OrdinalIgnoreCase) ||
            code.StartsWith("xml_", StringComparison.OrdinalIgnoreCase))
            return "XML";
        return source.Equals("javascript", StringComparison.OrdinalIgnoreCase) ? "" : "exe";
    }

    private static string Nonempty(string? value, string fallback) => string.IsNullOrEmpty(value) ? fallback : value;

    /// <summary>
    /// Checks only the given path's own attributes. GetAttributes throws if the path does not
    /// exist.
    /// </summary>
    private static void RejectLinks(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Katalog lub plik dziennika jest dowiązaniem.");
    }

    /// <summary>
    /// Collects incidents from the top folder and the three subfolders, keyed by id so that the
    /// first copy found wins. Reading stops at 10,000 matching files, 5 seconds or 32,000,000 bytes
    /// and adds a note. The success flag is true only with no problems, and at most 30 problems are
    /// returned.
    /// </summary>
    public ErrorTestReportInput ReadForTestReport()
    {
        var incidents = new Dictionary<string, ErrorIncident>(StringComparer.Ordinal);
        var problems = new List<string>();
        var stopwatch = Stopwatch.StartNew();
        long bytes = 0;
        int files = 0;
        if (_invalidConfiguration)
            return new([], false, new[] { "Niepoprawny katalog errors." });
        try
        {
            var truncated = false;
            foreach (var folder in new[] { "", "done", "wyjasnic", "wyjasnic_pascal" })
            {
                var path = folder.Length == 0 ? _directory : Path.Combine(_directory, folder);
                if (!Directory.Exists(path)) continue;
                RejectLinks(_directory);
                RejectLinks(path);
                foreach (var file in Directory.EnumerateFiles(path, "*.json", SearchOption.TopDirectoryOnly))
                {
                    // Only files named like Write's output count toward the limits or get read.
                    if (!IncidentFileName.IsMatch(Path.GetFileName(file))) continue;
                    // The 10,001st file, or the first file after 5 seconds, stops the read, so at
                    // most 10,000 files are read.
                    if (++files > 10000 || stopwatch.Elapsed.TotalSeconds > 5)
                    {
                        problems.Add("Limit odczytu errors: raport częściowy. Nie potwierdzono napraw.");
                        truncated = true;
                        break;
                    }
                    var size = new FileInfo(file).Length;
                    bytes += size;
                    // The size is added before the check, so the file that crosses the limit is
                    // not read.
                    if (bytes > 32_000_000)
                    {
                        problems.Add("Limit rozmiaru errors: raport częściowy. Nie potwierdzono napraw.");
                        truncated = true;
                        break;
                    }
                    var incident = ReadFile(file);
                    if (incident is null)
                        problems.Add("Nie udało się odczytać zgłoszenia: " + Path.GetFileName(file));
                    else incidents.TryAdd(incident.Id, incident with { FilePath = file });
                }
                // Also leaves the folder loop, so later folders are not read once a limit is hit.
                if (truncated) break;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { problems.Add("Odczyt errors niepełny; sprawdź dostęp do katalogu. Nie potwierdzono napraw."); }
        return new([.. incidents.Values], problems.Count == 0, problems.Take(30).ToArray());
    }

    /// <summary>
    /// Appends a form_open_partial_commit line at most once per UTC day, module, form and segment
    /// count, with the same checks as WriteDeduplicatedWarning.
    /// </summary>
    public void RecordOpeningPhaseWarning(string module, string form, int completedSegments)
    {
        if (_invalidConfiguration)
            return;
        // The UTC day makes both the dedup key and the warnings file name change at UTC midnight.
        var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var key = string.Join('\n', "opening-phase", timestamp, module, form, completedSegments.ToString(CultureInfo.InvariantCulture));
        lock (WarningGate)
        {
            // The key is added before writing, so a write that fails or is skipped below is not
            // retried that day by this instance.
            if (!_columnWarnings.Add(key))
                return;
            // Keeps the set at 4096 keys; which keys go follows the HashSet enumeration order.
            while (_columnWarnings.Count > 4096)
                _columnWarnings.Remove(_columnWarnings.First());
            try
            {
                // A reparse point anywhere from the folder up to the root stops the write without
                // a message.
                for (var directory = new DirectoryInfo(_directory); directory is not null; directory = directory.Parent)
                    if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0)
                        return;
                Directory.CreateDirectory(_directory);
                var path = Path.Combine(_directory, $"warnings-{timestamp}.txt");
                // An existing file that is a link or already over 4,000,000 bytes is left alone,
                // which caps the size of each day's file.
                if (File.Exists(path) && ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 ||
                                          new FileInfo(path).Length > 4_000_000))
                    return;
                var line = JsonSerializer.Serialize(new
                {
                    time = DateTimeOffset.UtcNow,
                    level = "Warning",
                    kind = "form_open_partial_commit",
                    module,
                    form,
                    completedSegments,
                    message = "Otwieranie przerwano po ukończeniu wcześniejszych etapów. Zatwierdzone operacje i odrębny import walut nie są powtarzane ani cofane."
                });
                // Append mode with ReadWrite sharing lets other handles keep the file open while a
                // line is added.
                using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                stream.Write(Encoding.UTF8.GetBytes(line + Environment.NewLine));
                Trace.TraceWarning("Otwieranie przerwano po ukończeniu wcześniejszych etapów. Zatwierdzone operacje i odrębny import walut nie są powtarzane ani cofane.");
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Deduplicated per day by module, form and table.
    /// </summary>
    public void RecordGeneralPrintWarning(string module, string form, string table)
        => WriteDeduplicatedWarning(new[] { "general-print", module, form, table }, "Wydruk ogólny formularza z XML. Nie wykonuje własnych szablonów TPL ani fonprintbefore/fonprint/fonprinted.",
            () => JsonSerializer.Serialize(new { time = DateTimeOffset.UtcNow, level = "Warning", kind = "source_general_print", module, form, table, message = "Wydruk ogólny formularza z XML. Nie wykonuje własnych szablonów TPL ani fonprintbefore/fonprint/fonprinted." }));

    /// <summary>
    /// The key leaves out the operation, so a missing file is reported once per day whichever
    /// operation hit it.
    /// </summary>
    internal void RecordMissingPlugin(string source, string operation)
    {
        var message = "Brak pliku: " + source;
        WriteDeduplicatedWarning(new[] { "optional_plugin_missing", source }, message,
            () => JsonSerializer.Serialize(new { time = DateTimeOffset.UtcNow, level = "Warning", kind = "optional_plugin_missing", source, operation, message }));
    }

    internal void RecordMissingChildScript(string module, string form, string table, string source, string message)
        => WriteDeduplicatedWarning(new[] { "child_script_missing", module, form, table, source }, message,
            () => JsonSerializer.Serialize(new { time = DateTimeOffset.UtcNow, level = "Warning", kind = "child_script_missing", module, form, table, source, message }));

    /// <summary>
    /// The key leaves out module and form, so each database, table, field and type combination is
    /// logged once per day even if several forms show it.
    /// </summary>
    internal void RecordAdditionalFieldTypeWarning(string database, string module, string form, string table, string field,
        string actualType, string expectedSqlType, string definedType)
    {
        var message = $"Pole dodatkowe {table}.{field} · w bazie {actualType} · oczekiwany SQL {expectedSqlType} ({definedType}). Pole dostępne tylko do odczytu.";
        WriteDeduplicatedWarning(new[] { "additional_field_type_mismatch", database, table, field, actualType, expectedSqlType, definedType }, message,
            () => JsonSerializer.Serialize(new { time = DateTimeOffset.UtcNow, level = "Warning", kind = "additional_field_type_mismatch", database, module, form, table, field, actualType, expectedSqlType, definedType, message }));
    }

    internal void RecordLegacyDocumentCleanupWarning(string database)
        => WriteDeduplicatedWarning(new[] { "source_legacy_document_cleanup_deferred", database }, "Pominięto bezwarunkowe czyszczenie tabeli dk_dok_xml podczas konserwacji bazy. Tabela może zawierać zachowane dokumenty XML.",
            () => JsonSerializer.Serialize(new { time = DateTimeOffset.UtcNow, level = "Warning", kind = "source_legacy_document_cleanup_deferred", database, table = "dk_dok_xml", sourceFile = "modules/modules/functions4.pas", routine = "fNaprawLogi", message = "Pominięto bezwarunkowe czyszczenie tabeli dk_dok_xml podczas konserwacji bazy. Tabela może zawierać zachowane dokumenty XML." }));

    /// <summary>
    /// Common path for the newer warnings. The key is the UTC day plus the scope joined with
    /// newlines, and serialize runs only after every check passes, so skipped warnings build no
    /// JSON. All errors are swallowed.
    /// </summary>
    private void WriteDeduplicatedWarning(string[] scope, string message, Func<string> serialize)
    {
        if (_invalidConfiguration) return;
        var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var key = timestamp + "\n" + string.Join('\n', scope);
        lock (WarningGate)
        {
            if (!_columnWarnings.Add(key)) return;
            while (_columnWarnings.Count > 4096) _columnWarnings.Remove(_columnWarnings.First());
            try
            {
                for (var directory = new DirectoryInfo(_directory); directory is not null; directory = directory.Parent)
                    if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0) return;
                Directory.CreateDirectory(_directory);
                var path = Path.Combine(_directory, $"warnings-{timestamp}.txt");
                if (File.Exists(path) && ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length > 4_000_000))
                    return;
                using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                var bytes = Encoding.UTF8.GetBytes(serialize() + Environment.NewLine);
                stream.Write(bytes);
                Trace.TraceWarning(message);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// The key covers the day, database, module, form, table, field and both types but not the
    /// caption, so a changed caption alone does not log again.
    /// </summary>
    public void RecordColumnTypeWarning(string database, string module, string form, string table, string field,
        string caption, string xmlType, string actualType)
    {
        if (_invalidConfiguration) return;
        var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var key = string.Join('\n', timestamp, database, module, form, table, field, xmlType, actualType);
        lock (WarningGate)
        {
            if (!_columnWarnings.Add(key)) return;
            while (_columnWarnings.Count > 4096) _columnWarnings.Remove(_columnWarnings.First());
            try
            {
                for (var directory = new DirectoryInfo(_directory); directory is not null; directory = directory.Parent)
                    if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0) return;
                Directory.CreateDirectory(_directory);
                var path = Path.Combine(_directory, $"warnings-{timestamp}.txt");
                if (File.Exists(path) && ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length > 4_000_000))
                    return;
                var message = $"Typ kolumny różni się od XML. Tabela: {table}, pole: {field} ({caption}), XML: {xmlType}, baza: {actualType}. Zachowano typ fizyczny; zmiana struktury wymaga osobnej migracji.";
                var line = JsonSerializer.Serialize(new { time = DateTimeOffset.UtcNow, level = "Warning", kind = "column_type_mismatch", database, module, form, table, field, caption, xmlType, actualType, message });
                using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                var bytes = Encoding.UTF8.GetBytes(line + Environment.NewLine);
                stream.Write(bytes);
                Trace.TraceWarning(message);
            }
            catch (Exception)
            {
            }
        }
    }
}

