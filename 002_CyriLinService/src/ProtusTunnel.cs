using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace CyriLin.Service;

/// <summary>
/// The Protus engine (chm-client.exe): it carries Xray's traffic to the nearest Protus entry
/// and listens on a local SOCKS port that Xray's config points at.
/// </summary>
public sealed class ProtusTunnel : IDisposable
{
    private readonly ILogger _logger;
    private readonly ChildProcess _process;

    public ProtusTunnel(ILogger logger, ILoggerFactory factory)
    {
        _logger = logger;
        _process = new ChildProcess("chm-client", factory.CreateLogger<ProtusTunnel>());
    }

    public static string Engine => Path.Combine(Paths.BinDirectory, "chm-client.exe");

    public string RecentOutput => _process.RecentOutput;

    /// <summary>Starts the engine on a free local port and returns that port.</summary>
    public int Start(string key, IReadOnlyList<string> servers)
    {
        var port = FreePort();
        _process.Start(Engine, $"-key \"{key}\" -socks 127.0.0.1:{port} -servers \"{string.Join(',', servers)}\"");
        _logger.LogInformation("Protus запущен: SOCKS {Port}, входов {Count}", port, servers.Count);
        return port;
    }

    public void Stop() => _process.Stop();

    public void Dispose() => Stop();

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

/// <summary>The Protus entry servers, nearest first.</summary>
public sealed record ProtusEntries(IReadOnlyList<string> Servers)
{
    private static ProtusEntries? _current;

    /// <summary>The last good order; before any, the list as the file gives it.</summary>
    public static ProtusEntries Snapshot() => _current ?? new ProtusEntries(ProtusResolver.Listed());

    internal static void Replace(IReadOnlyList<string> servers) => _current = new ProtusEntries(servers);
}

/// <summary>Orders the Protus entries by TCP connect time.</summary>
public static class ProtusResolver
{
    /// <summary>One host:port a line, in the machine-wide data folder.</summary>
    public static string EntriesFile => Path.Combine(Paths.SharedDirectory, "protus-entries.txt");

    internal static IReadOnlyList<string> Listed() =>
        File.Exists(EntriesFile)
            ? File.ReadAllLines(EntriesFile).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray()
            : Array.Empty<string>();

    /// <summary>
    /// Measures every entry at once within the budget; entries that did not answer are left out.
    /// When none answered, the last good order stays.
    /// </summary>
    public static async Task RefreshAsync(TimeSpan budget, CancellationToken cancel)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        limit.CancelAfter(budget);
        var timings = await Task.WhenAll(Listed().Select(server => MeasureAsync(server, limit.Token))).ConfigureAwait(false);
        cancel.ThrowIfCancellationRequested();
        var reached = timings.Where(t => t.Elapsed is not null).OrderBy(t => t.Elapsed).Select(t => t.Server).ToArray();
        if (reached.Length > 0) ProtusEntries.Replace(reached);
    }

    private static async Task<(string Server, TimeSpan? Elapsed)> MeasureAsync(string server, CancellationToken cancel)
    {
        var colon = server.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(server[(colon + 1)..], out var port)) return (server, null);
        try
        {
            using var client = new TcpClient();
            var watch = Stopwatch.StartNew();
            await client.ConnectAsync(server[..colon].Trim('[', ']'), port, cancel).ConfigureAwait(false);
            return (server, watch.Elapsed);
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException)
        {
            return (server, null);
        }
    }
}
