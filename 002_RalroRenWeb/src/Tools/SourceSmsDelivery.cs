/*
 * Drains a per-scope queue of outbound SMS rows and can do so automatically in the background.
 * SourceSmsDelivery fetches due ids up to a cutoff and claims each row in the database before
 * calling the transport. It then records each row's outcome, and the pass ends at the first row
 * that is not accepted. SourceSmsAutomatic is a hosted loop that, while an activation for the
 * current scope is enabled, calls SendAsync with no cutoff every 30 seconds or at once when woken.
 * All activation state is one reference swapped under a lock, and a rejected, uncertain or failed
 * pass pauses that activation.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using MySqlConnector;
using RalroRen.Web.Database;

namespace RalroRen.Web.Tools;

/// <summary>The outcome of one queue pass. Uncertain sends may already have reached the provider.</summary>
internal sealed record SourceSmsQueueResult(int Accepted, int Rejected, int Uncertain);

/// <summary>One durable row claim and the snapshot attempted with it.</summary>
internal sealed record SourceSmsClaim(long Id, string Number, string Body, OutboundSms Account)
{
    /// <summary>
    /// Record ToString would otherwise print every positional member, including the number, body
    /// and account.
    /// </summary>
    public override string ToString() => "SourceSmsClaim (private)";
}

/// <summary>The automatic-send switch.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record SourceSmsAutomaticRequest(string Scope, [property: JsonRequired] bool Enabled);

internal sealed class SourceSmsAutomatic(SourceSmsDelivery queue, DatabaseSession database) : BackgroundService
{
    /// <summary>
    /// Delay between passes while an activation is active; with none, the worker waits until woken.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);
    private readonly object _gate = new();
    /// <summary>
    /// Max count 1 coalesces repeated wakes into one pending signal, and the CurrentCount check in
    /// SetAsync keeps Release from exceeding it.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    // Replaced under _gate. A pause swaps this reference, leaving an
    // already-started send with its own linked stop source.
    private Activation? _activation;

    /// <summary>
    /// Binds a scope to the session token captured at enable time, so a session change makes Active
    /// false without any call to SetAsync.
    /// </summary>
    private sealed record Activation(string Scope, CancellationToken Session, CancellationTokenSource Stop)
    {
        /// <summary>
        /// Captured once because reading Token from the source after StopActivation disposes it
        /// would throw.
        /// </summary>
        internal CancellationToken Disabled { get; } = Stop.Token;
        internal bool Active => !Session.IsCancellationRequested && !Disabled.IsCancellationRequested;
    }

    /// <summary>Reports the automatic intent for the current session.</summary>
    internal async Task<SourceSmsQueueView> ViewAsync(CancellationToken ct)
    {
        // Awaited outside the lock, and Automatic is reported only if the live activation belongs
        // to the scope just read.
        SourceSmsQueueView view = await queue.ViewAsync(ct);
        lock (_gate)
        {
            Activation? candidate = _activation;
            return view with { Automatic = candidate is not null && candidate.Active && candidate.Scope == view.Scope };
        }
    }

    /// <summary>Enables or disables automatic sending for the current scope.</summary>
    internal async Task<SourceSmsQueueView> SetAsync(SourceSmsAutomaticRequest request, CancellationToken ct)
    {
        // Captured before the await so that a session change during ViewAsync is caught by the
        // checks below.
        CancellationToken session = database.SourceContinuationCancellation;
        SourceSmsQueueView view = await queue.ViewAsync(ct);
        if (view.Scope != request.Scope || session.IsCancellationRequested)
            throw new ApiException(409, "workspace_changed", "Sesja zmieniła się. Otwórz kolejkę ponownie.");
        if (request.Enabled && !view.Configured)
            throw new ApiException(422, "sms_configuration", "Uzupełnij konfigurację internetowej bramki SMS.");

        lock (_gate)
        {
            // Rechecked under the lock because the session may end between the first check and
            // taking the lock.
            if (session.IsCancellationRequested)
                throw new ApiException(409, "workspace_changed", "Sesja zmieniła się. Otwórz kolejkę ponownie.");
            // Re-enabling an active activation keeps it, so a pass already running is not
            // cancelled.
            if (request.Enabled && _activation is { Active: true } candidate && candidate.Scope == view.Scope)
                return view with { Automatic = true };
            StopActivation();
            if (request.Enabled)
                _activation = new Activation(view.Scope, session, new CancellationTokenSource());
            // Wakes the worker so it rereads the state: an enable starts a pass now, and a disable
            // switches it to an infinite wait.
            if (_wake.CurrentCount == 0) _wake.Release();
        }
        return view with { Automatic = request.Enabled };
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                TimeSpan wait;
                lock (_gate)
                {
                    Activation? candidate = _activation;
                    wait = candidate?.Active == true ? Interval : Timeout.InfiniteTimeSpan;
                }
                // A timeout and a release both fall through to the same reread, so either one
                // starts a pass if still active.
                await _wake.WaitAsync(wait, stoppingToken);
                Activation? active;
                lock (_gate)
                {
                    Activation? candidate = _activation;
                    active = candidate?.Active == true ? candidate : null;
                }
                if (active is not null)
                {
                    // The pass stops on host shutdown, session change, or pause and disable.
                    using var cycle = CancellationTokenSource.CreateLinkedTokenSource(
                        stoppingToken, active.Session, active.Disabled);
                    try
                    {
                        // long.MaxValue as the cutoff lets every due id qualify.
                        SourceSmsQueueResult result = await queue.SendAsync(new SourceSmsQueueSend(
                            active.Scope, long.MaxValue.ToString(CultureInfo.InvariantCulture)), cycle.Token);
                        // Automatic sending stops after any refusal or unresolved send instead of
                        // retrying, until someone enables it again.
                        if (result.Rejected > 0 || result.Uncertain > 0) Pause(active);
                    }
                    catch (OperationCanceledException) when (cycle.IsCancellationRequested)
                    {
                        // Graceful shutdown or pause owns this cancellation; do not count it as a defect.
                    }
                    catch (Exception exception) when (exception is ApiException or MySqlException or OperationCanceledException)
                    {
                        // Covers database and API failures, and cancellation not raised by cycle,
                        // such as SendAsync's own 45-second limit.
                        Pause(active);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Normal shutdown cancellation may surface as an exception, not as
            // ExecuteAsync's clean completion.
        }
        finally
        {
            // Disposes the stop source of any activation left when the loop ends.
            lock (_gate) StopActivation();
        }
    }

    private void Pause(Activation active)
    {
        // Only the activation whose pass failed may pause itself. A concurrent
        // enable must never be turned off by a stale worker continuation.
        lock (_gate)
        {
            if (ReferenceEquals(_activation, active)) StopActivation();
        }
    }

    private void StopActivation()
    {
        Activation? candidate = _activation;
        if (candidate is null) return;
        _activation = null;
        // Cancel runs before Dispose so that linked tokens in a running pass observe the stop.
        candidate.Stop.Cancel();
        candidate.Stop.Dispose();
    }
}

internal sealed class SourceSmsDelivery(DatabaseSession database, IConfiguration configuration)
{
    internal const string Queued = "md:queued";
    internal const string InFlight = "md:sending";
    internal const string Uncertain = "md:uncertain";
    internal const string Rejected = "md:rejected";
    internal const int BatchSize = 10;
    /// <summary>
    /// The primary-constructor initializer runs first, and the three-argument constructor then
    /// replaces it with a transport bound to the given HttpClient.
    /// </summary>
    private readonly OutboundTransport _transport = new(configuration, null);

    internal SourceSmsDelivery(DatabaseSession database, IConfiguration configuration, HttpClient http)
        : this(database, configuration)
    {
        _transport = new OutboundTransport(configuration, http);
    }

    internal Task<SourceSmsQueueView> ViewAsync(CancellationToken ct)
        => database.SourceSmsQueueViewAsync(configuration, ct);

    internal async Task<SourceSmsQueueResult> SendAsync(SourceSmsQueueSend input, CancellationToken ct)
    {
        // NumberStyles.None accepts plain digits only, so "-5", " 7" and "1,000" fail, and zero is
        // rejected separately.
        if (!long.TryParse(input.Through, NumberStyles.None, CultureInfo.InvariantCulture, out long through) || through <= 0)
            throw new ApiException(400, "sms_queue_selection", "Odśwież kolejkę SMS i wybierz partię do wysłania.");

        using var operation = CancellationTokenSource.CreateLinkedTokenSource(
            ct, database.SourceContinuationCancellation);
        // A pass is bounded by the caller, the session and a 45-second cap.
        operation.CancelAfter(TimeSpan.FromSeconds(45));
        CancellationToken token = operation.Token;
        long[] ids = await database.SourceSmsDueIdsAsync(configuration, input.Scope, through, token);
        int accepted = 0, rejected = 0, uncertain = 0;
        foreach (long id in ids)
        {
            // Rows not yet claimed are left queued when the pass is cancelled.
            if (token.IsCancellationRequested) break;
            // Claim before any network call.
            SourceSmsClaim? claim = await database.ClaimSourceSmsAsync(configuration, input.Scope, id, token);
            if (claim is not null)
            {
                // If the transport throws an I/O, HTTP or cancellation error, these defaults
                // record the row as uncertain with no provider id.
                string status = Uncertain, providerId = "";
                try
                {
                    // The transport's reply is read as "status;providerId".
                    string[] outcome = (await _transport.SendSmsBodyAsync(claim.Account, claim.Body, claim.Number, () =>
                    {
                        // Do not publish request content after cancellation has been observed.
                        token.ThrowIfCancellationRequested();
                        return Task.CompletedTask;
                    }, token)).Split(';');
                    status = outcome[0];
                    providerId = outcome[1];
                }
                catch (OutboundRejected)
                {
                    // The provider refused the message.
                    status = Rejected;
                }
                catch (Exception exception) when (exception is IOException or HttpRequestException or OperationCanceledException)
                {
                    // The request may or may not have reached the provider. Preserve
                    // the durable claim instead of inventing rejection or success.
                }

                // A separate 5-second token means the outcome of an attempted send is still
                // recorded after the pass token is cancelled.
                using var record = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                try
                {
                    await database.CompleteSourceSmsAsync(configuration, input.Scope, id, status, providerId, record.Token);
                }
                catch (Exception exception) when (exception is ApiException or MySqlException or OperationCanceledException)
                {
                    // If the outcome cannot be stored, the row's state is unknown, so it counts as
                    // uncertain and the pass stops.
                    uncertain++;
                    break;
                }
                // A non-empty provider id counts as accepted, and anything else ends the pass. For
                // example, with ids 1, 2, 3, where 1 is accepted and 2 is rejected, the result is
                // (1, 1, 0) and row 3 stays queued.
                if (providerId.Length > 0) accepted++;
                else if (status == Rejected) { rejected++; break; }
                else { uncertain++; break; }
            }
        }
        return new SourceSmsQueueResult(accepted, rejected, uncertain);
    }
}
