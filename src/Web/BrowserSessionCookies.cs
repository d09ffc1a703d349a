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

/// <summary>
/// The browser sign-in behind the links the assistant hands out for files. A person signs in
/// once: the resulting access token and refresh token travel in cookies that only the server
/// reads.
/// </summary>
public class BrowserSessionCookies
{
    public const string SessionCookieName = "renraro_mcp_session";
    public const string LoginCookieName = "renraro_mcp_login";

    // How long a started sign-in may take; the sign-in can be started again.
    private static readonly TimeSpan loginLifetime = TimeSpan.FromMinutes(15);

    private readonly IDataProtector _sessionProtector;
    private readonly IDataProtector _loginProtector;
    private readonly TimeProvider _timeProvider;

    public BrowserSessionCookies(IDataProtectionProvider dataProtection, TimeProvider timeProvider)
    {
        // Separate purposes, so a session cookie never unprotects as a login cookie, nor the other
        // way round.
        _sessionProtector = dataProtection.CreateProtector("Renraro.Mcp.BrowserSession");
        _loginProtector = dataProtection.CreateProtector("Renraro.Mcp.BrowserLogin");
        _timeProvider = timeProvider;
    }

    /// <summary>The browser's sign-in, or <c>null</c> when there is none, it is tampered with, or it is too old.</summary>
    public BrowserSessionData? ReadSession(HttpRequest request)
    {
        var session = read<BrowserSessionData>(request, SessionCookieName, _sessionProtector);
        // The session payload carries no protector expiry, so the sign-in ends only by the
        // SessionExpires stored inside it.
        return session is not null && _timeProvider.GetUtcNow() < session.SessionExpires
            && !string.IsNullOrEmpty(session.AccessToken)
            ? session
            : null;
    }

    public void WriteSession(HttpResponse response, BrowserSessionData session)
    {
        // Negative once SessionExpires has passed; write turns that into a max-age of zero.
        var lifetime = session.SessionExpires - _timeProvider.GetUtcNow();
        write(response, SessionCookieName, "/",
            _sessionProtector.Protect(JsonSerializer.Serialize(session)), lifetime);
    }

    /// <summary>
    /// The path must match the one the cookie was written with, or the browser keeps it.
    /// </summary>
    public void DeleteSession(HttpResponse response) =>
        response.Cookies.Delete(SessionCookieName, new CookieOptions { Path = "/" });

    public BrowserLoginState? ReadLogin(HttpRequest request) =>
        read<BrowserLoginState>(request, LoginCookieName, _loginProtector);

    public void WriteLogin(HttpResponse response, BrowserLoginState login)
    {
        // The expiry is sealed into the payload. Unprotect throws after 15 minutes, and read turns
        // that into null.
        var protector = _loginProtector.ToTimeLimitedDataProtector();
        // Scoped to /auth under the path base, so only the login and callback requests carry it.
        write(response, LoginCookieName, loginCookiePath(response),
            protector.Protect(JsonSerializer.Serialize(login), _timeProvider.GetUtcNow() + loginLifetime),
            loginLifetime);
    }

    public void DeleteLogin(HttpResponse response) =>
        response.Cookies.Delete(LoginCookieName, new CookieOptions { Path = loginCookiePath(response) });

    /// <summary>/auth under the path base the app is hosted at, the same for writing and deleting.</summary>
    private static string loginCookiePath(HttpResponse response) => response.HttpContext.Request.PathBase + "/auth";

    private T? read<T>(HttpRequest request, string name, IDataProtector protector) where T : class
    {
        if (!request.Cookies.TryGetValue(name, out var value) || string.IsNullOrEmpty(value))
        {
            return null;
        }

        try
        {
            // The login cookie was protected with the time-limited protector and must be unwrapped
            // by it. The session cookie uses the plain one.
            var json = name == LoginCookieName
                ? protector.ToTimeLimitedDataProtector().Unprotect(value, out _)
                : protector.Unprotect(value);
            return JsonSerializer.Deserialize<T>(json);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Lax is needed because the browser arrives at the callback by a top-level redirect back from
    /// the sign-in. IsEssential lets the cookie be written even where a consent policy holds back
    /// other cookies.
    /// </summary>
    private static void write(HttpResponse response, string name, string path, string value, TimeSpan lifetime) =>
        response.Cookies.Append(name, value, new CookieOptions
        {
            Path = path,
            HttpOnly = true,
            Secure = response.HttpContext.Request.IsHttps,
            SameSite = SameSiteMode.Lax,
            MaxAge = lifetime > TimeSpan.Zero ? lifetime : TimeSpan.Zero,
            IsEssential = true,
        });
}
