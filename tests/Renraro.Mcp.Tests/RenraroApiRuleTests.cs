/*
 * Tests the rules in the Renraro API layer by calling them directly, without any server. They
 * cover query checking and building, result compaction, the periodic version check, the
 * invalid-token limiter, and the parsing of bearer headers, token claims and web-client links.
 * TestClock replaces the system time, so tests that depend on intervals move time forward by hand
 * instead of waiting.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Renraro.Mcp.RenraroApi;

namespace Renraro.Mcp.Tests;

/// <summary>A clock the test moves.</summary>
public sealed class TestClock : TimeProvider
{
    /// <summary>
    /// Starts at a fixed instant and only moves when a test sets Now, so interval checks give the
    /// same result on every run.
    /// </summary>
    public DateTimeOffset Now { get; set; } = new(2026, 12, 15, 10, 0, 0, TimeSpan.Zero);

    public override DateTimeOffset GetUtcNow() => Now;
}

public class RenraroApiRuleTests
{
    [Fact]
    public void A_query_is_only_let_through_as_a_read_only_select()
    {
        // Three inputs are refused: a top-level property next to Query, an Update clause nested
        // under Where, and a query with no Select at all.
        Assert.Throws<ArgumentException>(() => RenraroQuery.EnsureReadOnlySelect("""{"Query":{"Select":{}},"Extra":1}""", 200, "EN"));
        Assert.Throws<ArgumentException>(() => RenraroQuery.EnsureReadOnlySelect("""{"Query":{"Select":{},"Where":{"Clauses":[{"Clause":{"Update":{}}}]}}}""", 200, "EN"));
        Assert.Throws<ArgumentException>(() => RenraroQuery.EnsureReadOnlySelect("""{"Query":{"From":{"id":"Product"}}}""", 200, "EN"));

        // MAXCOUNT keeps its spelling and its value 50, which is under the cap of 200, and no
        // lower-case maxCount is added beside it. The blank languages value is replaced by the
        // language passed in.
        var kept = JsonNode.Parse(RenraroQuery.EnsureReadOnlySelect("""{"Query":{"Select":{"MAXCOUNT":"50","languages":" "}}}""", 200, "DEU"))!["Query"]!["Select"]!;
        Assert.Equal("50", (string?)kept["MAXCOUNT"]);
        Assert.Null(kept["maxCount"]);
        Assert.Equal("DEU", (string?)kept["languages"]);
        // 500 is over the cap, 0 is not a usable count and a string is not a number, so each is
        // replaced with the cap of 200.
        foreach (var tooMany in new[] { "500", "0", "\"abc\"" })
        {
            var capped = JsonNode.Parse(RenraroQuery.EnsureReadOnlySelect("{\"Query\":{\"Select\":{\"maxCount\":" + tooMany + "}}}", 200, "EN"))!;
            Assert.Equal(200, (int?)capped["Query"]!["Select"]!["maxCount"]);
        }
    }

    [Fact]
    public void A_built_select_checks_its_limits_and_selects_all_without_features()
    {
        // Each of these is refused: 201 features, six languages, a language list of only blanks
        // and commas, and a condition with a blank feature.
        Assert.Throws<ArgumentException>(() => RenraroQuery.BuildSelect("Product", Enumerable.Repeat("A", 201), null, "EN", 0, 25));
        Assert.Throws<ArgumentException>(() => RenraroQuery.BuildSelect("Product", [], null, "A,B,C,D,E,F", 0, 25));
        Assert.Throws<ArgumentException>(() => RenraroQuery.BuildSelect("Product", [], null, " , ", 0, 25));
        Assert.Throws<ArgumentException>(() => RenraroQuery.BuildSelect("Product", [], [new QueryCondition { Feature = " ", Value = "x" }], "EN", 0, 25));

        // Blank feature names are dropped, and with none left the select asks for all features
        // with *. The languages en,EN collapse to a single upper-case EN, and the negative index
        // -4 becomes 0.
        var select = JsonNode.Parse(RenraroQuery.BuildSelect("Product", [" ", ""], null, "en,EN", -4, 25))!["Query"]!["Select"]!;
        Assert.Equal("*", (string?)select["Features"]![0]!["id"]);
        Assert.Equal("EN", (string?)select["languages"]);
        Assert.Equal(0, (int?)select["index"]);
    }

    [Fact]
    public void Only_value_clauses_under_where_get_the_data_type()
    {
        // The id value, written in lower case, is matched only on clauses under Where. The Name
        // clause whose value is Value, and the Having clause with id Value, are left alone.
        var query = """{"Query":{"Where":{"Clauses":[{"Clause":{"id":"value","operator":"=","value":"1"}},{"Clause":{"id":"Name","operator":"=","value":"Value"}}]},"Having":{"Clause":{"id":"Value"}}}}""";
        Assert.True(RenraroQuery.HasBaseValueClause(query));
        var replaced = JsonNode.Parse(RenraroQuery.ReplaceBaseValueClauses(query, "Article"))!["Query"]!;
        Assert.Equal("Article", (string?)replaced["Where"]!["Clauses"]![0]!["Clause"]!["id"]);
        Assert.Equal("Name", (string?)replaced["Where"]!["Clauses"]![1]!["Clause"]!["id"]);
        Assert.Equal("Value", (string?)replaced["Having"]!["Clause"]!["id"]);
    }

    [Fact]
    public void A_result_is_compacted_by_language_file_and_repeated_value()
    {
        // Compact reshapes the raw result in several ways. Keys become lower camel case, the
        // string totalCount becomes a number, and the index comes from the argument. A zero
        // parentId is dropped. Values are keyed by feature name with the language left out, and
        // repeated features become arrays. A value carrying file data becomes an object of id,
        // fileName and fileSize without the zero width, while the same GUID alone stays a plain
        // string. Null values are dropped.
        var result = JsonNode.Parse(QueryResultCompactor.Compact("""
            {"data":{"totalCount":"7","Errors":[{"feature":"X"}],"Items":[{"id":3,"parentId":0,"Values":[
              {"featureName":"Name","language":"EN","value":"Drill"},
              {"featureName":"Tag","value":"a"},{"featureName":"Tag","value":"b"},{"featureName":"Tag","value":"c"},
              {"featureName":"Photo","value":"a89be491-8e74-47ab-a9ee-aceafba1b16e","string":"p.jpg","fileSize":12,"width":0},
              {"featureName":"Code","value":"a89be491-8e74-47ab-a9ee-aceafba1b16e"},
              {"featureName":"Empty","value":null}]}]}}
            """, 5))!;
        Assert.Equal(7, (int?)result["totalCount"]);
        Assert.Equal(5, (int?)result["index"]);
        Assert.NotNull(result["errors"]);
        var item = result["items"]![0]!;
        Assert.Equal(3, (int?)item["id"]);
        Assert.Null(item["parentId"]);
        var values = item["values"]!;
        Assert.Equal("Drill", (string?)values["Name"]);
        Assert.Equal(["a", "b", "c"], values["Tag"]!.AsArray().Select(v => (string?)v));
        Assert.Equal("""{"id":"a89be491-8e74-47ab-a9ee-aceafba1b16e","fileName":"p.jpg","fileSize":12}""", values["Photo"]!.ToJsonString());
        Assert.Equal("a89be491-8e74-47ab-a9ee-aceafba1b16e", (string?)values["Code"]);
        Assert.Null(values["Empty"]);

        // A root that is not an object throws instead of giving an empty result. RemoveValueIds
        // drops ID and ParentId from each value and keeps the other keys.
        Assert.Throws<System.Text.Json.JsonException>(() => QueryResultCompactor.Compact("[]", 0));
        Assert.Equal("""{"values":[{"value":"Red","x":1}]}""", QueryResultCompactor.RemoveValueIds("""{"values":[{"ID":5,"value":"Red","ParentId":1,"x":1}]}"""));
    }

    [Fact]
    public async Task The_version_is_read_once_per_interval_and_an_old_one_refused()
    {
        // Both casings of the version key are read, and a missing build is filled with 0, so 6.0
        // becomes 6.0.0. A value that is not a version, or text that is not JSON, gives null.
        Assert.Equal(new Version(6, 0, 0), RenraroVersionCheck.ParseVersion("""{"version":"6.0"}"""));
        Assert.Null(RenraroVersionCheck.ParseVersion("""{"Version":"six"}"""));
        Assert.Null(RenraroVersionCheck.ParseVersion("not json"));

        var clock = new TestClock();
        var check = new RenraroVersionCheck(clock, NullLogger<RenraroVersionCheck>.Instance);
        var reads = 0;
        var version = "6.1";
        // Counts its calls and returns whatever version the variable holds at that moment, so the
        // test can swap the version between checks.
        Task<string> read(CancellationToken _) { reads++; return Task.FromResult($$"""{"Version":"{{version}}"}"""); }
        await check.EnsureSupportedAsync(read, default);
        version = "5.9";
        // Within the interval the earlier result is reused, so 5.9 is never read and the count
        // stays at 1.
        await check.EnsureSupportedAsync(read, default);
        Assert.Equal(1, reads);
        // Moving the clock by exactly one interval makes the next check read again and find 5.9
        // too old.
        clock.Now += RenraroVersionCheck.CheckInterval;
        var refused = await Assert.ThrowsAsync<RenraroVersionNotSupportedException>(() => check.EnsureSupportedAsync(read, default));
        Assert.Equal(new Version(5, 9, 0), refused.Version);
        // A refusal is cached too: this second one throws without another read, leaving the count
        // at 2.
        await Assert.ThrowsAsync<RenraroVersionNotSupportedException>(() => check.EnsureSupportedAsync(read, default));
        Assert.Equal(2, reads);
    }

    [Fact]
    public void Invalid_tokens_block_a_client_for_one_window()
    {
        var clock = new TestClock();
        // The limiter keeps reading the same options object, so changing its limit further down
        // takes effect without building a new limiter.
        var options = new RenraroOptions { RateLimit = { InvalidTokensPerMinute = 2 } };
        var limiter = new FailedTokenLimiter(clock, Options.Create(options));
        // With a limit of 2, one failure leaves client a unblocked. A second failure 59 seconds
        // later blocks it, since both fall within one minute, while client b is unaffected.
        limiter.RecordFailure("a");
        Assert.False(limiter.IsBlocked("a"));
        clock.Now += TimeSpan.FromSeconds(59);
        limiter.RecordFailure("a");
        Assert.True(limiter.IsBlocked("a"));
        Assert.False(limiter.IsBlocked("b"));
        // One minute after the first failure the block ends. A single new failure then does not
        // block again, so the failures of the earlier window no longer count.
        clock.Now += TimeSpan.FromSeconds(1);
        Assert.False(limiter.IsBlocked("a"));
        limiter.RecordFailure("a");
        Assert.False(limiter.IsBlocked("a"));

        // A limit of 0 turns blocking off: a further failure still leaves client a unblocked.
        options.RateLimit.InvalidTokensPerMinute = 0;
        limiter.RecordFailure("a");
        Assert.False(limiter.IsBlocked("a"));
    }

    [Fact]
    public void Tokens_and_links_are_read_as_written()
    {
        // The scheme is matched regardless of case. Another scheme gives null, and so does an
        // empty token after the scheme.
        Assert.Equal("abc", RequestTokenProvider.GetBearerToken("bearer abc"));
        Assert.Null(RequestTokenProvider.GetBearerToken("Basic abc"));
        Assert.Null(RequestTokenProvider.GetBearerToken("Bearer "));

        // {"alg":"none"} . {"sub":"anna"} without padding
        Assert.Equal("anna", RenraroTokenClaims.GetUserId("eyJhbGciOiJub25lIn0.eyJzdWIiOiJhbm5hIn0.x"));
        // A token counts as a JWT only when its third part is not empty; the same header and
        // payload with an empty last part is not one.
        Assert.True(RenraroTokenClaims.IsJwt("eyJhbGciOiJub25lIn0.eyJzdWIiOiJhbm5hIn0.x"));
        Assert.False(RenraroTokenClaims.IsJwt("eyJhbGciOiJub25lIn0.eyJzdWIiOiJhbm5hIn0."));
        // A token without dots gives null instead of throwing.
        Assert.Null(RenraroTokenClaims.GetUserId("opaque-token"));

        // The base URL is trimmed of trailing space and slash, and the item key is escaped, so A/1
        // becomes A%2F1 in the fragment. A base URL with a query string, or a missing data type,
        // gives null.
        Assert.Equal("https://web.example.com/#/editor/Product/Article/A%2F1", RenraroWebClientLinks.ForItem("https://web.example.com/ ", "Product", "Article", "A/1"));
        Assert.Null(RenraroWebClientLinks.ForItem("https://web.example.com/?x=1", "Product", "Article", "A"));
        Assert.Null(RenraroWebClientLinks.ForItem("https://web.example.com", "Product", null, "A"));
    }
}
