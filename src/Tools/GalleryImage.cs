/*
 * Describes one image to display: Id selects the image, FileName is optional, and Caption is text
 * shown beneath it, never an id.
 */
using System.ComponentModel;

namespace Renraro.Mcp.Tools;

public class GalleryImage
{
  [Description("The file name of the image from the query result, e.g. 11581B.jpg")]
  public string? FileName { get; set; }

  [Description("Text shown under the image, e.g. the product name and number. Never an id: users do not know Renraro ids.")]
  public string? Caption { get; set; }

  [Description("The image id (the GUID of an Image value)")]
  public string Id { get; set; } = "";
}
