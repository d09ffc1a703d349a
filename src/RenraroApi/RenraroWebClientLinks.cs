namespace Renraro.Mcp.RenraroApi;

/// <summary>
/// Builds the Renraro Web Client URL of a query result item, so a result can be shown in the
/// product structure editor.
/// </summary>
public static class RenraroWebClientLinks
{
    /// <summary>
    /// Whether the given value is a usable Web Client URL, that is an http(s) URL without a
    /// query string or a fragment, which would corrupt the editor route built by <see cref="ForItem"/>.
    /// </summary>
    /// <param name="webClientUrl">The configured Web Client URL.</param>
    public static bool IsValidWebClientUrl(string? webClientUrl)
    {
        // Surrounding whitespace is ignored. Only absolute http and https URLs pass, so relative
        // paths and other schemes fail.
        return Uri.TryCreate((webClientUrl ?? "").Trim(), UriKind.Absolute, out var uri) &&
            uri.Scheme is "http" or "https" &&
            string.IsNullOrEmpty(uri.Query) &&
            string.IsNullOrEmpty(uri.Fragment);
    }

    /// <summary>
    /// The Renraro Web Client URL referencing the item whose row identifier value the item carries.
    /// </summary>
    /// <param name="webClientUrl">The Renraro Web Client URL of the environment.</param>
    /// <param name="baseFeature">The base feature of the item, for example Master.</param>
    /// <param name="dataType">The data type of the item's feature, for example Article.</param>
    /// <param name="value">The value of the item's feature.</param>
    /// <returns>The item URL, or <see langword="null"/> when the URL could not be built.</returns>
    public static string? ForItem(string? webClientUrl, string? baseFeature, string? dataType, string? value)
    {
        // All four parts are required; a missing one means no link rather than a partial one.
        if (!IsValidWebClientUrl(webClientUrl) || string.IsNullOrEmpty(baseFeature) || string.IsNullOrEmpty(dataType) || string.IsNullOrEmpty(value))
        {
            return null;
        }

        // Trailing slashes are dropped so the route has one separator. Each segment is escaped, so
        // a value "A/1" becomes "A%2F1" and stays a single route segment.
        return $"{webClientUrl!.Trim().TrimEnd('/')}/#/editor/{Uri.EscapeDataString(baseFeature)}/{Uri.EscapeDataString(dataType)}/{Uri.EscapeDataString(value)}";
    }
}
