/*
 * Starts one stdio server for the whole class, pointed at a base URL where nothing listens. It
 * checks only what the server answers on its own: server info, the tool list with its
 * image-gallery UI link, the import format and the gallery HTML.
 */
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace Renraro.Mcp.Tests;

public sealed class StdioServer : IAsyncLifetime
{
    public McpClient Client { get; private set; } = null!;

    // Nothing listens on the base URL: these jobs need no Renraro.
    public async Task InitializeAsync() =>
        Client = await Launch.StdioAsync(new Dictionary<string, string> { ["Renraro:BaseUrl"] = $"http://127.0.0.1:{Launch.FreePort()}" });

    public async Task DisposeAsync() => await Client.DisposeAsync();
}

public class StdioServerTests(StdioServer server) : IClassFixture<StdioServer>
{
    [Fact]
    public async Task Lists_its_tools_and_the_gallery_view()
    {
        Assert.Equal("renraro", server.Client.ServerInfo.Name);
        Assert.True(server.Client.ServerCapabilities.Extensions?.ContainsKey("io.modelcontextprotocol/ui"));

        var tools = await server.Client.ListToolsAsync();
        // Twelve tools in all, so this count has to change whenever a tool is added or removed.
        Assert.Equal(12, tools.Count);
        var gallery = tools.Single(t => t.Name == "renraro_show_images").ProtocolTool.Meta;
        Assert.Equal("ui://renraro/image-gallery.html", gallery?["ui"]?["resourceUri"]?.GetValue<string>());
        // renraro_show_images is the only tool allowed to carry ui metadata.
        Assert.All(tools.Where(t => t.Name != "renraro_show_images"), t => Assert.Null(t.ProtocolTool.Meta?["ui"]));

        var resources = await server.Client.ListResourcesAsync();
        Assert.Contains(resources, r => r.Uri == "ui://renraro/image-gallery.html");
    }

    [Fact]
    public async Task Returns_the_import_format()
    {
        var result = await server.Client.CallToolAsync("renraro_get_import_format");
        var text = Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text;
        Assert.Contains("_ParentPath", text);
        Assert.Contains("[DeleteValues]", text);
    }

    [Fact]
    public async Task Serves_the_gallery_view()
    {
        var result = await server.Client.ReadResourceAsync("ui://renraro/image-gallery.html");
        var html = Assert.IsType<TextResourceContents>(Assert.Single(result.Contents));
        // The profile=mcp-app parameter marks the HTML as an MCP app view, and the page text has
        // to name the ui/initialize request and the tool-result notification.
        Assert.Equal("text/html;profile=mcp-app", html.MimeType);
        Assert.Contains("ui/initialize", html.Text);
        Assert.Contains("ui/notifications/tool-result", html.Text);
    }
}
