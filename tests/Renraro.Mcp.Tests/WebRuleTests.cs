/*
 * Checks the web-side rules in isolation: return URLs and media paths for browser file links, file
 * names and response types, allowed hosts, origins and sign-in addresses derived from the options,
 * rate-limit partition keys, browser session cookies and telemetry settings. Session expiry is
 * driven by a TestClock, and telemetry reads environment values through a lookup function in place
 * of the process environment.
 */
using System.Net;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Renraro.Mcp.RenraroApi;
using Renraro.Mcp.Telemetry;
using Renraro.Mcp.Web;

namespace Renraro.Mcp.Tests;

public class WebRuleTests
{
    /// <summary>
    /// The one id used to build every expected media and file path below.
    /// </summary>
    private static readonly Guid id = Guid.Parse(SignedInServer.Photo);

    [Fact]
    public void File_links_return_only_to_files_and_ask_for_the_right_paths()
    {
        // Only relative paths under /files/ pass; protocol-relative, doubled-slash, backslash and
        // absolute forms are refused.
        Assert.True(BrowserFileEndpoints.IsValidReturnUrl("/files/x/a.pdf?size=1x1"));
        Assert.False(BrowserFileEndpoints.IsValidReturnUrl("//evil.example.com/files/"));
        Assert.False(BrowserFileEndpoints.IsValidReturnUrl("/files//evil.example.com"));
        Assert.False(BrowserFileEndpoints.IsValidReturnUrl("/files/\\evil"));
        Assert.False(BrowserFileEndpoints.IsValidReturnUrl("https://evil.example.com/files/"));

        // A size of 2000x200 is clamped to 1024 wide with format=web; "big" is not a size, so the
        // file path comes first and the image path second.
        Assert.Equal([$"image/{id}/a.jpg?size=1024x200&format=web"], BrowserFileEndpoints.GetMediaPaths(id, "a.jpg", "2000x200"));
        Assert.Equal([$"file/{id}/a.jpg", $"image/{id}/a.jpg"], BrowserFileEndpoints.GetMediaPaths(id, "a.jpg", "big"));
        // A backslash path keeps its last segment, and ".." falls back to "file".
        Assert.Equal("a.pdf", RenraroFiles.GetLinkFileName("C:\\docs\\a.pdf"));
        Assert.Equal("file", RenraroFiles.GetLinkFileName(".."));
        // The type is lower-cased; PDF is marked true with no policy, while text/html becomes
        // octet-stream, marked false, with SandboxPolicy.
        Assert.Equal(("application/pdf", true, (string?)null), RenraroFiles.GetResponseType("Application/PDF"));
        Assert.Equal(("application/octet-stream", false, RenraroFiles.SandboxPolicy), RenraroFiles.GetResponseType("text/html"));
    }

    [Fact]
    public void Hosts_origins_and_sign_in_addresses_follow_the_public_url()
    {
        var options = new RenraroOptions { BaseUrl = "http://renraro.example.com/api/", PublicUrl = "https://mcp.example.com/", AllowedOrigins = ["https://app.example.com/x", "ftp://no"] };
        // "*" becomes the public URL's host plus localhost. A listed host is trimmed and follows
        // the public host, with "*" dropped. With no options set and an empty list, "*" is
        // returned as is.
        Assert.Equal(["mcp.example.com", "localhost"], RenraroHostSecurity.GetAllowedHosts("*", options));
        Assert.Equal(["mcp.example.com", "a.example.com"], RenraroHostSecurity.GetAllowedHosts(" a.example.com ;*", options));
        Assert.Equal(["*"], RenraroHostSecurity.GetAllowedHosts("", new RenraroOptions()));
        // Both calls throw: one because the public URL has a query string, one because no public
        // URL is set.
        Assert.Throws<InvalidOperationException>(() => RenraroHostSecurity.RequirePublicUrl(new RenraroOptions { PublicUrl = "https://mcp.example.com/?a=1" }, true));
        Assert.Throws<InvalidOperationException>(() => RenraroHostSecurity.RequirePublicUrl(new RenraroOptions(), false));

        var origins = RenraroHostSecurity.GetAllowedOrigins(options);
        // The public URL's origin comes first; the allowed origin loses its path, and the ftp
        // entry is dropped.
        Assert.Equal(["https://mcp.example.com", "https://app.example.com"], origins);
        // Loopback origins pass only when allowLoopback is true, whatever the port.
        Assert.True(RenraroHostSecurity.IsOriginAllowed("http://[::1]:8080", origins, allowLoopback: true));
        Assert.False(RenraroHostSecurity.IsOriginAllowed("http://localhost:8080", origins, allowLoopback: false));

        // By default the public URL is returned. With ProxySignIn false the BaseUrl is used, and a
        // set AuthorizationServerUrl takes precedence; a trailing slash is removed in each case.
        Assert.Equal("https://mcp.example.com", RenraroPublicUrls.GetAuthorizationServerUrl(options, null));
        options.ProxySignIn = false;
        Assert.Equal("http://renraro.example.com/api", RenraroPublicUrls.GetAuthorizationServerUrl(options, null));
        options.AuthorizationServerUrl = "https://login.example.com/";
        Assert.Equal("https://login.example.com", RenraroPublicUrls.GetAuthorizationServerUrl(options, null));
        Assert.Equal("http://renraro.example.com/api/file/" + id + "/a%20b.pdf", new RenraroLinks(Microsoft.Extensions.Options.Options.Create(new RenraroOptions { BaseUrl = "http://renraro.example.com/api" })).GetFileUrl(id, "a b.pdf"));
    }

    [Fact]
    public void Mcp_requests_are_limited_per_token_else_per_address()
    {
        var context = new DefaultHttpContext();
        context.Connection.RemoteIpAddress = IPAddress.Loopback;
        // Without a token the key is the client address; with a bearer token it is "token:" (6
        // characters) plus 32 more that do not contain the token.
        Assert.Equal("ip:127.0.0.1", RenraroRateLimiting.GetMcpPartitionKey(context));
        context.Request.Headers.Authorization = "Bearer secret";
        var key = RenraroRateLimiting.GetMcpPartitionKey(context);
        Assert.StartsWith("token:", key);
        Assert.Equal(6 + 32, key.Length);
        Assert.DoesNotContain("secret", key);
    }

    [Fact]
    public void Session_cookies_hold_until_the_session_ends_and_refuse_tampering()
    {
        // The test clock lets expiry be checked by moving Now forward.
        var clock = new TestClock();
        var cookies = new BrowserSessionCookies(DataProtectionProvider.Create("tests"), clock);
        var response = new DefaultHttpContext().Response;
        cookies.WriteSession(response, new BrowserSessionData { AccessToken = "t", SessionExpires = clock.Now.AddHours(1) });
        // The value is taken from the first cookie pair and split at the first '=' only, since the
        // value itself may contain '='.
        var value = response.Headers.SetCookie.ToString().Split(';')[0].Split('=', 2)[1];

        BrowserSessionData? read(string cookie)
        {
            var request = new DefaultHttpContext().Request;
            request.Headers.Cookie = BrowserSessionCookies.SessionCookieName + "=" + cookie;
            return cookies.ReadSession(request);
        }

        Assert.Equal("t", read(value)?.AccessToken);
        // A changed tail fails unprotection and reads as null instead of throwing.
        Assert.Null(read(value[..^4] + "AAAA"));
        // At exactly SessionExpires the cookie already reads as null.
        clock.Now = clock.Now.AddHours(1);
        Assert.Null(read(value));
    }

    [Fact]
    public void Telemetry_settings_prefer_the_environment_and_parse_headers()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["OpenTelemetry:Enabled"] = "true",
            ["OpenTelemetry:Otlp:Endpoint"] = "http://config:4318",
        }).Build();
        // A blank environment flag falls back to the configured true, while the environment
        // endpoint wins with its trailing slash removed.
        var environment = new Dictionary<string, string?> { [TelemetryOptions.EnabledVariable] = " ", [TelemetryOptions.OtlpEndpointVariable] = "http://env:4318/" };
        var options = TelemetryOptions.Load(configuration, name => environment.GetValueOrDefault(name!));
        Assert.True(options.Enabled);
        Assert.False(options.ConsoleEnabled);
        Assert.Equal("http://env:4318", options.OtlpEndpoint);

        // Entries are trimmed; an entry without '=' or with an empty key is skipped, the value is
        // split at the first '=' so "abc==" survives, and a later duplicate wins.
        Assert.Equal(new Dictionary<string, string> { ["auth"] = "abc==", ["b"] = "2" }, TelemetryOptions.ParseHeaders("auth=abc==, novalue ,=x,b=1,b=2"));
    }
}
