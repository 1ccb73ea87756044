/*
 * Persists one JSON issue report per source scope in a storage directory, and serves filtered
 * pages and JSON or CSV exports from it. Every public method takes an in-process lock. Update also
 * holds an exclusive lock file, re-reads the stored report, merges new results through
 * ApplicationIssueReport.Build, and replaces the file from a temporary copy. Each path is first
 * checked for reparse points anywhere up its directory chain. Oversized, invalid or foreign-scope
 * reports raise ApiException and are never overwritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using RalroRen.Web.Database;

namespace RalroRen.Web.Tools;

public sealed class ApplicationIssueStore
{
    private readonly string StorageDirectory;
    private readonly object _gate = new();
    /// <summary>
    /// Full paths of the source roots joined with '|'. A stored report is accepted only when its
    /// scope equals this exact string, so the order of the roots matters.
    /// </summary>
    private readonly string _scope;
    /// <summary>
    /// Last report read or written. Update clears it so that the merge starts from the file on
    /// disk.
    /// </summary>
    private ApplicationIssuesReport? _cached;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public ApplicationIssueStore(string directory, IReadOnlyList<string> sourceRoots)
    {
        StorageDirectory = directory;
        _scope = string.Join('|', sourceRoots.Select(Path.GetFullPath));
    }
    public string ReportPath => Path.Combine(StorageDirectory, "latest-issues.json");
    /// <summary>
    /// Walks from the full path up to the root and throws 422 if any existing file or directory on
    /// that chain is a reparse point, such as a symlink or junction. Components that do not exist
    /// are skipped.
    /// </summary>
    private static void SafePath(string path)
    {
        for (var path2 = Path.GetFullPath(path); !string.IsNullOrEmpty(path2); path2 = Path.GetDirectoryName(path2))
        {
            if ((Directory.Exists(path2) || File.Exists(path2))
                && (File.GetAttributes(path2) & FileAttributes.ReparsePoint) != 0)
                throw new ApiException(422, "issue_report_path", "Raport błędów nie obsługuje dowiązań katalogów ani plików.");
        }
    }
    /// <summary>
    /// Returns null when no report file exists. The file wraps the report as { scope, report }. A
    /// scope mismatch, a schema version other than 1, more than 20,000 issues or duplicate issue
    /// ids all become 422 issue_report_invalid, and the file is left as it is.
    /// </summary>
    private ApplicationIssuesReport? Read()
    {
        if (_cached != null) return _cached;
        SafePath(ReportPath);
        if (!File.Exists(ReportPath)) return null;
        // The size is checked before parsing, so an oversized file is never read into memory.
        if (new FileInfo(ReportPath).Length > 24_000_000)
            throw new ApiException(422, "issue_report_limit", "Poprzedni raport jest zbyt duży. Nie nadpisano historii.");
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(ReportPath));
            if (document.RootElement.GetProperty("scope").GetString() != _scope)
                throw new JsonException("Report belongs to another source scope.");
            var stored = JsonSerializer.Deserialize<ApplicationIssuesReport>(document.RootElement.GetProperty("report"), Json)
                         ?? throw new JsonException();
            if (stored.SchemaVersion != 1 || stored.Issues.Count > 20_000
                || stored.Issues.Select(i => i.Id).Distinct().Count() != stored.Issues.Count)
                throw new JsonException();
            return _cached = stored;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new ApiException(422, "issue_report_invalid",
                "Historia raportu jest niepoprawna lub pochodzi z innego zakresu źródeł. Zachowano plik; nie rozpoczęto pustej historii.", ex);
        }
    }
    /// <summary>
    /// Offset must be non-negative, limit 1 to 200, query at most 150 characters, and state empty
    /// or one of the five listed values. The returned total is the filtered count, while the
    /// per-state counts cover every stored issue whatever the filters. With no stored report, an
    /// empty page with an empty run id is returned.
    /// </summary>
    public ApplicationIssuesPage Page(int offset = 0, int limit = 100, string query = null, string state = null)
    {
        if (offset < 0 || limit is < 1 or > 200 || (query?.Length ?? 0) > 150 || state is not null and not "" and not "new"
            and not "recurring" and not "verified" and not "needs-reproduction" and not "owner-needed")
            throw new ApiException(400, "issue_report_filter", "Niepoprawne filtry raportu błędów.");
        lock (_gate)
        {
            var stored = Read();
            var issues = stored?.Issues ?? Array.Empty<ApplicationIssue>();
            var filtered = issues.Where(i =>
            {
                if (!string.IsNullOrEmpty(state) && i.State != state) return false;
                if (string.IsNullOrWhiteSpace(query)) return true;
                // The query is a case-insensitive substring match over the joined fields, so a
                // match can also span the space between two adjacent fields.
                return string.Join(' ', [i.Source, i.Routine, i.Host, i.Code, i.Message, i.Reason, i.Id])
                    .Contains(query, StringComparison.OrdinalIgnoreCase);
            }).ToArray();
            return new ApplicationIssuesPage(stored?.RunId ?? "", stored?.At, stored?.Complete ?? false,
                filtered.Length, offset, issues.GroupBy(i => i.State).ToDictionary(g => g.Key, g => g.Count()),
                filtered.Skip(offset).Take(limit).ToArray(), stored?.Warnings ?? [], ReportPath)
            { TestComplete = stored?.TestComplete ?? false };
        }
    }
    public ApplicationIssuesPage Update(RalroRen.Web.Diagnostics.ErrorTestReportInput input, IReadOnlyList<ApplicationFunctionTest> items, string runId, bool completedTest, string engine)
    {
        lock (_gate)
        {
            SafePath(StorageDirectory);
            Directory.CreateDirectory(StorageDirectory);
            var lockPath = Path.Combine(StorageDirectory, "issues.lock");
            SafePath(lockPath);
            // Opening with FileShare.None makes any other open of issues.lock fail while this
            // handle is held. The handle is released when the method returns.
            using var mutex = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            _cached = null;
            var existing = Read();
            var current = ApplicationIssueReport.Build(existing, input, items, runId, completedTest, engine, DateTimeOffset.UtcNow);
            // The same 24,000,000-byte limit that Read enforces is applied here, so a report that
            // gets written can be read back.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new { scope = _scope, report = current }, Json);
            if (bytes.Length > 24_000_000)
                throw new ApiException(422, "issue_report_limit", "Przekroczono rozmiar raportu; poprzednia historia zachowana.");
            // The report is replaced only by moving a fully written temp file over it. The finally
            // block deletes the temp file if the write or the move fails, which leaves the
            // previous report in place.
            var temp = Path.Combine(StorageDirectory, "issues-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllBytes(temp, bytes);
                SafePath(ReportPath);
                File.Move(temp, ReportPath, true);
                _cached = current;
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            // Returns the first page (offset 0, limit 100, no filters), built from the newly
            // cached report.
            return Page();
        }
   }
   /// <summary>
   /// When no report exists, an empty schema-1 report stamped with the current time is exported.
   /// CSV text is prefixed with a UTF-8 byte order mark so that spreadsheet programs detect the
   /// encoding.
   /// </summary>
   public object Export(string format)
   {
       lock (_gate)
       {
           var report = Read() ?? new(1, "", DateTimeOffset.UtcNow, "", false, [], []);
           if (format != "json" && format != "csv")
               throw new ApiException(400, "issue_report_format", "Wybierz JSON albo CSV.");
           return new { filename = "raport-bledow-i-napraw." + format, contentType = format == "csv" ? "text/csv;charset=utf-8" : "application/json",
               text = format == "csv" ? "\uFEFF" + ApplicationIssueReport.Csv(report) : JsonSerializer.Serialize(report, Json) };
        }
    }
}
