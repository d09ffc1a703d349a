/*
 * Builds and checks the JSON queries sent to Renraro's query endpoint. BuildSelect turns tool
 * arguments (a From feature, feature names and typed conditions) into a new query after checking
 * counts and lengths. EnsureReadOnlySelect takes a raw query, rejects any top-level part outside
 * the allowed list and any forbidden key at any depth, and returns a clone with maxCount capped
 * and languages filled in. GetLanguages, GetFrom, GetIndex, HasBaseValueClause and
 * ReplaceBaseValueClauses read or rewrite a query and find every property through getProperty, so
 * "select" and "Select" are treated alike. They call JsonNode.Parse without catching
 * JsonException, so malformed text throws from them.
 */
namespace Renraro.Mcp.RenraroApi;

using System.ComponentModel;
using System.Text.Json.Nodes;

/// <summary>
/// One where condition from a tool argument; createClause turns it into an {id, operator, value}
/// object, trimming Feature but sending Value as given.
/// </summary>
public class QueryCondition
{
    /// <summary>
    /// Only the operators listed in operatorTexts are accepted; any other enum value is rejected by
    /// createClause.
    /// </summary>
    [Description("How to compare. LIKE and NOT LIKE use % as wildcard, e.g. %steel%; whether they match upper and lower case depends on the Renraro database, so use the casing of the values in Renraro.")]
    public QueryOperator Operator { get; set; }

    [Description("Feature name (not caption), e.g. BrandName. Use 'Value' for the item's own value (e.g. the product number).")]
    public string Feature { get; set; } = "";

    [Description("The value to compare with. For a selectable feature, the exact value text from renraro_get_feature_values. Numbers with '.' as decimal separator (e.g. 12.5). Dates as yyyy-MM-dd or yyyy-MM-dd HH:mm:ss, or @@DATENOW for now.")]
    public string Value { get; set; } = "";
}

/// <summary>
/// Builds and checks Renraro's native query JSON sent to v1/mcp/query:
/// { Query: { Select: {languages, index, maxCount, options, Features}, From,
/// Where: { Clauses: ... } } }. Only read-only select queries are let through.
/// </summary>
public static class RenraroQuery
{
    public const string QueryPath = "v1/mcp/query";

    /// <summary>
    /// Set as the options of every query BuildSelect makes; EnsureReadOnlySelect leaves a caller's
    /// options untouched.
    /// </summary>
    private const string DefaultOptions = "IncludeTotalCount,ExcludeFeatureDefinitions";

    /// <summary>Languages a single query may request.</summary>
    public const int MaxLanguagesPerQuery = 5;

    /// <summary>Longest query (raw JSON) accepted.</summary>
    public const int MaxQueryCharacters = 20_000;

    /// <summary>
    /// Longest free-text value accepted for tool arguments such as feature names
    /// and where-clause values.
    /// </summary>
    public const int MaxTextCharacters = 500;

    /// <summary>Most conditions a single request may carry.</summary>
    public const int MaxConditions = 50;

    /// <summary>Most features a single request may select.</summary>
    public const int MaxFeatures = 200;

    /// <summary>
    /// Maps each operator to the text placed in a clause; its values also form AllowedOperators, so
    /// an operator missing here can neither be used nor be offered.
    /// </summary>
    private static readonly Dictionary<QueryOperator, string> operatorTexts = new()
    {
        [QueryOperator.Equal] = "=",
        [QueryOperator.NotEqual] = "!=",
        [QueryOperator.GreaterThan] = ">",
        [QueryOperator.GreaterThanOrEqual] = ">=",
        [QueryOperator.LessThan] = "<",
        [QueryOperator.LessThanOrEqual] = "<=",
        [QueryOperator.Like] = "LIKE",
        [QueryOperator.NotLike] = "NOT LIKE",
    };

    /// <summary>
    /// Checked case-insensitively against the direct keys of the inner Query object only, not
    /// against deeper keys.
    /// </summary>
    private static readonly HashSet<string> allowedQueryParts = new(StringComparer.OrdinalIgnoreCase)
    {
        "Select", "From", "Where", "Having", "Order"
    };

    /// <summary>
    /// Matched against property names at every depth, so a second Query object nested anywhere is
    /// refused; string values are not checked, so an id of "Update" still passes.
    /// </summary>
    private static readonly HashSet<string> forbiddenKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "Query", "Insert", "Update", "Delete"
    };

    /// <summary>The names of the selectable operators, for tool descriptions and errors.</summary>
    public static IReadOnlyCollection<string> AllowedOperators => operatorTexts.Values;

    /// <summary>Throws when a free-text argument exceeds <paramref name="maxCharacters"/>.</summary>
    public static void CheckLength(string? value, string argumentName, int maxCharacters = MaxTextCharacters)
    {
        // A null value passes, because only a present value can be too long.
        if (value is not null && value.Length > maxCharacters)
        {
            throw new ArgumentException($"'{argumentName}' is too long ({value.Length} characters). At most {maxCharacters} characters are allowed.");
        }
    }

    /// <summary>The languages of a comma separated list, trimmed, deduplicated and upper case, so two differently cased entries for the same language count once. Throws above <see cref="MaxLanguagesPerQuery"/>.</summary>
    public static IReadOnlyList<string> ParseLanguages(string? languages)
    {
        // Example: " en, De,EN ,," splits into "en", "De" and "EN", upper-cases them to EN, DE and
        // EN, and deduplicates to [EN, DE].
        List<string> result = (languages ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(l => l.ToUpperInvariant())
            .Distinct()
            .ToList();
        // The cap is applied after deduplication, so "en,EN" counts as one language.
        if (result.Count > MaxLanguagesPerQuery)
        {
            throw new ArgumentException($"At most {MaxLanguagesPerQuery} languages can be requested at once.");
        }

        return result;
    }

    /// <summary>The languages requested by an existing (well-formed) query, as parsed; empty when none are requested.</summary>
    public static IReadOnlyList<string> GetLanguages(string queryJson)
    {
        // A missing Query or Select gives null, which getProperty passes through; only malformed
        // JSON throws here.
        JsonObject? select = getProperty(getProperty(JsonNode.Parse(queryJson) as JsonObject, "Query") as JsonObject, "Select") as JsonObject;
        // languages must be a JSON string; a number, an array or a missing value gives an empty
        // list.
        return getProperty(select, "languages") is JsonValue value && value.TryGetValue<string>(out string? languages)
            ? ParseLanguages(languages)
            : [];
    }

    /// <summary>Builds the query a search tool sends. Language, index and maxCount always come from the arguments.</summary>
    public static string BuildSelect(string from, IEnumerable<string> features, IEnumerable<QueryCondition>? conditions, string language, int index, int maxCount)
    {
        if (string.IsNullOrWhiteSpace(from))
        {
            throw new ArgumentException("A feature to select items from is required, e.g. Product.");
        }

        // The emptiness check above runs first, so a blank From gets the clearer message.
        CheckLength(from, nameof(from));
        // Null feature and condition lists are treated as empty.
        List<string> featureList = (features ?? []).ToList();
        // The count is taken before blank and duplicate names are dropped, so 201 entries fail
        // even if they repeat.
        if (featureList.Count > MaxFeatures)
        {
            throw new ArgumentException($"At most {MaxFeatures} features can be requested at once.");
        }

        foreach (string feature in featureList)
        {
            CheckLength(feature, "features");
        }

        List<QueryCondition> conditionList = (conditions ?? []).ToList();
        if (conditionList.Count > MaxConditions)
        {
            throw new ArgumentException($"At most {MaxConditions} conditions are allowed.");
        }

        foreach (QueryCondition condition in conditionList)
        {
            CheckLength(condition.Feature, "where.feature");
            CheckLength(condition.Value, "where.value");
        }

        // Points the parameters at the checked lists, so the loops below read the same items that
        // were checked.
        features = featureList;
        conditions = conditionList;

        // The language argument may hold several comma-separated codes, up to
        // MaxLanguagesPerQuery.
        IReadOnlyList<string> languages = ParseLanguages(language);
        if (languages.Count == 0)
        {
            throw new ArgumentException("A language is required, e.g. EN.");
        }

        JsonArray jsonFeatures = [];
        // Blank names are dropped, and for duplicates that differ only in case the first spelling
        // is kept.
        foreach (string feature in features.Where(f => !string.IsNullOrWhiteSpace(f)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            jsonFeatures.Add(new JsonObject { ["id"] = feature.Trim() });
        }

        // When no usable name remains, a single feature with id "*" is requested.
        if (jsonFeatures.Count == 0)
        {
            jsonFeatures.Add(new JsonObject { ["id"] = "*" });
        }

        // A negative index is raised to 0, while maxCount is written as given and is not capped
        // here, unlike in EnsureReadOnlySelect.
        JsonObject select = new()
        {
            ["languages"] = string.Join(",", languages),
            ["index"] = Math.Max(0, index),
            ["maxCount"] = maxCount,
            ["options"] = DefaultOptions,
            ["Features"] = jsonFeatures
        };

        JsonObject query = new()
        {
            ["Select"] = select,
            ["From"] = new JsonObject { ["id"] = from.Trim() }
        };

        // Each condition becomes {"Clause": {...}} in a flat Clauses array, a shape getClauses can
        // find.
        JsonArray whereClauses = [];
        foreach (QueryCondition condition in conditions)
        {
            whereClauses.Add(new JsonObject { ["Clause"] = createClause(condition) });
        }

        // Where is left out entirely when there are no conditions.
        if (whereClauses.Count > 0)
        {
            query["Where"] = new JsonObject { ["Clauses"] = whereClauses };
        }

        return new JsonObject { ["Query"] = query }.ToJsonString();
    }

    /// <summary>
    /// Ensures a query is a well-formed read-only select and returns it as a JSON
    /// string. Any query part but the select parts is rejected – Query, Insert,
    /// Update and Delete are refused outright.
    /// </summary>
    public static string EnsureReadOnlySelect(string queryJson, int maxCount, string defaultLanguage)
    {
        // The length is checked before parsing, so oversized text is never parsed.
        CheckLength(queryJson, "query", MaxQueryCharacters);
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(queryJson);
        }
        catch (System.Text.Json.JsonException ex)
        {
            // A parse error becomes an ArgumentException, the same type as every other rejection
            // here.
            throw new ArgumentException("The query is not valid JSON: " + ex.Message);
        }

        // The root must be an object whose only property is Query, in any casing: {"query":{...}}
        // passes, {"Query":{},"x":1} fails.
        if (root is not JsonObject rootObject || rootObject.Count != 1 || getProperty(rootObject, "Query") is not JsonObject inner)
        {
            throw new ArgumentException("The query must be exactly { \"Query\": { \"Select\": ..., \"From\": ... } }.");
        }

        // Reports the first part in document order that is not allowed.
        string? unexpected = inner.Select(p => p.Key).FirstOrDefault(k => !allowedQueryParts.Contains(k));
        if (unexpected is not null)
        {
            throw new ArgumentException($"'{unexpected}' is not supported. Only select queries with Select, From, Where, Having and Order are allowed.");
        }

        // The direct keys were checked above, so this mostly finds nested ones, e.g. a Delete key
        // inside Where.
        string? forbidden = findForbiddenKey(inner);
        if (forbidden is not null)
        {
            throw new ArgumentException($"Only select queries are allowed. The query contains '{forbidden}'.");
        }

        // Work on a clone so the caller's JSON is never modified.
        JsonObject query = (JsonObject)inner.DeepClone();
        // Select is required; a missing From is not rejected here.
        JsonObject select = getProperty(query, "Select") as JsonObject
            ?? throw new ArgumentException("The query must contain a 'Select' part.");

        // Cap a missing or oversized maxCount instead of rejecting the query.
        string maxCountKey = select.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, "maxCount", StringComparison.OrdinalIgnoreCase)) ?? "maxCount";
        // The key's existing casing is reused, so no second maxCount property appears. With a cap
        // of 200, "500", 0, -3 or a missing value become 200, while "50" stays as the string "50".
        if (!tryGetInt(select[maxCountKey], out int originalMax) || originalMax <= 0 || originalMax > maxCount)
        {
            select[maxCountKey] = maxCount;
        }

        // Same key handling for languages: a missing, non-string or blank value is replaced by
        // defaultLanguage.
        string languagesKey = select.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, "languages", StringComparison.OrdinalIgnoreCase)) ?? "languages";
        if (select[languagesKey] is not JsonValue languageValue || !languageValue.TryGetValue<string>(out string? language) || string.IsNullOrWhiteSpace(language))
        {
            select[languagesKey] = defaultLanguage;
        }

        // Wraps the clone under a root key spelled "Query", whatever casing the input used.
        return new JsonObject { ["Query"] = query }.ToJsonString();
    }

    /// <summary>
    /// Depth-first search that returns the first forbidden key in document order, or null; plain
    /// values and null end the descent.
    /// </summary>
    private static string? findForbiddenKey(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (KeyValuePair<string, JsonNode?> pair in obj)
                {
                    if (forbiddenKeys.Contains(pair.Key))
                    {
                        return pair.Key;
                    }

                    string? inside = findForbiddenKey(pair.Value);
                    if (inside is not null)
                    {
                        return inside;
                    }
                }
                break;
            case JsonArray arr:
                foreach (JsonNode? item in arr)
                {
                    string? inside = findForbiddenKey(item);
                    if (inside is not null)
                    {
                        return inside;
                    }
                }
                break;
        }

        return null;
    }

    /// <summary>The feature (From.id) an existing query reads from, or null.</summary>
    public static string? GetFrom(string queryJson)
    {
        // Same lookup chain as GetLanguages, but through From.
        JsonObject? from = getProperty(getProperty(JsonNode.Parse(queryJson) as JsonObject, "Query") as JsonObject, "From") as JsonObject;
        // From.id must be a non-blank string and is returned trimmed.
        return getProperty(from, "id") is JsonValue value && value.TryGetValue<string>(out string? id) && !string.IsNullOrWhiteSpace(id)
            ? id.Trim()
            : null;
    }

    /// <summary>The pseudo feature that addresses the selected items themselves.</summary>
    public const string BaseValueFeature = "Value";

    /// <summary>
    /// Whether a query constrains the selected items themselves (Where id "Value").
    /// </summary>
    public static bool HasBaseValueClause(string queryJson)
        => getBaseValueClauses(JsonNode.Parse(queryJson) as JsonObject).Any();

    /// <summary>
    /// Replaces the id of every clause on the base value ("Value") with
    /// <paramref name="dataType"/>; returns the query unchanged when it is not a JSON object.
    /// </summary>
    public static string ReplaceBaseValueClauses(string queryJson, string dataType)
    {
        // Malformed JSON throws; a root that is not an object yields no clauses and the input
        // string is returned as it was.
        JsonObject? root = JsonNode.Parse(queryJson) as JsonObject;
        // Matches are collected first, so all of them are found before any id is changed.
        foreach (JsonObject clause in getBaseValueClauses(root).ToList())
        {
            // First cannot fail, because getBaseValueClauses only keeps clauses that have an id
            // key; the existing casing of that key is reused.
            string idKey = clause.Select(p => p.Key).First(k => string.Equals(k, "id", StringComparison.OrdinalIgnoreCase));
            clause[idKey] = dataType;
        }

        // Reserializes the whole document, so whitespace and formatting of the input are not kept.
        return root?.ToJsonString() ?? queryJson;
    }

    /// <summary>
    /// The id is trimmed and compared without regard to case, so " value " counts as a base-value
    /// clause.
    /// </summary>
    private static IEnumerable<JsonObject> getBaseValueClauses(JsonObject? root)
        => getClauses(getProperty(getProperty(root, "Query") as JsonObject, "Where"))
            .Where(clause =>
                getProperty(clause, "id") is JsonValue value && value.TryGetValue<string>(out string? id)
                    && string.Equals(id?.Trim(), BaseValueFeature, StringComparison.OrdinalIgnoreCase));

    /// <summary>Every { "Clause": { ... } } object below a where node, in either nesting shape.</summary>
    private static IEnumerable<JsonObject> getClauses(JsonNode? node)
    {
        // Every array element is searched, so arrays nested inside arrays are also covered.
        if (node is JsonArray array)
        {
            foreach (JsonObject clause in array.SelectMany(getClauses))
            {
                yield return clause;
            }

            yield break;
        }

        if (node is not JsonObject obj)
        {
            yield break;
        }

        foreach (KeyValuePair<string, JsonNode?> pair in obj)
        {
            // A Clause key holding an object is yielded and not searched further; any other
            // property is searched recursively, so clauses inside arrays and inside nested objects
            // are all found.
            if (string.Equals(pair.Key, "Clause", StringComparison.OrdinalIgnoreCase) && pair.Value is JsonObject clause)
            {
                yield return clause;
            }
            else
            {
                foreach (JsonObject inside in getClauses(pair.Value))
                {
                    yield return inside;
                }
            }
        }
    }

    /// <summary>The index the query starts at (0-based); 0 when unset.</summary>
    public static int GetIndex(string queryJson)
    {
        // Same lookup chain as GetLanguages.
        JsonObject? select = getProperty(getProperty(JsonNode.Parse(queryJson) as JsonObject, "Query") as JsonObject, "Select") as JsonObject;
        string? key = select?.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, "index", StringComparison.OrdinalIgnoreCase));
        // A missing, zero, negative or non-numeric index gives 0, while "5" as a string gives 5.
        return key is not null && tryGetInt(select![key], out int index) && index > 0 ? index : 0;
    }

    private static JsonObject createClause(QueryCondition condition)
    {
        // Every condition must name a feature; the value alone may be empty.
        if (string.IsNullOrWhiteSpace(condition.Feature))
        {
            throw new ArgumentException("Each condition must name a feature.");
        }

        // Catches any value outside the dictionary, such as a number cast to QueryOperator.
        if (!operatorTexts.TryGetValue(condition.Operator, out string? op))
        {
            throw new ArgumentException($"Operator '{condition.Operator}' is not supported. Use one of: {string.Join(", ", AllowedOperators)}.");
        }

        // A null Value is sent as an empty string; Value is not trimmed, unlike Feature.
        return new JsonObject
        {
            ["id"] = condition.Feature.Trim(),
            ["operator"] = op,
            ["value"] = condition.Value ?? ""
        };
    }

    /// <summary>
    /// Linear, case-insensitive search that returns the first matching property; a null object
    /// gives null, so lookups can be chained without checks.
    /// </summary>
    private static JsonNode? getProperty(JsonObject? obj, string name)
    {
        if (obj is null)
        {
            return null;
        }

        foreach (KeyValuePair<string, JsonNode?> pair in obj)
        {
            if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                return pair.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts a JSON integer or a string holding one; a fractional number, a value outside the int
    /// range or other text returns false with value 0.
    /// </summary>
    private static bool tryGetInt(JsonNode? node, out int value)
    {
        value = 0;
        if (node is not JsonValue v)
        {
            return false;
        }

        if (v.TryGetValue<int>(out value))
        {
            return true;
        }

        return v.TryGetValue<string>(out string? s) && int.TryParse(s, out value);
    }
}
