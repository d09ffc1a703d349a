using System.Text.Json.Nodes;

namespace Renraro.Mcp.Tests;

/// <summary>Jobs and error paths that each need the server started with other settings.</summary>
public class StdioSettingsTests
{
    private static async Task<(string Text, bool IsError)> callAsync(Service api, (string, string)[] settings, string tool, Dictionary<string, object?>? arguments = null, List<string>? log = null)
    {
        // The client is disposed as soon as the call returns, so every call runs against a server
        // started just for it.
        await using var client = await Launch.StdioAsync(SignedInServer.Settings(api, settings), log);
        return await client.CallAsync(tool, arguments);
    }

    [Fact]
    public async Task Works_with_a_fixed_api_token()
    {
        await using var api = await Service.StandInAsync();
        var log = new List<string>();
        // With a fixed API token and no user name, the log names the caller as (configured token)
        // instead of a user.
        var (text, isError) = await callAsync(api, [("Renraro:ApiToken", await api.LoginAsync("bo", "bo-secret"))], "renraro_get_languages", log: log);
        Assert.False(isError, text);
        Assert.Equal("DAN", (string?)JsonNode.Parse(text)!["dataLanguage"]);
        Assert.Contains(log, l => l.Contains("MCP tool call renraro_get_languages by (configured token): ok"));
    }

    [Fact]
    public async Task Cuts_a_long_item_list_and_gives_the_next_index()
    {
        await using var api = await Service.StandInAsync();
        // A limit of 1300 characters leaves room for only one item in three languages. The result
        // is marked truncated, and nextIndex 1 tells the caller where to continue.
        var (text, _) = await callAsync(api, [("Renraro:Username", "anna"), ("Renraro:Password", "anna-secret"), ("Renraro:MaxResponseCharacters", "1300")],
            "renraro_find_items", new() { ["from"] = "Product", ["language"] = "EN,DEU,DAN" });
        var result = JsonNode.Parse(text)!;
        Assert.True((bool?)result["truncated"]);
        Assert.Equal("11581B", (string?)Assert.Single(result["items"]!.AsArray())!["values"]!["Value"]);
        Assert.Equal(1, (int?)result["nextIndex"]);
    }

    [Fact]
    public async Task Refuses_an_image_larger_than_the_limit()
    {
        await using var api = await Service.StandInAsync();
        // The 100-byte cap makes the photo too large. The tool reports this as an error result
        // rather than failing the call.
        var (text, isError) = await callAsync(api, [("Renraro:Username", "anna"), ("Renraro:Password", "anna-secret"), ("Renraro:MaxImageBytes", "100")],
            "renraro_view_image", new() { ["imageId"] = SignedInServer.Photo });
        Assert.True(isError);
        Assert.Contains("INVALID_REQUEST: The file is larger than 100 bytes.", text);
    }

    [Fact]
    public async Task Logs_in_again_when_the_token_runs_out_or_is_refused()
    {
        // Tokens from this API last one second, so the 1.5 s wait lets the cached token run out
        // and the second call logs in again, which makes two issued tokens.
        var api = await Service.StandInAsync("--TokenLifetime=1");
        await using var client = await Launch.StdioAsync(SignedInServer.Settings(api, ("Renraro:Username", "anna"), ("Renraro:Password", "anna-secret")));
        Assert.False((await client.CallAsync("renraro_get_data_model")).IsError);
        await Task.Delay(1500);
        Assert.False((await client.CallAsync("renraro_get_data_model")).IsError);
        // Log is locked because the API may still append to it while it is counted.
        lock (api.Log)
        {
            Assert.Equal(2, api.Log.Count(l => l.Contains("Issued a token to anna")));
        }

        // A restarted stand-in refuses the cached token: the client logs in again and repeats the call.
        await api.DisposeAsync();
        api = await Service.StandInAsync();
        await using var longLived = await Launch.StdioAsync(SignedInServer.Settings(api, ("Renraro:Username", "anna"), ("Renraro:Password", "anna-secret")));
        Assert.False((await longLived.CallAsync("renraro_get_data_model")).IsError);
        // RestartAsync returns a new service, so the variable is replaced and the using below
        // disposes the restarted one.
        api = await api.RestartAsync();
        await using (api)
        {
            var (text, isError) = await longLived.CallAsync("renraro_get_data_model");
            Assert.False(isError, text);
        }
    }

    [Fact]
    public async Task Reports_a_missing_or_refused_sign_in()
    {
        await using var api = await Service.StandInAsync();
        // With no credentials at all the call fails with ACCESS_DENIED, while wrong credentials
        // give INVALID_REQUEST with the login failure message.
        var (none, noneIsError) = await callAsync(api, [], "renraro_get_languages");
        Assert.True(noneIsError);
        Assert.Contains("ACCESS_DENIED", none);

        var (wrong, _) = await callAsync(api, [("Renraro:Username", "anna"), ("Renraro:Password", "wrong")], "renraro_get_languages");
        Assert.Contains("INVALID_REQUEST: Login to Renraro failed. The user name or password is incorrect.", wrong);
    }

    [Fact]
    public async Task Reports_an_unavailable_or_too_old_renraro()
    {
        var stopped = await Service.StandInAsync();
        // The API is stopped before the server starts, so the call can never reach it.
        await stopped.DisposeAsync();
        var (unavailable, _) = await callAsync(stopped, [("Renraro:Username", "anna"), ("Renraro:Password", "anna-secret")], "renraro_get_languages");
        Assert.Contains("RENRARO_UNAVAILABLE", unavailable);

        await using var old = await Service.StandInAsync("--Version=5.9");
        var (tooOld, _) = await callAsync(old, [("Renraro:Username", "anna"), ("Renraro:Password", "anna-secret")], "renraro_find_items", new() { ["from"] = "Product" });
        Assert.Contains("NOT_SUPPORTED", tooOld);
        Assert.Contains("5.9", tooOld);
    }
}
