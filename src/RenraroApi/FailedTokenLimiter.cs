namespace Renraro.Mcp.RenraroApi;

using Microsoft.Extensions.Options;

/// <summary>
/// Counts invalid bearer tokens per client and blocks a client that sent too
/// many of them within a minute, protecting the MCP host from token guessing.
/// </summary>
public class FailedTokenLimiter
{
    /// <summary>
    /// Fixed window: the count restarts once the first failure of a window is a minute old, rather
    /// than sliding with each failure.
    /// </summary>
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);
    private readonly TimeProvider _timeProvider;
    private readonly IOptions<RenraroOptions> _options;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (DateTimeOffset Start, int Count)> _clients =
        new();

    /// <summary>Creates the per-client invalid-token limiter.</summary>
    public FailedTokenLimiter(TimeProvider timeProvider, IOptions<RenraroOptions> options)
    {
        _timeProvider = timeProvider;
        _options = options;
    }

    /// <summary>Returns true when failures reached the configured cap this minute.</summary>
    public bool IsBlocked(string clientKey)
    {
        RateLimitOptions options = _options.Value.RateLimit;
        if (!options.Enabled || options.InvalidTokensPerMinute <= 0)
        {
            return false;
        }

        // Example with the default cap of 10: ten failures within 40 seconds block the client
        // until 60 seconds after the first one. An expired window never blocks, however high its
        // count.
        return _clients.TryGetValue(clientKey, out (DateTimeOffset Start, int Count) entry) &&
            _timeProvider.GetUtcNow() - entry.Start < Window &&
            entry.Count >= options.InvalidTokensPerMinute;
    }

    /// <summary>Records a failed bearer check in a one-minute fixed window.</summary>
    public void RecordFailure(string clientKey)
    {
        DateTimeOffset now = _timeProvider.GetUtcNow();
        // Pruning runs only when a new client would join a map that already holds 10,000 entries,
        // and it drops only windows that have expired. Known clients always update.
        if (!_clients.ContainsKey(clientKey) && _clients.Count >= 10_000)
        {
            foreach (string staleClientKey in _clients
                .Where(entry => now - entry.Value.Start >= Window)
                .Select(entry => entry.Key)
                .ToList())
            {
                _clients.TryRemove(staleClientKey, out _);
            }
        }

        // An expired window starts over at count 1 from now. A live one keeps its start and adds
        // one.
        _ = _clients.AddOrUpdate(
            clientKey,
            _ => (now, 1),
            (_, entry) =>
                now - entry.Start >= Window
                    ? (now, 1)
                    : (entry.Start, entry.Count + 1));
    }
}
