/*
 * Builds and runs the Renraro MCP server over one of two transports, chosen by a command-line
 * switch: standard input/output for a locally launched process, or HTTP for a hosted one. Both
 * paths register the same telemetry, Serilog logging, Renraro API clients and MCP server, with a
 * tool-call audit filter and the tools and resources found in this assembly. They differ in where
 * the Renraro token comes from: stdio uses one credentials-based provider for the whole process,
 * while HTTP resolves a provider per request. HTTP also adds OAuth resource-server authentication,
 * browser file endpoints, rate limiting, host and origin checks and a 503 mapping for an
 * unavailable Renraro API.
 */
using System.Reflection;

using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HostFiltering;
using Microsoft.Extensions.Options;

using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.AspNetCore.Authentication;
using ModelContextProtocol.Extensions.Apps;

using Renraro.Mcp.RenraroApi;
using Renraro.Mcp.Telemetry;
using Renraro.Mcp.Tools;
using Renraro.Mcp.Web;

using Serilog;
using Serilog.Events;

namespace Renraro.Mcp;

public class Program
{
    private const string StdioSwitch = "--stdio";
    private const string McpPath = "/mcp";

    public static async Task Main(string[] args)
    {
        // The switch matches in any letter case and is stripped from the arguments, so the host
        // builder only gets the remaining arguments.
        var isStdio = args.Contains(StdioSwitch, StringComparer.OrdinalIgnoreCase);
        var transportArgs = args.Where(a => !string.Equals(a, StdioSwitch, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (isStdio)
        {
            await runStdioAsync(transportArgs);
        }
        else
        {
            await runHttpAsync(transportArgs);
        }
    }

    private static async Task runStdioAsync(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        var telemetry = TelemetryOptions.Load(builder.Configuration);
        // On the stdio transport, standard output carries the protocol messages, so console
        // logging goes to standard error.
        addSerilog(builder.Services, builder.Configuration, telemetry, consoleToStandardError: true);
        RenraroTelemetry.AddRenraroTelemetry(builder.Services, telemetry, getVersion(), false);
        addRenraroApi(builder.Services, builder.Configuration);

        builder.Services.AddSingleton<CredentialsTokenProvider>();
        // The interface is resolved through the concrete registration, so both names yield the
        // same singleton instance.
        builder.Services.AddSingleton<IRenraroTokenProvider>(sp => sp.GetRequiredService<CredentialsTokenProvider>());
        builder.Services.AddMcpServer(configureServer)
            .WithStdioServerTransport()
            .WithRequestFilters(filters => filters.AddCallToolFilter(ToolCallAudit.Filter))
            .WithToolsFromAssembly()
            .WithResourcesFromAssembly()
            .WithMcpApps();

        await builder.Build().RunAsync();
    }

    private static async Task runHttpAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var telemetry = TelemetryOptions.Load(builder.Configuration);
        addSerilog(builder.Services, builder.Configuration, telemetry, consoleToStandardError: false);
        RenraroTelemetry.AddRenraroTelemetry(builder.Services, telemetry, getVersion(), true);
        addRenraroApi(builder.Services, builder.Configuration);

        builder.Services.AddHttpContextAccessor();
        // Scoped, so each HTTP request gets its own provider, resolved from that request's
        // context.
        builder.Services.AddScoped<IRenraroTokenProvider, RequestTokenProvider>();
        builder.Services.AddMcpServer(configureServer)
            .WithHttpTransport(options => options.SessionMode = HttpServerSessionMode.Stateless)
            .WithRequestFilters(filters => filters.AddCallToolFilter(ToolCallAudit.Filter))
            .WithToolsFromAssembly()
            .WithResourcesFromAssembly()
            .WithMcpApps();
        addOAuthResourceServer(builder.Services, builder.Configuration);
        addBrowserFiles(builder.Services, builder.Configuration);

        builder.Services.AddRenraroRateLimiting();

        // Host filtering enforces AllowedHosts; the MCP endpoint additionally checks the Origin header.
        var renraroOptions = builder.Configuration.GetSection(RenraroOptions.SectionName).Get<RenraroOptions>() ?? new RenraroOptions();
        RenraroHostSecurity.RequirePublicUrl(renraroOptions, builder.Environment.IsDevelopment());
        var allowedHosts = RenraroHostSecurity.GetAllowedHosts(builder.Configuration["AllowedHosts"], renraroOptions);
        // PostConfigure runs after the ordinary configuration binding, so this computed list
        // replaces whatever AllowedHosts alone would give.
        builder.Services.PostConfigure<HostFilteringOptions>(o => o.AllowedHosts = [.. allowedHosts]);

        var app = builder.Build();
        // Read through the options system here, so the values have passed the validation
        // registered in addRenraroApi.
        var renraro = app.Services.GetRequiredService<IOptions<RenraroOptions>>().Value;
        app.Logger.LogInformation("Allowed hosts: {AllowedHosts}", string.Join(";", allowedHosts));
        // Registered ahead of the other middleware, so requests to the MCP path with a rejected
        // Origin stop before any rate limiting or token checks.
        RenraroHostSecurity.UseRenraroOriginCheck(app, McpPath, RenraroHostSecurity.GetAllowedOrigins(renraroOptions), app.Environment.IsDevelopment());
        // Turns an unavailable Renraro API into a 503 with a 30-second Retry-After. Once the
        // response has started, headers can no longer change, so the exception is left to
        // propagate.
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (RenraroUnavailableException ex) when (!context.Response.HasStarted)
            {
                context.RequestServices.GetRequiredService<ILogger<Program>>().LogWarning(ex, "Renraro API Service unavailable");
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                context.Response.Headers.RetryAfter = "30";
                await context.Response.WriteAsync(ex.Message);
            }
        });
        // The rate limiter runs before authentication; the per-endpoint policies below choose
        // which limit applies.
        app.UseRateLimiter();
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapGet("/health", () => Results.Ok(new { status = "ok", version = getVersion() }));
        // With the default policy, only an authenticated caller reaches the MCP endpoint; an
        // unauthenticated one gets the challenge set up in addOAuthResourceServer.
        app.MapMcp(McpPath).RequireAuthorization().RequireRateLimiting(RenraroRateLimiting.McpPolicy);

        // An empty prefix leaves the paths unchanged; the group exists only to attach the browser
        // rate-limit policy to every endpoint mapped into it.
        var browserFiles = app.MapGroup("").RequireRateLimiting(RenraroRateLimiting.BrowserPolicy);
        browserFiles.MapRenraroFiles();
        // Read once at startup, so turning the sign-in proxy on or off takes a restart.
        if (renraro.ProxySignIn)
        {
            browserFiles.MapRenraroSignInProxy();
        }

        await app.RunAsync();
    }

    private static void addOAuthResourceServer(IServiceCollection services, IConfiguration configuration)
    {
        // Bound directly from configuration because the options system cannot be resolved during
        // registration; a missing section gives default options.
        var options = configuration.GetSection(RenraroOptions.SectionName).Get<RenraroOptions>() ?? new RenraroOptions();

        services.AddSingleton<RenraroTokenValidator>();
        services.AddSingleton<FailedTokenLimiter>();
        services.AddAuthentication(o =>
            {
                // Tokens are checked by the Renraro bearer handler. Challenges go through the MCP
                // scheme, whose 401 points the client at the protected resource metadata.
                o.DefaultAuthenticateScheme = RenraroBearerAuthenticationHandler.SchemeName;
                o.DefaultChallengeScheme = McpAuthenticationDefaults.AuthenticationScheme;
            })
            .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, RenraroBearerAuthenticationHandler>(
                RenraroBearerAuthenticationHandler.SchemeName, configureOptions: null)
            .AddMcp(o =>
            {
                // Protected resource metadata tells the client where to get a token.
                // The resource URL is the public address of this server, /mcp included.
                o.ResourceMetadata = CreateResourceMetadata(options);

                // The server URL is known only once the request arrives.
                o.Events.OnResourceMetadataRequest = context =>
                {
                    // Replaces the startup metadata with one built from the live request, so the
                    // resource and authorization server URLs can follow the address the request
                    // came in on.
                    context.ResourceMetadata = CreateResourceMetadata(options, context.HttpContext);
                    return Task.CompletedTask;
                };
            });
        services.AddAuthorization();
    }

    internal static ModelContextProtocol.Authentication.ProtectedResourceMetadata CreateResourceMetadata(RenraroOptions options, HttpContext? context = null)
        => new()
        {
            Resource = RenraroPublicUrls.GetServerBaseUrl(options, context) is { } baseUrl ? baseUrl + McpPath : null,
            AuthorizationServers = [RenraroPublicUrls.GetAuthorizationServerUrl(options, context)],
            ScopesSupported = ["renraro"],
            BearerMethodsSupported = ["header"],
            ResourceName = "Renraro",
        };

    /// <summary>
    /// The same authorization server URL as in the metadata, but without a request to derive it
    /// from.
    /// </summary>
    internal static string GetAuthorizationServerUrl(RenraroOptions options) => RenraroPublicUrls.GetAuthorizationServerUrl(options, null);

    private static void addBrowserFiles(IServiceCollection services, IConfiguration configuration)
    {
        var options = configuration.GetSection(RenraroOptions.SectionName).Get<RenraroOptions>() ?? new RenraroOptions();

        // Cookies are encrypted; the keys are persisted when a path is configured.
        var protection = services.AddDataProtection().SetApplicationName("Renraro.MCP");
        // A blank or whitespace-only path counts as unset, and no key location is set here.
        if (!string.IsNullOrWhiteSpace(options.DataProtectionKeysPath))
        {
            protection.PersistKeysToFileSystem(new DirectoryInfo(options.DataProtectionKeysPath));
        }

        services.AddSingleton<BrowserSessionCookies>();
        services.AddSingleton<RenraroOAuthClient>();
        // The timeout is read from the options each time the named client is created.
        services.AddHttpClient(RenraroSignInProxy.HttpClientName, (sp, client) =>
            client.Timeout = sp.GetRequiredService<IOptions<RenraroOptions>>().Value.Timeout)
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                // The browser follows redirects; a handler that follows them itself hides the Set-Cookie lines.
                AllowAutoRedirect = false,
                UseCookies = false,
            });
    }

    private static void addSerilog(IServiceCollection services, IConfiguration configuration, TelemetryOptions telemetry, bool consoleToStandardError)
    {
        // The order matters: configured sinks and levels first, then services from the container,
        // then OpenTelemetry export, then the console.
        services.AddSerilog((serviceProvider, logger) =>
        {
            ConfigureSerilog(logger, configuration);
            logger.ReadFrom.Services(serviceProvider);
            RenraroTelemetry.WriteToOpenTelemetry(logger, telemetry, getVersion());
            if (consoleToStandardError)
            {
                // With the threshold at Verbose, every event goes to standard error and none to
                // standard output.
                logger.WriteTo.Console(standardErrorFromLevel: LogEventLevel.Verbose, outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
            }
            else
            {
                logger.WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
            }
        });
    }

    /// <summary>
    /// Takes minimum levels and sinks from configuration and adds any properties pushed onto the
    /// log context to each event.
    /// </summary>
    public static LoggerConfiguration ConfigureSerilog(LoggerConfiguration logger, IConfiguration configuration)
        => logger.ReadFrom.Configuration(configuration).Enrich.FromLogContext();

    private static void addRenraroApi(IServiceCollection services, IConfiguration configuration)
    {
        // ValidateOnStart makes a bad BaseUrl or WebClientUrl stop the host at startup rather than
        // fail on the first API call; an empty WebClientUrl is allowed.
        services.AddOptions<RenraroOptions>().Bind(configuration.GetSection(RenraroOptions.SectionName))
            .Validate(options => Uri.TryCreate(options.BaseUrl, UriKind.Absolute, out _), "Renraro:BaseUrl must be an absolute URL to the Renraro API Service.")
            .Validate(options => string.IsNullOrWhiteSpace(options.WebClientUrl) || RenraroWebClientLinks.IsValidWebClientUrl(options.WebClientUrl), "Renraro:WebClientUrl must be an absolute http or https URL to the Renraro web client, e.g. https://renraro.example.com.")
            .ValidateOnStart();

        // Registered as a service so that time-dependent classes such as the browser cookie store
        // read the clock through it.
        services.AddSingleton<TimeProvider>(TimeProvider.System);
        services.AddSingleton<DefaultLanguageCache>();
        services.AddTransient<DefaultLanguageResolver>();
        services.AddSingleton<RenraroLinks>();
        services.AddSingleton<RenraroVersionCheck>();
        // The token endpoint client and the typed API client share one setup, so both point at the
        // same base address, timeout and User-Agent.
        services.AddHttpClient(CredentialsTokenProvider.HttpClientName, configureHttpClient);
        services.AddHttpClient<IRenraroApiClient, RenraroApiClient>(configureHttpClient);
    }

    private static void configureHttpClient(IServiceProvider services, HttpClient client)
    {
        var options = services.GetRequiredService<IOptions<RenraroOptions>>().Value;
        client.BaseAddress = GetBaseAddress(options.BaseUrl);
        client.Timeout = options.Timeout;
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"Renraro.MCP/{getVersion()}");
    }

    internal static Uri GetBaseAddress(string baseUrl) => new(baseUrl.EndsWith('/') ? baseUrl : $"{baseUrl}/", UriKind.Absolute);

    private static void configureServer(ModelContextProtocol.Server.McpServerOptions options)
    {
        options.ServerInfo = new() { Name = "renraro", Title = "Renraro PIM", Version = getVersion() };
        options.ServerInstructions = RenraroTools.ServerInstructions;
    }

    /// <summary>
    /// Reads the assembly attributes again on every call; the result feeds the server info, health
    /// check, User-Agent and telemetry.
    /// </summary>
    private static string getVersion() => FormatVersion(typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion, typeof(Program).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version);

    internal static string FormatVersion(string? informationalVersion, string? fileVersion)
        => Version.TryParse(fileVersion, out var parsedFileVersion) && parsedFileVersion.Revision > 0
            ? parsedFileVersion.ToString(4)
            : informationalVersion?.Split('+')[0] ?? "1.0.0";
}
