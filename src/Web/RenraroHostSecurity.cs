using System.Net;
using Renraro.Mcp.RenraroApi;
using Renraro.Mcp.Tools;

namespace Renraro.Mcp.Web;

public static class RenraroHostSecurity
{
  /// <summary>
  /// Startup check. Only in development may PublicUrl be empty. Otherwise it must be an absolute
  /// http or https URL with no query and no fragment, or this throws.
  /// </summary>
  public static void RequirePublicUrl(RenraroOptions options, bool isDevelopment)
  {
    if (string.IsNullOrWhiteSpace(options.PublicUrl))
    {
      if (isDevelopment)
      {
        return;
      }

      throw new InvalidOperationException("Renraro:PublicUrl is required: the public URL of this MCP server, e.g. https://mcp.example.com. It is used for the OAuth metadata, sign-in redirects, file links, AllowedHosts and the allowed origins.");
    }

    if (!Uri.TryCreate(options.PublicUrl.Trim(), UriKind.Absolute, out var url) ||
        (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp) ||
        !string.IsNullOrEmpty(url.Query) || !string.IsNullOrEmpty(url.Fragment))
    {
      throw new InvalidOperationException($"Renraro:PublicUrl '{options.PublicUrl}' must be an absolute http or https URL without query, e.g. https://mcp.example.com.");
    }
  }

  // AllowedHosts must not stay at the default '*' in production (host header attacks):
  // Kestrel answers requests for any host name that resolves to an enabled endpoint.
  // The host of the public URL is always allowed; '*' in the configured list is ignored.
  public static IReadOnlyList<string> GetAllowedHosts(string? configuredAllowedHosts, RenraroOptions options)
  {
    // Entries are split on ';', trimmed, and empty ones dropped. A '*' entry is removed so that it
    // cannot widen the list beyond the public host.
    var hosts = (configuredAllowedHosts ?? "")
      .Split([';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
      .Where(h => h != "*")
      .ToList();
    var publicHost = Uri.TryCreate(options.PublicUrl?.Trim(), UriKind.Absolute, out var url) ? url.Host : null;

    // PublicUrl is unset or unparseable, which RequirePublicUrl only lets through in development.
    // An empty list then means every host is allowed.
    if (publicHost == null)
    {
      return hosts.Count > 0 ? hosts : ["*"];
    }

    var allowed = hosts.Count > 0 ? hosts : ["localhost"];
    return allowed.Prepend(publicHost).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
  }

  // The origins of this MCP server itself: the public URL (cross-origin sign-in pages such
  // as the Entra callback navigate POST requests here) plus the explicitly configured origins
  // of other applications that use the MCP endpoints from the browser.
  public static HashSet<string> GetAllowedOrigins(RenraroOptions options)
  {
    var origins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // The public URL always comes first. A null list counts as empty, and values that are not
    // http(s) URLs are skipped.
    foreach (var value in (options.AllowedOrigins ?? []).Prepend(options.PublicUrl ?? ""))
    {
      if (NormalizeOrigin(value) is { } origin)
      {
        origins.Add(origin);
      }
    }

    return origins;
  }

  public static string? NormalizeOrigin(string value)
  {
    return Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) &&
           (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
      ? uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant()
      : null;
  }

  // With AllowLoopback, requests from any port of localhost or a loopback IP address are allowed
  // without an explicit entry; this keeps local development working with IIS Express or dev servers.
  public static bool IsOriginAllowed(string origin, HashSet<string> allowedOrigins, bool allowLoopback)
  {
    var normalized = NormalizeOrigin(origin);
    if (normalized == null)
    {
      return false;
    }

    if (allowedOrigins.Contains(normalized))
    {
      return true;
    }

    // Uri.Host gives IPv6 addresses in brackets, e.g. "[::1]", so the brackets are trimmed before
    // IPAddress.TryParse.
    var host = new Uri(normalized).Host;
    return allowLoopback &&
           (host == "localhost" || (IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip)));
  }

  // CSRF protection for the browser-driven sign-in endpoints: browsers attach an Origin header
  // to cross-origin POST requests (the sign-in form posts on this server are reachable from other
  // websites, so a third-party page could otherwise drive a sign-in). Browsers send no Origin
  // header for navigations and form posts within the same origin, so those remain unaffected.
  public static IApplicationBuilder UseRenraroOriginCheck(this IApplicationBuilder app, Microsoft.AspNetCore.Http.PathString path, HashSet<string> allowedOrigins, bool allowLoopback)
  {
    return app.Use(async (context, next) =>
    {
      // Only requests under the given path that carry an Origin header are checked. A repeated
      // Origin header is rejected even if each value is allowed.
      if (context.Request.Path.StartsWithSegments(path) &&
          context.Request.Headers.TryGetValue("Origin", out var origins) &&
          (origins.Count != 1 || !IsOriginAllowed(origins.ToString(), allowedOrigins, allowLoopback)))
      {
        context.RequestServices.GetRequiredService<ILoggerFactory>()
          .CreateLogger(ToolCallAudit.CategoryName)
          .LogWarning("Request rejected: origin {Origin} is not allowed, from {ClientIp}", origins.ToString(), context.Connection.RemoteIpAddress);
        // Rejected with an empty 403 body, and the rest of the pipeline does not run.
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        return;
      }

      await next(context);
    });
  }
}
