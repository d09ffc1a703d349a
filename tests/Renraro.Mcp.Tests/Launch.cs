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

/// <summary>
/// A program on a loopback port, started from the test's output folder: the stand-in of the Renraro
/// API Service (stubs/RenraroApiService), or the server itself over HTTP.
/// </summary>
public sealed class Service : IAsyncDisposable
{
    private System.Diagnostics.Process _process = null!;
    private readonly string _program;
    private readonly string _readyPath;
    private readonly string[] _arguments;
    private readonly IDictionary<string, string> _environment;

    public string BaseUrl { get; }

    /// <summary>What the program wrote, standard output and error.</summary>
    public List<string> Log { get; } = [];

    private Service(string program, string readyPath, string baseUrl, string[] arguments, IDictionary<string, string>? environment)
    {
        (_program, _readyPath, BaseUrl, _arguments, _environment) = (program, readyPath, baseUrl, arguments, environment ?? new Dictionary<string, string>());
    }

    /// <summary>Starts the stand-in with the given settings (--Version, --TokenLifetime) and waits until it answers.</summary>
    public static Task<Service> StandInAsync(params string[] settings) =>
        new Service("RenraroApiService.dll", "/get-version", $"http://127.0.0.1:{Launch.FreePort()}", settings, null).startAsync();

    /// <summary>Starts the server over HTTP against the stand-in, with its public URL and the given settings.</summary>
    public static Task<Service> HttpServerAsync(Service api, IDictionary<string, string>? environment = null, params (string Key, string Value)[] settings)
    {
        var baseUrl = $"http://127.0.0.1:{Launch.FreePort()}";
        var arguments = settings.Append(("Renraro:BaseUrl", api.BaseUrl)).Append(("Renraro:PublicUrl", baseUrl)).Select(s => $"--{s.Item1}={s.Item2}").ToArray();
        return new Service("Renraro.Mcp.dll", "/health", baseUrl, arguments, environment).startAsync();
    }

    /// <summary>
    /// Starts the server over HTTP as IIS runs it out of process: under the path base /renraro, answering only
    /// requests that carry the pairing token in <see cref="PairingTokenHeader"/>.
    /// </summary>
    public static Task<Service> HttpServerUnderPathBaseAsync(Service api)
    {
        var port = Launch.FreePort();
        var baseUrl = $"http://127.0.0.1:{port}/renraro";
        var environment = new Dictionary<string, string> { ["ASPNETCORE_PORT"] = $"{port}", ["ASPNETCORE_APPL_PATH"] = "/renraro", ["ASPNETCORE_TOKEN"] = PairingToken };
        return new Service("Renraro.Mcp.dll", "/health", baseUrl, [$"--Renraro:BaseUrl={api.BaseUrl}", $"--Renraro:PublicUrl={baseUrl}"], environment).startAsync();
    }

    public const string PairingTokenHeader = "MS-ASPNETCORE-TOKEN", PairingToken = "renraro-test";

    /// <summary>Stops the program and starts it again at the same address: the stand-in then accepts none of the tokens it gave out.</summary>
    public async Task<Service> RestartAsync()
    {
        await DisposeAsync();
        return await new Service(_program, _readyPath, BaseUrl, _arguments, _environment).startAsync();
    }

    private async Task<Service> startAsync()
    {
        var start = new System.Diagnostics.ProcessStartInfo("dotnet")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in new[] { _program, "--urls", new Uri(BaseUrl).GetLeftPart(UriPartial.Authority) }.Concat(_arguments))
        {
            start.ArgumentList.Add(argument);
        }

        foreach (var (name, value) in _environment)
        {
            start.Environment[name] = value;
        }

        _process = System.Diagnostics.Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (Log) Log.Add(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (Log) Log.Add(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add(PairingTokenHeader, PairingToken);
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await http.GetStringAsync(BaseUrl + _readyPath);
                return this;
            }
            catch (HttpRequestException) when (attempt < 300)
            {
                await Task.Delay(100);
            }
        }
    }

    /// <summary>Whether a line the program wrote contains all the given parts, waiting a while for it.</summary>
    public async Task<bool> LoggedAsync(params string[] parts)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            lock (Log)
            {
                if (Log.Any(line => parts.All(line.Contains)))
                {
                    return true;
                }
            }

            await Task.Delay(100);
        }

        return false;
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
