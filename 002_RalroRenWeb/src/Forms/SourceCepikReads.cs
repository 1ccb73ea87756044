using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>
/// CEPiK reads for one action. Each reply is kept per query, so a script run again for the same
/// action (a confirmation replays it from the start) gets the same answer without a new request.
/// </summary>
internal sealed class SourceCepikReads
{
    /// <summary>
    /// Serialises reads so the cache and character count are never changed concurrently.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<SourceCepikClient.Query, string> _replies = [];
    private int _characters;

    internal async Task<string> Read(SourceCepikClient client, SourceCepikClient.Query query, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_replies.TryGetValue(query, out var cached)) return cached;
            // At most 16 distinct vehicles per action.
            if (_replies.Count >= 16) throw new ApiException(422, "cepik_action_limit", "Jedna akcja przekroczyła limit odczytów CEPiK.");
            var reply = await client.FetchAsync(query, ct);
            _characters += reply.Length;
            if (_characters > 1_048_576) throw new ApiException(422, "cepik_action_limit", "Odczyty CEPiK przekroczyły limit pamięci jednej akcji.");
            _replies.Add(query, reply);
            return reply;
        }
        finally
        {
            _gate.Release();
        }
    }
}
