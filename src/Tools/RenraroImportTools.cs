using System.ComponentModel;
using ModelContextProtocol.Server;

namespace Renraro.Mcp.Tools;

/// <summary>
/// Describe how to import data into Renraro. The server implements no imports itself - the
/// user imports the file in Renraro.
/// </summary>
[McpServerToolType]
public class RenraroImportTools
{
    /// <summary>The embedded description of the import format - a markdown file in the assembly.</summary>
    public const string ResourceName = "Renraro.Mcp.Tools.ImportFormat.md";

    /// <summary>The import format, read once from the embedded resource.</summary>
    static readonly Lazy<string> importFormat = new(static () =>
    {
        // Read once on first use. Lazy caches a failure, so a missing resource fails every call
        // the same way.
        using var stream = typeof(RenraroImportTools).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("The import format resource is missing from the assembly.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    });

    /// <summary>
    /// Static and needs no client. It only returns the embedded markdown text.
    /// </summary>
    [McpServerTool(Name = "renraro_get_import_format", Title = "Renraro import file format", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description(
        "Describes the Excel file format of Renraro's feature data import: columns, key column, language and .ID suffixes, " +
        "selectable, multivalue, hierarchy (_ParentPath), images, [DeleteValues] and the options in the import dialog. " +
        "Call it before you help the user create, fill or check a file to import into Renraro. " +
        "This server cannot import; the user imports the file in Renraro.")]
    public static string GetImportFormat() => importFormat.Value;
}
