using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using ModelContextProtocol.Client;

namespace Renraro.Mcp.Tests;

/// <summary>Starts the server as it is run: its own program, over stdio, from the test's output folder.</summary>
public static class Launch
{
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>The server over stdio with the given settings; its standard error lines go to <paramref name="log"/>.</summary>
    public static Task<McpClient> StdioAsync(IDictionary<string, string> settings, List<string>? log = null) =>
        McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        {
            Command = "dotnet",
            Arguments = ["Renraro.Mcp.dll", "--stdio", .. settings.Select(s => $"--{s.Key}={s.Value}")],
            WorkingDirectory = AppContext.BaseDirectory,
            StandardErrorLines = line => { if (log is not null) lock (log) log.Add(line); },
        }));
}

/// <summary>The stand-in of the Renraro API Service (stubs/RenraroApiService) on a loopback port.</summary>
public sealed class ApiStandIn : IAsyncDisposable
{
    private readonly System.Diagnostics.Process _process;

    public string BaseUrl { get; }

    public List<string> Log { get; } = [];

    private readonly string[] _settings;

    private ApiStandIn(string baseUrl, System.Diagnostics.Process process, string[] settings)
    {
        BaseUrl = baseUrl;
        _process = process;
        _settings = settings;
    }

    /// <summary>Starts the stand-in with the given settings (Version, TokenLifetime) and waits until it answers.</summary>
    public static Task<ApiStandIn> StartAsync(params string[] settings) => startAsync($"http://127.0.0.1:{Launch.FreePort()}", settings);

    /// <summary>Stops the stand-in and starts it again at the same address: the tokens it gave out are no longer accepted.</summary>
    public async Task<ApiStandIn> RestartAsync()
    {
        await DisposeAsync();
        return await startAsync(BaseUrl, _settings);
    }

    private static async Task<ApiStandIn> startAsync(string baseUrl, string[] settings)
    {
        var start = new System.Diagnostics.ProcessStartInfo("dotnet")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in new[] { "RenraroApiService.dll", "--urls", baseUrl }.Concat(settings))
        {
            start.ArgumentList.Add(argument);
        }

        var standIn = new ApiStandIn(baseUrl, System.Diagnostics.Process.Start(start)!, settings);
        standIn._process.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (standIn.Log) standIn.Log.Add(e.Data); };
        standIn._process.BeginOutputReadLine();
        standIn._process.BeginErrorReadLine();
        using var http = new HttpClient();
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await http.GetStringAsync(baseUrl + "/get-version");
                return standIn;
            }
            catch (HttpRequestException) when (attempt < 100)
            {
                await Task.Delay(100);
            }
        }
    }

    /// <summary>A token of the user, from the stand-in's password login.</summary>
    public async Task<string> LoginAsync(string user, string password)
    {
        using var http = new HttpClient();
        var response = await http.PostAsJsonAsync(BaseUrl + "/oauth2/token", new { grant_type = "password", username = user, password });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<System.Text.Json.Nodes.JsonObject>())!["access_token"]!.GetValue<string>();
    }

    public async ValueTask DisposeAsync()
    {
        _process.Kill(entireProcessTree: true);
        await _process.WaitForExitAsync();
        _process.Dispose();
    }
}
