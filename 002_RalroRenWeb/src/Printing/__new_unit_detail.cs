/*
 * Sends raw ZPL print data to a network printer for the PrintMultiZPL call. Read checks the two
 * arguments and builds a Call holding the lower-cased host, the port, the decoded bytes and a
 * fingerprint, and Send writes those bytes over TCP. Sends to the same host and port are
 * serialised by a reference-counted Gate, so two jobs never interleave on one printer. The gate is
 * removed when its last user leaves. Failures are split by whether writing had begun, because
 * after that point part of a job may already have printed. SourceZplReplayBudget separately limits
 * how many sends, and how many bytes, one SourceHttpEffects owner may reserve.
 */
using System.Net;
using System.Runtime.CompilerServices;
using RalroRen.Web;
using RalroRen.Web.Database;
using RalroRen.Web.Devices;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Printing;

public sealed class SourceZplPrinter
{
    internal const int MaximumBytes = 2_000_000;
    private readonly Func<Call, CancellationToken, Task<Channel>> open;
    /// <summary>
    /// Keyed by lower-cased host and port. An entry exists only while some Send is using it, and at
    /// most 64 exist at once.
    /// </summary>
    private readonly Dictionary<(string Host, int Port), Gate> gates = new();

    internal SourceZplPrinter(Func<Call, CancellationToken, Task<Channel>>? open = null, bool loopbackOnly = false)
    {
        // A channel factory can be injected; without one, Open makes a real TCP connection.
        this.open = open ?? Open;
        this.loopbackOnly = loopbackOnly;
    }

    private readonly bool loopbackOnly;

    internal static Call Read(IReadOnlyList<object?> args)
    {
        if (args.Count != 2)
            throw Failure("arguments", "PrintMultiZPL wymaga połączenia host:port i danych Base64.");
        var endpoint = PascalDatabaseHost.Text(args[0]).Trim();
        if (endpoint.Length is < 3 or > 512 || endpoint.Any(char.IsControl))
            throw Failure("endpoint", "Podaj adres drukarki ZPL z portem, np. 192.168.1.50:9100.");
        FiscalEndpoint parsed;
        try { parsed = FiscalEndpoint.Parse(endpoint); }
        catch (ApiException) { throw Failure("endpoint", "Niepoprawny adres drukarki ZPL. Podaj host:port."); }
        if (parsed.ComPort is not null)
            throw Failure("transport", "PrintMultiZPL obsługuje połączenie sieciowe host:port. Port COM wymaga osobnego sterownika.");
        var encoded = PascalDatabaseHost.Text(args[1]);
        // A quick length check before decoding. 2,000,000 bytes need 2,666,668 Base64 characters,
        // so the decoded-size check below sets the exact limit.
        if (encoded.Length is > 2_800_000 or 0) throw Failure("size", "Dane wydruku ZPL są puste lub przekraczają limit 2 MB.");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(encoded); }
        catch (FormatException) { throw Failure("base64", "Dane wydruku PrintMultiZPL nie są poprawnym Base64."); }
        if (bytes.Length is > MaximumBytes or 0)
            throw Failure("size", "Dane wydruku ZPL są puste lub przekraczają limit 2 MB.");
        var host = parsed.Host.ToLowerInvariant();
        // Pairs the destination with a SHA-256 of the payload, so the same data sent to another
        // printer gets a different fingerprint.
        var fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
        return new(host, parsed.Port, bytes, $"{host}:{parsed.Port}:{fingerprint}");
    }

    internal async Task Send(Call call, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (loopbackOnly)
        {
            // Only IP literals pass, so a host name such as localhost fails TryParse and is
            // refused.
            var parsed = System.Net.IPAddress.TryParse(call.Host, out var address);
            if (!parsed || address is null || !System.Net.IPAddress.IsLoopback(address))
                throw Failure("test_endpoint", "Symulator ZPL może łączyć się wyłącznie z adresem pętli zwrotnej.");
        }
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One 10-second deadline covers waiting for the gate, connecting and writing. Caller
        // cancellation reaches the same token through the link.
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        var key = (call.Host, call.Port);
        Gate gate;
        lock (gates)
        {
            if (!gates.TryGetValue(key, out gate!))
            {
                // The limit applies only to new endpoints; joining an existing gate is not capped.
                if (gates.Count >= 64) throw Failure("busy", "Trwa zbyt wiele połączeń drukarek ZPL.");
                gates.Add(key, gate = new());
            }
            // Counted before waiting, so the finally block of another call cannot dispose the
            // semaphore while this call still waits on it.
            gate.References++;
        }
        var acquired = false;
        var writing = false;
        try
        {
            await gate.Semaphore.WaitAsync(timeout.Token);
            acquired = true;
            await using var channel = await open(call, timeout.Token);
            // If a connection completes just as the deadline expires, it is dropped before any
            // byte is sent.
            timeout.Token.ThrowIfCancellationRequested();
            writing = true;
            await channel.Stream.WriteAsync(call.Bytes, timeout.Token);
            await channel.Stream.FlushAsync(timeout.Token);
        }
        catch (Exception e) when (e is IOException or System.Net.Sockets.SocketException or OperationCanceledException)
        {
            // Once writing has begun, the printer may already hold part of the job. The result is
            // therefore 409, and the send is not repeated.
            if (writing)
                throw new ApiException(409, "source_zpl_uncertain",
                    "Nie potwierdzono przekazania całego wydruku ZPL. Sprawdź drukarkę i etykiety przed kolejną próbą; program nie ponowił wysyłki.", e);
            // Before writing, caller cancellation stays a cancellation. A timeout or network error
            // becomes 422, meaning nothing was sent.
            if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
            throw new ApiException(422, "source_zpl_connect",
                "Nie połączono z drukarką ZPL. Sprawdź adres, port i dostępność drukarki; danych nie wysłano.", e);
        }
        finally
        {
            // Released only if WaitAsync succeeded, so the single slot's count matches its actual
            // holder.
            if (acquired) gate.Semaphore.Release();
            lock (gates)
                if (--gate.References == 0)
                {
                    gates.Remove(key);
                    gate.Semaphore.Dispose();
                }
        }
    }

    internal static async Task<Channel> Open(Call call, CancellationToken ct)
    {
        var tcp = new System.Net.Sockets.TcpClient { NoDelay = true };
        try
        {
            await tcp.ConnectAsync(call.Host, call.Port, ct);
            return new(tcp.GetStream(), tcp);
        }
        catch
        {
            // Disposes the client after a failed or cancelled connect. On success, ownership
            // passes to the Channel.
            tcp.Dispose();
            throw;
        }
    }

    internal sealed record Call(string Host, int Port, byte[] Bytes, string Fingerprint);
    internal sealed record Channel(Stream Stream, IDisposable? Owner = null) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            // The owner is disposed even when disposing the stream throws.
            try { await Stream.DisposeAsync(); }
            finally { Owner?.Dispose(); }
        }
    }
    private sealed class Gate
    {
        internal int References;
        internal readonly SemaphoreSlim Semaphore = new(1, 1);
    }
    private static ApiException Failure(string kind, string text) =>
        new(422, "source_zpl_" + kind, text, null);
    internal static SourceZplPrinter Shared { get; } = new();
    internal static SourceZplPrinter LoopbackOnly { get; } = new(loopbackOnly: true);
}

internal static class SourceZplReplayBudget
{
    /// <summary>
    /// Weakly keyed by owner, so a budget lives only as long as its SourceHttpEffects instance.
    /// </summary>
    private static readonly ConditionalWeakTable<Forms.SourceHttpEffects, Budget> Budgets = new();

    internal static void Reserve(Forms.SourceHttpEffects owner, int bytes)
    {
        var budget = Budgets.GetOrCreateValue(owner);
        // Locking the budget itself makes concurrent reservations for one owner update Count and
        // Bytes together.
        lock (budget)
        {
            // Subtracting instead of adding avoids int overflow. For example, with 7,000,000 bytes
            // used, a 1,500,000-byte request exceeds the remaining 1,000,000 and is refused.
            if (budget.Count >= 64 || bytes > 8_000_000 - budget.Bytes)
                throw new ApiException(422, "source_zpl_action_limit", "Jedna akcja przekracza limit 64 wysyłek lub 8 MB danych ZPL. Podziel wydruk na mniejsze partie.", null);
            budget.Count++;
            budget.Bytes += bytes;
        }
    }

    private sealed class Budget
    {
        internal int Count;
        internal int Bytes;
    }
}
