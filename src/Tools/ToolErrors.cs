using System.Net;
using System.Text.Json;
using ModelContextProtocol;
using Renraro.Mcp.RenraroApi;

namespace Renraro.Mcp.Tools;

/// <summary>
/// Converts failures into benign MCP tool errors with an explicit code and a named next step:
/// the message becomes the content of an error result, so that a not-found
/// feature is no longer a transport fault and the AI client can react usefully.
/// </summary>
public static class ToolErrors
{
    public const string InvalidRequest = "INVALID_REQUEST";
    public const string NotFound = "NOT_FOUND";
    public const string AccessDenied = "ACCESS_DENIED";
    public const string RenraroUnavailable = "RENRARO_UNAVAILABLE";
    public const string NotSupported = "NOT_SUPPORTED";
    public const string UnexpectedResponse = "UNEXPECTED_RESPONSE";

    private const int MaxMessageLength = 500;

    /// <summary>
    /// The text becomes "CODE: message nextStep", for example "RENRARO_UNAVAILABLE: Renraro is
    /// busy. Wait a moment before trying again."
    /// </summary>
    public static McpException Create(string code, string message, string? nextStep = null) =>
        new(nextStep is null ? $"{code}: {message}" : $"{code}: {message} {nextStep}");

    /// <summary>
    /// Returns null for failures that must stay genuine transport faults —
    /// cancellation and everything that is no API or protocol error.
    /// </summary>
    public static McpException? From(Exception e, CancellationToken cancellationToken, string? notFoundHint = null)
    {
        // Order matters here. The specific status cases must precede the >= 500 guard and the
        // catch-all RenraroApiException case, which takes every remaining status such as 400 or
        // 409.
        switch (e)
        {
            // An already converted error passes through as is, so it never gets a second code
            // prefix.
            case McpException mcp:
                return mcp;
            case RenraroVersionNotSupportedException:
                return Create(NotSupported, e.Message);
            // A 401 always gets fixed wording rather than the API's own message.
            case RenraroApiException { StatusCode: HttpStatusCode.Unauthorized }:
                return Create(AccessDenied,
                    "The Renraro sign-in has expired or is no longer valid.",
                    "Tell the user; do not retry.");
            case RenraroApiException { StatusCode: HttpStatusCode.Forbidden } f:
                return Create(AccessDenied,
                    renraroMessage(f, "The Renraro user is not allowed to do this."),
                    "Tell the user; do not retry.");
            case RenraroApiException { StatusCode: HttpStatusCode.NotFound } f:
                return Create(NotFound, renraroMessage(f, "Renraro found nothing for this request."), notFoundHint);
            case RenraroApiException { StatusCode: HttpStatusCode.TooManyRequests }:
                return Create(RenraroUnavailable, "Renraro is busy.", "Wait a moment before trying again.");
            case RenraroApiException f when (int)f.StatusCode >= 500:
                return Create(RenraroUnavailable,
                    $"Renraro could not handle the request ({(int)f.StatusCode}).",
                    "Try again later, or simplify the request.");
            case RenraroApiException f:
                return Create(InvalidRequest, renraroMessage(f, $"Renraro rejected the request ({(int)f.StatusCode})."),
                    "Correct the arguments and try again.");
            // The exception message goes to the AI verbatim. This includes
            // DefaultLanguageResolver's missing data language message.
            case ArgumentException:
                return Create(InvalidRequest, e.Message);
            case HttpRequestException:
                return Create(RenraroUnavailable,
                    "The Renraro API Service could not be reached.", "Try again later.");
            // A TaskCanceledException the caller did not request is read as an HttpClient timeout.
            // Caller cancellation falls through to null and stays a real cancellation.
            case TaskCanceledException when !cancellationToken.IsCancellationRequested:
                return Create(RenraroUnavailable,
                    "The Renraro API Service did not respond in time.",
                    "Try again with fewer items or features.");
            case JsonException:
                return Create(UnexpectedResponse,
                    "The Renraro API Service returned a response that could not be read.", "Try again later.");
        }

        // Callers must rethrow the original exception when they get null.
        return null;
    }

    private static string renraroMessage(RenraroApiException e, string fallback)
    {
        var message = e.Message.Trim();
        if (message.Length == 0) return fallback;
        // A blank API message falls back to the fixed text. Longer messages are cut to 500
        // characters plus "...".
        return message.Length > MaxMessageLength ? message[..MaxMessageLength] + "..." : message;
    }
}
