// Part of the stand-in for the Renraro API Service (see Program.cs): the data file and what is
// computed from it, the query evaluation and the pictures of Image values.
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RenraroApiService;

public record Language(string Code, string CultureCode, string Name);

public record User(string Name, string Password, string DataLanguage, string[] Languages);

public record SelectableValue(int Id, int ParentId, Dictionary<string, string> Text);

public record Feature(int Id, string Name, string DataType, bool Base, bool Localized, Dictionary<string, string>? Caption,
    string? Unit, int? Decimals, Dictionary<string, string>? HelpText, string[]? Features, SelectableValue[]? Values)
{
    public string CaptionIn(string language) => Caption?.GetValueOrDefault(language) ?? Name;
}

public record Item(int Id, int ParentId, string FeatureName, string Value, Dictionary<string, JsonElement> Values);

public record StoredFile(Guid Id, string FileName, string? ContentType, string? Color, int Width, int Height, string? Content)
{
    public bool IsImage => Color is not null;
}

/// <summary>A query the stand-in does not evaluate, or evaluates as wrong: a 400 with the message.</summary>
public class QueryException(string message) : Exception(message);

public class Catalog
{
    public Language[] Languages { get; init; } = [];
    public User[] Users { get; init; } = [];
    public Feature[] Features { get; init; } = [];
    public Item[] Items { get; init; } = [];
    public StoredFile[] Files { get; init; } = [];

    // A file's size is that of its content, drawn once rather than for every value that names it.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, int> _fileSizes = new();

    public static Catalog Load(string path) =>
        JsonSerializer.Deserialize<Catalog>(File.ReadAllText(path), JsonSerializerOptions.Web)
        ?? throw new InvalidDataException($"{path} holds no data.");

    /// <summary>A feature by name or id, in any case.</summary>
    public Feature? FindFeature(string nameOrId) =>
        Features.FirstOrDefault(f => string.Equals(f.Name, nameOrId, StringComparison.OrdinalIgnoreCase) || f.Id.ToString(CultureInfo.InvariantCulture) == nameOrId);

    public Language? FindLanguage(string code) => Languages.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));

    public StoredFile? FindFile(Guid id) => Files.FirstOrDefault(f => f.Id == id);

    /// <summary>The base features whose configuration holds the feature.</summary>
    public IEnumerable<Feature> ConfigurationsOf(Feature feature) =>
        Features.Where(f => f.Base && (f.Features ?? []).Contains(feature.Name, StringComparer.OrdinalIgnoreCase));

    /// <summary>The values of one feature of an item as the query endpoint answers them, in the given languages.</summary>
    public IEnumerable<JsonObject> ValuesOf(Item item, Feature feature, IReadOnlyList<string> languages)
    {
        if (!item.Values.TryGetValue(feature.Name, out var raw))
        {
            yield break;
        }

        if (feature.DataType is "Image" or "File")
        {
            var id = raw.GetGuid();
            var file = FindFile(id);
            var value = new JsonObject { ["featureName"] = feature.Name, ["value"] = id.ToString(), ["string"] = file?.FileName };
            if (file is not null)
            {
                value["fileSize"] = _fileSizes.GetOrAdd(file.Id, _ => Content(file, null).Data.Length);
                if (file.IsImage)
                {
                    value["width"] = file.Width;
                    value["height"] = file.Height;
                }
            }

            yield return value;
            yield break;
        }

        // Localized texts, and the texts of selectable values, come once for each language they exist in.
        var texts = feature.DataType == "Selectable"
            ? feature.Values?.FirstOrDefault(v => v.Id == raw.GetInt32())?.Text
            : feature.Localized ? raw.Deserialize<Dictionary<string, string>>() : null;
        if (texts is null)
        {
            yield return new JsonObject { ["featureName"] = feature.Name, ["value"] = JsonNode.Parse(raw.GetRawText()) };
            yield break;
        }

        foreach (var language in languages)
        {
            if (texts.TryGetValue(language, out var text))
            {
                yield return new JsonObject { ["featureName"] = feature.Name, ["language"] = language, ["value"] = text };
            }
        }
    }

    /// <summary>Evaluates a query as <c>v1/mcp/query</c> does. Parts it does not evaluate are refused.</summary>
    public JsonObject Query(JsonNode? body, string defaultLanguage)
    {
        var query = only(only(body, "body", "Query")["Query"], "Query", "Select", "From", "Where");
        var select = only(query["Select"] ?? throw new QueryException("The query has no Select."), "Select", "languages", "index", "maxCount", "options", "Features");
        var fromId = text(only(query["From"] ?? throw new QueryException("The query has no From."), "From", "id")["id"]) ?? throw new QueryException("From has no id.");
        var from = FindFeature(fromId) is { Base: true } baseFeature ? baseFeature : throw new NotFoundException($"'{fromId}' is not a base feature.");

        var languages = (text(select["languages"]) ?? defaultLanguage).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(code => FindLanguage(code)?.Code ?? throw new QueryException($"'{code}' is not a Renraro language."))
            .ToList();
        var index = number(select["index"], 0);
        var maxCount = number(select["maxCount"], 100);
        var options = (text(select["options"]) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var option in options.Where(o => o is not ("IncludeTotalCount" or "ExcludeFeatureDefinitions")))
        {
            throw new QueryException($"The option '{option}' is not supported.");
        }

        var errors = new JsonArray();
        var selected = new List<Feature?>();
        foreach (var entry in select["Features"] as JsonArray ?? [])
        {
            var id = text(only(entry, "Features entry", "id")["id"]) ?? throw new QueryException("A selected feature has no id.");
            if (id == "*")
            {
                selected.Add(null);
                selected.AddRange((from.Features ?? []).Select(FindFeature));
            }
            else if (string.Equals(id, "Value", StringComparison.OrdinalIgnoreCase))
            {
                selected.Add(null);
            }
            else if (FindFeature(id) is { Base: false } feature)
            {
                selected.Add(feature);
            }
            else
            {
                errors.Add(new JsonObject { ["feature"] = id, ["message"] = $"The feature '{id}' does not exist." });
            }
        }

        var clauses = whereClauses(query["Where"], from);
        var matches = Items
            .Where(item => string.Equals(item.FeatureName, from.Name, StringComparison.OrdinalIgnoreCase))
            .Where(item => clauses.All(clause => clause(item, languages)))
            .ToList();

        var items = new JsonArray();
        foreach (var item in matches.Skip(index).Take(maxCount))
        {
            var values = new JsonArray();
            // null stands for the item's own value, "Value".
            foreach (var feature in selected.Distinct())
            {
                var featureValues = feature is null
                    ? [new JsonObject { ["featureName"] = "Value", ["value"] = item.Value }]
                    : ValuesOf(item, feature, languages);
                foreach (var value in featureValues)
                {
                    values.Add(value);
                }
            }

            items.Add(new JsonObject { ["id"] = item.Id, ["parentId"] = item.ParentId, ["featureName"] = item.FeatureName, ["Values"] = values });
        }

        var data = new JsonObject { ["Items"] = items };
        if (options.Contains("IncludeTotalCount"))
        {
            data["totalCount"] = matches.Count;
        }

        if (!options.Contains("ExcludeFeatureDefinitions"))
        {
            data["Features"] = new JsonArray([.. selected.OfType<Feature>().Prepend(from).Distinct()
                .Select(f => new JsonObject { ["name"] = f.Name, ["dataType"] = f.DataType })]);
        }

        if (errors.Count > 0)
        {
            data["Errors"] = errors;
        }

        return new JsonObject { ["Data"] = data };
    }

    /// <summary>The clauses of Where, each a test that must hold.</summary>
    private List<Func<Item, IReadOnlyList<string>, bool>> whereClauses(JsonNode? where, Feature from)
    {
        var result = new List<Func<Item, IReadOnlyList<string>, bool>>();
        if (where is null)
        {
            return result;
        }

        foreach (var entry in only(where, "Where", "Clauses")["Clauses"] as JsonArray ?? throw new QueryException("Where.Clauses must be an array."))
        {
            var clause = only(only(entry, "Clauses entry", "Clause")["Clause"], "Clause", "id", "operator", "value");
            var id = text(clause["id"]) ?? throw new QueryException("A clause has no id.");
            var op = text(clause["operator"]) ?? "=";
            var expected = text(clause["value"]) ?? clause["value"]?.ToJsonString() ?? "";
            // An unknown operator is refused even when no item is left to compare.
            _ = compare(op, "", "");
            // The base feature's data type stands for the item's own value.
            if (string.Equals(id, from.DataType, StringComparison.OrdinalIgnoreCase))
            {
                result.Add((item, _) => compare(op, item.Value, expected));
                continue;
            }

            var feature = FindFeature(id) ?? throw new QueryException($"The feature '{id}' in Where does not exist.");
            result.Add((item, languages) => ValuesOf(item, feature, languages)
                .Select(v => v["value"] is JsonValue value && value.TryGetValue<string>(out var s) ? s : v["value"]?.ToJsonString())
                .Any(actual => actual is not null && compare(op, actual, expected)));
        }

        return result;
    }

    /// <summary>Compares as numbers when both sides are numbers, else as text in any case; LIKE takes % and _ as wildcards.</summary>
    private static bool compare(string op, string actual, string expected)
    {
        if (op.ToUpperInvariant() is "LIKE" or "NOT LIKE")
        {
            var pattern = "^" + Regex.Escape(expected).Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(actual, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline) == (op.ToUpperInvariant() == "LIKE");
        }

        var order = decimal.TryParse(actual, NumberStyles.Number, CultureInfo.InvariantCulture, out var a)
                    && decimal.TryParse(expected, NumberStyles.Number, CultureInfo.InvariantCulture, out var b)
            ? a.CompareTo(b)
            : string.Compare(actual, expected, StringComparison.OrdinalIgnoreCase);
        return op switch
        {
            "=" => order == 0,
            "!=" => order != 0,
            ">" => order > 0,
            ">=" => order >= 0,
            "<" => order < 0,
            "<=" => order <= 0,
            _ => throw new QueryException($"The operator '{op}' is not supported."),
        };
    }

    /// <summary>The node as an object that holds no other keys than the given ones.</summary>
    private static JsonObject only(JsonNode? node, string part, params string[] keys)
    {
        var obj = node as JsonObject ?? throw new QueryException($"{part} must be a JSON object.");
        if (obj.Select(p => p.Key).FirstOrDefault(k => !keys.Contains(k, StringComparer.OrdinalIgnoreCase)) is { } unknown)
        {
            throw new QueryException($"'{unknown}' in {part} is not supported by this Renraro API Service.");
        }

        // Keys are matched in any case from here on.
        return new JsonObject(obj.Select(p => KeyValuePair.Create(keys.First(k => string.Equals(k, p.Key, StringComparison.OrdinalIgnoreCase)), p.Value?.DeepClone())));
    }

    private static string? text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var s) ? s : null;

    private static int number(JsonNode? node, int fallback) =>
        node is JsonValue value && (value.TryGetValue<int>(out var n) || int.TryParse(text(node), out n)) ? n : fallback;

    /// <summary>
    /// The bytes of a file. An image is drawn as a PNG in its colour, at its own size or scaled to
    /// fit the requested size with its proportions kept; other files are their content.
    /// </summary>
    public static (byte[] Data, string ContentType) Content(StoredFile file, (int Width, int Height)? fit)
    {
        if (!file.IsImage)
        {
            return (System.Text.Encoding.UTF8.GetBytes(file.Content ?? ""), file.ContentType ?? "application/octet-stream");
        }

        var scale = fit is { } size ? Math.Min(1, Math.Min(size.Width / (double)file.Width, size.Height / (double)file.Height)) : 1;
        return (png(Math.Max(1, (int)(file.Width * scale)), Math.Max(1, (int)(file.Height * scale)), Convert.FromHexString(file.Color!.TrimStart('#'))), "image/png");
    }

    private static byte[] png(int width, int height, byte[] rgb)
    {
        var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Fastest, leaveOpen: true))
        {
            var row = new byte[1 + width * 3];
            for (var x = 0; x < width; x++)
            {
                rgb.CopyTo(row, 1 + x * 3);
            }

            for (var y = 0; y < height; y++)
            {
                zlib.Write(row);
            }
        }

        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; // bit depth; colour type 2 (RGB) follows
        header[9] = 2;
        var result = new MemoryStream();
        result.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        chunk(result, "IHDR", header);
        chunk(result, "IDAT", pixels.ToArray());
        chunk(result, "IEND", []);
        return result.ToArray();
    }

    private static void chunk(Stream stream, string type, byte[] data)
    {
        var typed = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var length = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        stream.Write(length);
        stream.Write(typed);
        var crc = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(crc, crc32(typed));
        stream.Write(crc);
    }

    private static uint crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
        }

        return ~crc;
    }
}

/// <summary>Something the request names that the data does not hold: a 404 with the message.</summary>
public class NotFoundException(string message) : Exception(message);
