using System.Text.Json;

namespace Renraro.Mcp.RenraroApi;

/// <summary>
/// Helpers for reading what a Renraro API token is.
/// </summary>
public static class RenraroTokenClaims
{
    /// <summary>
    /// Whether the token is a well-formed JWT, that is it has three non-empty parts and its header
    /// is a JSON object once base64url decoded.
    /// </summary>
    /// <param name="token">The bearer token as sent by the client.</param>
    /// <returns><see langword="true"/> when the token looks like a JWT.</returns>
    public static bool IsJwt(string token)
    {
        // A null token is treated as an empty string, which splits into one part and is rejected.
        var parts = (token ?? "").Split('.');
        // The signature part is only checked for being non-empty, never decoded or verified.
        if (parts.Length != 3 || parts.Any(p => p.Length == 0))
        {
            return false;
        }

        try
        {
            // Only the header is decoded, and it must be a JSON object; the payload is not read
            // here.
            using var header = JsonDocument.Parse(Convert.FromBase64String(toBase64(parts[0])));
            return header.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the <c>sub</c> claim of a Renraro API token. Returns <see langword="null"/> for any value
    /// that is not a JWT with a usable <c>sub</c> claim.
    /// </summary>
    /// <param name="token">The bearer token as sent by the client.</param>
    /// <returns>The user id claim, or <see langword="null"/> when the token has none.</returns>
    public static string? GetUserId(string token)
    {
        var parts = (token ?? "").Split('.');
        // Unlike IsJwt, empty parts pass this check; an unusable payload ends in null through the
        // catch.
        if (parts.Length != 3)
        {
            return null;
        }

        try
        {
            using var payload = JsonDocument.Parse(Convert.FromBase64String(toBase64(parts[1])));
            return payload.RootElement.ValueKind == JsonValueKind.Object
                && payload.RootElement.TryGetProperty("sub", out var sub)
                && sub.ValueKind == JsonValueKind.String
                    ? sub.GetString()
                    : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Converts a base64url string to standard base64 and restores the padding.
    /// </summary>
    /// <param name="base64Url">The base64url encoded value.</param>
    /// <returns>The standard base64 encoded value.</returns>
    private static string toBase64(string base64Url)
    {
        var base64 = base64Url.Replace('-', '+').Replace('_', '/');
        // Example: a 22 character segment gets two '=' and a 23 character one gets one. A length
        // that is a multiple of 4 gets none.
        return base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
    }
}
