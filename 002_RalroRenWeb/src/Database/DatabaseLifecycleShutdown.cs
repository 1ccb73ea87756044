/*
 * Disconnects the shared database session when the host stops, using no cancellation, while start
 * does nothing.
 */
using Microsoft.Extensions.Hosting;

namespace RalroRen.Web.Database;

public sealed class DatabaseLifecycleShutdown(DatabaseSession session) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken) => session.DisconnectAsync(CancellationToken.None);
}
