using System.Text.Json;

namespace Renraro.Mcp.RenraroApi;

/// <summary>Thrown when the connected Renraro API Service does not support the MCP server.</summary>
/// <param name="version">The detected Renraro version, or <see langword="null"/> when it could not be determined.</param>
/// <param name="message">The message.</param>
public class RenraroVersionNotSupportedException(Version? version, string message)
    : RenraroApiException(System.Net.HttpStatusCode.NotImplemented, message)
{
    /// <summary>Gets the detected Renraro version.</summary>
    public Version? Version { get; } = version;
}

/// <summary>
/// Checks that the connected Renraro API Service is new enough for the MCP server,
/// remembers the detected version and remembers when to check again.
/// </summary>
public sealed class RenraroVersionCheck(TimeProvider timeProvider, ILogger<RenraroVersionCheck> logger)
{
    /// <summary>The relative path of the endpoint that reports the Renraro version.</summary>
    public const string VersionPath = "get-version";

    /// <summary>The oldest Renraro version supported by the MCP server.</summary>
    public static readonly Version MinimumVersion = new(6, 0, 0);

    /// <summary>How long a detected version is remembered.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(30);

    /// <summary>
    /// _version and _checkAgainAt are only read or written together under _lock, so the pair stays
    /// consistent.
    /// </summary>
    private Version? _version;
    private DateTimeOffset _checkAgainAt;
    private readonly object _lock = new();

    /// <summary>
    /// Verifies that the Renraro version read from the VERSION endpoint is supported, caching both the
    /// detected version and the result. Unsupported versions are re-checked once their cache expires,
    /// so the connection can recover after Renraro is updated.
    /// </summary>
    /// <param name="readVersionJson">The delegate that reads the response body of the VERSION endpoint.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    /// <exception cref="RenraroVersionNotSupportedException">The Renraro version is not supported or could not be determined.</exception>
    public async Task EnsureSupportedAsync(Func<CancellationToken, Task<string>> readVersionJson, CancellationToken cancellationToken)
    {
        Version? version;
        lock (_lock)
        {
            // A cached version is used only until _checkAgainAt; after that the endpoint is read
            // again.
            version = _version is not null && timeProvider.GetUtcNow() < _checkAgainAt ? _version : null;
        }

        // The read runs outside the lock, since a lock cannot be held across an await. Once the
        // cache expires, concurrent callers may each read the endpoint.
        if (version is null)
        {
            var json = await readVersionJson(cancellationToken);
            // An unreadable version is not cached, so every call reads the endpoint again until it
            // answers with a version.
            version = ParseVersion(json) ??
                throw new RenraroVersionNotSupportedException(null, $"Could not read the Renraro version from {VersionPath}. This MCP server requires Renraro {MinimumVersion} or later.");

            lock (_lock)
            {
                _version = version;
                // An unsupported version is cached as well, so calls fail for CheckInterval
                // without asking Renraro again.
                _checkAgainAt = timeProvider.GetUtcNow() + CheckInterval;
            }

            // Logged only when the version was freshly read, not on every cached call.
            if (version >= MinimumVersion)
            {
                logger.LogInformation("Renraro API Service version {Version}", version);
            }
            else
            {
                logger.LogError("Renraro API Service version {Version} is not supported: Renraro {MinimumVersion} or later is required", version, MinimumVersion);
            }
        }

        // Applies to cached and freshly read versions alike.
        if (version < MinimumVersion)
        {
            throw new RenraroVersionNotSupportedException(
                version,
                $"This MCP server requires Renraro {MinimumVersion} or later, but the Renraro API Service is version {version}. Upgrade Renraro to use the MCP server.");
        }
    }

    /// <summary>
    /// Reads the first string <c>Version</c> property of a VERSION endpoint response, in any letter case,
    /// and parses it, returning <see langword="null"/> when it is missing or invalid.
    /// </summary>
    /// <param name="json">The response body.</param>
    public static Version? ParseVersion(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // Malformed JSON gives null, the same as a missing version.
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (string.Equals(property.Name, "Version", StringComparison.OrdinalIgnoreCase) &&
                    property.Value.ValueKind == JsonValueKind.String)
                {
                    // An invalid first Version string gives null without looking at later
                    // properties.
                    if (!Version.TryParse(property.Value.GetString(), out var version))
                    {
                        return null;
                    }

                    // A two-part version such as "6.0" gets build 0. Without this it would compare
                    // below 6.0.0 and be rejected.
                    return version.Build < 0 ? new Version(version.Major, version.Minor, 0) : version;
                }
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }
}
