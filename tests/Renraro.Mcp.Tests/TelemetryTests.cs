/*
 * Checks the opt-in telemetry by starting servers with the OpenTelemetry environment variables
 * switched on. In HTTP mode, traces and metrics have to reach either the console or an OTLP
 * endpoint. Over stdio, standard output has to carry only JSON-RPC messages.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;

namespace Renraro.Mcp.Tests;

/// <summary>The opt-in telemetry: console and OTLP in HTTP mode, and nothing on standard output over stdio.</summary>
public class TelemetryTests
{
    /// <summary>
    /// The export interval and batch delay are in milliseconds. They are kept short so exports
    /// happen within each test's wait.
    /// </summary>
    private static readonly Dictionary<string, string> enabled = new()
    {
        ["RENRARO_OTEL_ENABLED"] = "true",
        ["RENRARO_OTEL_CONSOLE_ENABLED"] = "true",
        ["OTEL_METRIC_EXPORT_INTERVAL"] = "300",
        ["OTEL_BSP_SCHEDULE_DELAY"] = "200",
    };

    [Fact]
    public async Task Writes_traces_and_metrics_to_the_console_in_http_mode()
    {
        await using var api = await Service.StandInAsync();
        await using var server = await Service.HttpServerAsync(api, enabled);
        using var http = new HttpClient();
        // Any request to /mcp, even an unauthenticated one, has to produce a trace and a
        // request-duration metric.
        await http.PostAsync(server.BaseUrl + "/mcp", new StringContent("{}", null, "application/json"));
        Assert.True(await server.LoggedAsync("Activity.DisplayName:", "/mcp"));
        Assert.True(await server.LoggedAsync("Metric Name: http.server.request.duration"));
    }

    [Fact]
    public async Task Sends_traces_metrics_and_logs_to_the_otlp_endpoint()
    {
        var port = Launch.FreePort();
        // A bare HttpListener acts as the collector. It answers 200 to everything and records the
        // request paths, which OTLP over HTTP uses to tell traces, metrics and logs apart.
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var paths = new HashSet<string>();
        // The loop runs until the listener is disposed at the end of the test; paths is locked
        // because the test thread reads it too.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                lock (paths) paths.Add(context.Request.Url!.AbsolutePath);
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        });

        await using var api = await Service.StandInAsync();
        await using var server = await Service.HttpServerAsync(api, new Dictionary<string, string>(enabled)
        {
            ["RENRARO_OTEL_CONSOLE_ENABLED"] = "false",
            ["OTEL_EXPORTER_OTLP_ENDPOINT"] = $"http://127.0.0.1:{port}",
        });
        using var http = new HttpClient();
        await http.PostAsync(server.BaseUrl + "/mcp", new StringContent("{}", null, "application/json"));
        // Polls for up to ten seconds, 100 tries of 100 ms, until three distinct paths have
        // arrived.
        for (var attempt = 0; attempt < 100 && paths.Count < 3; attempt++)
        {
            await Task.Delay(100);
        }

        lock (paths)
        {
            // Passes when the received paths include all three, even if others arrived as well.
            Assert.Superset(new HashSet<string> { "/v1/traces", "/v1/metrics", "/v1/logs" }, paths);
        }
    }

    [Fact]
    public async Task Writes_only_protocol_messages_to_standard_output_over_stdio()
    {
        // Starts the built server directly with the stdio switch, so its raw standard output can
        // be read line by line.
        var start = new ProcessStartInfo("dotnet", ["Renraro.Mcp.dll", "--stdio", "--Renraro:BaseUrl=http://127.0.0.1:9"])
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The telemetry variables, console export included, go into the child's environment.
        foreach (var (name, value) in enabled)
        {
            start.Environment[name] = value;
        }

        using var process = Process.Start(start)!;
        var output = new List<string>();
        process.OutputDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) lock (output) output.Add(e.Data); };
        process.BeginOutputReadLine();
        // Standard error is drained so the process cannot stall on a full pipe, but its lines are
        // not kept.
        process.BeginErrorReadLine();
        // Only initialize and tools/call carry ids, and the initialized notification gets no
        // answer, so exactly two lines are expected on standard output.
        await process.StandardInput.WriteLineAsync("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"test","version":"1"}}}""");
        await process.StandardInput.WriteLineAsync("""{"jsonrpc":"2.0","method":"notifications/initialized"}""");
        await process.StandardInput.WriteLineAsync("""{"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"renraro_get_import_format","arguments":{}}}""");
        await process.StandardInput.FlushAsync();
        // Long enough for several metric exports and a trace batch.
        await Task.Delay(1500);
        process.Kill();
        await process.WaitForExitAsync();

        lock (output)
        {
            Assert.Equal(2, output.Count);
            // Every line has to parse as JSON with jsonrpc 2.0, so any console exporter text on
            // standard output fails the test.
            Assert.All(output, line => Assert.Equal("2.0", JsonDocument.Parse(line).RootElement.GetProperty("jsonrpc").GetString()));
        }
    }
}
