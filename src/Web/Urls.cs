using Renraro.Mcp.RenraroApi;

namespace Renraro.Mcp.Web;

public static class RenraroPublicUrls
{
  /// <summary>
  /// A configured PublicUrl always wins. Otherwise the URL comes from the current request, and it
  /// is null outside a request. Trailing slashes are removed so callers can append "/path".
  /// </summary>
  public static string? GetServerBaseUrl(RenraroOptions options, HttpContext? context)
  {
    if (!string.IsNullOrWhiteSpace(options.PublicUrl))
    {
      return options.PublicUrl.Trim().TrimEnd('/');
    }

    if (context == null)
    {
      return null;
    }

    var request = context.Request;
    return $"{request.Scheme}://{request.Host}{request.PathBase}".TrimEnd('/');
  }

  /// <summary>
  /// Order: an explicit AuthorizationServerUrl first. Then this server when ProxySignIn is set,
  /// since the sign-in proxy forwards the OAuth paths. Then the backend BaseUrl.
  /// </summary>
  public static string? GetAuthorizationServerUrl(RenraroOptions options, HttpContext? context)
  {
    if (!string.IsNullOrWhiteSpace(options.AuthorizationServerUrl))
    {
      return options.AuthorizationServerUrl.Trim().TrimEnd('/');
    }

    if (options.ProxySignIn)
    {
      var proxyBaseUrl = GetServerBaseUrl(options, context);
      if (proxyBaseUrl != null)
      {
        return proxyBaseUrl;
      }
    }

    return options.BaseUrl.Trim().TrimEnd('/');
  }
}

public class RenraroLinks
{
  public const string FilesPath = "files";

  private readonly RenraroOptions _options;
  private readonly IHttpContextAccessor? _httpContextAccessor;

  public RenraroLinks(Microsoft.Extensions.Options.IOptions<RenraroOptions> options, IHttpContextAccessor? httpContextAccessor = null)
  {
    _options = options.Value;
    _httpContextAccessor = httpContextAccessor;
  }

  // The URL that serves the file with the given id. The file name at the end gives browsers a
  // sensible save name; the id identifies the file, the name does not have to be unique.
  public string GetFileUrl(Guid id, string fileName)
  {
    // The accessor is optional and HttpContext is null outside a request. The link then relies on
    // PublicUrl alone.
    var serverBaseUrl = RenraroPublicUrls.GetServerBaseUrl(_options, _httpContextAccessor?.HttpContext);
    if (serverBaseUrl != null)
    {
      return $"{serverBaseUrl}/{FilesPath}/{id}/{Uri.EscapeDataString(RenraroFiles.GetLinkFileName(fileName))}";
    }

    // Without a server base URL the link points at the backend's own "file/{id}/{name}" path.
    return new Uri(Program.GetBaseAddress(_options.BaseUrl), RenraroFiles.GetFilePath(id, fileName)).AbsoluteUri;
  }
}

public static class RenraroFiles
{
  private const string FallbackFileName = "file";

  public const string SandboxPolicy = "sandbox; default-src 'none'; img-src 'self'; style-src 'unsafe-inline'";

  private static readonly HashSet<string> inlineTypes = new(StringComparer.OrdinalIgnoreCase)
  {
    "image/jpeg",
    "image/png",
    "image/gif",
    "image/webp",
    "application/pdf"
  };

  public static string GetFilePath(Guid id, string fileName)
  {
    return $"file/{id}/{Uri.EscapeDataString(GetLinkFileName(fileName))}";
  }

  // Only the last segment of the name is kept; an empty name, "." or ".." gets a fallback name.
  public static string GetLinkFileName(string? fileName)
  {
    // Backslashes become '/' so that Path.GetFileName takes the last segment on every OS. Example:
    // "C:\docs\a.pdf" becomes "a.pdf".
    var name = Path.GetFileName((fileName ?? "").Replace('\\', '/')).Trim();
    return name.Length == 0 || name == "." || name == ".." ? FallbackFileName : name;
  }

  // Images and PDFs are served inline with their own media type; everything else is served as a
  // download. All responses except PDFs get the sandbox content security policy.
  public static (string, bool, string?) GetResponseType(string? mediaType)
  {
    if (mediaType != null && inlineTypes.Contains(mediaType))
    {
      var isPdf = string.Equals(mediaType, "application/pdf", StringComparison.OrdinalIgnoreCase);
      // The media type is lowercased so the Content-Type sent matches the set entry regardless of
      // input case.
      return (mediaType.ToLowerInvariant(), true, isPdf ? null : SandboxPolicy);
    }

    return ("application/octet-stream", false, SandboxPolicy);
  }
}
