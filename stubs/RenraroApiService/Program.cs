// Stand-in for the Renraro API Service, which cannot be had here: a small ASP.NET Core app that
// answers only the calls the MCP server makes, computed from renraro-data.json beside it. Its
// tokens are JWTs (HS256) that it signs and checks itself, with the user name as sub. SignIn.cs
// holds a plain stand-in for the Renraro sign-in.
//
// Settings (command line --Name=value or environment): Data (path of the data file), Version (the
// Renraro version get-version reports, default 6.2.0) and TokenLifetime (seconds, default 3600).
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenraroApiService;

var builder = WebApplication.CreateBuilder(args);
var catalog = Catalog.Load(builder.Configuration["Data"] ?? Path.Combine(AppContext.BaseDirectory, "renraro-data.json"));
var version = builder.Configuration["Version"] ?? "6.2.0";
var tokenLifetime = TimeSpan.FromSeconds(builder.Configuration.GetValue("TokenLifetime", 3600));
var tokens = new Tokens(RandomNumberGenerator.GetBytes(32));

var app = builder.Build();
var log = app.Logger;

app.MapSignIn(catalog, tokens, tokenLifetime);

app.MapGet("/get-version", () => Results.Json(new Dictionary<string, string> { ["Version"] = version }));

app.MapPost("/oauth2/token", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
    if ((string?)body?["grant_type"] != "password")
    {
        return error(400, "Only grant_type password is supported here.");
    }

    var user = catalog.Users.FirstOrDefault(u => u.Name == (string?)body["username"] && u.Password == (string?)body["password"]);
    if (user is null)
    {
        return error(400, "The user name or password is incorrect.");
    }

    log.LogInformation("Issued a token to {User} by password", user.Name);
    return Results.Json(new Dictionary<string, object> { ["access_token"] = tokens.Issue(user.Name, tokenLifetime), ["token_type"] = "Bearer", ["expires_in"] = (int)tokenLifetime.TotalSeconds });
});

app.MapGet("/v1/mcp/languages", (HttpContext context) => signedIn(context, user => Results.Json(new
{
    languages = catalog.Languages.Select(l => new { code = l.Code, cultureCode = l.CultureCode, name = l.Name, userLanguage = user.Languages.Contains(l.Code) }),
    dataLanguage = user.DataLanguage,
})));

app.MapGet("/v1/mcp/datamodel", (HttpContext context, string? language) => signedIn(context, user =>
{
    var code = languageOf(user, language);
    return Results.Json(new
    {
        language = code,
        languages = catalog.Languages.Select(l => l.Code),
        baseFeatures = catalog.Features.Where(f => f.Base).Select(f => new { name = f.Name, caption = f.CaptionIn(code), dataType = f.DataType, featureCount = f.Features?.Length ?? 0 }),
    });
}));

app.MapGet("/v1/mcp/datamodel/{baseFeature}", (HttpContext context, string baseFeature, string? language) => signedIn(context, user =>
{
    var code = languageOf(user, language);
    var feature = catalog.FindFeature(baseFeature) is { Base: true } found ? found : throw new NotFoundException($"'{baseFeature}' is not a base feature with a configuration.");
    return Results.Json(new
    {
        name = feature.Name,
        caption = feature.CaptionIn(code),
        dataType = feature.DataType,
        features = (feature.Features ?? []).Select(catalog.FindFeature).OfType<Feature>().Select(f => new
        {
            name = f.Name, caption = f.CaptionIn(code), dataType = f.DataType, unit = f.Unit, localized = f.Localized, selectable = f.Values is not null,
        }),
        dependentFeatures = Array.Empty<object>(),
    });
}));

app.MapGet("/v1/mcp/features", (HttpContext context, string? search, string? language, int? maxCount) => signedIn(context, user =>
{
    var code = languageOf(user, language);
    var found = catalog.Features.Where(f => !f.Base && (string.IsNullOrEmpty(search)
        || f.Name.Contains(search, StringComparison.OrdinalIgnoreCase) || f.CaptionIn(code).Contains(search, StringComparison.OrdinalIgnoreCase))).ToList();
    return Results.Json(new
    {
        totalCount = found.Count,
        features = found.Take(Math.Clamp(maxCount ?? 50, 1, 500)).Select(f => new { name = f.Name, caption = f.CaptionIn(code), dataType = f.DataType }),
    });
}));

app.MapGet("/v1/mcp/features/{name}", (HttpContext context, string name, string? language) => signedIn(context, user =>
{
    var code = languageOf(user, language);
    var feature = catalog.FindFeature(name) ?? throw new NotFoundException($"The feature '{name}' does not exist.");
    return Results.Json(new
    {
        id = feature.Id,
        name = feature.Name,
        caption = feature.CaptionIn(code),
        dataType = feature.DataType,
        unit = feature.Unit,
        helpText = feature.HelpText?.GetValueOrDefault(code),
        decimals = feature.Decimals,
        localized = feature.Localized,
        inheritance = false,
        configurations = catalog.ConfigurationsOf(feature).Select(f => f.Name),
    });
}));

app.MapGet("/v1/mcp/features/{name}/values", (HttpContext context, string name, string? search, string? language, int? index, int? maxCount) => signedIn(context, user =>
{
    var code = languageOf(user, language);
    var feature = catalog.FindFeature(name) ?? throw new NotFoundException($"The feature '{name}' does not exist.");
    var values = feature.Values ?? throw new BadHttpRequestException($"'{feature.Name}' is not a selectable feature.");
    var found = values.Select(v => (v.Id, v.ParentId, Text: v.Text.GetValueOrDefault(code)))
        .Where(v => v.Text is not null && (string.IsNullOrEmpty(search) || v.Text.Contains(search, StringComparison.OrdinalIgnoreCase))).ToList();
    return Results.Json(new
    {
        feature = feature.Name,
        language = code,
        totalCount = found.Count,
        index = index ?? 0,
        values = found.Skip(Math.Max(0, index ?? 0)).Take(Math.Clamp(maxCount ?? 50, 1, 500)).Select(v => new { id = v.Id, parentId = v.ParentId, value = v.Text }),
    });
}));

app.MapPost("/v1/mcp/query", async (HttpContext context) =>
{
    var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
    return signedIn(context, user => Results.Json(catalog.Query(JsonNode.Parse(body), user.DataLanguage)));
});

app.MapGet("/image/{id:guid}/{fileName}", (HttpContext context, Guid id, string? size, string? format) => signedIn(context, _ =>
{
    var file = catalog.FindFile(id) ?? throw new NotFoundException($"The image '{id}' does not exist.");
    if (format is not (null or "web"))
    {
        throw new BadHttpRequestException($"The format '{format}' is not supported.");
    }

    var parts = (size ?? "").Split('x');
    (int, int)? fit = parts.Length == 2 && int.TryParse(parts[0], out var width) && int.TryParse(parts[1], out var height) && width > 0 && height > 0 ? (width, height)
        : size is null ? null : throw new BadHttpRequestException($"The size '{size}' is not WIDTHxHEIGHT.");
    var (data, contentType) = Catalog.Content(file, fit);
    return Results.Bytes(data, contentType);
}));

app.MapGet("/file/{id:guid}/{fileName}", (HttpContext context, Guid id) => signedIn(context, _ =>
{
    var file = catalog.FindFile(id) ?? throw new NotFoundException($"The file '{id}' does not exist.");
    var (data, contentType) = Catalog.Content(file, null);
    return Results.Bytes(data, contentType, file.FileName);
}));

app.Run();

// Runs a call for the user of the request's token: 401 without a valid one, the errors of the
// call as 404 and 400 with their message.
IResult signedIn(HttpContext context, Func<User, IResult> call)
{
    var header = context.Request.Headers.Authorization.ToString();
    var name = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? tokens.Check(header[7..].Trim()) : null;
    var user = catalog.Users.FirstOrDefault(u => u.Name == name);
    if (user is null)
    {
        return error(401, "The token is invalid or expired.");
    }

    try
    {
        return call(user);
    }
    catch (NotFoundException ex)
    {
        return error(404, ex.Message);
    }
    catch (Exception ex) when (ex is QueryException or BadHttpRequestException or JsonException or InvalidOperationException or FormatException)
    {
        return error(400, ex.Message);
    }
}

// The language asked for, or the user's data language.
string languageOf(User user, string? language) =>
    string.IsNullOrWhiteSpace(language) ? user.DataLanguage
        : catalog.FindLanguage(language.Trim())?.Code ?? throw new BadHttpRequestException($"'{language}' is not a Renraro language.");

static IResult error(int status, string message) => Results.Json(new { message }, statusCode: status);

/// <summary>Signs and checks the stand-in's JWTs (HS256) with a key made at start.</summary>
public class Tokens(byte[] key)
{
    public string Issue(string user, TimeSpan lifetime)
    {
        var header = Base64Url.EncodeToString(Encoding.UTF8.GetBytes("""{"alg":"HS256","typ":"JWT"}"""));
        var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new
        {
            sub = user,
            iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            // To the millisecond, so a token of one second lasts one second.
            exp = DateTimeOffset.UtcNow.Add(lifetime).ToUnixTimeMilliseconds() / 1000.0,
            jti = Guid.NewGuid(),
        }));
        return $"{header}.{payload}.{sign(header + "." + payload)}";
    }

    /// <summary>The user of a token that this stand-in signed and that has not expired; otherwise null.</summary>
    public string? Check(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3 || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(sign(parts[0] + "." + parts[1])), Encoding.ASCII.GetBytes(parts[2])))
        {
            return null;
        }

        var payload = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1]))!;
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0 < (double)payload["exp"]! ? (string?)payload["sub"] : null;
    }

    private string sign(string data) => Base64Url.EncodeToString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(data)));
}
