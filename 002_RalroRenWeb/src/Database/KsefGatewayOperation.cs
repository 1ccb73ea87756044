/*
 * Binds one local database transaction to a gateway connection that is opened on first use, and
 * holds back certain gateway HTTP calls until the gateway's own writes are committed. Bind stores
 * the operation in an async-local slot and remembers the one it replaces, so code further along
 * the same async flow finds it with For by matching the transaction. OpenAsync opens the gateway
 * source once, Defer queues qualifying calls while HasWrites is set, and PublishAsync commits the
 * gateway session and then replays the queue. DisposeAsync restores the earlier operation and
 * closes the source.
 */
using System.Data.Common;
using System.Threading;

namespace RalroRen.Web.Database;

internal sealed class KsefGatewayOperation : IAsyncDisposable
{
    /// <summary>
    /// Because the slot is async-local, each async flow sees its own innermost operation, and the
    /// previous field lets DisposeAsync restore the outer one.
    /// </summary>
    private static readonly AsyncLocal<KsefGatewayOperation?> Ambient = new();
    private readonly KsefGatewayOperation? previous;
    private readonly DbTransaction localTransaction;
    private List<(string Path, Func<CancellationToken, Task> Send)>? notifications;
    private DbConnectionRequest? request;
    private RelationalReadSource? source;

    private KsefGatewayOperation(DbTransaction transaction)
    {
        localTransaction = transaction;
        previous = Ambient.Value;
        Ambient.Value = this;
    }

    internal static KsefGatewayOperation Bind(DbTransaction transaction)
        => new(transaction);

    internal static KsefGatewayOperation? For(DbTransaction transaction)
    {
        var operation = Ambient.Value;
        // Returns null when the ambient operation was bound to a different transaction, so such
        // callers get no gateway state.
        return operation is not null && ReferenceEquals(operation.localTransaction, transaction)
            ? operation
            : null;
    }

    internal async Task<RelationalReadSource> OpenAsync(DbConnectionRequest target, CancellationToken ct)
    {
        if (source is not null)
        {
            // The comparison is by reference, so an equal but separate request object also counts
            // as a changed profile.
            if (!ReferenceEquals(request, target))
            {
                throw new ApiException(409, "ksef_gateway_changed", "Profil bramki KSeF zmienił się w trakcie operacji.");
            }

            return source;
        }

        request = target;
        source = await RelationalReadSource.OpenMySqlAsync(target, target.Protocol, false, ct);
        return source;
    }

    internal bool HasWrites { get; set; }
    internal bool Failed { get; set; }

    internal void RequireComplete()
    {
        if (Failed)
        {
            throw new ApiException(422, "ksef_gateway_write_failed", "Nie ukończono zapisu do bramki KSeF. Zmiany wycofano.");
        }
    }
    internal bool Defer(RalroRen.Web.Forms.SourceHttpClient.Call call, Func<CancellationToken, Task> send)
    {
        var path = call.Url.AbsolutePath;
        var sessionSend = path.StartsWith("/api/invoices/ksef/send2/", StringComparison.Ordinal);
        // The check reads as !HasWrites || (not a send2 path and not one of the two listed paths);
        // returning false tells the caller to send immediately.
        if (!HasWrites || !sessionSend
            && path is not "/api/invoices/ksef/process-desktop"
                and not "/api/tools/buffer/variables/clear")
        {
            return false;
        }

        // A repeated send2 call for the same path is queued only once, but returning true still
        // suppresses the immediate call.
        if (sessionSend && notifications?.Any(notification => notification.Path == path) == true)
        {
            return true;
        }

        // A new call arriving once 200 calls are already queued marks the operation Failed, which
        // makes RequireComplete reject it.
        if (notifications?.Count >= 200)
        {
            Failed = true;
            throw new ApiException(422, "ksef_gateway_notifications_limit", "Podziel wysyłkę faktur KSeF na mniejsze partie.");
        }
        (notifications ??= []).Add((path, send));
        return true;
    }

    internal async Task PublishAsync(CancellationToken ct)
    {
        if (source is null || !HasWrites)
        {
            return;
        }

        try
        {
            // The commit runs before any queued call, so notifications go out only after it
            // succeeds.
            await source.Session.Item2.CommitAsync(ct);
        }
        catch (Exception ex) when (ex is DbException or IOException or TimeoutException)
        {
            throw new ApiException(503, "ksef_gateway_commit_unconfirmed", "Bramka KSeF nie potwierdziła zapisu. Sprawdź statusy przed ponowną wysyłką.", ex) { IsUserNotice = true };
        }
        if (notifications is null)
        {
            return;
        }

        ApiException? unconfirmed = null;
        // Each notification is attempted, and only the first unconfirmed error is rethrown at the
        // end. Any other exception stops the loop at once.
        foreach (var (_, send) in notifications)
        {
            try
            {
                await send(ct);
            }
            catch (ApiException ex) when (ex.Code == "ksef_gateway_notification_unconfirmed")
            {
                unconfirmed ??= ex;
            }
        }

        if (unconfirmed is not null)
        {
            throw unconfirmed;
        }
    }

    public ValueTask DisposeAsync()
    {
        Ambient.Value = previous;
        return source?.DisposeAsync() ?? ValueTask.CompletedTask;
    }
}
