using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ModelContextProtocol.Client;

namespace Renraro.Mcp.Tests;

/// <summary>The stand-in, and the server over HTTP against it. Tokens last 20 s, so every file request refreshes them.</summary>
public sealed class HttpServers : IAsyncLifetime
{
    public Service Api { get; private set; } = null!;
    public Service Server { get; private set; } = null!;

    /// <summary>
    /// Starts the API before the server, because HttpServerAsync takes the API service to point the
    /// server at. DisposeAsync stops them in reverse order, so the server is gone before its
    /// backend stops.
    /// </summary>
    public async Task InitializeAsync()
    {
        Api = await Service.StandInAsync("--TokenLifetime=20");
        Server = await Service.HttpServerAsync(Api);
    }

    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        await Api.DisposeAsync();
    }
}

/// <summary>A browser: keeps cookies, follows no redirect by itself.</summary>
public sealed class Browser : IDisposable
{
    /// <summary>
    /// Redirects stay off, so each 302 comes back to the caller and its Location and Set-Cookie
    /// headers can be inspected. The cookie container still carries the session cookie across
    /// requests, as a browser would.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new() });

    public Task<HttpResponseMessage> GetAsync(string url) => _http.GetAsync(url);

    /// <summary>
    /// Headers added here go on every later request of this browser, redirect hops included.
    /// </summary>
    public HttpRequestHeaders Headers => _http.DefaultRequestHeaders;

    /// <summary>Follows redirects from the url to the sign-in form, and returns the form's fields.</summary>
    public async Task<Dictionary<string, string>> OpenSignInAsync(string url)
    {
        var response = await _http.GetAsync(url);
        // Only 302 Found is followed; any other status, including other redirect codes, is taken
        // as the final page and parsed as the form.
        while (response.StatusCode == HttpStatusCode.Redirect)
        {
            // Location may be relative, so it is resolved against the URI of the request that
            // produced this response, which after earlier hops is the latest hop rather than the
            // starting url.
            response = await _http.GetAsync(new Uri(response.RequestMessage!.RequestUri!, response.Headers.Location!));
        }

        var form = await response.Content.ReadAsStringAsync();
        // Collects every name/value attribute pair in the page, which is how hidden fields such as
        // state reach the caller. Only attributes written as name, one space, then value match.
        // Values are HTML-decoded so entities are posted back as plain text, and a name that
        // occurs twice makes ToDictionary throw.
        return Regex.Matches(form, "name=\"(\\w+)\" value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
    }

    /// <summary>Signs in on the form of the server's sign-in proxy, and follows the redirects back to the file.</summary>
    public async Task<HttpResponseMessage> SignInAsync(string serverUrl, Dictionary<string, string> fields, string user, string password)
    {
        // Overwrites the dictionary passed in, so the caller's form is changed by this call.
        fields["username"] = user;
        fields["password"] = password;
        // Posts to the server's /oauth/authorize directly rather than to the form's action, so
        // serverUrl must already include any path base.
        var response = await _http.PostAsync(serverUrl + "/oauth/authorize", new FormUrlEncodedContent(fields));
        while (response.StatusCode == HttpStatusCode.Redirect)
        {
            response = await _http.GetAsync(new Uri(response.RequestMessage!.RequestUri!, response.Headers.Location!));
        }

        // Whatever page ends the redirect chain: the file after a successful sign-in, or a page
        // carrying the error text when the credentials are refused.
        return response;
    }

    public void Dispose() => _http.Dispose();
}

public class HttpServerTests(HttpServers servers) : IClassFixture<HttpServers>
{
    /// <summary>
    /// Paths are appended to it with their own leading slash.
    /// </summary>
    private string url => servers.Server.BaseUrl;

    public static Task<McpClient> ConnectAsync(Service server, string token) =>
        McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(server.BaseUrl + "/mcp"),
            AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + token },
        }));

    [Fact]
    public async Task Answers_the_health_check()
    {
        using var http = new HttpClient();
        // A fresh client with no token, so the health endpoint has to answer anonymously.
        var health = JsonNode.Parse(await http.GetStringAsync(url + "/health"))!;
        Assert.Equal("ok", (string?)health["status"]);
        Assert.False(string.IsNullOrEmpty((string?)health["version"]));
    }

    [Fact]
    public async Task Points_a_client_without_token_at_the_sign_in()
    {
        using var http = new HttpClient();
        // Without an Authorization header the request has to be refused with 401, whatever the
        // body holds.
        var response = await http.PostAsync(url + "/mcp", new StringContent("{}", null, "application/json"));
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        // Takes the resource_metadata parameter from WWW-Authenticate; StartsWith allows a
        // resource path to follow the well-known prefix.
        var metadataUrl = Regex.Match(response.Headers.WwwAuthenticate.ToString(), "resource_metadata=\"([^\"]+)\"").Groups[1].Value;
        Assert.StartsWith(url + "/.well-known/oauth-protected-resource", metadataUrl);

        var metadata = JsonNode.Parse(await http.GetStringAsync(metadataUrl))!;
        Assert.Equal(url + "/mcp", (string?)metadata["resource"]);
        // The server lists its own base URL as the authorization server, and the lookup below
        // finds its metadata at that same issuer with its own token endpoint.
        Assert.Equal(url, (string?)metadata["authorization_servers"]![0]);

        var authorizationServer = JsonNode.Parse(await http.GetStringAsync(url + "/.well-known/oauth-authorization-server"))!;
        Assert.Equal(url, (string?)authorizationServer["issuer"]);
        Assert.Equal(url + "/oauth/token", (string?)authorizationServer["token_endpoint"]);
    }

    [Fact]
    public async Task Answers_tools_as_the_user_of_the_token()
    {
        await using var client = await ConnectAsync(servers.Server, await servers.Api.LoginAsync("bo", "bo-secret"));
        var languages = await client.JsonAsync("renraro_get_languages");
        Assert.Equal("DAN", (string?)languages["dataLanguage"]);
        Assert.True(await servers.Server.LoggedAsync("MCP tool call renraro_get_languages by bo: ok"));
    }

    [Fact]
    public async Task Opens_a_file_link_after_the_browser_signs_in()
    {
        await using var client = await ConnectAsync(servers.Server, await servers.Api.LoginAsync("anna", "anna-secret"));
        // Asks for links to two file ids. Each link is built on the server's own base URL under
        // /files/{id}/{fileName}, which is what lets a browser open it below.
        var links = await client.JsonAsync("renraro_get_file_links", new()
        {
            ["files"] = new[] { new { id = SignedInServer.Datasheet, fileName = "11581B_datasheet.pdf" }, new { id = SignedInServer.Photo, fileName = "11581B.jpg" } },
        });
        var datasheet = (string)links["files"]![0]!["url"]!;
        Assert.Equal($"{url}/files/{SignedInServer.Datasheet}/11581B_datasheet.pdf", datasheet);

        using var browser = new Browser();
        // Without a session cookie, the link leads through redirects to the sign-in form, whose
        // hidden fields are kept for both attempts.
        var form = await browser.OpenSignInAsync(datasheet);
        // A copy is passed so the failed attempt does not alter the form used next.
        var wrong = await browser.SignInAsync(url, new(form), "anna", "wrong");
        Assert.Contains("The user name or password is incorrect.", await wrong.Content.ReadAsStringAsync());
        // The same state is reused after the refused password, so a failed attempt must not use up
        // the sign-in.
        var file = await browser.SignInAsync(url, form, "anna", "anna-secret");
        Assert.Equal(HttpStatusCode.OK, file.StatusCode);
        Assert.Equal("application/pdf", file.Content.Headers.ContentType?.MediaType);
        // An inline disposition lets the browser show the PDF instead of downloading it.
        Assert.Equal("inline", file.Content.Headers.ContentDisposition?.DispositionType);
        Assert.StartsWith("%PDF", await file.Content.ReadAsStringAsync());

        // The session's access token is close to running out, so this request refreshes it first.
        var picture = await browser.GetAsync((string)links["files"]![1]!["url"]! + "?size=200x200");
        Assert.Equal("image/png", picture.Content.Headers.ContentType?.MediaType);
        // Single fails if the Content-Security-Policy header is sent more than once.
        Assert.Contains("sandbox", picture.Headers.GetValues("Content-Security-Policy").Single());
        var png = await picture.Content.ReadAsByteArrayAsync();
        // Reads the width and height from the PNG IHDR chunk, which starts at byte 16, after the
        // 8-byte signature, the 4-byte length and the 4-byte type. A 200x200 request for this
        // photo comes back as 200 by 133, so the picture is fitted into the box rather than
        // stretched to fill it.
        Assert.Equal((200, 133), (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20))));
        // Checked in the API's log, not the server's, because the API is the one that serves the
        // refresh grant.
        Assert.True(await servers.Api.LoggedAsync("Issued a token to anna by refresh_token"));

        // An unknown id with a signed-in session gives 404 rather than another trip to sign-in.
        var unknown = await browser.GetAsync($"{url}/files/{SignedInServer.Unknown}/x.pdf");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task Opens_a_file_link_under_the_path_base_the_server_is_hosted_at()
    {
        // A second server, mounted under a path base, is started just for this test and stopped at
        // its end. Its BaseUrl already includes the path base.
        await using var server = await Service.HttpServerUnderPathBaseAsync(servers.Api);
        using var browser = new Browser();
        // Set once on the browser, so the pairing header goes with every hop of the sign-in.
        browser.Headers.Add(Service.PairingTokenHeader, Service.PairingToken);
        var form = await browser.OpenSignInAsync($"{server.BaseUrl}/files/{SignedInServer.Datasheet}/11581B_datasheet.pdf");
        var file = await browser.SignInAsync(server.BaseUrl, form, "anna", "anna-secret");
        Assert.Equal(HttpStatusCode.OK, file.StatusCode);
        // After the redirects, the final request URI must be the file link under the path base, so
        // the callback sends the browser back to the original path.
        Assert.Equal($"{server.BaseUrl}/files/{SignedInServer.Datasheet}/11581B_datasheet.pdf", file.RequestMessage!.RequestUri!.AbsoluteUri);
        Assert.StartsWith("%PDF", await file.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Refuses_a_callback_with_a_bad_state_or_code()
    {
        using var browser = new Browser();
        // A state the server never issued is refused with 400, even without any earlier sign-in.
        var badState = await browser.GetAsync(url + "/auth/callback?state=forged&code=x");
        Assert.Equal(HttpStatusCode.BadRequest, badState.StatusCode);

        var form = await browser.OpenSignInAsync($"{url}/files/{SignedInServer.Datasheet}/a.pdf");
        // A real state taken from the form, paired with a forged code, gets past the state check
        // but fails the code exchange, giving 400 and an error page. The state is escaped because
        // it goes into a query string.
        var badCode = await browser.GetAsync($"{url}/auth/callback?state={Uri.EscapeDataString(form["state"])}&code=forged");
        Assert.Equal(HttpStatusCode.BadRequest, badCode.StatusCode);
        Assert.Contains("could not be completed", await badCode.Content.ReadAsStringAsync());
    }
}
