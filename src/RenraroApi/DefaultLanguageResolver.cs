/*
 * Returns a trimmed explicit language if one is given. Otherwise it gets the current token, checks
 * a cache entry keyed by that token, and on a miss reads dataLanguage from the languages endpoint,
 * caching only a usable value.
 */
using System.Text.Json.Nodes;

namespace Renraro.Mcp.RenraroApi;

/// <summary>
/// Resolves the language parameter of the tools that query items: an explicit value wins,
/// otherwise the user's data language is fetched from Renraro and remembered.
/// </summary>
public class DefaultLanguageResolver
{
    private const string LanguagesPath = "v1/mcp/languages";

    private readonly IRenraroApiClient _client;
    private readonly IRenraroTokenProvider _tokenProvider;
    private readonly DefaultLanguageCache _cache;

    public DefaultLanguageResolver(
        IRenraroApiClient client,
        IRenraroTokenProvider tokenProvider,
        DefaultLanguageCache cache)
    {
        _client = client;
        _tokenProvider = tokenProvider;
        _cache = cache;
    }

    public async Task<string> ResolveAsync(string? language, CancellationToken cancellationToken)
    {
        // A whitespace-only value counts as absent, so " EN " becomes "EN" but "  " falls through
        // to the lookup.
        if (!string.IsNullOrWhiteSpace(language)) return language.Trim();

        var token = await _tokenProvider.GetTokenAsync(cancellationToken);
        var key = DefaultLanguageCache.CreateKey(token);
        if (_cache.TryGet(key, out var cached))
            return cached;

        var languages = JsonNode.Parse(await _client.GetAsync(LanguagesPath, cancellationToken: cancellationToken));
        var data = (languages?["dataLanguage"] as JsonValue)?.GetValue<string>();
        // If dataLanguage is missing, blank, or an object or array, this throws and nothing is
        // cached, so the next call asks again.
        if (string.IsNullOrWhiteSpace(data))
            throw new ArgumentException(
                "Could not determine the user's data language. Specify the language parameter, e.g. EN.");

        _cache.Set(key, data);
        return data;
    }
}
