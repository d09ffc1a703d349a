namespace Renraro.Mcp.RenraroApi;

public class RenraroOptions
{
    /// <summary>
    /// Name of the configuration section these options are read from.
    /// </summary>
    public const string SectionName = "Renraro";

    /// <summary>
    /// Empty by default, so it has no usable value until configured.
    /// </summary>
    public string BaseUrl { get; set; } = "";

    public string? ApiToken { get; set; }

    public string? Username { get; set; }

    public string? Password { get; set; }

    /// <summary>Whether the proxy handles the Renraro sign-in itself.</summary>
    public bool ProxySignIn { get; set; } = true;

    public string? AuthorizationServerUrl { get; set; }

    public string? PublicUrl { get; set; }

    /// <summary>
    /// Directory for the ASP.NET Core Data Protection keys. Must be kept across
    /// restarts of the proxy.
    /// </summary>
    public string? DataProtectionKeysPath { get; set; }

    /// <summary>
    /// Defaults to 100 seconds.
    /// </summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(100);

    /// <summary>Upper bound, in characters, for the text part of tool results.</summary>
    public int MaxResponseCharacters { get; set; } = 40_000;

    /// <summary>Upper bound, in bytes, for a single image returned by a tool.</summary>
    public int MaxImageBytes { get; set; } = 5_000_000;

    /// <summary>Upper bound for maxCount in get and query tools.</summary>
    public int MaxItemsPerQuery { get; set; } = 200;

    /// <summary>Soft limits that keep one client from flooding Renraro or the host.</summary>
    public RateLimitOptions RateLimit { get; set; } = new();

    /// <summary>
    /// Browser origins allowed to use the browser sign-in endpoints; empty means
    /// same-origin requests only.
    /// </summary>
    public string[] AllowedOrigins { get; set; } = [];

    /// <summary>Base URL of the Renraro Web UI (optional).</summary>
    public string? WebClientUrl { get; set; }

    /// <summary>How long a browser sign-in session may be used.</summary>
    public TimeSpan BrowserSessionLifetime { get; set; } = TimeSpan.FromHours(8);
}

/// <summary>
/// Each per-minute limit counts per client. An InvalidTokensPerMinute of 0 or below turns the
/// invalid-token block off even while Enabled is true.
/// </summary>
public class RateLimitOptions
{
    /// <summary>Throttle MCP and browser traffic.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>MCP requests per client per minute.</summary>
    public int McpRequestsPerMinute { get; set; } = 120;

    /// <summary>Browser sign-in requests per client per minute.</summary>
    public int BrowserRequestsPerMinute { get; set; } = 120;

    /// <summary>Invalid bearer tokens tolerated per client before its MCP requests are rejected for a minute.</summary>
    public int InvalidTokensPerMinute { get; set; } = 10;

    /// <summary>Sign-in attempts per client per minute.</summary>
    public int SignInAttemptsPerMinute { get; set; } = 10;
}
