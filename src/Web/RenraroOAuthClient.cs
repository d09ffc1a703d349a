using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using Renraro.Mcp.RenraroApi;

namespace Renraro.Mcp.Web;

/// <summary>
/// The tokens given back by the proxied sign-in: enough to read files now and to get a new
/// access token later without asking.
/// </summary>
public sealed class RenraroTokens
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = "";

    /// <summary>
    /// Zero when absent. The token then counts as already run out and is refreshed on the next file
    /// request.
    /// </summary>
    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }

    /// <summary>
    /// May be absent. Then the sign-in ends when the access token runs out.
    /// </summary>
    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; set; }
}

/// <summary>
/// The part of OAuth the file links need: register one client per return address with the
/// Renraro sign-in, trade a code and a refresh token for tokens, and work out which issuer
/// the browser should be sent to.
/// </summary>
public class RenraroOAuthClient
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptions<RenraroOptions> _options;
    /// <summary>
    /// Keyed by issuer and return address, and kept for the life of this instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _clientIds = new();

    public RenraroOAuthClient(IHttpClientFactory httpClientFactory, IOptions<RenraroOptions> options)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
    }

    /// <summary>
    /// The public point of the sign-in when the file links go through this server; <c>null</c>
    /// when the configured one is used as it is.
    /// </summary>
    public string? GetProxiedIssuer(HttpContext context)
    {
        var options = _options.Value;
        // Proxied only when ProxySignIn is on and no separate authorization server is configured.
        return options.ProxySignIn && string.IsNullOrWhiteSpace(options.AuthorizationServerUrl)
            ? RenraroPublicUrls.GetServerBaseUrl(options, context)
            : null;
    }

    /// <summary>The client to sign a browser in with this return address, registered once and reused.</summary>
    public async Task<string> GetClientIdAsync(HttpContext context, string redirectUri, CancellationToken cancellationToken)
    {
        var issuer = GetProxiedIssuer(context);
        var cacheKey = issuer + "|" + redirectUri;
        // Two first requests may both register. GetOrAdd below keeps the first id stored, so every
        // caller gets that same one.
        if (_clientIds.TryGetValue(cacheKey, out var clientId))
        {
            return clientId;
        }

        // A public client with no secret. The PKCE verifier is its proof at the token endpoint.
        var registration = new
        {
            client_name = "Renraro MCP Server (file links)",
            redirect_uris = (string[])[redirectUri],
            token_endpoint_auth_method = "none",
        };

        // A relative path, resolved against the base address of the "RenraroToken" client.
        using var request = new HttpRequestMessage(HttpMethod.Post, "oauth/register")
        {
            Content = JsonContent.Create(registration),
        };
        RenraroSignInProxy.AddPublicUrlHeaders(request, issuer);
        using var response = await client().SendAsync(request, cancellationToken);
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new RenraroApiException(response.StatusCode,
                "The Renraro sign-in rejected the registration: " + RenraroApiException.ExtractMessage(json));
        }

        // A missing client_id throws KeyNotFoundException. A JSON null one throws
        // RenraroApiException.
        using var document = JsonDocument.Parse(json);
        var registered = document.RootElement;
        var id = registered.GetProperty("client_id").GetString()
            ?? throw new RenraroApiException(response.StatusCode, "The Renraro sign-in returned no client_id.");
        return _clientIds.GetOrAdd(cacheKey, id);
    }

    /// <summary>
    /// redirect_uri must be the same string that was sent to the authorize endpoint.
    /// </summary>
    public Task<RenraroTokens?> ExchangeCodeAsync(HttpContext context, string clientId, string code,
        string redirectUri, string codeVerifier, CancellationToken cancellationToken) =>
        requestTokensAsync(GetProxiedIssuer(context), new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["client_id"] = clientId,
            ["code"] = code,
            ["redirect_uri"] = redirectUri,
            ["code_verifier"] = codeVerifier,
        }, cancellationToken);

    public Task<RenraroTokens?> RefreshAsync(HttpContext context, string clientId, string refreshToken, CancellationToken cancellationToken) =>
        requestTokensAsync(GetProxiedIssuer(context), new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["client_id"] = clientId,
            ["refresh_token"] = refreshToken,
        }, cancellationToken);

    private async Task<RenraroTokens?> requestTokensAsync(
        string? issuer, Dictionary<string, string> form, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "oauth/token")
        {
            Content = new FormUrlEncodedContent(form),
        };
        RenraroSignInProxy.AddPublicUrlHeaders(request, issuer);
        using var response = await client().SendAsync(request, cancellationToken);
        // 400 and 401 mean the code or refresh token was refused, so the caller signs in again.
        // Other failures throw below.
        if (response.StatusCode is System.Net.HttpStatusCode.BadRequest
            or System.Net.HttpStatusCode.Unauthorized)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        var tokens = await response.Content.ReadFromJsonAsync<RenraroTokens>(cancellationToken);
        // A success without an access token is treated like a refusal.
        return string.IsNullOrEmpty(tokens?.AccessToken) ? null : tokens;
    }

    private HttpClient client() => _httpClientFactory.CreateClient(CredentialsTokenProvider.HttpClientName);
}
