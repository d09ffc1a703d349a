using System.Net;
using System.Text;

namespace Renraro.Mcp.RenraroApi;

/// <summary>The content of a binary answer, e.g. an image.</summary>
/// <param name="Data">The bytes of the answer.</param>
/// <param name="ContentType">The media type Renraro gave, if any.</param>
public record RenraroBinary(byte[] Data, string? ContentType);

/// <summary>
/// Calls the Renraro API Service with the token of the registered <see cref="IRenraroTokenProvider"/>,
/// after checking that the service is a supported Renraro version.
/// </summary>
public class RenraroApiClient(HttpClient httpClient, IRenraroTokenProvider tokenProvider, RenraroVersionCheck versionCheck) : IRenraroApiClient
{
    /// <summary>A name escaped for use as one segment of a URL path.</summary>
    public static string PathSegment(string value) => Uri.EscapeDataString(value.Trim());

    /// <inheritdoc />
    public async Task<string> GetAsync(string relativePath, IEnumerable<KeyValuePair<string, string?>>? query = null, CancellationToken cancellationToken = default)
    {
        using var response = await sendAsync(() => new HttpRequestMessage(HttpMethod.Get, withQuery(relativePath, query)), HttpCompletionOption.ResponseContentRead, cancellationToken);
        return await response.Content.ReadAsStringAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task<string> PostJsonAsync(string relativePath, string json, CancellationToken cancellationToken)
    {
        using var response = await sendAsync(() => new HttpRequestMessage(HttpMethod.Post, relativePath)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        }, HttpCompletionOption.ResponseContentRead, cancellationToken);
        return await response.Content.ReadAsStringAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task<RenraroBinary> GetBytesAsync(string relativePath, IEnumerable<KeyValuePair<string, string?>>? query, int maxBytes, CancellationToken cancellationToken = default)
    {
        using var response = await sendAsync(() => new HttpRequestMessage(HttpMethod.Get, withQuery(relativePath, query)), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        RenraroApiException tooLarge() => new(HttpStatusCode.RequestEntityTooLarge, $"The file is larger than {maxBytes} bytes.");
        if (response.Content.Headers.ContentLength > maxBytes)
        {
            throw tooLarge();
        }

        // One byte more than allowed is read, so a body without a length that is too large is told apart.
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk.AsMemory(0, (int)Math.Min(chunk.Length, maxBytes + 1L - buffer.Length)), cancellationToken)) > 0)
        {
            buffer.Write(chunk, 0, read);
            if (buffer.Length > maxBytes)
            {
                throw tooLarge();
            }
        }

        return new RenraroBinary(buffer.ToArray(), response.Content.Headers.ContentType?.MediaType);
    }

    /// <summary>
    /// Sends a request with the current token. A 401 forgets the token and, where the provider can
    /// get a new one, the request is sent once more. A refusal throws <see cref="RenraroApiException"/>.
    /// </summary>
    private async Task<HttpResponseMessage> sendAsync(Func<HttpRequestMessage> createRequest, HttpCompletionOption completion, CancellationToken cancellationToken)
    {
        await versionCheck.EnsureSupportedAsync(ct => httpClient.GetStringAsync(RenraroVersionCheck.VersionPath, ct), cancellationToken);

        var token = await tokenProvider.GetTokenAsync(cancellationToken);
        var response = await sendWithTokenAsync(createRequest, token, completion, cancellationToken);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            tokenProvider.Invalidate(token);
            if (tokenProvider.CanRefresh)
            {
                response.Dispose();
                token = await tokenProvider.GetTokenAsync(cancellationToken);
                response = await sendWithTokenAsync(createRequest, token, completion, cancellationToken);
            }
        }

        if (!response.IsSuccessStatusCode)
        {
            using (response)
            {
                var raw = await response.Content.ReadAsStringAsync(cancellationToken);
                throw new RenraroApiException(response.StatusCode, RenraroApiException.ExtractMessage(raw));
            }
        }

        return response;
    }

    private async Task<HttpResponseMessage> sendWithTokenAsync(Func<HttpRequestMessage> createRequest, string token, HttpCompletionOption completion, CancellationToken cancellationToken)
    {
        using var request = createRequest();
        request.Headers.Authorization = new("Bearer", token);
        return await httpClient.SendAsync(request, completion, cancellationToken);
    }

    /// <summary>The path with the query values that are set, escaped; null or blank values are left out.</summary>
    private static string withQuery(string relativePath, IEnumerable<KeyValuePair<string, string?>>? query)
    {
        var parts = (query ?? [])
            .Where(p => !string.IsNullOrWhiteSpace(p.Value))
            .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value!))
            .ToList();
        return parts.Count == 0 ? relativePath : relativePath + (relativePath.Contains('?') ? "&" : "?") + string.Join("&", parts);
    }
}
