/*
 * Relays the OAuth and discovery endpoints in ForwardedPaths to the Renraro server at BaseUrl, so
 * clients can sign in through this MCP server's own address. MapRenraroSignInProxy maps GET and
 * POST for every path to ForwardAsync and adds the sign-in rate limit to the credential paths.
 * ForwardAsync caps the request body, builds the upstream request with CreateRequest, and streams
 * the answer back through CopyResponseAsync. Only a fixed set of request headers goes upstream,
 * and connection-level or server-identifying response headers are dropped.
 */
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Renraro.Mcp.RenraroApi;

namespace Renraro.Mcp.Web;

public static class RenraroSignInProxy
{
  public const string HttpClientName = "RenraroSignInProxy";

  /// <summary>
  /// The body limit of about 1 MB is applied per request in ForwardAsync.
  /// </summary>
  private const long MaxRequestBodyBytes = 1_000_000;

  public static readonly IReadOnlyList<string> ForwardedPaths =
  [
    ".well-known/oauth-authorization-server",
    ".well-known/openid-configuration",
    "oauth/authorize",
    "oauth/token",
    "oauth/register",
    "oauth/entra/callback"
  ];

  /// <summary>
  /// Any incoming header not listed here, such as Authorization or Origin, is not sent upstream.
  /// Content-Type and Content-Length are set separately on POST content.
  /// </summary>
  private static readonly HashSet<string> forwardedRequestHeaders = new(StringComparer.OrdinalIgnoreCase)
  {
    HeaderNames.Accept,
    HeaderNames.AcceptLanguage,
    HeaderNames.Cookie,
    HeaderNames.UserAgent
  };

  /// <summary>
  /// These describe this hop's connection or the upstream server software, not the response itself,
  /// so they are not copied to the client.
  /// </summary>
  private static readonly HashSet<string> skippedResponseHeaders = new(StringComparer.OrdinalIgnoreCase)
  {
    HeaderNames.TransferEncoding,
    HeaderNames.Connection,
    "Keep-Alive",
    HeaderNames.Upgrade,
    "Proxy-Connection",
    HeaderNames.Server,
    HeaderNames.XPoweredBy,
    "X-AspNet-Version"
  };

  /// <summary>
  /// Only these two paths get SignInPolicy in MapRenraroSignInProxy.
  /// </summary>
  public static readonly IReadOnlySet<string> CredentialPaths = new HashSet<string>
  {
    "oauth/authorize",
    "oauth/token"
  };

  public static void MapRenraroSignInProxy(this IEndpointRouteBuilder endpoints)
  {
    foreach (var path in ForwardedPaths)
    {
      // Each foreach iteration has its own path variable, so every mapped lambda forwards to the
      // path it was mapped for.
      endpoints.MapGet("/" + path, (HttpContext context, IHttpClientFactory httpClientFactory, IOptions<RenraroOptions> options, ILoggerFactory loggerFactory) =>
        ForwardAsync(context, path, httpClientFactory.CreateClient(HttpClientName), options.Value, loggerFactory.CreateLogger(typeof(RenraroSignInProxy))));

      var builder = endpoints.MapPost("/" + path, (HttpContext context, IHttpClientFactory httpClientFactory, IOptions<RenraroOptions> options, ILoggerFactory loggerFactory) =>
        ForwardAsync(context, path, httpClientFactory.CreateClient(HttpClientName), options.Value, loggerFactory.CreateLogger(typeof(RenraroSignInProxy))));

      if (CredentialPaths.Contains(path))
      {
        builder.RequireRateLimiting(RenraroRateLimiting.SignInPolicy);
      }
    }
  }

  internal static async Task ForwardAsync(HttpContext context, string path, HttpClient client, RenraroOptions options, ILogger logger)
  {
    // The feature is missing or read-only once the body has started to be read; in that case the
    // server's default limit stays in force.
    if (context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } bodySize)
    {
      bodySize.MaxRequestBodySize = MaxRequestBodyBytes;
    }

    using var request = CreateRequest(context, path, options);
    // ResponseHeadersRead lets the upstream body stream through unbuffered, and RequestAborted
    // cancels the upstream call when the client disconnects.
    using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted);
    await CopyResponseAsync(response, context.Response, context.RequestAborted);
  }

  // AddPublicUrlHeaders passes the public base URL of this server (see RenraroOptions.PublicUrl)
  // to the OAuth server in the X-Forwarded headers.
  internal static void AddPublicUrlHeaders(HttpRequestMessage request, string? publicBaseUrl)
  {
    // A null or relative public URL adds no forwarded headers.
    if (!Uri.TryCreate(publicBaseUrl, UriKind.Absolute, out var publicUri))
    {
      return;
    }

    request.Headers.TryAddWithoutValidation("X-Forwarded-Proto", publicUri.Scheme);
    request.Headers.TryAddWithoutValidation("X-Forwarded-Host", publicUri.IsDefaultPort
      ? publicUri.Host
      : $"{publicUri.Host}:{publicUri.Port}");

    // A root URL has AbsolutePath "/", which trims to empty, so no prefix header is sent.
    var pathBase = publicUri.AbsolutePath.TrimEnd('/');
    if (pathBase.Length > 0)
    {
      request.Headers.TryAddWithoutValidation("X-Forwarded-Prefix", pathBase);
    }
  }

  internal static HttpRequestMessage CreateRequest(HttpContext context, string path, RenraroOptions options)
  {
    var request = context.Request;
    // The relative path is resolved against the base address, and the incoming query string is
    // appended unchanged, e.g. "oauth/authorize?client_id=x".
    var requestUri = new Uri(Program.GetBaseAddress(options.BaseUrl), path + request.QueryString.Value);
    var outgoing = new HttpRequestMessage(new HttpMethod(request.Method), requestUri);

    foreach (var header in request.Headers)
    {
      if (forwardedRequestHeaders.Contains(header.Key))
      {
        outgoing.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
      }
    }

    // Incoming X-Forwarded-For values are not forwarded, so upstream sees only this server's
    // direct peer address.
    var clientIp = context.Connection.RemoteIpAddress?.ToString();
    if (!string.IsNullOrEmpty(clientIp))
    {
      outgoing.Headers.TryAddWithoutValidation("X-Forwarded-For", clientIp);
    }

    AddPublicUrlHeaders(outgoing, RenraroPublicUrls.GetServerBaseUrl(options, context));

    if (HttpMethods.IsPost(request.Method))
    {
      // The incoming body stream is passed through as is; MaxRequestBodySize still applies while
      // it is read.
      outgoing.Content = new StreamContent(request.Body);
      if (!string.IsNullOrEmpty(request.ContentType))
      {
        outgoing.Content.Headers.TryAddWithoutValidation(HeaderNames.ContentType, request.ContentType);
      }

      // The original length is copied so the upstream request keeps the client's framing instead
      // of chunking.
      if (request.ContentLength.HasValue)
      {
        outgoing.Content.Headers.ContentLength = request.ContentLength;
      }
    }

    return outgoing;
  }

  internal static async Task CopyResponseAsync(HttpResponseMessage response, HttpResponse outgoing, CancellationToken cancellationToken)
  {
    // The status is set first because the response starts once the body is written.
    outgoing.StatusCode = (int)response.StatusCode;

    // Content headers such as Content-Type and Content-Length are copied along with the response
    // headers.
    foreach (var header in response.Headers.Concat(response.Content.Headers))
    {
      if (!skippedResponseHeaders.Contains(header.Key))
      {
        outgoing.Headers[header.Key] = header.Value.ToArray();
      }
    }

    await response.Content.CopyToAsync(outgoing.Body, cancellationToken);
  }
}
