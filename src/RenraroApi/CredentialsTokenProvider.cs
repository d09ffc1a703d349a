using System.Net;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;

namespace Renraro.Mcp.RenraroApi;

/// <summary>
/// A user credential provider that logs in with resource owner password grant at <c>/oauth2/token</c>,
/// caches the access token and refreshes it just before it expires.
/// </summary>
/// <param name="httpClientFactory">The factory that supplies the <c>RenraroToken</c> http client.</param>
/// <param name="options">The Renraro options.</param>
/// <param name="timeProvider">The time provider to use.</param>
public class CredentialsTokenProvider(IHttpClientFactory httpClientFactory, IOptions<RenraroOptions> options, TimeProvider timeProvider) : IRenraroTokenProvider, IDisposable
{
    /// <summary>
    /// The name of the http client used for requesting tokens. Its pipeline must not add authentication,
    /// or acquiring the first token would deadlock.
    /// </summary>
    public const string HttpClientName = "RenraroToken";

    /// <summary>
    /// Tokens are treated as expired this long before the server says so, so a request sent near
    /// the end of the lifetime still carries a live token.
    /// </summary>
    private static readonly TimeSpan ExpiryMargin = TimeSpan.FromMinutes(5);

    private readonly RenraroOptions _options = options.Value;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private string? _token;
    private DateTimeOffset _expires;

    /// <summary>
    /// Whether the token can be refreshed. <see langword="true"/> unless a fixed API token is
    /// configured in <see cref="RenraroOptions"/>.
    /// </summary>
    public bool CanRefresh => string.IsNullOrEmpty(_options.ApiToken);

    /// <summary>
    /// Gets the configured API token or a valid access token obtained with the configured credentials.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token.</param>
    /// <returns>The bearer token value.</returns>
    /// <exception cref="RenraroApiException">Throws when neither an API token nor credentials are configured.</exception>
    public async ValueTask<string> GetTokenAsync(CancellationToken cancellationToken)
    {
        // A configured API token wins over credentials and is returned without locking or caching.
        if (!string.IsNullOrEmpty(_options.ApiToken))
        {
            return _options.ApiToken;
        }

        // Only one caller at a time may check or renew the cached token, so concurrent requests
        // share one login instead of each posting to the token endpoint.
        await _lock.WaitAsync(cancellationToken);
        try
        {
            // Read once: Invalidate may clear the field at any moment, as it takes no lock.
            if (_token is { } token && timeProvider.GetUtcNow() < _expires)
            {
                return token;
            }

            var response = await requestTokenAsync(cancellationToken);
            _token = response.AccessToken;
            var lifetime = TimeSpan.FromSeconds(Math.Max(0, response.ExpiresIn));
            // Example: expires_in 3600 is cached for 55 minutes. A lifetime of 5 minutes or less
            // is kept as is, and zero or negative expires_in gives an entry that is stale at once.
            _expires = timeProvider.GetUtcNow() + (lifetime > ExpiryMargin ? lifetime - ExpiryMargin : lifetime);
            return response.AccessToken;
        }
        finally
        {
            // Released in finally so a failed or cancelled login does not leave later callers
            // waiting.
            _lock.Release();
        }
    }

    /// <summary>Forgets the cached token so the next request obtains a new one.</summary>
    /// <param name="token">The token that was rejected.</param>
    public void Invalidate(string token)
    {
        // Only the rejected token is dropped; if the cache already holds a newer token, that one
        // stays.
        if (_token == token)
        {
            _token = null;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _lock.Dispose();
        GC.SuppressFinalize(this);
    }

    private async Task<TokenResponse> requestTokenAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(_options.Username))
        {
            throw new RenraroApiException(HttpStatusCode.Unauthorized, "No Renraro credentials are configured. Set Renraro:ApiToken or Renraro:Username and Renraro:Password.");
        }

        var client = httpClientFactory.CreateClient(HttpClientName);
        // A missing password is sent as an empty string.
        var content = new
        {
            grant_type = "password",
            username = _options.Username,
            password = _options.Password ?? ""
        };

        using var response = await client.PostAsJsonAsync("oauth2/token", content, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var raw = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new RenraroApiException(response.StatusCode, "Login to Renraro failed. " + RenraroApiException.ExtractMessage(raw));
        }

        var token = await response.Content.ReadFromJsonAsync<TokenResponse>(cancellationToken);
        // A success status with a missing or empty access token still counts as a failed login.
        if (string.IsNullOrEmpty(token?.AccessToken))
        {
            throw new RenraroApiException(response.StatusCode, "Login to Renraro returned no access token.");
        }

        return token;
    }

    private sealed class TokenResponse
    {
        /// <summary>Gets the seconds until the token expires.</summary>
        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }

        /// <summary>Gets the access token.</summary>
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; } = "";
    }
}
