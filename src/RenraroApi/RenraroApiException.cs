using System.Net;
using System.Text.Json;

namespace Renraro.Mcp.RenraroApi;

/// <summary>
/// A request the Renraro API Service refused, with its status and the message of its answer.
/// </summary>
public class RenraroApiException(HttpStatusCode statusCode, string message) : Exception(message)
{
    /// <summary>Gets the status Renraro answered with.</summary>
    public HttpStatusCode StatusCode { get; } = statusCode;

    /// <summary>
    /// The message of an error answer: its detail, title or message when it is a JSON object with
    /// one, otherwise the answer itself.
    /// </summary>
    /// <param name="raw">The body of the answer.</param>
    public static string ExtractMessage(string raw)
    {
        try
        {
            using var document = JsonDocument.Parse(raw);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                // The order decides which message wins when several are present.
                foreach (var property in new[] { "detail", "title", "Message", "message" })
                {
                    if (document.RootElement.TryGetProperty(property, out var value)
                        && value.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(value.GetString()))
                    {
                        return value.GetString()!;
                    }
                }
            }
        }
        catch (JsonException)
        {
        }

        return raw.Trim();
    }
}
