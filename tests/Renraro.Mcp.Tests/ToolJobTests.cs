/*
 * Runs the server's tools end to end through an MCP client and checks their JSON, text and image
 * answers. SignedInServer is an xunit class fixture. InitializeAsync starts the Service, then
 * launches the server with credentials, a web client URL, a query cap and the Service's BaseUrl.
 * DisposeAsync closes the client before the Service. Every test in ToolJobTests shares that one
 * fixture, so one server and one Log serve all of them, and no test may rely on the order the
 * tests run in. The Calls extensions reduce a tool result to joined text plus an error flag, or to
 * parsed JSON after asserting success.
 */
using System.Text.Json.Nodes;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace Renraro.Mcp.Tests;

/// <summary>The stand-in of the Renraro API Service, and the server over stdio signed in as anna.</summary>
public sealed class SignedInServer : IAsyncLifetime
{
    /// <summary>
    /// Ids the tests rely on: Photo is answered as an image, Datasheet as a file that is not an
    /// image, and Unknown as missing, as the view and gallery tests assert.
    /// </summary>
    public const string Photo = "a89be491-8e74-47ab-a9ee-aceafba1b16e";
    public const string Datasheet = "5d0c3f4e-2b7a-4c1e-9f3a-8e6b1d2c4a10";
    public const string Unknown = "00000000-0000-0000-0000-0000000000aa";

    /// <summary>
    /// Set only in InitializeAsync, so reading these before initialization yields null despite the
    /// non-nullable type.
    /// </summary>
    public Service Api { get; private set; } = null!;
    public McpClient Client { get; private set; } = null!;
    /// <summary>
    /// Receives the lines handed over by Launch.StdioAsync for the fixture's whole lifetime; the
    /// audit test reads it only inside lock(Log).
    /// </summary>
    public List<string> Log { get; } = [];

    public async Task InitializeAsync()
    {
        Api = await Service.StandInAsync();
        // MaxItemsPerQuery 3 is what caps run_query at three items while its total stays 4, and
        // WebClientUrl is the prefix of the item links checked in the find_items test.
        Client = await Launch.StdioAsync(Settings(Api, ("Renraro:Username", "anna"), ("Renraro:Password", "anna-secret"),
            ("Renraro:WebClientUrl", "https://web.example.com"), ("Renraro:MaxItemsPerQuery", "3")), Log);
    }

    public async Task DisposeAsync()
    {
        // The client is disposed before the Service, so the server it drives is closed before the
        // API it was configured against.
        await Client.DisposeAsync();
        await Api.DisposeAsync();
    }

    /// <summary>
    /// BaseUrl is appended last and ToDictionary throws on a duplicate key, so callers must not
    /// pass Renraro:BaseUrl themselves.
    /// </summary>
    public static Dictionary<string, string> Settings(Service api, params (string Key, string Value)[] settings) =>
        settings.Append((Key: "Renraro:BaseUrl", Value: api.BaseUrl)).ToDictionary(s => s.Key, s => s.Value);
}

public static class Calls
{
    /// <summary>The text of a tool's answer, and whether it is an error.</summary>
    public static async Task<(string Text, bool IsError)> CallAsync(this McpClient client, string tool, Dictionary<string, object?>? arguments = null)
    {
        var result = await client.CallToolAsync(tool, arguments);
        // Only text blocks are joined with newlines, so image blocks are dropped; an IsError of
        // null counts as success.
        return (string.Join("\n", result.Content.OfType<TextContentBlock>().Select(t => t.Text)), result.IsError == true);
    }

    public static async Task<JsonNode> JsonAsync(this McpClient client, string tool, Dictionary<string, object?>? arguments = null)
    {
        var (text, isError) = await client.CallAsync(tool, arguments);
        // The tool's text is the assertion message, so a failing call shows the server's error;
        // JsonNode.Parse then throws if the text is not JSON.
        Assert.False(isError, text);
        return JsonNode.Parse(text)!;
    }
}

public class ToolJobTests(SignedInServer server) : IClassFixture<SignedInServer>
{
    /// <summary>
    /// Local aliases so the test bodies can use the fixture's ids unqualified.
    /// </summary>
    private const string Photo = SignedInServer.Photo, Datasheet = SignedInServer.Datasheet, Unknown = SignedInServer.Unknown;

    private McpClient client => server.Client;

    [Fact]
    public async Task Gets_the_languages_with_the_users_data_language()
    {
        var languages = await client.JsonAsync("renraro_get_languages");
        Assert.Equal("EN", (string?)languages["dataLanguage"]);
        Assert.Equal(3, languages["languages"]!.AsArray().Count);
    }

    [Fact]
    public async Task Gets_the_data_model_and_a_configuration()
    {
        var model = await client.JsonAsync("renraro_get_data_model");
        Assert.Contains("Product", model["baseFeatures"]!.AsArray().Select(f => (string?)f!["name"]));

        // Asking for DEU makes the captions come back in German, so "Farbe" appears where the data
        // model used English names.
        var configuration = await client.JsonAsync("renraro_get_configuration", new() { ["baseFeature"] = "Product", ["language"] = "DEU" });
        Assert.Contains("Farbe", configuration["features"]!.AsArray().Select(f => (string?)f!["caption"]));
    }

    [Fact]
    public async Task Searches_features_and_gets_one()
    {
        var found = await client.JsonAsync("renraro_search_features", new() { ["search"] = "col" });
        // Assert.Single fails on zero or several matches, so the search "col" must match Color
        // alone.
        Assert.Equal("Color", (string?)Assert.Single(found["features"]!.AsArray())!["name"]);

        // The lowercase "rrp" still returns the feature named RRP, so the lookup is asserted to
        // ignore case.
        var feature = await client.JsonAsync("renraro_get_feature", new() { ["feature"] = "rrp" });
        Assert.Equal("RRP", (string?)feature["name"]);
        Assert.Equal("Decimal", (string?)feature["dataType"]);
    }

    [Fact]
    public async Task Gets_feature_values_with_ids_only_when_asked()
    {
        var plain = await client.JsonAsync("renraro_get_feature_values", new() { ["feature"] = "Color", ["language"] = "DEU" });
        Assert.Equal(["Rot", "Blau", "Dunkelblau", "Schwarz"], plain["values"]!.AsArray().Select(v => (string?)v!["value"]));
        // Without includeIds no value carries an id; with it, the third value (index 2) has
        // parentId 202.
        Assert.All(plain["values"]!.AsArray(), v => Assert.Null(v!["id"]));

        var withIds = await client.JsonAsync("renraro_get_feature_values", new() { ["feature"] = "Color", ["includeIds"] = true });
        Assert.Equal(202, (int?)withIds["values"]![2]!["parentId"]);
    }

    [Fact]
    public async Task Finds_items_in_the_users_data_language_with_links()
    {
        // No language is given, so values come back in the user's data language, keyed by bare
        // feature name. The link is WebClientUrl plus the editor path, and the item has no id.
        var found = await client.JsonAsync("renraro_find_items", new()
        {
            ["from"] = "Product",
            ["features"] = new[] { "Value", "ItemName" },
            ["where"] = new[] { new { feature = "Value", @operator = "LIKE", value = "1158%" } },
        });
        Assert.Equal(2, (int?)found["totalCount"]);
        var first = found["items"]![0]!;
        Assert.Equal("Cordless drill", (string?)first["values"]!["ItemName"]);
        Assert.Equal("https://web.example.com/#/editor/Product/Article/11581B", (string?)first["link"]);
        Assert.Null(first["id"]);
    }

    [Fact]
    public async Task Finds_items_in_two_languages_keyed_by_language()
    {
        // Two languages in "DEU,EN" switch the value keys to feature.LANGUAGE, and only one item
        // meets both conditions.
        var found = await client.JsonAsync("renraro_find_items", new()
        {
            ["from"] = "Product",
            ["features"] = new[] { "ItemName", "Color" },
            ["language"] = "DEU,EN",
            ["where"] = new[] { new { feature = "RRP", @operator = ">", value = "100" }, new { feature = "Color", @operator = "=", value = "Red" } },
        });
        var values = Assert.Single(found["items"]!.AsArray())!["values"]!;
        Assert.Equal("Akku-Bohrschrauber", (string?)values["ItemName.DEU"]);
        Assert.Equal("Cordless drill", (string?)values["ItemName.EN"]);
        Assert.Equal("Rot", (string?)values["Color.DEU"]);
    }

    [Fact]
    public async Task Runs_a_select_query_capped_and_refuses_a_delete()
    {
        // maxCount 500 is asked for, but the cap of 3 from the fixture limits the items to 3 while
        // totalCount still reports all 4.
        var result = await client.JsonAsync("renraro_run_query", new()
        {
            ["query"] = """{"Query":{"Select":{"maxCount":500,"options":"IncludeTotalCount","Features":[{"id":"Value"}]},"From":{"id":"Product"}}}""",
        });
        Assert.Equal(4, (int?)result["totalCount"]);
        Assert.Equal(3, result["items"]!.AsArray().Count);

        // A query whose Where holds Delete is refused as an error carrying INVALID_REQUEST.
        var (text, isError) = await client.CallAsync("renraro_run_query", new() { ["query"] = """{"Query":{"Select":{},"From":{"id":"Product"},"Where":{"Delete":{}}}}""" });
        Assert.True(isError);
        Assert.Contains("INVALID_REQUEST", text);
    }

    [Fact]
    public async Task Gets_file_links()
    {
        // The bad id "nope" gets its own error entry while the valid entry still gets a URL built
        // from the Service's BaseUrl, /file/, the id and the name.
        var links = await client.JsonAsync("renraro_get_file_links", new() { ["files"] = new[] { new { id = Datasheet, fileName = "11581B_datasheet.pdf" }, new { id = "nope", fileName = "x.pdf" } } });
        Assert.Equal($"{server.Api.BaseUrl}/file/{Datasheet}/11581B_datasheet.pdf", (string?)links["files"]![0]!["url"]);
        Assert.NotNull(links["files"]![1]!["error"]);
    }

    [Fact]
    public async Task Views_an_image_and_refuses_a_pdf_or_an_unknown_id()
    {
        // The first content block must be an image of type image/png, although the name ends in
        // .jpg; the second is JSON that echoes the requested maxSize of 120.
        var result = await client.CallToolAsync("renraro_view_image", new Dictionary<string, object?> { ["imageId"] = Photo, ["fileName"] = "11581B.jpg", ["maxSize"] = 120 });
        var image = Assert.IsType<ImageContentBlock>(result.Content[0]);
        Assert.Equal("image/png", image.MimeType);
        Assert.Equal(120, (int?)JsonNode.Parse(Assert.IsType<TextContentBlock>(result.Content[1]).Text)!["previewMaxSize"]);

        var (pdf, pdfIsError) = await client.CallAsync("renraro_view_image", new() { ["imageId"] = Datasheet });
        Assert.True(pdfIsError);
        Assert.Contains("not an image", pdf);

        // Only the NOT_FOUND code is checked here; the error flag is ignored.
        var (unknown, _) = await client.CallAsync("renraro_view_image", new() { ["imageId"] = Unknown });
        Assert.Contains("NOT_FOUND", unknown);
    }

    [Fact]
    public async Task Shows_a_gallery_naming_the_missing_image()
    {
        // One missing image does not fail the call. Each tile holds either a data URI or an error,
        // and the text summary names the failing tile by its caption.
        var result = await client.CallToolAsync("renraro_show_images", new Dictionary<string, object?>
        {
            ["images"] = new[] { new { id = Photo, fileName = "11581B.jpg", caption = "Drill" }, new { id = Unknown, fileName = "x.jpg", caption = "Ghost" } },
            ["width"] = 100,
        });
        Assert.NotEqual(true, result.IsError);
        var tiles = result.StructuredContent!.Value.GetProperty("images");
        Assert.StartsWith("data:image/png;base64,", tiles[0].GetProperty("dataUri").GetString());
        Assert.Equal("Image not found in Renraro.", tiles[1].GetProperty("error").GetString());
        Assert.Contains("- Ghost: Image not found in Renraro.", Assert.IsType<TextContentBlock>(result.Content[0]).Text);
    }

    [Fact]
    public async Task Logs_an_audit_line_for_each_call()
    {
        // The feature "Nope" makes the call fail, and the audit line lists the argument names, not
        // their values.
        await client.CallAsync("renraro_get_feature", new() { ["feature"] = "Nope", ["language"] = "EN" });
        // A fixed wait gives the server's log line time to reach Log before it is searched.
        await Task.Delay(200);
        lock (server.Log)
        {
            Assert.Contains(server.Log, l => l.Contains("MCP tool call renraro_get_feature by anna: tool_error") && l.Contains("arguments [feature,language]"));
        }
    }
}
