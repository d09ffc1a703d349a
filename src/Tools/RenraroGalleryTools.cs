using System.ComponentModel;
using System.Text.Json;
using Microsoft.Extensions.Options;
using ModelContextProtocol;
using ModelContextProtocol.Extensions.Apps;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Renraro.Mcp.RenraroApi;
using Renraro.Mcp.Web;

namespace Renraro.Mcp.Tools;

/// <summary>
/// Show Renraro images - shown as an interactive gallery in apps with MCP UI support - and expose the view itself.
/// </summary>
[McpServerToolType, McpServerResourceType]
public class RenraroGalleryTools(IRenraroApiClient client, RenraroLinks links, IOptions<RenraroOptions> options)
{
    /// <summary>The resource URI of the gallery view (<c>ui://renraro/image-gallery.html</c>).</summary>
    public const string GalleryUri = "ui://renraro/image-gallery.html";

    /// <summary>The most images that can be shown in one call.</summary>
    public const int MaxImages = 12;

    /// <summary>Default tile size in pixels.</summary>
    public const int DefaultTileSize = 400;

    /// <summary>The largest tile size in pixels.</summary>
    public const int MaxTileSize = 1024;

    /// <summary>How many images are downloaded from Renraro at the same time.</summary>
    const int MaxConcurrentDownloads = 4;

    /// <summary>The gallery view (<c>ImageGallery.html</c> in the assembly) - embedded in the assembly.</summary>
    static readonly Lazy<string> galleryHtml = new(static () =>
    {
        // Lazy reads the embedded view once, on the first request. Lazy also caches a thrown
        // exception, so if the resource is missing, every later request fails the same way.
        using var stream = typeof(RenraroGalleryTools).Assembly.GetManifestResourceStream("Renraro.Mcp.Tools.ImageGallery.html")
            ?? throw new InvalidOperationException("The image gallery resource is missing from the assembly.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    });

    /// <summary>The interactive gallery view - the <see cref="GalleryUri">ui://renraro/image-gallery.html</see> resource.</summary>
    [McpServerResource(UriTemplate = GalleryUri, Name = "renraro_image_gallery", Title = "Renraro image gallery", MimeType = "text/html;profile=mcp-app")]
    [Description("Interactive view that shows Renraro images in the chat")]
    public static string GetGalleryHtml() => galleryHtml.Value;

    /// <summary>
    /// The description says "At most 12" as literal text. Keep it in step with MaxImages.
    /// </summary>
    [McpServerTool(Name = "renraro_show_images", Title = "Show Renraro images", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [McpAppUi(ResourceUri = GalleryUri)]
    [Description(
        "Shows Renraro images to the user as a gallery in the chat, with a caption under each image. " +
        "Use it when the user wants to see images (e.g. 'show me the product photos'). " +
        "Pass the id and fileName of Image values from renraro_find_items or renraro_run_query, and a caption. " +
        "At most 12 images per call. You do not see the images yourself: use renraro_view_image to look at an image.")]
    public async Task<CallToolResult> ShowImages(
        [Description("The images to show, in the order to show them")] GalleryImage[] images,
        [Description("Optional heading above the gallery")] string? title = null,
        [Description("Size of each image in pixels: images are scaled to fit width x height (64-1024). Use larger values for few images or when details matter.")] int width = DefaultTileSize,
        [Description("Height in pixels; defaults to width")] int? height = null,
        CancellationToken cancellationToken = default)
    {
        // A null or empty list is a tool error, not an empty gallery.
        if (images is null || images.Length == 0)
            throw new McpException("No images were given. Pass the id and fileName of Image values from a query result.");

        // Too many images fail the whole call rather than being cut off, so the model chooses
        // which ones to drop.
        if (images.Length > MaxImages)
            throw new McpException($"At most {MaxImages} images can be shown at once. Show the most relevant ones, or call renraro_show_images again for the next ones.");

        // Sizes are clamped, not rejected. For example, width 2000 with no height gives 1024x1024,
        // and width 0 gives 400x400.
        var size = GalleryImageSize.Create(width, height);
        // Every tile releases the semaphore in its finally block before WhenAll completes, so
        // disposing it after the await is in order.
        using var throttle = new SemaphoreSlim(MaxConcurrentDownloads);
        // WhenAll returns results in input order, so tiles line up with images. Download failures
        // become tile errors, so only cancellation or an unexpected exception faults the call.
        var tiles = await Task.WhenAll(images.Select(image => loadTileAsync(image, size, throttle, cancellationToken)));
        var shown = tiles.Count(static t => t.DataUri is not null);

        var content = new GalleryContent
        {
            Title = string.IsNullOrWhiteSpace(title) ? null : title.Trim(),
            TileSize = size.Width,
            Images = [.. tiles],
        };

        // The call is an error only when no tile loaded. A partial gallery is still returned.
        return new CallToolResult
        {
            Content = [new TextContentBlock { Text = GalleryImageSize.Summarize(tiles) }],
            StructuredContent = JsonSerializer.SerializeToElement(content, JsonSerializerOptions.Web),
            IsError = shown == 0,
        };
    }

    /// <summary>Downloads one gallery tile from Renraro - or a tile carrying the reason it could not be loaded.</summary>
    async Task<GalleryTile> loadTileAsync(GalleryImage image, GalleryImageSize size, SemaphoreSlim throttle, CancellationToken cancellationToken)
    {
        // Caption and file name are set before the id is parsed, so a tile with a bad id is still
        // labelled in the summary.
        var tile = new GalleryTile
        {
            Caption = string.IsNullOrWhiteSpace(image.Caption) ? null : image.Caption.Trim(),
            FileName = string.IsNullOrWhiteSpace(image.FileName) ? null : image.FileName.Trim(),
        };

        Guid id;

        // A bad id becomes this tile's error and does not stop the other tiles.
        try
        {
            id = RenraroImages.ParseId(image.Id);
        }
        catch (ArgumentException exception)
        {
            tile.Error = exception.Message;
            return tile;
        }

        // Normalised to the plain lowercase GUID form, without braces.
        tile.Id = id.ToString();
        var path = RenraroImages.GetMediaPath(id, image.FileName);
        // The link is set before the download, so it is present even when the download fails.
        tile.Url = links.GetFileUrl(id, image.FileName);

        // The wait stays outside the try. If cancellation hits while waiting, no slot was taken,
        // and the finally block must not release one.
        await throttle.WaitAsync(cancellationToken);

        try
        {
            // The response is capped at MaxImageBytes.
            var binary = await client.GetBytesAsync(path,
            [
                new("size", size.ToParameter()),
                new("format", "web"),
            ], options.Value.MaxImageBytes, cancellationToken);

            // A response that is not a recognised image becomes a tile error, not an exception.
            var mimeType = RenraroImages.GetMimeType(binary.Data, binary.ContentType);

            if (mimeType is null)
                tile.Error = "Not an image (it may be a file such as a PDF).";
            else
                tile.DataUri = "data:" + mimeType + ";base64," + Convert.ToBase64String(binary.Data);
        }
        catch (RenraroApiException exception) when (exception.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            tile.Error = "Image not found in Renraro.";
        }
        catch (RenraroApiException exception)
        {
            // ToolErrors.From can return null, which leaves the generic message.
            tile.Error = ToolErrors.From(exception, cancellationToken)?.Message ?? "Renraro could not return the image.";
        }
        catch (HttpRequestException)
        {
            tile.Error = "The Renraro API Service could not be reached.";
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            tile.Error = "Renraro did not respond in time.";
        }
        finally
        {
            throttle.Release();
        }

        return tile;
    }
}

/// <summary>The structured content the gallery view is fed with.</summary>
public class GalleryContent
{
    /// <summary>The optional heading above the gallery.</summary>
    public string? Title { get; set; }

    /// <summary>The size of each image in pixels.</summary>
    public int TileSize { get; set; }

    /// <summary>The images, in the order they were given.</summary>
    public List<GalleryTile> Images { get; set; } = [];
}

/// <summary>One image in the gallery view.</summary>
public class GalleryTile
{
    /// <summary>The id of the image.</summary>
    public string? Id { get; set; }

    /// <summary>An optional caption under the image.</summary>
    public string? Caption { get; set; }

    /// <summary>The actual file name of the image.</summary>
    public string? FileName { get; set; }

    /// <summary>The web address of the image in Renraro.</summary>
    public string? Url { get; set; }

    /// <summary>The scaled image itself as a <c>data:</c> URI.</summary>
    public string? DataUri { get; set; }

    /// <summary>Why the image could not be loaded from Renraro, when it could not.</summary>
    public string? Error { get; set; }
}

/// <summary>The size an image is scaled to fit into - in pixels.</summary>
/// <param name="Width">The largest width of the image, in pixels.</param>
/// <param name="Height">The largest height of the image, in pixels.</param>
public readonly record struct GalleryImageSize(int Width, int Height)
{
    /// <summary>The smallest size Renraro serves - its <c>MinPreviewSize</c>.</summary>
    public const int Min = RenraroImages.MinPreviewSize;

    /// <summary>A size clamped onto the tile range - <paramref name="height"/> defaults to the width.</summary>
    public static GalleryImageSize Create(int width, int? height)
    {
        // Width 0 or less means the default. Otherwise it is clamped to 64-1024, e.g. 30 becomes
        // 64.
        var tileWidth = width <= 0 ? RenraroGalleryTools.DefaultTileSize : Math.Clamp(width, Min, RenraroGalleryTools.MaxTileSize);
        // A missing or non-positive height follows the already clamped width.
        var tileHeight = height is null or <= 0 ? tileWidth : Math.Clamp(height.Value, Min, RenraroGalleryTools.MaxTileSize);

        return new GalleryImageSize(tileWidth, tileHeight);
    }

    /// <summary>The size as Renraro's <c>size</c> query parameter - <c>400x400</c>.</summary>
    public string ToParameter() => $"{Width}x{Height}";

    /// <summary>Parses Renraro's <c>size</c> query parameter, e.g. <c>400x400</c>.</summary>
    public static bool TryParseParameter(string? value, out GalleryImageSize size)
    {
        size = default;
        // Only a lowercase 'x' separates the parts, so "400X400" fails. TrimEntries allows "400 x
        // 400".
        var parts = (value ?? "").Split('x', StringSplitOptions.TrimEntries);

        if (parts.Length != 2 || !int.TryParse(parts[0], out var width) || !int.TryParse(parts[1], out var height) || width <= 0 || height <= 0)
            return false;

        // The values are clamped again, e.g. "5000x10" gives 1024x64.
        size = Create(width, height);
        return true;
    }

    /// <summary>What the model gets back besides the images themselves - the links that stand in for them in surfaces without the gallery view.</summary>
    public static string Summarize(IReadOnlyCollection<GalleryTile> tiles)
    {
        var shown = tiles.Where(static t => t.DataUri is not null).ToList();
        var notShown = tiles.Where(static t => t.DataUri is null).ToList();
        var lines = new List<string>
        {
            $"Showed {shown.Count} of {tiles.Count} images to the user in a gallery. " +
            "If the gallery is not displayed by this client, these are the links:",
        };

        // Each label falls back from caption to file name to id.
        lines.AddRange(shown.Select(static t => $"- {t.Caption ?? t.FileName ?? t.Id}: {t.Url}"));

        if (notShown.Count > 0)
        {
            lines.Add("Not shown:");
            // A tile whose id failed to parse has no Id, hence "(unknown)".
            lines.AddRange(notShown.Select(static t => "- " + (t.Caption ?? t.FileName ?? t.Id ?? "(unknown)") + ": " + t.Error));
        }

        return string.Join('\n', lines);
    }
}
