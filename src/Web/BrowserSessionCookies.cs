using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

using Microsoft.AspNetCore.DataProtection;

namespace Renraro.Mcp.Web;

/// <summary>The tokens the server holds for a browser session.</summary>
public sealed class BrowserSessionData
{
    public string AccessToken { get; set; } = "";
    /// <summary>
    /// The access token expiry and the session expiry are tracked separately.
    /// </summary>
    public DateTimeOffset AccessTokenExpires { get; set; }
    public string? RefreshToken { get; set; }
    public string ClientId { get; set; } = "";
    public DateTimeOffset SessionExpires { get; set; }
}

/// <summary>State kept across the browser sign-in.</summary>
public sealed class BrowserLoginState
{
    /// <summary>
    /// Kept so the callback can be matched to the sign-in it began and the code exchanged using
    /// this PKCE verifier.
    /// </summary>
    public string State { get; set; } = "";
    public string CodeVerifier { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string RedirectUri { get; set; } = "";
    public string ReturnUrl { get; set; } = "";
}
