using System.Net;

namespace Renraro.Mcp.Tests;

/// <summary>Rules of the HTTP mode that each need the server started with other settings, or the stand-in stopped.</summary>
public class HttpSettingsTests
{
    private static Task<HttpResponseMessage> postMcpAsync(HttpClient http, Service server, string? token = null, string? origin = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, server.BaseUrl + "/mcp")
        {
            Content = new StringContent("""{"jsonrpc":"2.0","id":1,"method":"tools/list"}""", null, "application/json"),
        };
        // Lists both JSON and event stream, as MCP's HTTP transport asks clients to send.
        request.Headers.Accept.ParseAdd("application/json, text/event-stream");
        if (token is not null) request.Headers.Authorization = new("Bearer", token);
        if (origin is not null) request.Headers.Add("Origin", origin);
        return http.SendAsync(request);
    }

    [Fact]
    public async Task Refuses_invalid_tokens_and_then_the_client_before_any_check()
    {
        await using var api = await Service.StandInAsync();
        // With a limit of two invalid tokens per minute, the third request is refused even though
        // its token is valid, because the client is blocked before the token is checked.
        await using var server = await Service.HttpServerAsync(api, null, ("Renraro:RateLimit:InvalidTokensPerMinute", "2"));
        using var http = new HttpClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await postMcpAsync(http, server, "not-a-renraro-token")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await postMcpAsync(http, server, "still-not")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await postMcpAsync(http, server, await api.LoginAsync("anna", "anna-secret"))).StatusCode);
        Assert.True(await server.LoggedAsync("MCP request rejected: too many invalid tokens"));
    }

    [Fact]
    public async Task Answers_503_while_renraro_is_unavailable()
    {
        // Not in a using block, because the API is disposed by hand below. That happens after a
        // token has been obtained, so Renraro is unreachable while the server keeps running.
        var api = await Service.StandInAsync();
        await using var server = await Service.HttpServerAsync(api);
        var token = await api.LoginAsync("anna", "anna-secret");
        await api.DisposeAsync();
        using var http = new HttpClient();
        var response = await postMcpAsync(http, server, token);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        // The 503 tells the client when to retry: 30 seconds here.
        Assert.Equal(TimeSpan.FromSeconds(30), response.Headers.RetryAfter?.Delta);
    }

    [Fact]
    public async Task Refuses_a_foreign_origin_and_too_many_requests()
    {
        await using var api = await Service.StandInAsync();
        // Two MCP requests per minute are allowed. The refused foreign-origin request does not
        // count, so the same-origin and no-origin requests both pass and only the fourth is
        // limited.
        await using var server = await Service.HttpServerAsync(api, null, ("Renraro:RateLimit:McpRequestsPerMinute", "2"));
        var token = await api.LoginAsync("anna", "anna-secret");
        using var http = new HttpClient();
        Assert.Equal(HttpStatusCode.Forbidden, (await postMcpAsync(http, server, token, "https://evil.example.com")).StatusCode);
        // An Origin equal to the server's own base URL is accepted, and a request without any
        // Origin is accepted too.
        Assert.Equal(HttpStatusCode.OK, (await postMcpAsync(http, server, token, server.BaseUrl)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await postMcpAsync(http, server, token)).StatusCode);
        var limited = await postMcpAsync(http, server, token);
        Assert.Equal(HttpStatusCode.TooManyRequests, limited.StatusCode);
        Assert.NotNull(limited.Headers.RetryAfter);
    }

    [Fact]
    public async Task Sends_the_browser_to_sign_in_again_when_renraro_no_longer_accepts_its_token()
    {
        // Declared without using, so the restart below can replace the variable with the restarted
        // service.
        var api = await Service.StandInAsync();
        await using var server = await Service.HttpServerAsync(api);
        var file = $"{server.BaseUrl}/files/{SignedInServer.Datasheet}/11581B_datasheet.pdf";
        using var browser = new Browser();
        Assert.Equal(HttpStatusCode.OK, (await browser.SignInAsync(server.BaseUrl, await browser.OpenSignInAsync(file), "anna", "anna-secret")).StatusCode);

        // The restarted API refuses the token held in the browser's session. The server then
        // redirects to its login path and clears the session cookie by setting it empty.
        await using (api = await api.RestartAsync())
        {
            var again = await browser.GetAsync(file);
            Assert.Equal(HttpStatusCode.Redirect, again.StatusCode);
            Assert.StartsWith("/auth/login", again.Headers.Location?.OriginalString);
            Assert.Contains(again.Headers.GetValues("Set-Cookie"), c => c.StartsWith("renraro_mcp_session=;"));
        }
    }
}
