/*
 * Keeps an in-memory registry of form sessions keyed by random hex ids, each holding a stored
 * script context, a lifecycle plan and per-session bookkeeping. Create validates and registers an
 * entry. AcquireAsync checks id and scope, waits on the entry's one-slot semaphore and returns a
 * Lease whose Context is a working clone. Lease.Commit publishes that clone back as a stored copy,
 * and Dispose releases the semaphore. Both dictionaries and the entry fields changed here are
 * guarded by _gate. Purge expires idle entries that no lease holds and records them in _closed, so
 * WasClosed can tell a closed id from an unknown one.
 */
using RalroRen.Web.Database;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;
using RalroRen.Web.Pascal;
using RalroRen.Web.Schema;
namespace RalroRen.Web.Forms;

public sealed class FormSessions
{
    /// <summary>
    /// Idle time after which an unheld entry is purged or rejected on acquire; closed ids stay in
    /// _closed for the same span.
    /// </summary>
    private readonly TimeSpan _ttl;
    /// <summary>
    /// Upper bound on live entries; Create throws 429 once it is reached, after a purge has had the
    /// chance to free slots.
    /// </summary>
    private readonly int _capacity;
    /// <summary>
    /// Every timestamp and expiry check reads this clock, so a test clock controls all expiry here.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Defaults: 30 minutes idle, 128 live sessions, UTC time.
    /// </summary>
    public FormSessions() : this(TimeSpan.FromMinutes(30), 128, () => DateTimeOffset.UtcNow) { }
    public FormSessions(TimeSpan ttl, int capacity, Func<DateTimeOffset> clock)
    {
        // ttl must be positive and capacity within 1..1024; both checks raise the same exception,
        // named after capacity.
        if (ttl <= TimeSpan.Zero || capacity < 1 || capacity > 1024)
            throw new ArgumentOutOfRangeException(nameof(capacity));
        _ttl = ttl;
        _capacity = capacity;
        _clock = clock;
    }
    /// <summary>
    /// Mutable per-session record. Execution admits one lease at a time, while bookkeeping such as
    /// Invalid, LastUsed and Scope is changed under the owner's _gate.
    /// </summary>
    internal sealed class Entry(FormSessionScope scope, FormLifecyclePlan plan, PascalExecutionContext context, DateTimeOffset at, string? version, RelatedFormBinding? parent)
    {
        internal FormSessionScope Scope = scope;
        internal FieldPickerState? ActivePicker;
        internal FormLifecyclePlan Plan = plan;
        /// <summary>
        /// Stored as a Persistent copy, so the creator's context object is not kept and
        /// export/clipboard host values are dropped.
        /// </summary>
        internal PascalExecutionContext Context = Persistent(context);
        internal DateTimeOffset LastUsed = at;
        internal string? Version = version;
        /// <summary>
        /// AfterAddSaveRevision grows only through CommitAfterAddSave; Revision grows on every
        /// Commit.
        /// </summary>
        internal long AfterAddSaveRevision;
        internal long Revision;
        internal RelatedFormBinding? Parent = parent;
        internal FormRepeatAddOpen? RepeatAddOpen;
        internal bool RepeatAddReady;
        /// <summary>
        /// Set when the session is closed, expired or cleared; any lease still holding the entry
        /// then gets MissingSession on its next checked call.
        /// </summary>
        internal bool Invalid;
        internal readonly SourceFormContinuationLifetime SourceLifetime = new();
        /// <summary>
        /// Maps each source identity to an opaque owner object passed to the cell-cache callbacks;
        /// ReleaseCellPages is the release callback bound by the first WithSourceCells call.
        /// </summary>
        internal Dictionary<string, object> CellOwners = new(StringComparer.Ordinal);
        internal Action<object>? ReleaseCellPages;
        internal Dictionary<string, ChildListState> ChildLists = new(StringComparer.Ordinal);
        /// <summary>
        /// Count 1: AcquireAsync waits on it, Lease.Dispose releases it, and Purge treats a count
        /// of 0 as a busy session.
        /// </summary>
        internal readonly SemaphoreSlim Execution = new(1, 1);
        /// <summary>
        /// Detaches the callback before calling it, then releases every owner and empties the map;
        /// with no callback bound, the owners are just dropped. A later WithSourceCells can then
        /// bind a new callback.
        /// </summary>
        internal void CloseCellPages()
        {
            var release = ReleaseCellPages;
            ReleaseCellPages = null;
            if (release is not null)
                foreach (var owner in CellOwners.Values) release(owner);
            CellOwners.Clear();
        }
    }
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Tombstones of closed or expired ids with their scope and close time, capped at 512 and
    /// removed once older than the TTL.
    /// </summary>
    private readonly Dictionary<string, (FormSessionScope Scope, DateTimeOffset At)> _closed = new(StringComparer.Ordinal);

    /// <summary>
    /// Handle to one session while it owns the entry's semaphore. Context is a private working
    /// clone the caller may change; nothing reaches the entry until Commit.
    /// </summary>
    public sealed class Lease : IDisposable
    {
        private readonly FormSessions _owner;
        private readonly Entry _entry;
        private bool _disposed;
        internal Lease(FormSessions owner, string id, Entry entry, PascalExecutionContext context)
        {
            _owner = owner;
            _entry = entry;
            Id = id;
            Context = context;
        }
        public string Id { get; }
        internal bool IsDisposed => _disposed;
        internal long AfterAddSaveRevision => _entry.AfterAddSaveRevision;
        internal long Revision => _entry.Revision;
        internal CancellationToken SourceContinuationCancellation => _entry.SourceLifetime.Token;
        public FormLifecyclePlan Plan => _entry.Plan;
        public FormSessionScope Scope => _entry.Scope;
        public string? Version => _entry.Version;
        public RelatedFormBinding? Parent => _entry.Parent;
        internal FormRepeatAddOpen? RepeatAddOpen => _entry.RepeatAddOpen;
        internal bool RepeatAddReady { get => _entry.RepeatAddReady; set => _entry.RepeatAddReady = value; }
        public PascalExecutionContext Context { get; private set; }
        /// <summary>
        /// Discards uncommitted changes by replacing the working Context with a fresh clone of the
        /// stored one.
        /// </summary>
        internal void RestoreWorkingContext() => Context = ReadPublishedContext(context => Clone(context));
        /// <summary>
        /// read receives the stored context object itself, not a clone.
        /// </summary>
        internal T ReadPublishedContext<T>(Func<PascalExecutionContext, T> read)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_entry.Invalid) throw MissingSession();
            return read(_entry.Context);
        }
        internal FieldPickerState? ActivePicker { get => _entry.ActivePicker; set => _entry.ActivePicker = value; }
        /// <summary>
        /// Returns null when no state was committed for identity.
        /// </summary>
        internal ChildListState? ChildList(string identity) => _entry.ChildLists.GetValueOrDefault(identity);
        internal void RemoveChildList(string identity) => _entry.ChildLists.Remove(identity);
        // Lock order: form session, then one shared source cell cache. Never
        // acquire another source/session lock while this formula runs.
        internal T WithSourceCells<T>(string sourceIdentity, Action<object> release, Func<object, T> use)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            lock (_owner._gate)
            {
                if (_entry.Invalid) throw MissingSession();
                // One release callback per entry: while one is bound, a different delegate gets
                // 409. Delegate inequality compares target and method.
                if (_entry.ReleaseCellPages is not null && _entry.ReleaseCellPages != release)
                    throw new ApiException(409, "child_cell_scope", "Bufor formularza należy do innego połączenia.");
                if (!_entry.CellOwners.TryGetValue(sourceIdentity, out var cellOwner))
                {
                    // At most 64 source identities per entry; a known identity reuses its owner
                    // and is not counted again.
                    if (_entry.CellOwners.Count >= 64)
                        throw new ApiException(429, "child_cell_limit", "Formularz przekracza limit 64 otwartych tabel pozycji.");
                    cellOwner = new object();
                    _entry.CellOwners.Add(sourceIdentity, cellOwner);
                }
                // Binds the callback only on first use; CloseCellPages clears it again.
                _entry.ReleaseCellPages ??= release;
                // use runs while _gate is held, which is why the lock-order rule above applies.
                return use(cellOwner);
            }
        }
        /// <summary>
        /// Checks the state's own limits, at most 64 distinct identities (replacing an existing one
        /// is allowed at the limit), and a 4,000,000 total. Example: A at 3,000,000 and B at
        /// 500,000; replacing A with 3,400,000 gives 3,900,000 and passes, while adding C at
        /// 600,000 gives 4,100,000 and fails.
        /// </summary>
        internal void ValidateChildList(string identity, ChildListState state)
        {
            ValidateState(state.Context);
            if (!_entry.ChildLists.ContainsKey(identity) && _entry.ChildLists.Count >= 64)
                throw new ApiException(422, "child_initialize_limit", "Przekroczono limit 64 inicjalizowanych tabel formularza.");
            var total = Size(state.Context) + _entry.ChildLists.Where(p => p.Key != identity)
                .Sum(p => Size(p.Value.Context));
            if (total > 4000000) throw new ApiException(422, "child_initialize_limit", "Stan tabel formularza przekracza limit 4 MB.");
        }
        internal void CommitChildList(string identity, ChildListState state)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ValidateChildList(identity, state);
            // Stores a Persistent copy of the context so the caller's object is not shared with
            // the entry.
            _entry.ChildLists[identity] = state with { Context = Persistent(state.Context) };
        }
        public void ReloadSources()
        {
            ObjectDisposedException.ThrowIf(_disposed,this);
            var plan = Plan.ReloadSources(); // all source IO before the session lock
            lock (_owner._gate)
            {
                if (_entry.Invalid) throw MissingSession();
                _entry.Plan = plan;
                // Binds to both the working and the stored context, so the new layout also
                // survives RestoreWorkingContext.
                SourceControlEnabled.Bind(Context, plan.Layout);
                SourceControlEnabled.Bind(_entry.Context, plan.Layout);
            }
        }
        internal void ReplacePlan(FormLifecyclePlan plan, PascalExecutionContext context, string? version)
        {
            // Commit runs first; if it throws, the plan is left unchanged.
            Commit(context, version: version);
            lock (_owner._gate) _entry.Plan = plan;
        }
        internal long CommitAfterAddSave(PascalExecutionContext context, string? recordId, string? version)
        {
            Commit(context,recordId,version);
            lock(_owner._gate)
            {
                if(_entry.Invalid) throw MissingSession();
                // Pre-increment: the first after-add save returns 1.
                return ++_entry.AfterAddSaveRevision;
            }
        }
        public void Commit(PascalExecutionContext context,string? recordId=null,string? version=null)
        {
            ObjectDisposedException.ThrowIf(_disposed,this);
            // Limits are checked outside the lock; an oversized context throws before any stored
            // state changes.
            ValidateState(context);
            lock(_owner._gate)
            {
                if(_entry.Invalid) throw MissingSession();
                // Changing the draft relation id or either draft host value releases the cached
                // cell pages bound to the previous draft.
                if(_entry.Context.DraftRelationId!=context.DraftRelationId
                    || _entry.Context.HostValues.GetValueOrDefault("document-draft:rows")
                        !=context.HostValues.GetValueOrDefault("document-draft:rows")
                    || _entry.Context.HostValues.GetValueOrDefault("form-draft:tables")
                        !=context.HostValues.GetValueOrDefault("form-draft:tables"))
                    _entry.CloseCellPages();
                // The working Context still keeps its export/clipboard values; only the stored
                // copy drops them.
                _entry.Context=Persistent(context);
                ++_entry.Revision;
                if(recordId!=null)
                {
                    // Moving to another record also releases cell pages. The scope then carries
                    // the new RecordId, so later AcquireAsync calls must pass it.
                    if(recordId!=_entry.Scope.RecordId) _entry.CloseCellPages();
                    _entry.Scope=_entry.Scope with { RecordId=recordId };
                }
                if(version!=null) _entry.Version=version;
                // A commit counts as use and pushes expiry back.
                _entry.LastUsed=_owner._clock();
            }
        }
        /// <summary>
        /// A second Dispose does nothing, so the semaphore is released once. LastUsed is refreshed
        /// so the TTL counts from release; invalid entries are left as they are.
        /// </summary>
        public void Dispose()
        {
            if(_disposed) return;
            lock(_owner._gate)
            {
                _disposed=true;
                if(!_entry.Invalid) _entry.LastUsed=_owner._clock();
                _entry.Execution.Release();
            }
        }
        /// <summary>
        /// Approximate size: global values as measured by PascalValueState, plus character lengths
        /// of host keys and values and all button texts; used for the child-list total.
        /// </summary>
        internal static long Size(PascalExecutionContext c) => PascalValueState.Size(c.Globals.Values)
            + c.HostValues.Sum(v => (long)v.Key.Length + v.Value.Length)
            + c.Buttons.Sum(b => (long)b.Caption.Length + b.Handler.Length + b.Hint.Length
                + b.Items.Sum(i => (long)i.Caption.Length + i.Handler.Length));
    }
    public string Create(FormSessionScope scope, FormLifecyclePlan plan, PascalExecutionContext context,
        string? version = null, RelatedFormBinding? parent = null)
    {
        // Checked before the lock and again once the session host values are added.
        ValidateState(context);
        lock (_gate)
        {
            // Purging first lets expired entries free capacity before the limit check.
            Purge();
            if (_entries.Count >= _capacity)
                throw new ApiException(429, "form_session_limit", "Zamknij stare formularze lub odczekaj przed otwarciem kolejnego.");
            // 24 random bytes give a 48-character uppercase hex id.
            var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            // Written into the caller's context before Entry copies it, so the stored copy carries
            // the id.
            context.HostValues["native:fileInputSession"] = id;
            SourceCompanyCreation.BindSession(context, id);
            ValidateState(context);
            _entries.Add(id, new Entry(scope, plan, context, _clock(), version, parent));
            return id;
        }
    }
    public async Task<Lease> AcquireAsync(string? id, FormSessionScope scope, CancellationToken ct = default)
    {
        Entry entry;
        lock (_gate)
        {
            Purge();
            if (id is null || !_entries.TryGetValue(id, out entry!) || entry.Invalid || entry.Scope != scope)
                throw MissingSession();
        }
        // Waits outside _gate so other sessions are not blocked; a cancelled wait throws before
        // the semaphore is held.
        await entry.Execution.WaitAsync(ct);
        lock(_gate)
        {
            // Rechecked after the wait, since the session may have been closed, changed or left
            // idle meanwhile. Example: ttl 30 minutes and LastUsed 31 minutes ago gives expired.
            var expired = _clock() - entry.LastUsed >= _ttl;
            if ((entry.Invalid || entry.Scope != scope) || expired)
            {
                // Only a still-valid, same-scope entry that expired is torn down and tombstoned
                // here; an invalid or foreign entry is just released.
                if (!entry.Invalid && entry.Scope == scope && expired)
                {
                    entry.Invalid=true;
                    entry.SourceLifetime.Close();
                    entry.Context.ThreadCollector?.Close();
                    entry.CloseCellPages();
                    _entries.Remove(id);
                    _closed[id] = (scope, _clock());
                    if (_closed.Count > 512)
                        _closed.Remove(_closed.MinBy(pair => pair.Value.At).Key);
                }
                // No lease will own the semaphore, so it is released before throwing.
                entry.Execution.Release();
                throw MissingSession();
            }
            entry.LastUsed=_clock();
            // The lease works on a clone; the stored context stays as it is until Commit.
            return new Lease(this,id,entry,Clone(entry.Context));
        }
    }
    internal void BindRepeatAdd(string id, FormSessionScope scope, FormRepeatAddOpen spec)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(id, out var entry) || entry.Invalid || entry.Scope != scope)
                throw MissingSession();
            entry.RepeatAddOpen = spec;
        }
    }
    /// <summary>
    /// Refreshes LastUsed without taking the semaphore, so it works while a lease is active; parent
    /// is null when false is returned.
    /// </summary>
    public bool TryKeepAlive(string id, FormSessionScope scope, out RelatedFormBinding? parent)
    {
        lock(_gate)
        {
            Purge();
            parent=null;
            if(!_entries.TryGetValue(id,out var entry)||entry.Invalid||entry.Scope!=scope) return false;
            entry.LastUsed=_clock();
            parent=entry.Parent;
            return true;
        }
    }
    /// <summary>
    /// True only for a tombstone with the same scope that Purge has not yet aged out.
    /// </summary>
    public bool WasClosed(string id, FormSessionScope scope)
    {
        lock(_gate)
        {
            Purge();
            return _closed.TryGetValue(id,out var closed)&&closed.Scope==scope;
        }
    }
    /// <summary>
    /// Scopes are compared ignoring RecordId by copying the caller's RecordId into the entry's
    /// scope before comparing.
    /// </summary>
    internal CancellationToken SourceCancellation(string id, FormSessionScope scope)
    {
        lock (_gate)
        {
            Purge();
            if (!_entries.TryGetValue(id, out var entry) || entry.Invalid
                || entry.Scope with { RecordId = scope.RecordId } != scope)
                throw MissingSession();
            return entry.SourceLifetime.Token;
        }
    }
    /// <summary>
    /// Cancels pending source continuations but keeps the session alive; an unknown id or another
    /// scope is ignored.
    /// </summary>
    internal void CancelSourceContinuations(string id, FormSessionScope scope)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(id, out var entry) && entry.Scope == scope)
                entry.SourceLifetime.Close();
        }
    }
    /// <summary>
    /// Unknown ids and scope mismatches are ignored. The semaphore is not touched, so a lease still
    /// running finishes and then fails its checked calls.
    /// </summary>
    public void Close(string id, FormSessionScope scope)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(id, out var entry) && entry.Scope == scope)
            {
                entry.Invalid=true;
                entry.SourceLifetime.Close();
                entry.Context.ThreadCollector?.Close();
                entry.CloseCellPages();
                _entries.Remove(id);
                _closed[id]=(scope,_clock());
                // Past 512 tombstones the oldest one is dropped.
                if(_closed.Count>512)
                    _closed.Remove(_closed.MinBy(pair=>pair.Value.At).Key);
            }
        }
    }
    /// <summary>
    /// Leaves no tombstones, so WasClosed returns false for every earlier id afterwards.
    /// </summary>
    public void ClearAll()
    {
        lock (_gate)
        {
            foreach (var entry in _entries.Values)
            {
                entry.Invalid=true;
                entry.SourceLifetime.Close();
                entry.Context.ThreadCollector?.Close();
                entry.CloseCellPages();
            }
            _entries.Clear();
            _closed.Clear();
        }
    }
    /// <summary>
    /// Callers must hold _gate; every caller here calls it inside lock (_gate).
    /// </summary>
    private void Purge()
    {
        // Tombstones older than the TTL are forgotten.
        foreach (var expired in _closed.Where(item => _clock() - item.Value.At >= _ttl).ToArray())
            _closed.Remove(expired.Key);
        // A busy lease must not be invalidated/removed; its HTTP continuation
        // still owns the semaphore. TTL starts after that owner completes.
        var stale = _entries.Where(e => e.Value.Execution.CurrentCount != 0 && _clock() - e.Value.LastUsed >= _ttl)
            .Select(e => e.Key).ToArray();
        foreach (var id in stale)
        {
            var entry = _entries[id];
            entry.Invalid=true;
            entry.SourceLifetime.Close();
            entry.Context.ThreadCollector?.Close();
            entry.CloseCellPages();
            _entries.Remove(id);
            // Mutations share one opaque failure until the user starts a new
            // form; renewing this token on every retry would never expire.
            _closed[id] = (entry.Scope, _clock());
        }
        // Caps the tombstones at 512, dropping the oldest first.
        while (_closed.Count > 512)
            _closed.Remove(_closed.MinBy(pair => pair.Value.At).Key);
    }
    /// <summary>
    /// Missing, invalid, expired and foreign-scope sessions all get this same 409.
    /// </summary>
    private static ApiException MissingSession() => new(409, "form_session_expired", "Sesja formularza wygasła lub należy do innego połączenia. Otwórz formularz ponownie.");
    private static PascalExecutionContext Persistent(PascalExecutionContext original)
    {
        // Clone already flushes dynamic controls and drops the host keys that Clone excludes.
        var c = Clone(original);
        // Exported files do not belong to parent/detail context propagation
        // and can be megabytes long. Keep them bounded by discarding them at
        // the end of the action that produced them.
        foreach (var k in c.HostValues.Keys.Where(key =>
            key.StartsWith("export:", StringComparison.Ordinal) ||
            key.StartsWith("clipboard:", StringComparison.Ordinal)).ToArray())
            c.HostValues.Remove(k);
        return c;
    }
    /// <summary>
    /// Builds a new context from the original's values and settings; id, mode and cancellation
    /// override the original's when given, and cancellation otherwise defaults to none.
    /// </summary>
    public static PascalExecutionContext Clone(PascalExecutionContext original, string? id = null, string? mode = null,
        CancellationToken? cancellation = null)
    {
        // Flushes before reading so pending dynamic-control changes are copied.
        original.FlushDynamicControls?.Invoke();
        var c = new PascalExecutionContext(original.Values, id ?? original.RecordId,
            original.TableName, mode ?? original.Mode) { Cancellation = cancellation ?? default,
                FormHandle = original.FormHandle, LocalNow = original.LocalNow,
                LoginIdentity = original.LoginIdentity, FormIdName = original.FormIdName,
                Variables = original.Variables, VariablesReadKeys = original.VariablesReadKeys,
                ThreadCollector = original.ThreadCollector, DraftRelationId = original.DraftRelationId,
                AutoChangeForm = original.AutoChangeForm };
        // Globals go through PascalValueState.Snapshot instead of being added as the original's
        // dictionary entries.
        foreach (var item in PascalValueState.Snapshot(original.Globals)) c.Globals.Add(item.Key, item.Value);
        // The listed ui: and mail: keys are not copied into the clone.
        foreach (var h in original.HostValues) if (h.Key is not ("ui:RefreshLists" or "ui:ApplicationUpdates" or "ui:ViewAttachments" or "ui:NotificationsRefresh"
                or "mail:UnreadRevision") && h.Key is not ("ui:CallCenterScenarioEditor" or "ui:CallCenterScenarioRun"
                or "ui:CallCenterCampaignRun") && h.Key!="ui:RequiredFieldPreference") c.HostValues.Add(h.Key,h.Value);
        // The clone's button selection is reset after the host values are copied.
        SourceButtonSelection.Reset(c);
        // Preserve debounce/render state across requests on the same form;
        // the caller is free to add a new request-local value if needed.
        c.Buttons.AddRange(original.Buttons);
        // Pending reports, company-creation and control-enabled state travel with the clone.
        c.PendingReports.AddRange(original.PendingReports);
        SourceCompanyCreation.Copy(original, c);
        SourceControlEnabled.Copy(original, c);
        return c;
    }
    internal static void ValidateState(PascalExecutionContext context)
    {
        // Flushes first so the limits apply to the final state.
        context.FlushDynamicControls?.Invoke();
        // At most 64 pending reports totalling 128,000 characters.
        if (context.PendingReports.Count>64||context.PendingReports.Sum(r=>(long)r.Text.Length)>128000)
            throw new ApiException(422,"form_report_limit","Przekroczono limit historii niezapisanego formularza.");
        // Counts (1000 values, 2000 globals, 100 buttons, 4000 host values), per-button text
        // limits, 500,000 characters of button text and 2,000,000 characters each for value plus
        // global strings and for host values; PascalValueState also checks the globals, given the
        // value length.
        if (context.Values.Count > 1000 || context.Globals.Count > 2000 || context.Buttons.Count>100
            || context.HostValues.Count>4000
            || context.Buttons.Any(button => button.Items.Count>100
                || button.Name.Length>200 || button.Caption.Length>2000 || button.Handler.Length>2000)
            || context.Buttons.Sum(button => (long)button.Caption.Length+button.Handler.Length+button.Hint.Length
                +button.Items.Sum(item => (long)item.Caption.Length+item.Handler.Length))>500000
            || context.Values.Sum(v => (long)v.Value.Length) + context.Globals.Values.OfType<string>().Sum(v => (long)v.Length) > 2000000
            || context.HostValues.Sum(v => (long)v.Key.Length + v.Value.Length)>2000000
            || !PascalValueState.Validate(context.Globals.Values,context.Values.Sum(v=>(long)v.Value.Length)))
            throw new ApiException(422, "form_state_limit", "Stan skryptu formularza przekracza obsługiwany rozmiar lub typ.");
    }
}
