using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;
using Serilog;
using Serilog.Sinks.OpenTelemetry;

namespace Renraro.Mcp.Telemetry;

/// <summary>
/// Wiring of the OpenTelemetry SDK: the MCP SDK's own traces and metrics,
/// process runtime, outgoing HTTP calls to the Renraro API and, in HTTP mode, the ASP.NET
/// pipeline (traces + http.server.* metrics). Nothing is set up unless telemetry is enabled.
/// </summary>
public static class RenraroTelemetry
{
    public const string ServiceName = "Renraro.MCP";

    // source and meter name of the MCP SDK's own instrumentation
    public const string McpSdkSource = "Experimental.ModelContextProtocol";

    public static void AddRenraroTelemetry(
        this IServiceCollection services,
        TelemetryOptions options,
        string serviceVersion,
        bool httpMode)
    {
        if (!options.Enabled) return; // no SDK initialization at all without the opt-in

        // the console exporter only makes sense in HTTP mode; over stdio it
        // would write into the JSON-RPC stream
        var useConsole = options.ConsoleEnabled && httpMode;

        services.AddOpenTelemetry()
            .ConfigureResource(resource => resource.AddService(ServiceName, serviceVersion: serviceVersion))
            .WithTracing(tracing =>
            {
                // the MCP SDK's spans and client spans of outgoing HTTP calls
                tracing.AddSource(McpSdkSource)
                    .AddHttpClientInstrumentation();

                // Health probes are filtered from traces only. The ASP.NET Core metrics below
                // still include them.
                if (httpMode)
                    tracing.AddAspNetCoreInstrumentation(o =>
                        o.Filter = context => !context.Request.Path.StartsWithSegments("/health"));

                if (useConsole)
                    tracing.AddConsoleExporter();

                // Without an endpoint no OTLP exporter is added. Unless the console is enabled,
                // data is then collected but not exported.
                if (options.OtlpEndpoint is not null)
                    tracing.AddOtlpExporter(otlp => configureOtlp(otlp, options, "traces"));
            })
            .WithMetrics(metrics =>
            {
                metrics.AddMeter(McpSdkSource)
                    .AddHttpClientInstrumentation()
                    .AddRuntimeInstrumentation();

                if (httpMode)
                    metrics.AddAspNetCoreInstrumentation();

                if (useConsole) metrics.AddConsoleExporter();

                if (options.OtlpEndpoint is not null)
                    metrics.AddOtlpExporter(otlp => configureOtlp(otlp, options, "metrics"));
            });
    }

    public static LoggerConfiguration WriteToOpenTelemetry(
        this LoggerConfiguration logger,
        TelemetryOptions options,
        string serviceVersion)
    {
        // Logs go out only over OTLP, never to the console exporter, and only when both the switch
        // and the endpoint are set.
        if (!options.Enabled || options.OtlpEndpoint is null) return logger;

        return logger.WriteTo.OpenTelemetry(o =>
        {
            // The endpoint has no trailing slash, so appending "/v1/logs" gives exactly one slash.
            o.Endpoint = options.OtlpEndpoint + "/v1/logs";
            o.Protocol = OtlpProtocol.HttpProtobuf;
            // The Serilog sink wants parsed headers, while the OTLP exporter below takes the raw
            // string.
            o.Headers = TelemetryOptions.ParseHeaders(options.OtlpHeaders);
            o.ResourceAttributes = new Dictionary<string, object>
            {
                ["service.name"] = ServiceName, ["service.version"] = serviceVersion
            };
        });
    }

    private static void configureOtlp(OpenTelemetry.Exporter.OtlpExporterOptions otlp, TelemetryOptions options, string signal)
    {
        // A programmatically set Endpoint is used as is, so the per-signal path has to be appended
        // here.
        otlp.Endpoint = new Uri(options.OtlpEndpoint + "/v1/" + signal);
        otlp.Protocol = OpenTelemetry.Exporter.OtlpExportProtocol.HttpProtobuf; // OTLP/HTTP
        if (options.OtlpHeaders is not null) otlp.Headers = options.OtlpHeaders; // OTLP/HTTP spec: comma-separated key=value
    }
}
