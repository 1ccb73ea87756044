/*
 * Runs at most one background indexing job per service instance and answers questions over the
 * indexed fragments. Start and Resume save a run record with this instance's worker id, then
 * launch Run on the thread pool with a fresh cancellation source. Run walks records and their
 * attachments, calls IndexFile for each one, updates the in-memory job under _gate and queues
 * per-file outcomes that Checkpoint writes back. Pause, session invalidation and Dispose cancel
 * that token, and Run then writes a final checkpoint that WaitForFinalCheckpoint lets
 * configuration calls await. _configurationGate serializes start, resume, recovery, settings saves
 * and job reads, while Ask has its own single-slot gate.
 */
using System.Text;
using System.Security.Cryptography;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
namespace RalroRen.Web.Rag;
/// <summary>Runs one explicit, ownership-checked RAG indexing operation.</summary>
public sealed partial class RagService : IDisposable
{
	private readonly DatabaseSession _db;
	private readonly FormCatalog _forms;
	private readonly AttachmentFtp _ftp;
	private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
	private readonly RagSettingsStore _settings;
	private readonly RagModelClient _client;
	private readonly RagTextExtractor _extractor;
	/// <summary>
	/// Guards every mutable job field below; it is only held for short synchronous sections, never
	/// across an await.
	/// </summary>
	private readonly object _gate = new();
	/// <summary>
	/// Created once per instance and passed with every RagSaveRunAsync call as this instance's
	/// worker id.
	/// </summary>
	private readonly string _worker = DatabaseSession.RagNewWorker();
	/// <summary>
	/// Ask tries this with a zero timeout, so a second concurrent question fails at once instead of
	/// queuing.
	/// </summary>
	private readonly SemaphoreSlim _chatGate = new(1, 1);
	/// <summary>
	/// Serializes Start, Resume, Recover, Save and Job, so loading a run, saving it and changing
	/// settings do not interleave.
	/// </summary>
	private readonly SemaphoreSlim _configurationGate = new(1, 1);
	/// <summary>
	/// File outcomes not yet saved, keyed "recordId:attachmentId" with value "state|revision", the
	/// same form as the run's Processed map.
	/// </summary>
	private readonly Dictionary<string, string> _pendingFiles = new();
	private RagJob? _job;
	/// <summary>
	/// Scope the cached job belongs to; Job and Pause compare the caller's scope against it.
	/// </summary>
	private RagScope? _owner;
	private CancellationTokenSource? _cancel;
	private Task? _work;
	/// <summary>
	/// The run record that Checkpoint saves; its Job is replaced with _job at each save, because
	/// Update only changes _job.
	/// </summary>
	private RagStoredRun? _run;
	/// <summary>
	/// _manualPause tells Run's cancellation handler that Pause, not session loss, stopped the job;
	/// _observing means another holder owns the stored run, so Job reloads it and Pause refuses.
	/// </summary>
	private bool _manualPause, _observing;
	/// <summary>
	/// Environment.TickCount64 in milliseconds at the last save, used to throttle checkpoints to
	/// one per 2 seconds.
	/// </summary>
	private long _lastCheckpoint;
	public RagService(DatabaseSession db, FormCatalog forms, AttachmentFtp ftp,
		Microsoft.Extensions.Configuration.IConfiguration configuration, RagSettingsStore settings,
		RagModelClient client, RagTextExtractor extractor)
	{
		_db = db; _forms = forms; _ftp = ftp; _configuration = configuration;
		_settings = settings; _client = client; _extractor = extractor;
		// When the database session is invalidated, the running job is cancelled; Dispose removes
		// this handler.
		db.SessionInvalidated += Invalidate;
	}
	private void Invalidate()
	{
		// Cancelling under the gate reaches the current source; because _manualPause is false, Run
		// then ends in the waiting-for-login state.
		lock (_gate) _cancel?.Cancel();
	}
	public void Dispose()
	{
		_db.SessionInvalidated -= Invalidate;
		// Cancels the work without waiting for it; Run's final checkpoint ignores
		// ObjectDisposedException.
		Invalidate();
	}
	/// <summary>Returns RAG state and, when writes are allowed, recovers a checkpointed job.</summary>
	public async Task<RagStatus> Status(CancellationToken ct, bool recover = true)
	{
		var settings = await _settings.ReadAsync(ct);
		var status = await _db.RagStatusAsync(_forms, settings, ct);
		// Recovery is attempted only when the schema is ready and writes are allowed; recover
		// false gives a read-only status.
		if (recover && status.SchemaReady && status.WritesAllowed) await Recover(status, settings, ct);
		return status;
	}
	/// <summary>
	/// A run of this scope that the database still shows as running while no work of this service
	/// holds it (the program closed during indexing) is taken up again. A run that another window
	/// or workstation holds stays with it.
	/// </summary>
	private async Task Recover(RagStatus status, RagSettings settings, CancellationToken ct)
	{
		// Fast exit before waiting on the gate; the same test is repeated after acquiring it,
		// because a job may have started meanwhile.
		lock (_gate) if (_work is { IsCompleted: false }) return;
		await _configurationGate.WaitAsync(ct);
		try
		{
			lock (_gate) if (_work is { IsCompleted: false }) return;
			var run = await _db.RagLoadRunAsync(status.Scope, RagSettingsStore.Profile(settings), ct, false);
			// Only runs stored as running are taken up; paused, failed or completed runs wait for
			// an explicit Resume.
			if (run?.Job.State != "running") return;
			// Errors are not retried here. On a lease or change conflict ResumeCore switches to
			// observing, so later Job calls report the run as managed elsewhere.
			try { await ResumeCore(status.Scope, settings, false, ct); }
			catch (ApiException exception) when (exception.Code is "rag_job_leased" or "rag_job_changed" or "rag_job_running" or "rag_job_profile") { }
		}
		finally { _configurationGate.Release(); }
	}
	/// <summary>
	/// Takes a snapshot under the lock, saves outside it, then removes only the pending entries
	/// whose value did not change during the save.
	/// </summary>
	private async Task Checkpoint(CancellationToken ct)
	{
		Dictionary<string, string> changes;
		RagScope? scope;
		RagStoredRun? run;
		lock (_gate)
		{
			// Skips only while the job is running, nothing is pending and less than 2000 ms have
			// passed. With the last save at 0 ms, a message-only update at 1500 ms is skipped and
			// one at 2100 ms is saved; a final state or any queued file outcome is always saved.
			if (_job?.State == "running" && _pendingFiles.Count == 0 &&
					Environment.TickCount64 - _lastCheckpoint < 2_000) return;
			scope = _owner;
			run = _run is null ? null : _run with { Job = _job };
			changes = new(_pendingFiles);
		}
		// Nothing is saved before a run has been started or resumed in this instance, or after
		// SaveCore has cleared it.
		if (run is null || scope is null) return;
		await _db.RagSaveRunAsync(_configuration, scope, run, _worker, false, ct, changes);
		lock (_gate)
		{
			foreach (var change in changes)
			{
				// A key saved as "ready|r1" but meanwhile set to "error|r2" stays pending for the
				// next checkpoint.
				if (_pendingFiles.TryGetValue(change.Key, out var current) && current == change.Value) _pendingFiles.Remove(change.Key);
			}
			_lastCheckpoint = Environment.TickCount64;
		}
	}
	/// <summary>Continues the authenticated user's own persisted run using its stored acceleration target.</summary>
	public async Task<RagJob> Resume(RagScope scope, bool retryErrors, CancellationToken ct)
	{
		// Authorization runs before the configuration gate is taken, so an unauthorized caller
		// never waits on it.
		await _db.RagAuthorizeAsync(scope, ct);
		await _configurationGate.WaitAsync(ct);
		try
		{
			var settings = await _settings.ReadAsync(ct);
			return await ResumeCore(scope, settings, retryErrors, ct);
		}
		finally { _configurationGate.Release(); }
	}
	/// <summary>
	/// Expects the caller to hold _configurationGate; Resume and Recover both do.
	/// </summary>
	private async Task<RagJob> ResumeCore(RagScope scope, RagSettings settings, bool retryErrors, CancellationToken ct)
	{
		// Lets a stopping job finish its final checkpoint, so the run loaded below includes its
		// last progress.
		await WaitForFinalCheckpoint(ct);
		lock (_gate) { if (_work is not null && !_work.IsCompleted) throw new ApiException(409, "rag_job_running", "Zadanie już trwa."); }
		// includeProcessed loads the per-file map, which lets Run skip files whose revision has
		// not changed.
		var run = await _db.RagLoadRunAsync(scope, RagSettingsStore.Profile(settings), ct, includeProcessed: true)
			?? throw new ApiException(409, "rag_job_profile", "Brak zapisanego zadania dla aktualnego profilu.");
		// The untouched stored run is kept both as the fallback on conflict and for its UpdatedAt,
		// which is passed to the save below.
		var observed = run;
		var job = run.Job;
		if (retryErrors)
		{
			// Dropping the "error|" entries makes Run process those files again; error documents
			// and the error count are reset, while Completed and Unchanged are kept.
			run = run with { Processed = run.Processed.Where(p => !p.Value.StartsWith("error|", StringComparison.Ordinal)).ToDictionary(p => p.Key, p => p.Value) };
			job = job with { Errors = 0, Documents = job.Documents.Where(d => d.State != "error").ToArray() };
		}
		job = job with
		{
			State = "running",
			Message = "Wznawianie zapisanego zadania…",
			UpdatedAt = DateTimeOffset.UtcNow,
			ManagedElsewhere = false
		};
		run = run with { Job = job };
		try
		{
			await _db.RagSaveRunAsync(_configuration, scope, run, _worker, true, ct, null, retryErrors, observed.Job.UpdatedAt);
		}
		catch (ApiException e) when (e.Code is "rag_job_leased" or "rag_job_changed")
		{
			// On a conflict this instance shows the stored run as managed elsewhere instead of
			// claiming it, then rethrows to the caller.
			lock (_gate) { _run = observed; _job = observed.Job; _owner = scope; _observing = true; }
			throw;
		}
		// The request is rebuilt from the stored run, so resuming keeps the original target,
		// record range, rebuild flag and attachment selection.
		var request = new RagIndexRequest(scope, run.Target, run.AllRecords, run.Rebuild)
		{ AttachmentIds = run.AttachmentIds };
		lock (_gate)
		{
			_run = run; _job = job; _owner = scope; _observing = false;
			_pendingFiles.Clear(); _lastCheckpoint = Environment.TickCount64;
			// Each job gets its own cancellation source; the previous one is disposed here, after
			// its work has completed.
			_cancel?.Dispose(); _cancel = new();
			_manualPause = false;
			// The token belongs to the new source, so a later Pause or Invalidate cancels only
			// this job.
			var token = _cancel.Token;
			// Do not tie the durable job to a request or a browser disconnect.
			_work = Task.Run(() => Run(request, settings, token), CancellationToken.None);
			return job;
		}
	}
	public async Task<RagSettings> Save(RagSettingsRequest request, CancellationToken ct)
	{
		await _configurationGate.WaitAsync(ct);
		try { return await SaveCore(request, ct); }
		finally { _configurationGate.Release(); }
	}
	/// <summary>
	/// Settings cannot change while work runs. Runs are loaded by the settings profile, so after
	/// saving, the cached run and job are dropped.
	/// </summary>
	private async Task<RagSettings> SaveCore(RagSettingsRequest request, CancellationToken ct)
	{
		await _db.RagAuthorizeAsync(request.Scope, ct);
		await WaitForFinalCheckpoint(ct);
		lock (_gate)
		{
			if (_work is not null && !_work.IsCompleted)
				throw new ApiException(409, "rag_job_running", "Wstrzymaj indeksowanie i poczekaj na jego zatrzymanie przed zmianą profilu.");
		}
		var saved = await _settings.SaveAsync(request.Settings, ct);
		lock (_gate) { _run = null; _job = null; _owner = null; _observing = false; }
		return saved;
	}
	public async Task<object> Test(RagScope scope, CancellationToken ct)
	{
		await _db.RagAuthorizeAsync(scope, ct);
		var settings = await _settings.ReadAsync(ct);
		// Embeds one fixed sentence and reports the vector length; authorization is checked again
		// after this external call.
		var vector = await _client.EmbedAsync(settings, ["Neutralny test połączenia z generatorem embeddingów."], false, ct);
		await _db.RagAuthorizeAsync(scope, ct);
		return new { ok = true, dimensions = vector[0].Length, model = settings.EmbeddingModel };
	}
	public async Task<bool> Prepare(RagScope scope, CancellationToken ct)
	{
		var settings = await _settings.ReadAsync(ct);
		return await _db.PrepareRagAsync(_configuration, scope, settings, ct);
	}
	public async Task<object> Preview(RagRequest request, CancellationToken ct)
	{
		var files = await _db.RagFilesAsync(_forms, request.Scope, request.Target, ct);
		var settings = await _settings.ReadAsync(ct);
		var documents = await _db.RagDocumentsAsync(request.Scope, request.Target, settings, ct);
		return new { files, documents };
	}
	public async Task<RagJob> Start(RagIndexRequest request, CancellationToken ct)
	{
		await _configurationGate.WaitAsync(ct);
		try { return await StartCore(request, ct); }
		finally { _configurationGate.Release(); }
	}
	/// <summary>
	/// Order: read status, authorize, wait for any final checkpoint, validate, save the new run,
	/// then launch it.
	/// </summary>
	private async Task<RagJob> StartCore(RagIndexRequest request, CancellationToken ct)
	{
		var settings = await _settings.ReadAsync(ct);
		var status = await _db.RagStatusAsync(_forms, settings, ct);
		await _db.RagAuthorizeAsync(request.Scope, ct);
		await WaitForFinalCheckpoint(ct);
		if (!status.WritesAllowed) throw new ApiException(403, "rag_private_database", "Indeksowanie prototypu wymaga zweryfikowanej prywatnej bazy.");
		if (!status.DatabaseSupported || !status.SchemaReady) throw new ApiException(422, "rag_not_prepared", "Najpierw przygotuj strukturę RAG na MariaDB 12.3.");
		if (!status.Modules.Any(m => m.Module == request.Target.Module && m.FormKey == request.Target.FormKey))
			throw new ApiException(422, "rag_module", "Wybierz obsługiwany formularz Spraw.");
		// The listing is discarded; only a failure from it stops the start.
		if (!request.AllRecords) await _db.RagFilesAsync(_forms, request.Scope, request.Target, ct);
		// A selection needs a single record and 1 to 2000 IDs, each a positive integer: ["12","0"]
		// fails on 0, and any list combined with AllRecords fails.
		if (request.AttachmentIds is { } ids && (request.AllRecords || ids.Count is < 1 or > 2000
			|| ids.Any(id => !long.TryParse(id, out long key) || key <= 0)))
			throw new ApiException(400, "rag_files", "Wybierz poprawne ID załączników jednej sprawy.");
		lock (_gate) { if (_work is not null && !_work.IsCompleted) throw new ApiException(409, "rag_job_running", "Indeksowanie już trwa na tym stanowisku."); }
		// A new job starts with zero counters, no documents and a 32-character hex id.
		var job = new RagJob(Guid.NewGuid().ToString("N"), "running", 0, 0, 0, 0, "Wyszukiwanie dokumentów…", []);
		var persistedRun = new RagStoredRun(job.Id, RagSettingsStore.Profile(settings), request.Target,
			request.AllRecords, request.Rebuild, job,
			new Dictionary<string, string>(), request.AttachmentIds);
		await _db.RagSaveRunAsync(_configuration, request.Scope, persistedRun, _worker, true, ct);
		lock (_gate)
		{
			// Checked again after the awaited save, under the lock, before _cancel and _work are
			// replaced.
			if (_work is not null && !_work.IsCompleted) throw new ApiException(409, "rag_job_running", "Indeksowanie już trwa na tym stanowisku.");
			_cancel?.Dispose(); _cancel = new();
			_owner = request.Scope; _job = job; _run = persistedRun; _manualPause = false; _observing = false;
			_pendingFiles.Clear(); _lastCheckpoint = Environment.TickCount64;
			var token = _cancel.Token;
			_work = Task.Run(() => Run(request, settings, token), CancellationToken.None);
			return job;
		}
	}
	public async Task<RagJob?> Job(RagScope scope, CancellationToken ct)
	{
		await _db.RagAuthorizeAsync(scope, ct);
		await _configurationGate.WaitAsync(ct);
		try
		{
			// Another scope gets null; this instance's own job is answered from memory without a
			// database read.
			lock (_gate)
			{
				if (_owner != scope) return null;
				if (!_observing) return _job;
			}
			var settings = await _settings.ReadAsync(ct);
			// While observing, the stored run is reloaded every time, so progress made by the
			// other holder becomes visible.
			var run = await _db.RagLoadRunAsync(scope, RagSettingsStore.Profile(settings), ct, false);
			lock (_gate)
			{
				_run = run;
				_job = run?.Job;
				// Only the returned copy is marked ManagedElsewhere, with the message prefixed;
				// the cached _job keeps the stored values.
				return _job?.State == "running"
					? _job with { ManagedElsewhere = true, Message = "Indeksowanie trwa w innym oknie lub na innym stanowisku. " + _job.Message }
					: _job;
			}
		}
		finally { _configurationGate.Release(); }
	}
	public async Task<bool> Pause(RagScope scope, CancellationToken ct)
	{
		await _db.RagAuthorizeAsync(scope, ct);
		lock (_gate)
		{
			if (_owner != scope) throw new ApiException(404, "rag_job_missing", "Brak zadania w bieżącej sesji.");
			if (_observing) throw new ApiException(409, "rag_job_external", "Zadaniem zarządza inne okno lub stanowisko. Wstrzymaj je tam lub wznów po jego zamknięciu.");
			// _manualPause is set before cancelling, so Run records paused. The call does not
			// wait: the state stays running until Run reaches its handler.
			_manualPause = true; _cancel?.Cancel();
			return true;
		}
	}
	private void Update(Func<RagJob, RagJob> change)
	{
		// Every change stamps UpdatedAt; with no job it does nothing.
		lock (_gate) if (_job is not null) _job = change(_job) with { UpdatedAt = DateTimeOffset.UtcNow };
	}
	/// <summary>Waits until a job that is no longer running has written its final checkpoint.</summary>
	private async Task WaitForFinalCheckpoint(CancellationToken ct)
	{
		Task? pending;
		// Waits only when the work is still active but the job has left running, that is, when Run
		// is writing its final checkpoint. A still-running job is not awaited; callers then reject
		// with rag_job_running.
		lock (_gate) pending = _work is { IsCompleted: false } && _job?.State != "running" ? _work : null;
		if (pending is not null) await pending.WaitAsync(ct);
	}
	private void Processed(string key, string revision, string state)
	{
		lock (_gate)
		{
			// Assumes the run's Processed is a mutable Dictionary, as built by StartCore and by
			// ResumeCore's retry filter.
			var processed = (Dictionary<string, string>)_run!.Processed;
			// The cap counts distinct keys: at 100000 entries a new key fails, while updating an
			// existing key is still allowed.
			if (processed.Count >= 100_000 && !processed.ContainsKey(key))
				throw new ApiException(422, "rag_job_limit", "Zadanie przekracza limit 100000 plików; wybierz mniejszy zakres.");
			processed[key] = state + "|" + revision;
			_pendingFiles[key] = processed[key];
		}
	}
	/// <summary>
	/// Background body of a job; its token comes from _cancel and never from an HTTP request.
	/// </summary>
	private async Task Run(RagIndexRequest request, RagSettings settings, CancellationToken ct)
	{
		try
		{
			// Last record id handled, passed to RagRecordIdsAsync to fetch the next page of record
			// ids.
			var after = 0L;
			var discovered = 0;
			// Null means every file of each record is indexed.
			var selectedIds = request.AttachmentIds?.ToHashSet(StringComparer.Ordinal);
			do
			{
				// With AllRecords, pages are fetched until one comes back empty; otherwise the
				// loop condition is false and only the target record is handled once.
				IReadOnlyList<string> records = request.AllRecords
				? await _db.RagRecordIdsAsync(_forms, request.Scope, request.Target, after, ct)
				: [request.Target.RecordId];
				if (records.Count == 0) break;
				foreach (var id in records)
				{
					ct.ThrowIfCancellationRequested();
					var item = request.Target with { RecordId = id };
					var files = (await _db.RagFilesAsync(_forms, request.Scope, item, ct))
						.Where(f => selectedIds is null || selectedIds.Contains(f.Id)).ToArray();
					discovered += files.Length;
					// discovered restarts from zero on resume, so Math.Max keeps the total from
					// shrinking: a stored Total of 50 and a first record with 10 files still shows
					// 50.
					Update(j => j with { Total = Math.Max(j.Total, discovered) });
					foreach (var file in files)
					{
						var key = id + ":" + file.Id;
						// A file whose stored state ends with its current revision is skipped.
						// With a different revision, the counter of the old outcome is undone
						// first: "ready|r1" against revision r2 lowers Completed by one before the
						// file is indexed again.
						if (_run!.Processed.TryGetValue(key, out var previousState))
						{
							if (previousState.EndsWith("|" + file.Revision, StringComparison.Ordinal)) continue;
							Update(j => j with
							{
								Completed = j.Completed - (previousState.StartsWith("ready|", StringComparison.Ordinal) ? 1 : 0),
								Unchanged = j.Unchanged - (previousState.StartsWith("unchanged|", StringComparison.Ordinal) ? 1 : 0),
								Errors = j.Errors - (previousState.StartsWith("error|", StringComparison.Ordinal) ? 1 : 0)
							});
						}
						ct.ThrowIfCancellationRequested();
						Update(j => j with { Message = "Odczyt: " + file.Name });
						// Saves the new message and earlier progress before the possibly long
						// read, subject to the 2-second throttle.
						await Checkpoint(ct);
						var outcome = await IndexFile(request, file, settings, ct);
						// Unchanged files leave Documents alone; other outcomes replace the entry
						// for this attachment id and keep only the latest 200.
						if (outcome.State == "unchanged") Update(j => j with { Unchanged = j.Unchanged + 1 });
						else Update(j => j with { Completed = j.Completed + (outcome.State == "ready" ? 1 : 0),
							Errors = j.Errors + (outcome.State == "error" ? 1 : 0),
							Documents = j.Documents.Where(d => d.AttachmentId != file.Id).Append(outcome).TakeLast(200).ToArray() });
						// Can throw rag_job_limit, which ends the job as failed.
						Processed(key, file.Revision, outcome.State);
						await Checkpoint(ct);
					}
					// Record ids must parse as integers; a non-numeric id throws here and the job
					// ends as failed.
					after = long.Parse(id, System.Globalization.CultureInfo.InvariantCulture);
					await Checkpoint(ct);
				}
			} while (request.AllRecords);
			Update(j => j with { State = j.Errors == 0 ? "completed" : "completed-with-errors", Message = j.Errors == 0
				? "Indeksowanie ukończone."
				: "Indeksowanie ukończone z błędami. Ponów po uzupełnieniu konfiguracji." });
		}
		catch (OperationCanceledException)
		{
			// Pause gives paused; session invalidation or Dispose gives waiting-for-login.
			Update(j => j with { State = _manualPause ? "paused" : "waiting-for-login", Message =
				"Zadanie zapisano. Można je wznowić po zalogowaniu." });
		}
		catch (Exception ex)
		{
			// Only an ApiException's own message is shown; other exceptions get a generic message.
			Update(j => j with { State = "failed", Message = ex is ApiException a ? a.Message : "Zadanie zatrzymane. Sprawdź połączenie i uruchom je ponownie." });
		}
		finally
		{
			// Runs with no token and always saves, because the state is no longer running; save
			// failures of these two types are swallowed, so the task still completes.
			try { await Checkpoint(CancellationToken.None); } catch (ApiException) { } catch (ObjectDisposedException) { }
		}
	}
	/// <summary>Indexes one attachment inside its original case. The server chooses the only title it stores and searches.</summary>
	private async Task<RagDocumentState> IndexFile(RagIndexRequest request, RagFile file, RagSettings settings, CancellationToken ct)
	{
		string hash = "";
		/* Only failures while reading, extracting or embedding this file are recorded against it;
		other failures stop the job. */
		var processingFile = true;
		// Reads the file again and returns its lowercase hex SHA-256, in the same form as the hash
		// below.
		async Task<string> VerifiedHash()
		{
			var verified = await _db.RagReadFileAsync(_forms, _ftp, request.Scope, file, ct);
			return Convert.ToHexString(SHA256.HashData(verified.Bytes)).ToLowerInvariant();
		}
		var vectors = new List<float[]>();
		IReadOnlyList<RagChunk> chunks;
		try
		{
			var download = await _db.RagReadFileAsync(_forms, _ftp, request.Scope, file, ct);
			hash = Convert.ToHexString(SHA256.HashData(download.Bytes)).ToLowerInvariant();
			processingFile = false;
			// Unless Rebuild is set, a file whose stored hash and settings are current is reported
			// unchanged without extraction.
			if (!request.Rebuild && await _db.RagIsCurrentAsync(request.Scope, file, settings, hash, ct)) return new(file.Id, file.Name, "unchanged", 0, null);
			Update(j => j with { Message = "Ekstrakcja / OCR: " + file.Name });
			await Checkpoint(ct);
			processingFile = true;
			var pages = await _extractor.ExtractAsync(settings, download.FileName, download.Bytes, ct);
			chunks = RagTextExtractor.Chunks(pages);
			// Embeds in batches of 16 chunks: 40 chunks give batches of 16, 16 and 8, with
			// messages 0/40, 16/40 and 32/40.
			foreach (var batch in chunks.Chunk(16))
			{
				ct.ThrowIfCancellationRequested();
				processingFile = false;
				Update(j => j with { Message = $"Embeddingi {vectors.Count}/{chunks.Count}: {file.Name}" });
				await Checkpoint(ct);
				processingFile = true;
				vectors.AddRange(await _client.EmbedAsync(settings, batch.Select(c => c.Content).ToArray(), false, ct));
			}
		}
		catch (Exception error) when (processingFile && RetryableFileError(error))
		{
			// Reached only for retryable failures while processingFile is true; cancellation and
			// 401/403/409 failures propagate to Run.
			var message = error is ApiException a ? a.Message : "Nie udało się przetworzyć pliku. Sprawdź format i konfigurację usług.";
			// After a successful download the hash is re-read, so the error record carries the
			// current content hash; if that read fails too, the hash is stored empty.
			if (hash.Length != 0) { try { hash = await VerifiedHash(); } catch (Exception e) when (RetryableFileError(e)) { hash = ""; } }
			// An error document with no chunks or vectors is saved, and the error state counts
			// toward the job's Errors.
			await _db.RagSaveDocumentAsync(_configuration, _forms, request.Scope, file, settings, hash, [], [], message, ct);
			return new(file.Id, file.Name, "error", 0, message);
		}
		string verified;
		// A second read after embedding confirms the content did not change while it was being
		// processed.
		try { verified = await VerifiedHash(); }
		catch (Exception e) when (RetryableFileError(e))
		{
			var message = e is ApiException a ? a.Message : "Nie udało się potwierdzić aktualnej treści pliku.";
			await _db.RagSaveDocumentAsync(_configuration, _forms, request.Scope, file, settings, "", [], [], message, ct);
			return new(file.Id, file.Name, "error", 0, message);
		}
		if (verified != hash)
		{
			// Content that changed mid-run is saved as an error with an empty hash, and the 409
			// stops the whole job as failed.
			await _db.RagSaveDocumentAsync(_configuration, _forms, request.Scope, file, settings, "", [], [], "Treść pliku zmieniła się podczas indeksowania.", ct);
			throw new ApiException(409, "rag_file_changed", "Treść pliku zmieniła się podczas indeksowania.");
		}
		// Chunks and vectors are stored together with the hash of the bytes they came from.
		await _db.RagSaveDocumentAsync(_configuration, _forms, request.Scope, file, settings, hash, chunks, vectors, null, ct);
		return new(file.Id, file.Name, "ready", chunks.Count, null);
	}
	public async Task<bool> Clear(RagRequest request, CancellationToken ct)
	{
		/* Clearing starts a new conversation; earlier conversations and indexed documents stay intact. */
		await NewConversation(new(request.Scope, request.Target, null), ct);
		return true;
	}
	public Task<IReadOnlyList<RagConversation>> Conversations(RagRequest request, CancellationToken ct)
		=> _db.RagConversationsAsync(_forms, request, ct);
	public Task<RagConversation> NewConversation(RagConversationRequest request, CancellationToken ct)
		=> _db.RagNewConversationAsync(_configuration, _forms, request, ct);
	public Task<RagConversationView> Conversation(RagRequest request, string id, CancellationToken ct)
		=> _db.RagReadConversationAsync(_forms, request, id, ct);
	public Task<bool> EditConversation(RagConversationRequest request, string id, bool delete, CancellationToken ct)
		=> _db.RagEditConversationAsync(_configuration, _forms, request, id, delete, ct);
	public async Task<RagAnswer> Ask(RagAskRequest request, CancellationToken ct)
	{
		if (string.IsNullOrWhiteSpace(request.Question) || request.Question.Length > 2000)
			throw new ApiException(400, "rag_question", "Wpisz pytanie (do 2000 znaków).");
		if (!await _chatGate.WaitAsync(0, ct)) throw new ApiException(409, "rag_chat_busy", "Poczekaj na poprzednią odpowiedź.");
		try
		{
			var context = new RagRequest(request.Scope, request.Target);
			await _db.RagAuthorizeWriteAsync(request.Scope, ct);
			var settings = await _settings.ReadAsync(ct);
			// Conversation choice: the given id, else the first listed for this target, else a new
			// one.
			var conversationId = request.ConversationId ?? (await Conversations(context, ct)).FirstOrDefault()?.Id
				?? (await NewConversation(new(request.Scope, request.Target, null), ct)).Id;
			var history = await Conversation(context, conversationId, ct);
			// Version check for concurrent edits: a stale version from the client is rejected
			// before any model call.
			if (request.ConversationVersion is { } version && version != history.Conversation.Version)
				throw new ApiException(409, "rag_chat_changed", "Rozmowa zmieniła się. Odśwież historię przed ponowieniem.");
			// The SourcesChanged filter runs after the last four are taken, so fewer than four
			// messages may remain.
			var dialogue = history.Messages.TakeLast(4)
				.Where(m => !m.SourcesChanged).ToArray();
			var questions = dialogue.Where(m => m.Role == "user").Select(m => m.Content).ToArray();
			// Up to two earlier user questions are added to the embedded text, so a follow-up
			// retrieves documents from the same context.
			var retrievalQuestion = questions.Length == 0 ? request.Question
				: "Poprzednie pytania w tej sprawie:\n" + string.Join("\n", questions.TakeLast(2)) + "\nBieżące pytanie (najważniejsze): " + request.Question;
			var vector = (await _client.EmbedAsync(settings, [retrievalQuestion], true, ct))[0];
			// UTF-8 bytes stand in for tokens; oldest messages are dropped until the history fits
			// a third of the context, for example 2730 bytes of an 8192 context.
			var history2 = RagPrompt.History(dialogue);
			// Reserve the remainder of this simple token estimate for the current question.
			while (Encoding.UTF8.GetByteCount(history2) > settings.ChatContextTokens / 3 && dialogue.Length > 0)
			{
				dialogue = dialogue[1..];
				history2 = RagPrompt.History(dialogue);
			}
			var generationQuestion = dialogue.Length == 0 ? request.Question
				: "HISTORIA ROZMOWY (bieżące dokumenty mają pierwszeństwo):\n" + history2 + "\n\n" + request.Question;
			// Maps attachment id to revision from the kept messages; for duplicates the first one
			// seen wins.
			var inherited = dialogue.SelectMany(m => m.SourceVersions).GroupBy(p => p.Key)
				.ToDictionary(g => g.Key, g => g.First().Value);
			var conversationContext = new RagConversationContext(conversationId, history.Conversation.Version, inherited);
			var search = await _db.RagSearchContextAsync(_forms, request.Scope, request.Target, settings, vector, ct, conversationContext);
			var candidates = search.Hits;
			// For an 8192 context and a 500-byte question: 8192 - 1800 - 1400 - 500 = 4492 bytes
			// for fragments.
			var budget = settings.ChatContextTokens - 1800 - 1400 - Encoding.UTF8.GetByteCount(generationQuestion);
			var sources = SelectContext(candidates, budget);
			// If there are hits but none fits the budget, an error is thrown instead of an answer
			// without sources.
			if (candidates.Count > 0 && sources.Count == 0)
				throw new ApiException(422, "rag_context_budget", "Pytanie i dokument wymagają większego kontekstu modelu. Zwiększ kontekst w ustawieniach AI lub rozpocznij nową rozmowę.");
			// Recorded sources are files cited now plus files inherited from the history, each
			// with its current revision.
			var used = sources.Select(s => s.AttachmentId).Concat(inherited.Keys).ToHashSet();
			var sourceFiles = search.Files.Where(f => used.Contains(f.Id)).ToArray();
			conversationContext = conversationContext with
			{
				SourceVersions = sourceFiles.ToDictionary(f => f.Id, f => f.Revision)
			};
			// Without sources the model is not called and a fixed message is returned.
			var answer = sources.Count == 0 ? "Brak aktualnych fragmentów dokumentów tej sprawy. Zaindeksuj załączniki lub sprawdź błędy indeksowania."
				: await _client.ChatAsync(settings, generationQuestion, sources, ct);
			RagPrompt.RequireCitations(answer, sources.Count);
			// The search and selection are repeated with the same vector and budget; any
			// difference in the selected list rejects the answer.
			var current = await _db.RagSearchContextAsync(_forms, request.Scope, request.Target, settings, vector, ct, conversationContext);
			if (!SelectContext(current.Hits, budget).SequenceEqual(sources))
				throw new ApiException(409, "rag_context_changed", "Dokumenty zmieniły się podczas odpowiedzi. Zadaj pytanie ponownie.");
			// The model name follows the provider: OpenAiModel for "openai", otherwise
			// OllamaModel.
			var response = new RagAnswer(answer, sources, settings.ChatProvider,
				settings.ChatProvider == "openai" ? settings.OpenAiModel : settings.OllamaModel);
			// Appended against the version read earlier, then the saved version is returned so the
			// client can send it next time.
			var saved = await _db.RagAppendConversationAsync(_configuration, _forms, context, conversationId,
				history.Conversation.Version, request.Question, response, sourceFiles, ct);
			return response with { ConversationId = conversationId, ConversationVersion = saved.Version };
		}
		finally { _chatGate.Release(); }
	}
	/// <summary>
	/// Greedy selection in candidate order: a fragment that does not fit is skipped and smaller
	/// later ones can still fit.
	/// </summary>
	private static IReadOnlyList<RagHit> SelectContext(IReadOnlyList<RagHit> candidates, int budget)
	{
		var sources = new List<RagHit>();
		foreach (var item in candidates)
		{
			// Size is the UTF-8 bytes of the content and name plus 100. With a budget of 4492 and
			// fragments of 3000, 2000 and 1000 bytes, the first takes 3100 (1392 left), the second
			// is skipped and the third takes 1100 (292 left).
			var size = Encoding.UTF8.GetByteCount(item.Content + item.Name) + 100;
			if (size > budget) continue;
			sources.Add(item); budget -= size;
		}
		return sources;
	}
	/// <summary>Cancellation and authorization, permission or conflict failures are not recorded against the file.</summary>
	internal static bool RetryableFileError(Exception error) => error is not OperationCanceledException
		&& error is not ApiException { StatusCode: 401 or 403 or 409 };
}
