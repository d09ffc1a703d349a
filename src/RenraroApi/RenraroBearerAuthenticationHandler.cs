namespace Renraro.Mcp.RenraroApi;

using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Renraro.Mcp.Tools;
using System.Security.Claims;
using System.Text.Encodings.Web;

/// <summary>
/// Lets MCP clients call the backend directly with a standard Bearer header.
/// The token is validated against Renraro before the request is accepted.
/// </summary>
public class RenraroBearerAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    /// <summary>The scheme name registered in <see cref="Program"/>.</summary>
    public const string SchemeName = "RenraroBearer";
    private readonly RenraroTokenValidator _validator;
    private readonly FailedTokenLimiter _failedTokens;

    /// <summary>Creates the handler. Dependencies are injected by the authentication pipeline.</summary>
    public RenraroBearerAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        RenraroTokenValidator validator,
        FailedTokenLimiter failedTokens)
        : base(options, logger, encoder)
    {
        _validator = validator;
        _failedTokens = failedTokens;
    }

    /// <summary>Authenticates one request from its Authorization header.</summary>
    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        string? authorization = Request.Headers.Authorization.ToString();
        string? token = RequestTokenProvider.GetBearerToken(authorization);
        // Without a bearer token the handler gives no result, so other schemes or anonymous
        // endpoints can decide. No failure is counted.
        if (token is null)
        {
            return AuthenticateResult.NoResult();
        }

        // Clients are keyed by remote IP. Every connection without an address shares the "unknown"
        // key, so those clients count and get blocked together.
        string clientIp = Context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        ILogger audit = Context.RequestServices.GetRequiredService<ILoggerFactory>()
            .CreateLogger(ToolCallAudit.CategoryName);
        // The block is checked before validation, so a blocked client causes no call to the
        // Renraro validator.
        if (_failedTokens.IsBlocked(clientIp))
        {
            audit.LogWarning("MCP request rejected: too many invalid tokens from {ClientIp}", clientIp);
            return AuthenticateResult.Fail("Too many invalid tokens. Try again in a minute.");
        }

        bool valid = await _validator.IsValidAsync(token, Context.RequestAborted);
        if (!valid)
        {
            // Only invalid tokens are counted. A later valid token leaves the counter as it is.
            _failedTokens.RecordFailure(clientIp);
            audit.LogWarning("MCP request rejected: invalid or expired Renraro token from {ClientIp}", clientIp);
            return AuthenticateResult.Fail("The Renraro token is invalid or expired.");
        }

        // This claim marks the token as checked. The name claim is added only when a user id can
        // be read from the token.
        List<Claim> claims = [new Claim("renraro_token", "validated")];
        string? userId = RenraroTokenClaims.GetUserId(token);
        if (!string.IsNullOrEmpty(userId))
        {
            // ClaimTypes.Name is the claim type behind Identity.Name.
            claims.Add(new Claim(ClaimTypes.Name, userId));
        }

        ClaimsIdentity identity = new(claims, SchemeName);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }
}
