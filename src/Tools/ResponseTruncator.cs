using System.Text.Json;
using System.Text.Json.Nodes;

namespace Renraro.Mcp.Tools;

/// <summary>
/// Keeps tool responses within a size limit by dropping trailing elements of the largest array.
/// Long texts are cut only when not even the first element fits, so the AI always gets valid
/// JSON. It announces the cut in the result itself (truncated, nextIndex, note).
/// </summary>
public static class ResponseTruncator
{
    // reserve for the announcement fields (truncated, nextIndex, note), which are
    // added after sizing
    private const int MarkerReserve = 600;
    private const int MinimumTextLength = 200;

    public static string Truncate(string json, int maxCharacters)
    {
        // A non-positive limit turns truncation off. A response already within the limit is
        // returned unchanged.
        if (maxCharacters <= 0 || json.Length <= maxCharacters) return json;

        JsonObject? root = null;
        try
        {
            root = JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            // structured responses are JSON; if ours ever is not, we can only cut it textually
        }

        // Only top-level properties of an object root are looked at. The array whose serialized
        // form is longest is the one that gets shortened.
        var section = root?
            .Where(p => p.Value is JsonArray)
            .Select(p => (Key: p.Key, Array: (JsonArray)p.Value!, Length: p.Value!.ToJsonString().Length))
            .OrderByDescending(p => p.Length)
            .FirstOrDefault();

        // A root that is not an object, or has no array, gets a plain text cut. The result is then
        // longer than maxCharacters by the appended message.
        if (root is null || section?.Array is null)
            return json[..maxCharacters]
                + $"\n[Response cut after {maxCharacters} of {json.Length} characters. Request less data.]";

        var key = section.Value.Key;
        // The elements are cloned because a JsonNode can have only one parent. They are still
        // attached to the original array, so adding them to kept directly would throw.
        var elements = section.Value.Array.Select(e => e?.DeepClone()).ToList();

        root[key] = new JsonArray();
        // Everything except the chosen array is measured with the array empty. If that alone
        // exceeds the limit, the budget goes negative and nothing is kept.
        var budget = maxCharacters - root.ToJsonString().Length - MarkerReserve;

        var kept = new JsonArray();
        foreach (var element in elements)
        {
            // The +1 covers the separating comma. A null element serializes as "null", which is 4
            // characters.
            var size = (element?.ToJsonString().Length ?? 4) + 1;
            if (size > budget) break;
            budget -= size;
            kept.Add(element);
        }

        int? cutLength = null;
        if (kept.Count == 0 && elements.Count > 0)
        {
            // not even the first element fits (e.g. one item with many features): include it
            // with its long texts cut instead of handing back an empty list
            var first = elements[0];
            if (first is not null)
            {
                cutLength = findTextLength(first, budget);
                if (cutLength is not null) kept.Add(cutTexts(first, cutLength.Value));
            }
        }

        root[key] = kept;
        root["truncated"] = true;
        var hasIndex = root.TryGetPropertyValue("index", out var index)
            && index is JsonValue v
            && v.TryGetValue<int>(out var inputIndex);
        // nextIndex is set only when the root has an integer "index", elements were dropped and at
        // least one was kept. For example, index 20 with 5 kept gives nextIndex 25.
        var hasNextIndex = hasIndex && kept.Count < elements.Count;
        if (hasNextIndex && kept.Count > 0) root["nextIndex"] = index!.GetValue<int>() + kept.Count;
        root["note"] = createNote(key, kept.Count, elements.Count, cutLength, hasNextIndex && kept.Count > 0);
        return root.ToJsonString();
    }

    private static string createNote(string key, int kept, int total, int? textLength, bool hasNextIndex)
    {
        if (kept == 0)
            return $"The response was too large: not even the first of the {total} {key} could be included. "
                 + "Request fewer features, e.g. leave out long texts, or ask for them for one item at a time.";

        var note = textLength is not null
            ? $"The response was too large: the first of the {total} {key} is included, with texts longer than {textLength} characters cut "
              + "(each marked with [cut after ... characters]). The full text cannot be returned here; the user can open the item in Renraro."
            : $"The response was too large: only the first {kept} of {total} {key} are included.";
        if (hasNextIndex) note += " Fetch the rest with index = nextIndex, or request fewer features.";
        else if (kept < total) note += " Request fewer or narrower results.";
        return note;
    }

    /// <summary>Longest admissible per-text limit so that copy including cuts still fits the budget.</summary>
    private static int? findTextLength(JsonNode element, int budget)
    {
        var longest = longestText(element);
        // Texts of up to MinimumTextLength characters are never cut. If cutting to that length
        // still does not fit, the first element is left out entirely.
        if (longest <= MinimumTextLength) return null;
        if (cutTexts(element, MinimumTextLength).ToJsonString().Length + 1 > budget) return null;

        var low = MinimumTextLength;
        var high = longest - 1;
        // This binary search finds the largest limit in [200, longest-1] that still fits. Rounding
        // middle up avoids an endless loop when low is high - 1.
        while (low < high)
        {
            var middle = low + (high - low + 1) / 2;
            if (cutTexts(element, middle).ToJsonString().Length + 1 <= budget) low = middle;
            else high = middle - 1;
        }

        return low;
    }

    private static int longestText(JsonNode? node) => node switch
    {
        JsonObject o => o.Select(p => longestText(p.Value)).DefaultIfEmpty(0).Max(),
        JsonArray a => a.Select(longestText).DefaultIfEmpty(0).Max(),
        JsonValue v when v.TryGetValue<string>(out var s) => s.Length,
        _ => 0
    };

    private static JsonNode? cutTexts(JsonNode? node, int maxLength) => node switch
    {
        JsonObject o => new JsonObject(o.Select(p => new KeyValuePair<string, JsonNode?>(p.Key, cutTexts(p.Value, maxLength)))),
        JsonArray a => new JsonArray(a.Select(item => cutTexts(item, maxLength)).ToArray()),
        JsonValue v when v.TryGetValue<string>(out var s) && s.Length > maxLength
            => JsonValue.Create(CutText(s, maxLength)),
        _ => node?.DeepClone()
    };

    public static string CutText(string text, int maxLength)
    {
        var cutAfter = maxLength;
        // This avoids splitting a surrogate pair, so the kept text may be one character shorter
        // than maxLength, and the marker reports the actual length.
        if (cutAfter > 0 && char.IsHighSurrogate(text[cutAfter - 1])) cutAfter--;
        return $"{text[..cutAfter]} …[cut after {cutAfter} of {text.Length} characters]";
    }
}
