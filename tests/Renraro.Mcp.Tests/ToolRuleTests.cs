/*
 * Calls the server's helpers directly, without a running server: response truncation, image id and
 * size rules, gallery sizes, error mapping and call auditing. ListLogger records only formatted
 * messages, so the audit test can read back the outcome word and the argument list of each call,
 * in call order.
 */
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using Renraro.Mcp.RenraroApi;
using Renraro.Mcp.Tools;

namespace Renraro.Mcp.Tests;

/// <summary>A logger that keeps what it is given.</summary>
public sealed class ListLogger : ILogger
{
    /// <summary>
    /// A plain list, which is enough here because the audit calls run one after another.
    /// </summary>
    public List<string> Lines { get; } = [];

    /// <summary>
    /// Scopes are not supported; null means nothing needs disposing.
    /// </summary>
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    /// <summary>
    /// Only the formatted message is kept; the level and event id are dropped, and the exception is
    /// seen only through the formatter.
    /// </summary>
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
        Lines.Add(formatter(state, exception));
}

public class ToolRuleTests
{
    [Fact]
    public void A_long_response_keeps_valid_json_within_the_limit()
    {
        // Forty items of about 60 characters each cannot fit 1500 characters, so some must be
        // dropped; nextIndex is index plus kept, e.g. 10 + 12 = 22 when 12 items survive.
        var items = new JsonArray([.. Enumerable.Range(0, 40).Select(i => new JsonObject { ["n"] = i, ["text"] = new string('x', 50) })]);
        var cut = JsonNode.Parse(ResponseTruncator.Truncate(new JsonObject { ["index"] = 10, ["items"] = items }.ToJsonString(), 1500))!;
        var kept = cut["items"]!.AsArray().Count;
        Assert.InRange(kept, 1, 39);
        Assert.Equal(10 + kept, (int?)cut["nextIndex"]);
        Assert.True((bool?)cut["truncated"]);

        // One item too long for the limit comes back with its long texts cut.
        var single = JsonNode.Parse(ResponseTruncator.Truncate(new JsonObject { ["items"] = new JsonArray(new JsonObject { ["text"] = new string('y', 3000) }) }.ToJsonString(), 1500))!;
        // A lone item cannot be dropped, so its long text is shortened instead, and no nextIndex
        // is given because nothing is left over.
        Assert.Contains("[cut after", (string?)single["items"]![0]!["text"]);
        Assert.Null(single["nextIndex"]);

        // Text that is not JSON is cut to the limit and ends with a hint to ask for less.
        Assert.EndsWith("Request less data.]", ResponseTruncator.Truncate(new string('z', 300), 100));
        // The trailing lone high surrogate is not kept, so the note reads 2 of 3 characters
        // although the limit is 3.
        Assert.Equal("ab …[cut after 2 of 3 characters]", ResponseTruncator.CutText("ab\uD83D", 3));
    }

    [Fact]
    public void Image_ids_sizes_names_and_types_are_checked()
    {
        // Braces and trailing space are accepted around the id, but Guid.Empty is rejected.
        Assert.Equal(Guid.Parse(SignedInServer.Photo), RenraroImages.ParseId("{" + SignedInServer.Photo + "} "));
        Assert.Throws<ArgumentException>(() => RenraroImages.ParseId(Guid.Empty.ToString()));
        // 0 gives the default 768, 10 is raised to 64 and 5000 is lowered to 1568.
        Assert.Equal((768, 64, 1568), (RenraroImages.ClampSize(0), RenraroImages.ClampSize(10), RenraroImages.ClampSize(5000)));
        // A name with path or query characters is replaced by image.jpg, while a space is
        // percent-encoded.
        Assert.Equal($"image/{SignedInServer.Photo}/image.jpg", RenraroImages.GetMediaPath(Guid.Parse(SignedInServer.Photo), "../x?.jpg"));
        Assert.Equal($"image/{SignedInServer.Photo}/a%20b.jpg", RenraroImages.GetMediaPath(Guid.Parse(SignedInServer.Photo), "a b.jpg"));
        // The leading bytes decide the type over the declared one; PDF bytes give null even when
        // declared as image/png with a parameter.
        Assert.Equal("image/png", RenraroImages.GetMimeType([0x89, 0x50, 0x4E, 0x47, 0, 0, 0, 0], "application/pdf"));
        Assert.Null(RenraroImages.GetMimeType("%PDF"u8.ToArray(), "image/png; x=y"));

        // An upper-case X separator is refused; "5000 x 10" is accepted with spaces and clamped to
        // 1024 by 64.
        Assert.False(GalleryImageSize.TryParseParameter("400X400", out _));
        Assert.True(GalleryImageSize.TryParseParameter("5000 x 10", out var size));
        Assert.Equal(new GalleryImageSize(1024, 64), size);
        // Zero and null fall back to 400 by 400, and a tile without a caption is summarized as
        // "(unknown)".
        Assert.Equal(new GalleryImageSize(400, 400), GalleryImageSize.Create(0, null));
        Assert.Contains("- (unknown): bad id", GalleryImageSize.Summarize([new GalleryTile { Error = "bad id" }]));
    }

    [Fact]
    public void Failures_become_tool_errors_with_a_code()
    {
        // Passes "HINT" as the hint and yields null when ToolErrors.From maps nothing.
        string? from(Exception e, CancellationToken token = default) => ToolErrors.From(e, token, "HINT")?.Message;
        // For 401 the server's detail is not passed on.
        Assert.Equal("ACCESS_DENIED: The Renraro sign-in has expired or is no longer valid. Tell the user; do not retry.", from(new RenraroApiException(HttpStatusCode.Unauthorized, "secret detail")));
        // The detail is trimmed and the hint appended after it.
        Assert.Equal("NOT_FOUND: gone HINT", from(new RenraroApiException(HttpStatusCode.NotFound, " gone ")));
        Assert.StartsWith("RENRARO_UNAVAILABLE: Renraro is busy.", from(new RenraroApiException(HttpStatusCode.TooManyRequests, "")));
        Assert.StartsWith("RENRARO_UNAVAILABLE: Renraro could not handle the request (502)", from(new RenraroApiException(HttpStatusCode.BadGateway, "x")));
        Assert.Equal("INVALID_REQUEST: Renraro rejected the request (409). Correct the arguments and try again.", from(new RenraroApiException(HttpStatusCode.Conflict, "")));
        // A 900-character detail is cut to 500 characters, so the message is the code prefix plus
        // 500 plus the "..." and the closing advice.
        Assert.Equal(500 + "INVALID_REQUEST: ".Length + "... Correct the arguments and try again.".Length, from(new RenraroApiException(HttpStatusCode.BadRequest, new string('m', 900)))!.Length);
        Assert.StartsWith("NOT_SUPPORTED:", from(new RenraroVersionNotSupportedException(null, "old")));
        Assert.StartsWith("UNEXPECTED_RESPONSE:", from(new System.Text.Json.JsonException()));
        // A TaskCanceledException with an uncancelled token counts as a timeout; with a cancelled
        // token it maps to null, as do unknown exceptions.
        Assert.StartsWith("RENRARO_UNAVAILABLE: The Renraro API Service did not respond in time.", from(new TaskCanceledException()));
        Assert.Null(from(new TaskCanceledException(), new CancellationToken(canceled: true)));
        Assert.Null(from(new InvalidOperationException()));
    }

    [Fact]
    public async Task Each_call_is_audited_once_with_its_outcome()
    {
        var logger = new ListLogger();
        var ok = new CallToolResult { Content = [] };
        // The argument names "b","a" are logged sorted, as the last assertion shows.
        await ToolCallAudit.AuditAsync(() => ValueTask.FromResult(ok), logger, "anna", "t", ["b", "a"]);
        await ToolCallAudit.AuditAsync(() => ValueTask.FromResult(new CallToolResult { Content = [], IsError = true }), logger, "anna", "t", []);
        // Each exception is rethrown, yet still logged: OperationCanceledException as cancelled,
        // McpException as tool_error and any other as error.
        await Assert.ThrowsAsync<OperationCanceledException>(async () => await ToolCallAudit.AuditAsync(() => throw new OperationCanceledException(), logger, "anna", "t", []));
        await Assert.ThrowsAsync<McpException>(async () => await ToolCallAudit.AuditAsync(() => throw new McpException("x"), logger, "anna", "t", []));
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await ToolCallAudit.AuditAsync(() => throw new InvalidOperationException(), logger, "anna", "t", []));
        // The outcome word is the text between the first ": " and the next space.
        Assert.Equal(["ok", "tool_error", "cancelled", "tool_error", "error"], logger.Lines.Select(l => l.Split(": ")[1].Split(' ')[0]));
        Assert.EndsWith("arguments [a,b]", logger.Lines[0]);
    }
}
