using System.Text.Json;
using System.Text.Json.Nodes;

namespace Renraro.Mcp.RenraroApi;

/// <summary>
/// Compacts a Renraro query result into a form that is easier for AI tools to use by removing
/// single language array wrappers and placing language suffixed feature names from multiple language results.
/// </summary>
public static class QueryResultCompactor
{
    /// <summary>Compacts a Renraro query result endpoint body.</summary>
    /// <param name="renraroResultJson">The Renraro query result JSON.</param>
    /// <param name="index">The first item number of the requested range.</param>
    /// <param name="multipleLanguagesRequested">Whether the query requested multiple languages.</param>
    /// <returns>The compacted query result JSON.</returns>
    /// <exception cref="JsonException">The Renraro response is not a JSON object.</exception>
    public static string Compact(
        string renraroResultJson,
        int index,
        bool multipleLanguagesRequested = false,
        bool includeIds = true,
        string? webClientUrl = null,
        IReadOnlyDictionary<string, string>? baseFeatureDataTypes = null)
    {
        // Valid JSON that is not an object, such as an array, is rejected here; invalid JSON
        // throws from the parser.
        var root = JsonNode.Parse(renraroResultJson) as JsonObject ??
            throw new JsonException("The Renraro query result is not a JSON object.");
        // The payload may or may not be wrapped in Data; without a Data object the root itself is
        // read.
        var data = getProperty(root, "Data") as JsonObject ?? root;
        var sourceItems = getProperty(data, "Items") as JsonArray ?? [];

        // True when the values carry at least two languages, compared in any case. "de" and "DE"
        // count as one, "de" and "en" as two.
        var languages = sourceItems
            .SelectMany(item => getProperty(item as JsonObject, "Values") as JsonArray ?? [])
            .Select(value => getString(value as JsonObject, "language"))
            .Where(language => !string.IsNullOrEmpty(language))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Skip(1)
            .Any();

        // A link to the Renraro Web Client is only added when it is configured with a valid URL,
        // and then only for the base features whose data types are known.
        var dataTypes = RenraroWebClientLinks.IsValidWebClientUrl(webClientUrl) ?
            getDataTypes(data, baseFeatureDataTypes) :
            null;

        var items = new JsonArray();
        foreach (var item in sourceItems.OfType<JsonObject>())
        {
            // Suffixes are used when the caller asked for several languages or the result shows
            // more than one, giving keys such as "Name.de" and "Name.en".
            var compact = compactItem(item, multipleLanguagesRequested || languages, includeIds);
            if (dataTypes is not null)
            {
                // The link is read from the source item, because the compact item holds no
                // featureName.
                addLink(compact, item, webClientUrl, dataTypes);
            }

            items.Add(compact);
        }

        var result = new JsonObject();
        // totalCount is copied only when it reads as an integer; otherwise it is left out.
        if (tryGetInt(getProperty(data, "totalCount"), out var totalCount))
        {
            result["totalCount"] = totalCount;
        }

        // index echoes the caller's argument, not a value from the response.
        result["index"] = index;
        result["items"] = items;

        var errors = getProperty(data, "Errors");
        if (errors is not null)
        {
            // Cloned because a JSON node can belong to only one parent.
            result["errors"] = errors.DeepClone();
        }

        return result.ToJsonString();
    }

    /// <summary>Compacts one Renraro query result item.</summary>
    /// <param name="item">The Renraro item.</param>
    /// <param name="multipleLanguages">Whether language suffixes are needed.</param>
    /// <returns>The compacted item.</returns>
    private static JsonObject compactItem(JsonObject item, bool multipleLanguages, bool includeIds)
    {
        var compact = new JsonObject();

        // With includeIds false both id and parentId are left out.
        if (includeIds && tryGetInt(getProperty(item, "id"), out var id))
        {
            compact["id"] = id;
        }

        // A parentId of 0 is left out like a missing one.
        if (includeIds && tryGetInt(getProperty(item, "parentId"), out var parentId) && parentId != 0)
        {
            compact["parentId"] = parentId;
        }

        var values = new JsonObject();
        var sourceValues = getProperty(item, "Values") as JsonArray ?? [];

        foreach (var value in sourceValues.OfType<JsonObject>())
        {
            var featureName = getString(value, "featureName");
            var content = getProperty(value, "value");
            // A missing feature name or value is skipped, and a JSON null value reads as missing
            // here.
            if (string.IsNullOrEmpty(featureName) || content is null)
            {
                continue;
            }

            var language = getString(value, "language");
            // A value without a language keeps the bare feature name even when suffixes are used.
            var key = multipleLanguages && !string.IsNullOrEmpty(language)
                ? $"{featureName}.{language}"
                : featureName;

            // A binary value is replaced by its compact file object; other content is cloned
            // because the source node still has a parent.
            addValue(values, key, compactBinary(value, content) ?? content.DeepClone());
        }

        compact["values"] = values;
        return compact;
    }

    /// <summary>Collects the data types of the base features of a query result.</summary>
    /// <param name="data">The query result data object.</param>
    /// <param name="known">The data types already known for base features.</param>
    private static Dictionary<string, string> getDataTypes(JsonObject data, IReadOnlyDictionary<string, string>? known)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Known data types are added first and kept: TryAdd below never replaces them with a data
        // type from the response.
        foreach (var (feature, dataType) in known ?? new Dictionary<string, string>())
        {
            result[feature] = dataType;
        }

        var features = getProperty(data, "Features") as JsonArray ?? [];
        foreach (var feature in features.OfType<JsonObject>())
        {
            var name = getString(feature, "name");
            var dataType = getString(feature, "dataType");
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(dataType))
            {
                result.TryAdd(name, dataType);
            }
        }

        return result;
    }

    /// <summary>
    /// Adds the link of a query result item after the <c>values</c> property. When no row identifier
    /// value is among the item's values, the compact item is left unchanged.
    /// </summary>
    /// <param name="compact">The compacted item.</param>
    /// <param name="item">The Renraro item.</param>
    /// <param name="webClientUrl">The Renraro Web Client URL of the environment.</param>
    /// <param name="dataTypes">The data types of the base features.</param>
    private static void addLink(JsonObject compact, JsonObject item, string? webClientUrl, Dictionary<string, string> dataTypes)
    {
        // The base feature is the item's own featureName. The row identifier is the first
        // non-empty value whose feature is named Value in any case.
        var baseFeature = getString(item, "featureName");
        var sourceValues = getProperty(item, "Values") as JsonArray ?? [];
        // A non-string value uses its JSON text, so a number 4711 becomes "4711".
        var value = sourceValues.OfType<JsonObject>()
            .Where(v => string.Equals(getString(v, "featureName"), RenraroQuery.BaseValueFeature, StringComparison.OrdinalIgnoreCase))
            .Select(v => getProperty(v, "value") as JsonValue is { } jsonValue ?
                jsonValue.TryGetValue(out string? text) ? text : jsonValue.ToJsonString() :
                null)
            .FirstOrDefault(v => !string.IsNullOrEmpty(v));

        var dataType = baseFeature is not null && dataTypes.TryGetValue(baseFeature, out var known) ? known : null;
        var link = RenraroWebClientLinks.ForItem(webClientUrl, baseFeature, dataType, value);
        if (link is null)
        {
            return;
        }

        // Keep the link in front of values so it is easier to pick up.
        var values = compact["values"];
        // Removing values and adding it back after link relies on JsonObject keeping insertion
        // order.
        compact.Remove("values");
        compact["link"] = link;
        compact["values"] = values;
    }

    /// <summary>
    /// Removes the <c>id</c> and <c>parentId</c> properties of each value in a get-feature-values
    /// response. Every other property is kept as it is.
    /// </summary>
    /// <param name="featureValuesJson">The API response body.</param>
    public static string RemoveValueIds(string featureValuesJson)
    {
        // A body that is not a JSON object is returned unchanged; invalid JSON still throws from
        // the parser.
        if (JsonNode.Parse(featureValuesJson) is not JsonObject root)
        {
            return featureValuesJson;
        }

        var values = getProperty(root, "values") as JsonArray ?? [];
        foreach (var value in values.OfType<JsonObject>())
        {
            // Keys are collected into a list first, as a JsonObject cannot be changed while it is
            // enumerated. "ID" and "ParentID" match as well.
            var identifiers = value
                .Select(p => p.Key)
                .Where(key => key.Equals("id", StringComparison.OrdinalIgnoreCase) || key.Equals("parentId", StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var identifier in identifiers)
            {
                value.Remove(identifier);
            }
        }

        return root.ToJsonString();
    }

    /// <summary>
    /// Compacts a binary value: a value holding a GUID together with a file name or a file size is
    /// turned into an object with the identifier, the file name and the positive sizes.
    /// </summary>
    /// <param name="value">The Renraro value object.</param>
    /// <param name="content">The value content.</param>
    /// <returns>The binary link object, or <see langword="null"/> when the value is not a binary link.</returns>
    private static JsonObject? compactBinary(JsonObject value, JsonNode content)
    {
        // The file name is read from the value's "string" property.
        var fileName = getString(value, "string");
        var identifier = content is JsonValue text && text.TryGetValue(out string? raw) && Guid.TryParse(raw, out var guid) ? (Guid?)guid : null;
        // A GUID alone is not enough; a file name or a fileSize must also be present.
        if (identifier is null || (fileName is null && getProperty(value, "fileSize") is null))
        {
            return null;
        }

        var compact = new JsonObject { ["id"] = identifier.Value.ToString() };
        if (!string.IsNullOrEmpty(fileName))
        {
            compact["fileName"] = fileName;
        }

        foreach (var size in new[] { "fileSize", "width", "height" })
        {
            // Sizes that are zero, negative or not integers are left out.
            if (tryGetInt(getProperty(value, size), out var number) && number > 0)
            {
                compact[size] = number;
            }
        }

        return compact;
    }

    /// <summary>Adds a value and creates an array when the same key is added for another language.</summary>
    /// <param name="values">The target values object.</param>
    /// <param name="key">The feature value key.</param>
    /// <param name="value">The feature value.</param>
    private static void addValue(JsonObject values, string key, JsonNode value)
    {
        if (!values.TryGetPropertyValue(key, out var existing))
        {
            values[key] = value;
            return;
        }

        if (existing is JsonArray array)
        {
            array.Add(value);
            return;
        }

        // A third and later value for the key is appended to this array. The first value is cloned
        // because it is still attached to values.
        values[key] = new JsonArray(existing.DeepClone(), value);
    }

    /// <summary>Gets an object property without relying on the provider property casing.</summary>
    /// <param name="obj">The JSON object.</param>
    /// <param name="name">The property name.</param>
    private static JsonNode? getProperty(JsonObject? obj, string name)
    {
        if (obj is null)
        {
            return null;
        }

        // The first property matching in any case wins, so with both "Data" and "data" the earlier
        // one is used.
        foreach (var property in obj)
        {
            if (string.Equals(property.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value;
            }
        }

        return null;
    }

    /// <summary>Gets a string property without relying on the provider property casing.</summary>
    /// <param name="obj">The JSON object.</param>
    /// <param name="name">The property name.</param>
    private static string? getString(JsonObject? obj, string name)
    {
        return getProperty(obj, name) is JsonValue value && value.TryGetValue(out string? text) ? text : null;
    }

    /// <summary>Reads an integer from a JSON number or string.</summary>
    /// <param name="node">The JSON node.</param>
    /// <param name="value">When this method returns, contains the value.</param>
    private static bool tryGetInt(JsonNode? node, out int value)
    {
        value = 0;
        if (node is not JsonValue jsonValue)
        {
            return false;
        }

        if (jsonValue.TryGetValue(out int number))
        {
            value = number;
            return true;
        }

        // Numeric strings such as "42" also count; fractions and values outside the int range
        // fail.
        return jsonValue.TryGetValue(out string? text) && int.TryParse(text, out value);
    }
}
