using System.ComponentModel;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Renraro.Mcp.RenraroApi;
using Renraro.Mcp.Web;

namespace Renraro.Mcp.Tools;

/// <summary>
/// Fetch images stored in Renraro, e.g. the images found in the Image values of query results.
/// </summary>
[McpServerToolType]
public class RenraroImageTools(IRenraroApiClient client, RenraroLinks links, IOptions<RenraroOptions> options)
{
    /// <summary>
    /// Downloads a smaller version of an image stored in Renraro and returns it as an image content
    /// block that the model can look at - and a link you can give the user.
    /// </summary>
    [McpServerTool(Name = "renraro_view_image", Title = "View a Renraro image", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description(
        "Downloads a scaled preview of an image stored in Renraro and returns it as an image you can look at, " +
        "e.g. to describe a product photo or check if an image matches the product. " +
        "Pass the id and fileName of an Image value from renraro_find_items or renraro_run_query. " +
        "Each image costs context, so only fetch the images you need.")]
    public async Task<CallToolResult> ViewImage(
        [Description("The image id (the GUID of an Image value), e.g. a89be491-8e74-47ab-a9ee-aceafba1b16e")] string imageId,
        [Description("The file name of the image from the query result, e.g. 11581B.jpg. Optional.")] string? fileName = null,
        [Description("Maximum width and height of the preview in pixels (64-1568). The image keeps its proportions.")] int maxSize = RenraroImages.DefaultPreviewSize,
        CancellationToken cancellationToken = default)
    {
        // Every failure passes through toolError. The exception filter runs before any unwinding.
        try
        {
            var id = RenraroImages.ParseId(imageId);
            // 0 or less gives 768, 2000 gives 1568 and 10 gives 64. This range is wider than the
            // gallery's 1024 limit.
            var size = RenraroImages.ClampSize(maxSize);
            var path = RenraroImages.GetMediaPath(id, fileName);

            var binary = await client.GetBytesAsync(path,
            [
                // The image is scaled to fit width x height.
                new("size", $"{size}x{size}"),
                new("format", "web"),
            ], options.Value.MaxImageBytes, cancellationToken);

            var mimeType = RenraroImages.GetMimeType(binary.Data, binary.ContentType);

            // Thrown inside the try but passed through unchanged, because toolError returns null
            // for McpException.
            if (mimeType is null)
                throw new McpException($"'{id}' is not an image in a supported format (JPEG, PNG, GIF or WebP). It may be a file such as a PDF.");

            // The text block gives the model the id, the size used and a link to hand to the user.
            // A blank file name becomes null.
            var extras = new JsonObject
            {
                ["id"] = id.ToString(),
                ["fileName"] = string.IsNullOrWhiteSpace(fileName) ? null : fileName.Trim(),
                ["previewMaxSize"] = size,
                ["url"] = links.GetFileUrl(id, fileName),
            };

            return new CallToolResult
            {
                Content =
                [
                    ImageContentBlock.FromBytes(binary.Data, mimeType),
                    new TextContentBlock { Text = extras.ToJsonString() },
                ],
            };
        }
        catch (Exception exception) when (toolError(exception, cancellationToken) is { } error)
        {
            throw error;
        }
    }

    /// <summary>How an image lookup fails - or <c>null</c> when the exception should propagate unchanged.</summary>
    static McpException? toolError(Exception exception, CancellationToken cancellationToken)
    {
        // Returning null makes the filter fail, so the original exception keeps its stack.
        if (exception is McpException)
            return null;

        // NotFound gets its own hint before the generic mapping.
        if (exception is RenraroApiException { StatusCode: System.Net.HttpStatusCode.NotFound })
            return ToolErrors.Create(ToolErrors.NotFound, "The image was not found in Renraro.", "Check that the id is the GUID of an Image value from a query result.");

        // Can return null, in which case the exception propagates unchanged.
        return ToolErrors.From(exception, cancellationToken);
    }
}

/// <summary>The shape of Image values in Renraro - and the path of their files in the Renraro Web API.</summary>
public static class RenraroImages
{
    /// <summary>The maximum width and height an image is scaled to when no size is given.</summary>
    public const int DefaultPreviewSize = 768;

    /// <summary>The smallest preview size.</summary>
    public const int MinPreviewSize = 64;

    /// <summary>The largest preview size.</summary>
    public const int MaxPreviewSize = 1568;

    /// <summary>The file name used in the media path when none usable is known.</summary>
    public const string FallbackFileName = "image.jpg";

    /// <summary>An Image value id is a GUID, optionally in braces.</summary>
    public static Guid ParseId(string imageId)
    {
        // Null becomes empty, which fails the parse. Braces are stripped before parsing.
        var value = (imageId ?? "").Trim().Trim('{', '}');

        // Guid.Empty is rejected as well.
        if (!Guid.TryParse(value, out var id) || id == Guid.Empty)
            throw new ArgumentException($"'{imageId}' is not an image id. Image values in Renraro are GUIDs, e.g. a89be491-8e74-47ab-a9ee-aceafba1b16e.");

        return id;
    }

    /// <summary>Clamps the size onto 64 to 1568 pixels - the default size when none is given.</summary>
    public static int ClampSize(int maxSize) => maxSize <= 0 ? DefaultPreviewSize : Math.Clamp(maxSize, MinPreviewSize, MaxPreviewSize);

    /// <summary>The media path of an image in the <c>.../api/image/{id}/{fileName}</c> format of the Renraro Web API.</summary>
    public static string GetMediaPath(Guid id, string? fileName)
    {
        var file = fileName?.Trim();

        // A name that does not match the pattern, such as one with '/' or '?', is replaced by
        // image.jpg and never reaches the path.
        if (string.IsNullOrEmpty(file) || !mediaFileName.IsMatch(file))
            file = FallbackFileName;

        // Escaping turns spaces and similar characters into a single path segment.
        return $"image/{id}/{Uri.EscapeDataString(file)}";
    }

    /// <summary>The mime type of an image by its content, or <c>null</c> when the content is not one of the supported image formats.</summary>
    public static string? GetMimeType(byte[] data, string? contentType)
    {
        // Content is checked before the declared type, so a mislabelled response still gets the
        // right type. The length checks keep the indexing in bounds.
        if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
            return "image/jpeg";

        if (data.Length >= 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
            return "image/png";

        if (data.Length >= 6 && data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x38)
            return "image/gif";

        if (data.Length >= 12 && data[0] == 0x52 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x46 && data[8] == 0x57 && data[9] == 0x45 && data[10] == 0x42 && data[11] == 0x50)
            return "image/webp";

        // Only an exact match counts. A value with parameters, such as "image/png; x=y", returns
        // null.
        return contentType is "image/jpeg" or "image/png" or "image/gif" or "image/webp" ? contentType : null;
    }

    // Image value files - name plus extension, e.g. photo-1.jpg.
    static readonly System.Text.RegularExpressions.Regex mediaFileName = new(@"^[\w\s\(\)\.,-]+\.[A-Za-z]{3,4}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
