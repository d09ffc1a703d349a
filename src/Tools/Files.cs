/*
 * Exposes an MCP tool that turns id and file-name pairs from query results into download links,
 * one JSON object per input entry. GetFileLinks rejects an empty or oversized array with an
 * McpException, then parses each id with RenraroImages.ParseId and asks the injected RenraroLinks
 * for its URL. An ArgumentException for one entry becomes an "error" field on that entry instead
 * of failing the call. The result is a JSON string shaped as {"files":[...]}.
 */
using System.ComponentModel;
using System.Text.Json.Nodes;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Renraro.Mcp.Web;

namespace Renraro.Mcp.Tools;

public class FileReference
{
  [Description("The file name from the query result, e.g. 11581B_datasheet.pdf")]
  public string? FileName { get; set; }

  [Description("The id (the GUID of an Image or File value)")]
  public string Id { get; set; } = "";
}

[McpServerToolType]
public class RenraroFileTools
{
  /// <summary>
  /// The tool description repeats this limit as a literal 50, so both need to change together.
  /// </summary>
  public const int MaxFiles = 50;

  private readonly RenraroLinks _links;

  public RenraroFileTools(RenraroLinks links)
  {
    _links = links;
  }

  [McpServerTool(Name = "renraro_get_file_links", Title = "Get links to Renraro files", ReadOnly = true, Idempotent = true, OpenWorld = false)]
  [Description("Returns download links for Renraro files and original images (e.g. PDF datasheets, manuals, full-size product photos), from the id and fileName of Image or File values in renraro_find_items or renraro_run_query results. Give the links to the user when they want to open or download files. Show each link with the file name (or what the file is, e.g. 'Datasheet') as link text, not the id. The links open in the browser; the user signs in to Renraro the first time. At most 50 files per call. Never build file or image links yourself: only links from this tool work. To show images in the chat, use renraro_show_images instead.")]
  public string GetFileLinks([Description("The files to link to")] FileReference[] files)
  {
    if (files == null || files.Length == 0)
    {
      throw new McpException("No files were given. Pass the id and fileName of Image or File values from a query result.");
    }

    if (files.Length > MaxFiles)
    {
      throw new McpException($"At most {MaxFiles} links can be created at once.");
    }

    var links = new JsonArray();
    foreach (var file in files)
    {
      var link = new JsonObject
      {
        ["id"] = file.Id,
        ["fileName"] = string.IsNullOrWhiteSpace(file.FileName) ? null : file.FileName.Trim()
      };

      try
      {
        var id = RenraroImages.ParseId(file.Id);
        link["url"] = _links.GetFileUrl(id, file.FileName!);
      }
      catch (ArgumentException argumentException)
      {
        // Keeping the failed entry in the array preserves input order, so callers can match each
        // result to the file they asked for.
        link["error"] = argumentException.Message;
      }

      links.Add(link);
    }

    return new JsonObject { ["files"] = links }.ToJsonString();
  }
}
