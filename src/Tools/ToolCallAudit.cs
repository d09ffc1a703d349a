using Microsoft.Extensions.Options;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Renraro.Mcp.RenraroApi;

namespace Renraro.Mcp.Tools;

/// <summary>
/// Accountability: each tool call logs who did what, with which argument
/// names and how it ended. Argument values are not logged, as they may contain personal data.
/// </summary>
public static class ToolCallAudit
{
    public const string CategoryName = "Renraro.Mcp.Audit";

    public static McpRequestHandler<CallToolRequestParams, CallToolResult>
        Filter(McpRequestHandler<CallToolRequestParams, CallToolResult> next) =>
        async (context, cancellationToken) =>
        {
            var services = context.Services!;
            var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger(CategoryName);
            // Stdio calls carry no authenticated identity, so the configured user name, or a
            // placeholder, is logged instead.
            var user = context.User?.Identity?.Name ?? StdioUser(services);

            return await AuditAsync(
                () => next(context, cancellationToken),
                logger,
                user,
                context.Params?.Name ?? "",
                context.Params?.Arguments?.Keys ?? Enumerable.Empty<string>());
        };

    /// <summary>
    /// The audit core, independent of the MCP pipeline. Logs exactly once per call, with the
    /// outcome: success, error result, cancellation or thrown failure.
    /// </summary>
    public static async ValueTask<CallToolResult> AuditAsync(
        Func<ValueTask<CallToolResult>> call,
        ILogger logger,
        string user,
        string tool,
        IEnumerable<string> argumentNames)
    {
        // Names are sorted ordinally so the same argument set logs identically whatever order the
        // client sent it in. Values never reach the log.
        var arguments = string.Join(",", argumentNames.Order(StringComparer.Ordinal));
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        // This stays "error" for any exception not caught below. Such exceptions propagate
        // unchanged.
        var outcome = "error";
        try
        {
            var result = await call();
            // IsError is nullable, and only an explicit true counts as a tool error.
            outcome = result.IsError == true ? "tool_error" : "ok";
            return result;
        }
        catch (OperationCanceledException)
        {
            outcome = "cancelled";
            throw;
        }
        catch (McpException)
        {
            // SDK errors that were not mapped are already benign; their message is set
            outcome = "tool_error";
            throw;
        }
        finally
        {
            // This runs in finally, so every call yields exactly one entry, even when an exception
            // is rethrown.
            logger.LogInformation(
                "MCP tool call {Tool} by {User}: {Outcome} in {ElapsedMs:0} ms, arguments [{Arguments}]",
                tool,
                user,
                outcome,
                System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                arguments);
        }
    }

    private static string StdioUser(IServiceProvider services)
    {
        var configured = services.GetService<IOptions<RenraroOptions>>()?.Value;
        return string.IsNullOrWhiteSpace(configured?.Username) ? "(configured token)" : configured!.Username!;
    }
}
