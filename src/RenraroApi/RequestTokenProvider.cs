using System.Net;
using System.Net.Http.Headers;

namespace Renraro.Mcp.RenraroApi;

/// <summary>
/// Forwards the MCP client's own bearer token to Renraro for each request, so every request runs
/// under that user's Renraro identity and permissions.
/// </summary>
/// <param name="httpContextAccessor">The accessor providing the current MCP HTTP request.</param>
public class RequestTokenProvider(IHttpContextAccessor httpContextAccessor) : IRenraroTokenProvider
{
    private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;

    /// <summary>
    /// Whether the token can be refreshed. <see langword="false"/> as the token is owned
    /// by the MCP client.
    /// </summary>
    public bool CanRefresh => false;

    /// <summary>
    /// Gets the bearer token of the current MCP request.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token.</param>
    /// <returns>The bearer token value.</returns>
    /// <exception cref="RenraroApiException">Throws when the current request has no bearer token.</exception>
    public ValueTask<string> GetTokenAsync(CancellationToken cancellationToken)
    {
        // Outside an HTTP request HttpContext is null, so the header is null and the Unauthorized
        // exception below is thrown.
        var header = _httpContextAccessor.HttpContext?.Request.Headers.Authorization.ToString();
        // The token is forwarded as sent; it is not checked to be a JWT here.
        var token = GetBearerToken(header) ??
            throw new RenraroApiException(HttpStatusCode.Unauthorized, "The MCP request has no bearer token. Supply a Renraro API token in the Authorization header.");

        // Nothing is awaited, so the result is already complete when returned.
        return ValueTask.FromResult(token);
    }

    /// <summary>Does nothing as the token is owned by the MCP client.</summary>
    /// <param name="token">The token that was rejected.</param>
    public void Invalidate(string token)
    {
    }

    /// <summary>
    /// Extracts the value of a bearer authorization header.
    /// </summary>
    /// <param name="authorizationHeader">The authorization header value.</param>
    /// <returns>The token value, or <see langword="null"/> when the header is not a valid bearer token.</returns>
    public static string? GetBearerToken(string? authorizationHeader)
    {
        if (string.IsNullOrWhiteSpace(authorizationHeader))
        {
            return null;
        }

        // A header that cannot be parsed gives null instead of an exception.
        if (!AuthenticationHeaderValue.TryParse(authorizationHeader, out var authentication))
        {
            return null;
        }

        // The scheme is matched in any letter case, so "bearer" also passes. A Bearer scheme with
        // no token after it is rejected.
        if (!string.Equals(authentication.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(authentication.Parameter))
        {
            return null;
        }

        return authentication.Parameter;
    }
}

/// <summary>
/// The client used to call the Renraro REST API.
/// </summary>
public interface IRenraroApiClient
{
    /// <summary>Sends a GET request to a Renraro API endpoint.</summary>
    /// <param name="relativePath">The endpoint path relative to the api endpoint.</param>
    /// <param name="query">The query parameters.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    /// <returns>The response content.</returns>
    Task<string> GetAsync(string relativePath, IEnumerable<KeyValuePair<string, string?>>? query = null, CancellationToken cancellationToken = default);

    /// <summary>Sends a POST request with a JSON body to a Renraro API endpoint.</summary>
    /// <param name="relativePath">The endpoint path relative to the api endpoint.</param>
    /// <param name="json">The request body.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    /// <returns>The response content.</returns>
    Task<string> PostJsonAsync(string relativePath, string json, CancellationToken cancellationToken);

    /// <summary>Sends a GET request and returns the response content as raw bytes.</summary>
    /// <param name="relativePath">The endpoint path relative to the api endpoint.</param>
    /// <param name="query">The query parameters.</param>
    /// <param name="maxBytes">The maximum number of bytes to read.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task<RenraroBinary> GetBytesAsync(string relativePath, IEnumerable<KeyValuePair<string, string?>>? query, int maxBytes, CancellationToken cancellationToken = default);
}
