using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;

namespace Renraro.Mcp.RenraroApi;

/// <summary>
/// Remembers each user's data language per token. Entries are keyed by a hash, so the token itself
/// is not kept, and are asked for again after an hour.
/// </summary>
public class DefaultLanguageCache(TimeProvider timeProvider)
{
    private static readonly TimeSpan lifetime = TimeSpan.FromHours(1);

    private readonly ConcurrentDictionary<string, (string Language, DateTimeOffset Expires)> _languages = new();

    /// <summary>The key of a token: its SHA-256 as hex.</summary>
    public static string CreateKey(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    public bool TryGet(string key, [NotNullWhen(true)] out string? language)
    {
        language = _languages.TryGetValue(key, out var entry) && timeProvider.GetUtcNow() < entry.Expires ? entry.Language : null;
        return language is not null;
    }

    public void Set(string key, string language) => _languages[key] = (language, timeProvider.GetUtcNow() + lifetime);
}
