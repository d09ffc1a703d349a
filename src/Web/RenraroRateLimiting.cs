/*
 * Registers three named rate-limiting policies for MCP calls, browser requests and sign-in
 * attempts. MCP requests are partitioned by a hash of the bearer token, or by client IP without
 * one; the other two policies always use the client IP. Each partition's per-minute limit is read
 * from RenraroOptions.RateLimit on the request's services, and createPartition turns it into a
 * token bucket or no limiter at all. Rejected requests get a 429, a Retry-After header, a warning
 * in the audit log category and a short text body.
 */
using System.Security.Cryptography;
using System.Text;
using System.Threading.RateLimiting;
using Renraro.Mcp.RenraroApi;
using Renraro.Mcp.Tools;

namespace Renraro.Mcp.Web;

public static class RenraroRateLimiting
{
  public const string McpPolicy = "renraro-mcp";
  public const string BrowserPolicy = "renraro-browser";
  public const string SignInPolicy = "renraro-sign-in";

  // The token buckets refill in 10 steps per minute, so a client that waits between requests
  // does not hit the configured per-minute rate although its average stays below the limit.
  private const int RefillsPerMinute = 10;

  public static IServiceCollection AddRenraroRateLimiting(this IServiceCollection services)
  {
    return services.AddRateLimiter(options =>
    {
      options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
      options.OnRejected = async (context, cancellationToken) =>
      {
        // Without lease metadata the fallback of 6 seconds equals one replenishment period (60 /
        // RefillsPerMinute). A reported 2.3 s rounds up to 3.
        var retryAfterSeconds = context.Lease.TryGetMetadata(MetadataName.RetryAfter, out var retryAfter)
          ? (int)Math.Ceiling(retryAfter.TotalSeconds)
          : 6;
        // Math.Max keeps the header at least 1, so a sub-second or zero wait never yields
        // "Retry-After: 0".
        context.HttpContext.Response.Headers.RetryAfter = Math.Max(1, retryAfterSeconds).ToString();
        context.HttpContext.RequestServices.GetRequiredService<ILoggerFactory>()
          .CreateLogger(ToolCallAudit.CategoryName)
          .LogWarning("Request rejected: rate limit reached for {Path} from {ClientIp}", context.HttpContext.Request.Path, context.HttpContext.Connection.RemoteIpAddress);
        await context.HttpContext.Response.WriteAsync("Too many requests. Wait a moment and try again.", cancellationToken);
      };

      // MCP requests are limited per bearer token; without a bearer token the client's
      // IP address is the key.
      options.AddPolicy(McpPolicy, context =>
        createPartition(
          GetMcpPartitionKey(context),
          limits(context),
          l => l.McpRequestsPerMinute));

      options.AddPolicy(BrowserPolicy, context =>
        createPartition(
          GetClientPartitionKey(context),
          limits(context),
          l => l.BrowserRequestsPerMinute));

      options.AddPolicy(SignInPolicy, context =>
        createPartition(
          GetClientPartitionKey(context),
          limits(context),
          l => l.SignInAttemptsPerMinute));
    });
  }

  public static string GetMcpPartitionKey(HttpContext context)
  {
    var bearerToken = RequestTokenProvider.GetBearerToken(context.Request.Headers.Authorization.ToString());
    // The partition key uses the first 16 bytes of the token's SHA-256 as 32 hex characters. The
    // same token always lands in the same bucket, and the raw token is never stored as a key.
    return bearerToken == null
      ? GetClientPartitionKey(context)
      : "token:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(bearerToken)), 0, 16);
  }

  public static string GetClientPartitionKey(HttpContext context)
  {
    // Requests without a remote address all share the single "ip:unknown" bucket.
    return "ip:" + (context.Connection.RemoteIpAddress?.ToString() ?? "unknown");
  }

  private static RateLimitOptions limits(HttpContext context)
  {
    // Options are resolved from the request's service provider each time a partition is requested.
    return context.RequestServices.GetRequiredService<Microsoft.Extensions.Options.IOptions<RenraroOptions>>().Value.RateLimit;
  }

  // Over-limit requests are rejected, so the client sees a clear 429 response.
  private static RateLimitPartition<string> createPartition(string key, RateLimitOptions options, Func<RateLimitOptions, int> getPerMinute)
  {
    var perMinute = getPerMinute(options);
    // Disabling rate limiting, or a limit of zero or less, gives the partition no limiter.
    if (!options.Enabled || perMinute <= 0)
    {
      return RateLimitPartition.GetNoLimiter(key);
    }

    // Example with 60 per minute: the bucket holds 60 tokens and regains 6 every 6 seconds. With 5
    // per minute, 5 / 10 is 0, so Math.Max refills 1 token every 6 seconds, which sustains 10 per
    // minute. QueueLimit 0 rejects at once instead of waiting for tokens.
    return RateLimitPartition.GetTokenBucketLimiter(key, _ => new TokenBucketRateLimiterOptions
    {
      TokenLimit = perMinute,
      TokensPerPeriod = Math.Max(1, perMinute / RefillsPerMinute),
      ReplenishmentPeriod = TimeSpan.FromSeconds(60 / (double)RefillsPerMinute),
      QueueLimit = 0,
      AutoReplenishment = true
    });
  }
}
