using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;
using Renraro.Mcp.RenraroApi;
using Renraro.Mcp.Tools;

namespace Renraro.Mcp.Web;

/// <summary>
/// Browser access to the files the assistant hands out a link to. The bearer token the API
/// Service expects travels in a cookie that only this server can read, so the browser signs
/// in to the Renraro sign-in once, with a PKCE the MCP client never learns, and the file is
/// fetched from the API Service with that token.
///
/// Pictures can be asked for at a size, in the web format, so a page of images is not sent
/// by the megabyte.
/// </summary>
public static class BrowserFileEndpoints
{
    public const string LoginPath = "/auth/login";
    public const string CallbackPath = "/auth/callback";

    public static void MapRenraroFiles(this IEndpointRouteBuilder endpoints)
    {
        // An id that is not a GUID never matches this route.
        endpoints.MapGet("/files/{id:guid}/{fileName}", getFileAsync);
        endpoints.MapGet(LoginPath, startLoginAsync);
        endpoints.MapGet(CallbackPath, completeLoginAsync);
    }

    /// <summary>Only parts of this server's own address, so nobody is sent elsewhere by the sign-in.</summary>
    public static bool IsValidReturnUrl(string? returnUrl) =>
        !string.IsNullOrEmpty(returnUrl)
        && returnUrl.StartsWith("/files/", StringComparison.Ordinal)
        && !returnUrl.Contains("//", StringComparison.Ordinal)
        && !returnUrl.Contains('\\');

    /// <summary>The path of a file, or of its picture at the size the caller's preview uses.</summary>
    public static string GetMediaPath(Guid id, string fileName, string? size)
    {
        // A size that does not parse falls back to the whole file rather than failing.
        if (size is not null && GalleryImageSize.TryParseParameter(size, out var galleryImageSize))
        {
            return RenraroImages.GetMediaPath(id, fileName) + "?size=" + galleryImageSize.ToParameter() + "&format=web";
        }

        return RenraroFiles.GetFilePath(id, fileName);
    }

    /// <summary>
    /// The paths to try asking Renraro, in order: with a size, only the picture at that size;
    /// otherwise the file first and then its picture.
    /// </summary>
    public static IReadOnlyList<string> GetMediaPaths(Guid id, string fileName, string? size)
    {
        if (size is not null && GalleryImageSize.TryParseParameter(size, out var galleryImageSize))
        {
            return [RenraroImages.GetMediaPath(id, fileName) + "?size=" + galleryImageSize.ToParameter() + "&format=web"];
        }

        return [RenraroFiles.GetFilePath(id, fileName), RenraroImages.GetMediaPath(id, fileName)];
    }

    /// <summary>
    /// Why Renraro refused the request, for the log: the message of its answer when there is
    /// one, otherwise the start of the answer itself.
    /// </summary>
    internal static async Task<string> ReadErrorDetailAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        string body;
        try
        {
            body = await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (HttpRequestException)
        {
            return "";
        }

        // Kept short for the log. Cut JSON then fails to parse, and the raw start is returned
        // instead.
        if (body.Length > 2000)
        {
            body = body[..2000];
        }

        return RenraroApiException.ExtractMessage(body);
    }

    private static async Task getFileAsync(HttpContext context, Guid id, string fileName,
        BrowserSessionCookies cookies, RenraroOAuthClient oauth, IHttpClientFactory httpClientFactory, TimeProvider timeProvider,
        ILoggerFactory loggerFactory, RenraroTokenValidator validator)
    {
        // A refresh writes a new session cookie. Headers must still be unsent at that point, which
        // holds because nothing has been written yet.
        var session = await ensureFreshSessionAsync(context, cookies, oauth, timeProvider);
        if (session is null)
        {
            redirectToLogin(context);
            return;
        }

        var logger = loggerFactory.CreateLogger(typeof(BrowserFileEndpoints));

        // A token the API Service no longer accepts sends the browser to sign in again.
        bool valid;
        try
        {
            valid = await validator.IsValidAsync(session.AccessToken, context.RequestAborted);
        }
        catch (RenraroUnavailableException ex)
        {
            logger.LogWarning(ex, "The session of a file request could not be checked with the Renraro API Service");
            await writeText(context, StatusCodes.Status502BadGateway, "Renraro is not available right now. Try again later.");
            return;
        }

        if (!valid)
        {
            cookies.DeleteSession(context.Response);
            redirectToLogin(context);
            return;
        }

        var client = httpClientFactory.CreateClient(CredentialsTokenProvider.HttpClientName);
        HttpResponseMessage? response = null;
        try
        {
            foreach (var path in GetMediaPaths(id, fileName, context.Request.Query["size"]))
            {
                // Only the last answer is kept. Earlier ones are disposed before the next path is
                // tried.
                response?.Dispose();
                using var request = new HttpRequestMessage(HttpMethod.Get, path);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
                // Headers only, so the body streams through below without being buffered whole.
                response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted);

                // A 401 means signing in again and a 404 is the answer for the file; any other
                // refusal is logged and the next path is tried.
                if (response.IsSuccessStatusCode || response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.NotFound)
                {
                    break;
                }

                logger.LogWarning("Renraro returned {Status} for {Path}: {Detail}",
                    (int)response.StatusCode, path, await ReadErrorDetailAsync(response, context.RequestAborted));
            }
        }
        catch (Exception ex) when (ex is HttpRequestException
            || (ex is TaskCanceledException && !context.RequestAborted.IsCancellationRequested))
        {
            response?.Dispose();
            logger.LogWarning(ex, "File {Id} could not be fetched from the Renraro API Service", id);
            await writeText(context, StatusCodes.Status502BadGateway, "Renraro is not available right now. Try again later.");
            return;
        }

        // The last refused answer, not null, reaches the checks below when every path failed.
        if (response is null)
        {
            await writeText(context, StatusCodes.Status502BadGateway, "Renraro could not return the file.");
            return;
        }

        using (response)
        {
            // The token passed the validator but the file request was refused, so the session is
            // dropped.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                cookies.DeleteSession(context.Response);
                redirectToLogin(context);
                return;
            }

            if (!response.IsSuccessStatusCode)
            {
                await writeText(context,
                    response.StatusCode == HttpStatusCode.NotFound
                        ? StatusCodes.Status404NotFound
                        : StatusCodes.Status502BadGateway,
                    response.StatusCode == HttpStatusCode.NotFound
                        ? "The file was not found in Renraro."
                        : "Renraro could not return the file (Renraro answered " + (int)response.StatusCode + "). The reason is in the log of the MCP server.");
                return;
            }

            var (contentType, inline, policy) = RenraroFiles.GetResponseType(response.Content.Headers.ContentType?.MediaType);
            context.Response.StatusCode = StatusCodes.Status200OK;
            context.Response.ContentType = contentType;
            // Copied only when known. Otherwise the body goes out without a length.
            if (response.Content.Headers.ContentLength is { } length)
            {
                context.Response.ContentLength = length;
            }

            // FileNameStar writes the extended filename* form, so names outside ASCII survive.
            context.Response.Headers.ContentDisposition = new ContentDispositionHeaderValue(inline ? "inline" : "attachment")
                { FileNameStar = RenraroFiles.GetLinkFileName(fileName) }.ToString();
            if (policy is not null)
            {
                context.Response.Headers.ContentSecurityPolicy = policy;
            }

            // Kept only by this person's browser, rather than a shared cache in the middle.
            context.Response.Headers.CacheControl = "private, max-age=300";
            // Keeps the browser to the content type set above.
            context.Response.Headers.XContentTypeOptions = "nosniff";

            await response.Content.CopyToAsync(context.Response.Body, context.RequestAborted);
        }
    }

    // ---------------- the sign-in ----------------

    private static async Task startLoginAsync(HttpContext context, BrowserSessionCookies cookies, RenraroOAuthClient oauth,
        IOptions<RenraroOptions> options)
    {
        var returnUrl = context.Request.Query["returnUrl"];
        if (!IsValidReturnUrl(returnUrl))
        {
            await writeText(context, StatusCodes.Status400BadRequest, "Open the file link again.");
            return;
        }

        var serverBaseUrl = RenraroPublicUrls.GetServerBaseUrl(options.Value, context);
        // Stored in the login cookie, because the token exchange must send exactly this value
        // again.
        var redirectUri = serverBaseUrl + CallbackPath;
        var clientId = await oauth.GetClientIdAsync(context, redirectUri, context.RequestAborted);

        // 32 random bytes become 43 base64url characters, which fits the length PKCE allows for a
        // verifier.
        var login = new BrowserLoginState
        {
            State = randomValue(),
            CodeVerifier = randomValue(),
            ClientId = clientId,
            RedirectUri = redirectUri,
            ReturnUrl = returnUrl!,
        };
        cookies.WriteLogin(context.Response, login);

        var authorizationServer = RenraroPublicUrls.GetAuthorizationServerUrl(options.Value, context);
        context.Response.Redirect(BuildAuthorizeUrl(authorizationServer, login));
    }

    public static string BuildAuthorizeUrl(string authorizationServer, BrowserLoginState login)
    {
        var query = new Dictionary<string, string>
        {
            ["response_type"] = "code",
            ["client_id"] = login.ClientId,
            ["redirect_uri"] = login.RedirectUri,
            ["state"] = login.State,
            ["code_challenge"] = CreateCodeChallenge(login.CodeVerifier),
            ["code_challenge_method"] = "S256",
        };
        // Only the values need escaping; the keys are fixed.
        return authorizationServer + "/oauth/authorize?" + string.Join("&",
            query.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));
    }

    private static async Task completeLoginAsync(HttpContext context, BrowserSessionCookies cookies, RenraroOAuthClient oauth,
        IOptions<RenraroOptions> options, TimeProvider timeProvider)
    {
        var login = cookies.ReadLogin(context.Request);
        // Deleted before any check, so each started sign-in can be completed at most once, even
        // when it fails.
        cookies.DeleteLogin(context.Response);

        var query = context.Request.Query;
        // The state must match this browser's login cookie. A callback for a sign-in started in
        // another browser finds no match.
        if (login is null || !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(login.State), Encoding.UTF8.GetBytes(query["state"].ToString())))
        {
            await writeText(context, StatusCodes.Status400BadRequest, "The sign-in has expired or was started in another browser. Open the file link again.");
            return;
        }

        // Reached only after the state matched; the login cookie is already gone.
        if (query.ContainsKey("error"))
        {
            await writeText(context, StatusCodes.Status403Forbidden, "The sign-in was cancelled.");
            return;
        }

        // A missing code is sent as empty. The token endpoint refuses it, and that shows as the
        // 400 below.
        var tokens = await oauth.ExchangeCodeAsync(context, login.ClientId, query["code"].ToString(),
            login.RedirectUri, login.CodeVerifier, context.RequestAborted);
        if (tokens is null)
        {
            await writeText(context, StatusCodes.Status400BadRequest, "The sign-in could not be completed. Open the file link again.");
            return;
        }

        var now = timeProvider.GetUtcNow();
        cookies.WriteSession(context.Response, new BrowserSessionData
        {
            AccessToken = tokens.AccessToken,
            AccessTokenExpires = now.AddSeconds(tokens.ExpiresIn),
            RefreshToken = tokens.RefreshToken,
            ClientId = login.ClientId,
            SessionExpires = now + options.Value.BrowserSessionLifetime,
        });
        // The return URL is a path of this app, so it goes under the path base the app is hosted at.
        context.Response.Redirect(context.Request.PathBase + login.ReturnUrl);
    }

    /// <summary>The browser's sign-in, refreshed when the access token runs out; <c>null</c> when there is none.</summary>
    private static async Task<BrowserSessionData?> ensureFreshSessionAsync(HttpContext context, BrowserSessionCookies cookies,
        RenraroOAuthClient oauth, TimeProvider timeProvider)
    {
        var session = cookies.ReadSession(context.Request);
        if (session is null)
        {
            return null;
        }

        // A token expiring at 10:00 is refreshed from 09:59 on.
        if (timeProvider.GetUtcNow() < session.AccessTokenExpires - refreshMargin)
        {
            return session;
        }

        if (string.IsNullOrEmpty(session.RefreshToken))
        {
            return null;
        }

        var fresh = await oauth.RefreshAsync(context, session.ClientId, session.RefreshToken, context.RequestAborted);
        if (fresh is null)
        {
            cookies.DeleteSession(context.Response);
            return null;
        }

        session.AccessToken = fresh.AccessToken;
        session.AccessTokenExpires = timeProvider.GetUtcNow().AddSeconds(fresh.ExpiresIn);
        // When the refresh answer has no new refresh token, this becomes null and the next expiry
        // sends the browser to sign in.
        session.RefreshToken = fresh.RefreshToken;
        // The cookie max-age is worked out again from SessionExpires, so the cookie still ends at
        // the same moment.
        cookies.WriteSession(context.Response, session);
        return session;
    }

    private static void redirectToLogin(HttpContext context)
    {
        // The query is kept, so a requested picture size survives the sign-in.
        var returnUrl = context.Request.Path + context.Request.QueryString;
        context.Response.Redirect($"{context.Request.PathBase}{LoginPath}?returnUrl={Uri.EscapeDataString(returnUrl)}");
    }

    // Asked again a little before it runs out, not when somebody's request is already in flight.
    private static readonly TimeSpan refreshMargin = TimeSpan.FromMinutes(1);

    // ---------------- PKCE ----------------

    public static string CreateCodeChallenge(string codeVerifier) =>
        Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));

    private static string randomValue() => Base64UrlEncode(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// base64url without padding, as the code challenge and the random values need.
    /// </summary>
    private static string Base64UrlEncode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static async Task writeText(HttpContext context, int statusCode, string message)
    {
        // Status and type are set before the body, because they cannot change once writing starts.
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = "text/plain; charset=utf-8";
        await context.Response.WriteAsync(message);
    }
}
