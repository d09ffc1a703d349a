// Stand-in for ModelContextProtocol.Extensions.Apps, the MCP Apps extension of the MCP C# SDK,
// which NuGet does not serve. It does the one job the server needs of it: tools marked with
// McpAppUi carry _meta.ui.resourceUri in tools/list, and the server advertises the extension.
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;

namespace ModelContextProtocol.Extensions.Apps;

/// <summary>Links a tool to the ui:// resource that shows its result.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class McpAppUiAttribute : Attribute
{
    /// <summary>The URI of the view resource, e.g. ui://server/view.html.</summary>
    public string ResourceUri { get; set; } = "";
}

public static class McpAppsExtensions
{
    /// <summary>The extension identifier advertised in the server capabilities.</summary>
    public const string ExtensionName = "io.modelcontextprotocol/ui";

    /// <summary>Advertises MCP Apps and adds the ui metadata to every tool marked with <see cref="McpAppUiAttribute"/>.</summary>
    public static IMcpServerBuilder WithMcpApps(this IMcpServerBuilder builder)
    {
        // PostConfigure runs after the SDK has collected the registered tools into ToolCollection.
        builder.Services.PostConfigure<McpServerOptions>(options =>
        {
            options.Capabilities ??= new();
            options.Capabilities.Extensions ??= new Dictionary<string, object>();
            options.Capabilities.Extensions[ExtensionName] = new JsonObject();

            foreach (var tool in options.ToolCollection ?? [])
            {
                if (tool.Metadata.OfType<McpAppUiAttribute>().FirstOrDefault() is { } ui)
                {
                    var meta = tool.ProtocolTool.Meta ??= new JsonObject();
                    meta["ui"] = new JsonObject { ["resourceUri"] = ui.ResourceUri };
                }
            }
        });
        return builder;
    }
}
