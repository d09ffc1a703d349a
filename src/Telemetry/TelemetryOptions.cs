namespace Renraro.Mcp.Telemetry;

/// <summary>
/// OpenTelemetry settings. Everything is optional and
/// opt-in: without the master switch the service stays standalone — no SDK
/// initialization, no observer pipeline, no network access.
/// </summary>
public sealed class TelemetryOptions
{
    // master switch and destinations: environment variable wins over the config section
    public const string EnabledVariable = "RENRARO_OTEL_ENABLED";
    public const string ConsoleEnabledVariable = "RENRARO_OTEL_CONSOLE_ENABLED";

    // standard OpenTelemetry variables, so that every OTLP backend is configurable without .NET knowledge
    public const string OtlpEndpointVariable = "OTEL_EXPORTER_OTLP_ENDPOINT";
    public const string OtlpHeadersVariable = "OTEL_EXPORTER_OTLP_HEADERS";

    public bool Enabled { get; init; }
    public bool ConsoleEnabled { get; init; }

    // OTLP(HTTP) base endpoint without a trailing slash, e.g. http://collector.example:4318 — without it nothing is exported at all
    public string? OtlpEndpoint { get; init; }

    // OTLP(HTTP) headers key=value,key=value e.g. for an API token
    public string? OtlpHeaders { get; init; }

    // a missing or blank environment variable falls back to the configuration; tests inject a function instead of touching the process environment
    public static TelemetryOptions Load(
        IConfiguration configuration,
        Func<string?, string?>? getEnvironmentVariable = null)
    {
        // Without an injected function, the real process environment is read.
        getEnvironmentVariable ??= Environment.GetEnvironmentVariable;

        string? configurationValue(string variable, string key)
        {
            var value = getEnvironmentVariable(variable);
            // An environment variable that is set but blank counts as unset, so the configuration
            // value applies.
            if (string.IsNullOrWhiteSpace(value)) value = configuration[key];
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        return new TelemetryOptions
        {
            Enabled = bool.TryParse(configurationValue(EnabledVariable, "OpenTelemetry:Enabled"), out var enabled) && enabled,
            ConsoleEnabled = bool.TryParse(configurationValue(ConsoleEnabledVariable, "OpenTelemetry:Console:Enabled"), out var console)
                             && console,
            OtlpEndpoint = configurationValue(OtlpEndpointVariable, "OpenTelemetry:Otlp:Endpoint")?.TrimEnd('/'),
            OtlpHeaders = configurationValue(OtlpHeadersVariable, "OpenTelemetry:Otlp:Headers")
        };
    }

    // "key=value,key=value" as the OTel spec defines it, Base64 `=` stays in the value
    public static IDictionary<string, string> ParseHeaders(string? headers)
    {
        var result = new Dictionary<string, string>();
        foreach (var pair in (headers ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the first '=' splits, so "auth=abc==" yields value "abc==". Pairs without '='
            // or with a blank key are skipped, and for duplicate keys the last one wins.
            var parts = pair.Split('=', 2);
            if (parts.Length == 2 && parts[0].Trim().Length > 0)
                result[parts[0].Trim()] = parts[1].Trim();
        }

        return result;
    }
}
