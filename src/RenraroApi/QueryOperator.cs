using System.Text.Json.Serialization;

namespace Renraro.Mcp.RenraroApi;

/// <summary>
/// Comparison operators for Renraro feature value filters.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<QueryOperator>))]
public enum QueryOperator
{
    /// <summary>Matches when the value is equal to the filter value.</summary>
    [JsonStringEnumMemberName("=")] Equal,
    /// <summary>Matches when the value is not equal to the filter value.</summary>
    [JsonStringEnumMemberName("!=")] NotEqual,
    /// <summary>Matches when the value is greater than the filter value.</summary>
    [JsonStringEnumMemberName(">")] GreaterThan,
    /// <summary>Matches when the value is greater than or equal to the filter value.</summary>
    [JsonStringEnumMemberName(">=")] GreaterThanOrEqual,
    /// <summary>Matches when the value is less than the filter value.</summary>
    [JsonStringEnumMemberName("<")] LessThan,
    /// <summary>Matches when the value is less than or equal to the filter value.</summary>
    [JsonStringEnumMemberName("<=")] LessThanOrEqual,
    /// <summary>Matches textual values with the SQL pattern match operator.</summary>
    [JsonStringEnumMemberName("LIKE")] Like,
    /// <summary>Matches textual values that do not match the SQL pattern.</summary>
    [JsonStringEnumMemberName("NOT LIKE")] NotLike,
}
