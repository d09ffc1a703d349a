using System.Net.Http.Headers;

namespace Renraro.Mcp.RenraroApi;

/// <summary>
/// Asks the Renraro API Service whether it accepts a bearer token, with an authenticated call the
/// server makes anyway.
/// </summary>
public class RenraroTokenValidator(IHttpClientFactory httpClientFactory)
{
    private const string CheckPath = "v1/mcp/languages";

    /// <summary>Whether Renraro accepts the token.</summary>
    /// <exception cref="RenraroUnavailableException">Renraro gave no answer, timed out or failed.</exception>
    public async Task<bool> IsValidAsync(string token, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, CheckPath);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage response;
        try
        {
            response = await httpClientFactory.CreateClient(CredentialsTokenProvider.HttpClientName)
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            throw new RenraroUnavailableException("The Renraro API Service could not be reached.", ex);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new RenraroUnavailableException("The Renraro API Service did not respond in time.", ex);
        }

        using (response)
        {
            if ((int)response.StatusCode >= 500)
            {
                throw new RenraroUnavailableException($"The Renraro API Service answered {(int)response.StatusCode}.");
            }

            // 401 and 403 are the usual refusals; any other answer that is no success is not an acceptance either.
            return response.IsSuccessStatusCode;
        }
    }
}
