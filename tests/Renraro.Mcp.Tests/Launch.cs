using System.Net;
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
