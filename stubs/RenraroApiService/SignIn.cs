// Part of the stand-in for the Renraro API Service (see Program.cs): a plain stand-in for the
// Renraro sign-in, an OAuth authorization server with client registration, a sign-in form for the
// users of the data file, the authorization code grant with PKCE (S256) and refresh tokens.
using System.Collections.Concurrent;
using System.Net;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace RenraroApiService;

public static class SignIn
{
    private record Client(string[] RedirectUris);

    private record Grant(string ClientId, string RedirectUri, string CodeChallenge, string User, DateTimeOffset Expires);

    public static void MapSignIn(this WebApplication app, Catalog catalog, Tokens tokens, TimeSpan tokenLifetime)
    {
        var clients = new ConcurrentDictionary<string, Client>();
        var codes = new ConcurrentDictionary<string, Grant>();
        var refreshTokens = new ConcurrentDictionary<string, (string ClientId, string User)>();
        var log = app.Logger;

        app.MapGet("/.well-known/oauth-authorization-server", (HttpRequest request) =>
        {
            var issuer = IssuerOf(request);
            return Results.Json(new
            {
                issuer,
                authorization_endpoint = issuer + "/oauth/authorize",
                token_endpoint = issuer + "/oauth/token",
                registration_endpoint = issuer + "/oauth/register",
                response_types_supported = new[] { "code" },
                grant_types_supported = new[] { "authorization_code", "refresh_token" },
                code_challenge_methods_supported = new[] { "S256" },
                token_endpoint_auth_methods_supported = new[] { "none" },
            });
        });

        app.MapPost("/oauth/register", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            var redirectUris = (body?["redirect_uris"] as JsonArray)?.Select(u => (string?)u).OfType<string>().ToArray() ?? [];
            if (redirectUris.Length == 0)
            {
                return Results.Json(new { error = "invalid_redirect_uri", error_description = "redirect_uris is required." }, statusCode: 400);
            }

            var clientId = random();
            clients[clientId] = new Client(redirectUris);
            return Results.Json(new { client_id = clientId, client_name = (string?)body?["client_name"], redirect_uris = redirectUris, token_endpoint_auth_method = "none" }, statusCode: 201);
        });

        app.MapGet("/oauth/authorize", (HttpRequest request) =>
            checkAuthorize(request.Query["client_id"], request.Query["redirect_uri"], request.Query["code_challenge"], request.Query["code_challenge_method"])
            ?? form(request.Query.ToDictionary(p => p.Key, p => p.Value.ToString()), null));

        app.MapPost("/oauth/authorize", async (HttpRequest request) =>
        {
            var fields = (await request.ReadFormAsync()).ToDictionary(p => p.Key, p => p.Value.ToString());
            string field(string name) => fields.GetValueOrDefault(name) ?? "";
            if (checkAuthorize(field("client_id"), field("redirect_uri"), field("code_challenge"), field("code_challenge_method")) is { } refused)
            {
                return refused;
            }

            var user = catalog.Users.FirstOrDefault(u => u.Name == field("username") && u.Password == field("password"));
            if (user is null)
            {
                return form(fields, "The user name or password is incorrect.");
            }

            var code = random();
            codes[code] = new Grant(field("client_id"), field("redirect_uri"), field("code_challenge"), user.Name, DateTimeOffset.UtcNow.AddMinutes(5));
            var separator = field("redirect_uri").Contains('?') ? "&" : "?";
            return Results.Redirect($"{field("redirect_uri")}{separator}code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(field("state"))}");
        });

        app.MapPost("/oauth/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string? user = null;
            switch ((string?)form["grant_type"])
            {
                case "authorization_code":
                    if (codes.TryRemove(form["code"].ToString(), out var grant) && grant.Expires > DateTimeOffset.UtcNow
                        && grant.ClientId == form["client_id"] && grant.RedirectUri == form["redirect_uri"]
                        && grant.CodeChallenge == challengeOf(form["code_verifier"].ToString()))
                    {
                        user = grant.User;
                    }

                    break;
                case "refresh_token":
                    if (refreshTokens.TryRemove(form["refresh_token"].ToString(), out var owner) && owner.ClientId == form["client_id"])
                    {
                        user = owner.User;
                    }

                    break;
                default:
                    return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
            }

            if (user is null)
            {
                return Results.Json(new { error = "invalid_grant", error_description = "The code or refresh token is invalid or expired." }, statusCode: 400);
            }

            var refreshToken = random();
            refreshTokens[refreshToken] = (form["client_id"].ToString(), user);
            log.LogInformation("Issued a token to {User} by {Grant}", user, (string?)form["grant_type"]);
            return Results.Json(new
            {
                access_token = tokens.Issue(user, tokenLifetime),
                token_type = "Bearer",
                expires_in = (int)tokenLifetime.TotalSeconds,
                refresh_token = refreshToken,
            });
        });

        IResult? checkAuthorize(string? clientId, string? redirectUri, string? challenge, string? method) =>
            clientId is null || !clients.TryGetValue(clientId, out var client) ? Results.BadRequest("Unknown client_id.")
            : !client.RedirectUris.Contains(redirectUri) ? Results.BadRequest("redirect_uri is not registered for this client.")
            : string.IsNullOrEmpty(challenge) || method != "S256" ? Results.BadRequest("A code_challenge with code_challenge_method S256 is required.")
            : null;
    }

    /// <summary>The public address of the sign-in: from the X-Forwarded headers of a proxy in front of it, else from the request.</summary>
    public static string IssuerOf(HttpRequest request)
    {
        var headers = request.Headers;
        var scheme = headers["X-Forwarded-Proto"].FirstOrDefault() ?? request.Scheme;
        var host = headers["X-Forwarded-Host"].FirstOrDefault() ?? request.Host.Value;
        var prefix = headers["X-Forwarded-Prefix"].FirstOrDefault() ?? request.PathBase.Value;
        return $"{scheme}://{host}{prefix}".TrimEnd('/');
    }

    /// <summary>The sign-in form, posting back to the same address with the authorize parameters.</summary>
    private static IResult form(Dictionary<string, string> fields, string? error)
    {
        var hidden = new StringBuilder();
        foreach (var name in new[] { "response_type", "client_id", "redirect_uri", "state", "code_challenge", "code_challenge_method" })
        {
            hidden.Append($"<input type=\"hidden\" name=\"{name}\" value=\"{WebUtility.HtmlEncode(fields.GetValueOrDefault(name))}\">");
        }

        var message = error is null ? "" : $"<p class=\"error\">{WebUtility.HtmlEncode(error)}</p>";
        return Results.Content($"""
            <!DOCTYPE html>
            <html><head><meta charset="utf-8"><title>Sign in to Renraro</title></head>
            <body><h1>Sign in to Renraro</h1>{message}
            <form method="post" action="authorize">{hidden}
            <label>User name <input name="username"></label>
            <label>Password <input name="password" type="password"></label>
            <button type="submit">Sign in</button></form></body></html>
            """, "text/html; charset=utf-8");
    }

    private static string challengeOf(string verifier) =>
        Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    private static string random() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));
}
