/*
 * Keeps process-local progress for database preparation runs, keyed by ids that must be 32-digit
 * hexadecimal GUIDs. Begin registers a running entry, with five pending login phases when asked,
 * and returns an Operation handle. Phase changes, lifecycle messages and stage steps on that
 * handle all go through Update, which rewrites the shared entry under the journal lock. Complete
 * or Dispose stops the handle from making further updates, so calling Complete before Dispose
 * keeps the run marked completed. Read returns the latest snapshot for polling.
 */
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Modules;

namespace RalroRen.Web.Database;

/// <summary>One validated preparation step; total zero means indeterminate.</summary>
public sealed record DatabasePreparationStep(string Stage, int Completed, int Total, string? Module = null);

public sealed record DatabasePreparationPhase(string Name, string State);

public sealed record DatabasePreparationDetail(string? Hook, string? Operation, string? Message);

/// <summary>Process-local progress of one database preparation; ids carry no authority.</summary>
public sealed record DatabasePreparationStatus(string Id, string State, int Percent, DatabasePreparationStep Step)
{
    public IReadOnlyList<DatabasePreparationPhase>? Phases { get; init; }
    public DatabasePreparationDetail? Detail { get; init; }
};

/// <summary>Process-local progress channel keeping at most 32 preparation entries.</summary>
internal sealed class DatabasePreparationJournal
{
    private readonly object _sync = new();
    private readonly Dictionary<string, DatabasePreparationStatus> _entries = new(StringComparer.Ordinal);
    internal static void Validate(string id)
    {
        // The "N" format accepts only 32 hex digits, with no hyphens or braces.
        if (!Guid.TryParseExact(id, "N", out _)) throw new ApiException(400, "database_progress_id", "Nieprawidłowy identyfikator przygotowania bazy.");
    }

    internal Operation Begin(string? id, bool login = false)
    {
        // A null id gives an untracked handle whose reports change nothing.
        if (id is null) return new Operation(this, null);
        Validate(id);
        lock (_sync)
        {
            // An id is refused while its entry is still stored, even after it has finished. At 32
            // entries, the next loop removes whichever key the dictionary enumerates first until
            // there is room.
            if (_entries.ContainsKey(id)) throw new ApiException(409, "database_progress_reused", "Ta próba przygotowania została już rozpoczęta. Uruchom nową próbę.");
            while (_entries.Count >= 32) _entries.Remove(_entries.Keys.First());
            // Runs that are not logins keep Phases null, and WithPhase then leaves them unchanged.
            _entries[id] = new(id, "running", 0, new("starting", 0, 0)) { Phases = login ? [new("authentication", "pending"), new("before-open", "pending"), new("structure", "pending"), new("session", "pending"), new("open-database", "pending")] : null };
        }
        return new Operation(this, id);
    }

    /// <summary>
    /// Returns null for ids that are unknown or already evicted.
    /// </summary>
    internal DatabasePreparationStatus? Read(string id) { Validate(id); lock (_sync) return _entries.GetValueOrDefault(id); }

    internal sealed class Operation(DatabasePreparationJournal journal, string? id) : IDisposable
    {
        private bool _finished;
        private string? _phase;
        private string? _hook;
        private string? _lastOperation;
        private bool _resettingRowStatus;
        /// <summary>
        /// These hold the latest visible wait and progress messages. A hidden message clears its
        /// slot.
        /// </summary>
        private ModuleLifecycleProgress? _wait, _counter;

        internal bool IsTracked => id is not null;
        /// <summary>
        /// Clears the hook, last operation, row-status flag and both message slots, then shows the
        /// phase with an indeterminate step.
        /// </summary>
        internal void StartPhase(string name, string? hook = null) { _phase = name; _hook = hook; _lastOperation = null; _resettingRowStatus = false; _wait = _counter = null; Update(status => WithPhase(status, name, "running") with { Step = new(name, 0, 0), Detail = hook is null ? null : new(hook, null, null) }); }
        /// <summary>
        /// Clears the current phase only when the name matches, so Dispose can still mark an
        /// unfinished current phase as failed.
        /// </summary>
        internal void FinishPhase(string name, string state = "completed") { if (_phase == name) _phase = null; Update(status => WithPhase(status, name, state)); }
        internal void ReportLifecycle(ModuleLifecycleProgress progress)
        {
            if (progress.Kind == "wait") _wait = progress.Visible ? progress : null;
            else if (progress.Kind == "progress") _counter = progress.Visible ? progress : null;
            PublishLifecycleStep();
        }

        internal void ReportRowStatusMigration(bool active)
        {
            _resettingRowStatus = active;
            // The operation name stays set after the migration ends, until the next StartPhase.
            if (active) _lastOperation = "BinDB.ResetRowStatus";
            PublishLifecycleStep();
        }

        private void PublishLifecycleStep()
        {
            // Lifecycle messages are shown only in these two phases.
            if (_phase is not ("before-open" or "open-database")) return;
            var operations = new[] { _counter?.Title, _counter?.Info, _wait?.Title, _wait?.Info }.Where(text => !string.IsNullOrWhiteSpace(text)).Distinct();
            var detail = new DatabasePreparationDetail(_hook, _lastOperation, ErrorRedaction.Text(string.Join("\n", operations), 500));
            var stage = _resettingRowStatus ? "row-status-migration" : _phase;
            // The step is indeterminate during row-status migration, when there is no counter, or
            // when the range is empty or inverted.
            if (_resettingRowStatus || _counter is not { } counter || !(counter.Maximum > counter.Minimum))
            { Report(new(stage, 0, 0), detail); return; }
            // Long arithmetic avoids int overflow. For example, Minimum 10, Maximum 30 and
            // Position 25 give total 20, completed 15 and step 75 of 100.
            var total = (long)counter.Maximum - (long)counter.Minimum;
            var completed = Math.Clamp((long)counter.Position - (long)counter.Minimum, 0L, total);
            Report(new(stage, (int)(100 * completed / total), 100), detail);
        }

        private static DatabasePreparationStatus WithPhase(DatabasePreparationStatus status, string name, string state) => status.Phases is null ? status : status with { Phases = status.Phases.Select(phase => phase.Name == name ? phase with { State = state } : phase).ToArray() };

        public void Report(DatabasePreparationStep step) => Report(step, null);
        private void Report(DatabasePreparationStep step, DatabasePreparationDetail? detail)
        {
            // Each stage fills one band of the overall percent. For example, "tables" at 10 of 40
            // gives 20 + 45*10/40 = 31. Unknown stages use the 0–2 band, and a total of zero
            // yields only the band's start.
            var (start, span) = step.Stage switch
            { "bootstrap" => (2, 18), "tables" => (20, 45), "defaults" => (65, 15), "views" => (80, 15), "verification" => (95, 4), _ => (0, 2) };
            var percent = start + (step.Total > 0 ? span * Math.Clamp(step.Completed, 0, step.Total) / step.Total : 0);
            // The percent never goes down. The public Report overload clears Detail.
            Update(status => status with { Percent = Math.Max(status.Percent, percent), Step = step, Detail = detail });
        }

        private void Update(Func<DatabasePreparationStatus, DatabasePreparationStatus> update)
        {
            if (id is null || _finished) return;
            // If the entry has been evicted, the update is silently dropped.
            lock (journal._sync) if (journal._entries.TryGetValue(id, out var status)) journal._entries[id] = update(status);
        }

        /// <summary>
        /// Complete writes its update before setting the finished flag, so a later Dispose changes
        /// nothing.
        /// </summary>
        public void Complete() { Update(status => status with { State = "completed", Percent = 100, Step = new("completed", 1, 1) }); _finished = true; }
        public void Dispose() { Update(status => (_phase is null ? status : WithPhase(status, _phase, "failed")) with { State = "failed" }); _finished = true; }
    }
}
