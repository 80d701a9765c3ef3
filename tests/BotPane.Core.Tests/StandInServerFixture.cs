using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace BotPane.Core.Tests;

/// <summary>
/// Starts stubs/StandInServer on a free loopback port with a temporary feed folder.
/// </summary>
public sealed class StandInServerFixture : IDisposable
{
    readonly Process _process;

    public StandInServerFixture()
    {
        FeedDirectory = Directory.CreateTempSubdirectory("botpane-feed-").FullName;
        // Binding port 0 makes the OS choose a free port, which is released at once for the server
        // to take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Address = $"http://127.0.0.1:{port}/";
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "StandInServer.dll"), "--urls", Address, "--feed", FeedDirectory },
            RedirectStandardOutput = true,
            UseShellExecute = false
        })!;
        using var http = new HttpClient();
        // Polls every 100 ms. Any HTTP response, even a 404 for the root path, means the server
        // listens. After 30 seconds, or once the process has exited, the filter lets the exception
        // escape and the fixture fails.
        for (var stopwatch = Stopwatch.StartNew(); ; Thread.Sleep(100))
        {
            try
            {
                http.GetAsync(Address).GetAwaiter().GetResult();
                break;
            }
            catch (HttpRequestException) when (stopwatch.Elapsed < TimeSpan.FromSeconds(30) && !_process.HasExited)
            {
            }
        }
    }

    public string Address { get; }

    public string FeedDirectory { get; }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        Directory.Delete(FeedDirectory, recursive: true);
    }
}

/// <summary>
/// Every test class in this collection shares one fixture, so one server process serves them all
/// and is disposed after the last of them.
/// </summary>
[CollectionDefinition("stand-in server")]
public sealed class StandInServerCollection : ICollectionFixture<StandInServerFixture>
{
}
