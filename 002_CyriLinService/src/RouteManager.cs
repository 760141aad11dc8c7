/*
 * Adds and removes the reserve channel's Windows routes by running route.exe. Every route that
 * route.exe accepts is kept in _added and written to a ledger file, which is rewritten after each
 * successful add or delete. ApplyReserveAsync first repins the WireGuard endpoint hosts to the
 * physical gateway, then sends the direct networks to that gateway and the VPN networks onto the
 * reserve adapter. RevertAsync deletes whatever _added still holds, and CleanupLegacyAsync replays
 * the ledger that an earlier process left. Off Windows every route command fails and logs a
 * warning, so every add reports false.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CyriLin.Shared;

namespace CyriLin.Service;

/// <summary>
/// The reserve channel's Windows routes. Every route it adds is remembered, in memory and in a
/// file, so RevertAsync and the next start's CleanupLegacyAsync can take it out again.
/// </summary>
public sealed class RouteManager
{
    /// <summary>
    /// Applies to each name separately, so a list of three slow names can take up to 15 seconds in
    /// all.
    /// </summary>
    private static readonly TimeSpan ResolveTimeout = TimeSpan.FromSeconds(5);
    // Ответ на зонд резерва: его адрес на время проверки уводится в туннель.
    private const string ProbeAddress = "1.1.1.1";
    private const int ProbePort = 443;

    private readonly ILogger<RouteManager> _logger;
    /// <summary>
    /// Every route that route.exe accepted and that has not been deleted since; the ledger mirrors
    /// this list.
    /// </summary>
    private readonly List<Route> _added = new();
    /// <summary>
    /// The subset of _added that pins endpoint hosts to the gateway, kept apart so RepinAsync can
    /// replace just these.
    /// </summary>
    private readonly List<Route> _pins = new();

    /// <summary>
    /// A record, so List.Remove matches by value: a Route rebuilt with the same four fields counts
    /// as the same route.
    /// </summary>
    private sealed record Route(string Destination, string Mask, string Gateway, int? Interface);

    public RouteManager(ILogger<RouteManager> logger) => _logger = logger;

    /// <summary>
    /// One line per route, "destination mask gateway"; the interface index is not stored, so
    /// replayed deletes go without IF.
    /// </summary>
    private static string Ledger => Path.Combine(Paths.RuntimeDirectory, "routes.txt");

    /// <summary>Removes the routes that an earlier run recorded and did not take out.</summary>
    public async Task CleanupLegacyAsync(CancellationToken cancel)
    {
        // No ledger means the last run removed all its routes or never added any.
        if (!File.Exists(Ledger)) return;
        foreach (var line in await File.ReadAllLinesAsync(Ledger, cancel).ConfigureAwait(false))
        {
            var parts = line.Split(' ');
            // Lines that do not split into exactly three space-separated fields are skipped rather
            // than failing the whole cleanup.
            if (parts.Length == 3)
                await DeleteAsync(new Route(parts[0], parts[1], parts[2], null), cancel).ConfigureAwait(false);
        }
        // The ledger is deleted even when some deletes failed, so those routes are not retried on
        // a later start.
        File.Delete(Ledger);
    }

    /// <summary>
    /// The direct entries as IPv4 networks in CIDR form: networks as they are, names resolved to
    /// /32. Throws SocketException when a name does not resolve, TimeoutException when it takes
    /// too long.
    /// </summary>
    public static async Task<IReadOnlyList<string>> ResolveDirectAsync(
        IReadOnlyList<DirectRouteEntry> direct, CancellationToken cancel)
    {
        var networks = new List<string>();
        foreach (var entry in direct)
        {
            if (entry.Kind == DirectRouteKind.Network)
            {
                networks.Add(entry.Value);
                continue;
            }
            // For a DomainSuffix entry the first two characters of the value are dropped before
            // the name is resolved.
            var host = entry.Kind == DirectRouteKind.DomainSuffix ? entry.Value[2..] : entry.Value;
            IPAddress[] addresses;
            try
            {
                // WaitAsync turns a lookup that runs past ResolveTimeout into a TimeoutException,
                // while the caller's token still cancels.
                addresses = await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, cancel)
                    .WaitAsync(ResolveTimeout, cancel).ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
                // An invalid host name surfaces as HostNotFound, so callers handle a single error
                // type for every name that cannot be resolved.
                throw new SocketException((int)SocketError.HostNotFound);
            }
            if (addresses.Length == 0) throw new SocketException((int)SocketError.HostNotFound);
            networks.AddRange(addresses.Select(address => address + "/32"));
        }
        // Duplicates are dropped, so two names that resolve to the same address add a single
        // route.
        return networks.Distinct().ToArray();
    }

    /// <summary>
    /// Whether traffic passes the reserve adapter: a connect to the probe address through a
    /// temporary route of its own.
    /// </summary>
    public Task<bool> ProbeReserveAsync(WireGuardConfig wg, CancellationToken cancel)
    {
        // Without the reserve adapter no route is added, and the probe counts as failed.
        var index = AdapterIndex(ReserveTunnel.AdapterName);
        if (index is null) return Task.FromResult(false);
        var route = new Route(ProbeAddress, "255.255.255.255", "0.0.0.0", index);
        return ReserveProbeGuard.RunAsync(
            () => AddAsync(route, cancel),
            async () =>
            {
                using var client = new TcpClient();
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                // This limit covers only the connect; the caller's own cancel still ends it early.
                timeout.CancelAfter(TimeSpan.FromSeconds(ReserveChannel.PerServerSeconds));
                try
                {
                    await client.ConnectAsync(IPAddress.Parse(ProbeAddress), ProbePort, timeout.Token).ConfigureAwait(false);
                    return true;
                }
                catch (Exception e) when (e is SocketException or OperationCanceledException && !cancel.IsCancellationRequested)
                {
                    // A connect refused or timed out yields false, but when the caller's token is
                    // cancelled the exception propagates.
                    return false;
                }
            },
            () => DeleteAsync(route, CancellationToken.None));
    }

    /// <summary>
    /// Sends everything but the direct networks into the reserve adapter, and keeps the server's
    /// own address and the direct networks on the physical gateway.
    /// </summary>
    public async Task<bool> ApplyReserveAsync(
        WireGuardConfig? wg, IReadOnlyList<string> networks, IReadOnlyList<string> vpnNetworks, CancellationToken cancel)
    {
        var gateway = DetectDefaultGateway();
        var index = AdapterIndex(ReserveTunnel.AdapterName);
        // All three are needed: the config to pin, a gateway for the direct routes, and the
        // adapter index for the VPN routes.
        if (wg is null || gateway is null || index is null) return false;
        // The pins keep traffic to the server's own address off the tunnel, so the tunnel's
        // packets are not sent into itself.
        if (!await RepinAsync(wg.EndpointHosts, cancel).ConfigureAwait(false)) return false;
        // Stops at the first failure; routes already added stay in _added, so RevertAsync can
        // still remove them.
        foreach (var network in networks)
        {
            var (destination, mask) = Split(network);
            if (!await AddAsync(new Route(destination, mask, gateway, null), cancel).ConfigureAwait(false)) return false;
        }
        foreach (var network in vpnNetworks)
        {
            var (destination, mask) = Split(network);
            // The VPN networks go onto the adapter's link, in the same way as the probe route.
            if (!await AddAsync(new Route(destination, mask, "0.0.0.0", index), cancel).ConfigureAwait(false)) return false;
        }
        return true;
    }

    /// <summary>The IPv4 default gateway of the first working physical adapter.</summary>
    public string? DetectDefaultGateway() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                && nic.Name != ReserveTunnel.AdapterName && nic.Name != SingBoxTunnel.AdapterName)
            .SelectMany(nic => nic.GetIPProperties().GatewayAddresses)
            .Select(gateway => gateway.Address)
            .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork
                && !address.Equals(IPAddress.Any))
            ?.ToString();

    /// <summary>Pins the servers' addresses to the current gateway again.</summary>
    public async Task<bool> RepinAsync(IReadOnlyList<string> endpointHosts, CancellationToken cancel)
    {
        // Old pins leave _pins even if their delete fails; a route that failed to delete stays in
        // _added and the ledger.
        foreach (var pin in _pins.ToArray())
        {
            await DeleteAsync(pin, cancel).ConfigureAwait(false);
            _pins.Remove(pin);
        }
        var gateway = DetectDefaultGateway();
        // With no gateway the old pins are already gone and no new ones are set.
        if (gateway is null) return false;
        foreach (var host in endpointHosts)
        {
            var pin = new Route(host, "255.255.255.255", gateway, null);
            // On failure, the pins added before it stay in _pins and _added.
            if (!await AddAsync(pin, cancel).ConfigureAwait(false)) return false;
            _pins.Add(pin);
        }
        return true;
    }

    /// <summary>Removes every route this manager added.</summary>
    public async Task RevertAsync(CancellationToken cancel)
    {
        foreach (var route in _added.ToArray())
            await DeleteAsync(route, cancel).ConfigureAwait(false);
        // Pins whose delete failed still stay in _added; only the pin list is emptied.
        _pins.Clear();
    }

    private async Task<bool> AddAsync(Route route, CancellationToken cancel)
    {
        var args = $"ADD {route.Destination} MASK {route.Mask} {route.Gateway} METRIC 1"
            + (route.Interface is { } index ? $" IF {index}" : "");
        if (!await RouteAsync(args, cancel).ConfigureAwait(false)) return false;
        // The route is recorded only after route.exe exits with 0, so the ledger never lists a
        // route that was refused.
        _added.Add(route);
        SaveLedger();
        return true;
    }

    private async Task<bool> DeleteAsync(Route route, CancellationToken cancel)
    {
        if (!await RouteAsync($"DELETE {route.Destination} MASK {route.Mask} {route.Gateway}", cancel).ConfigureAwait(false))
            return false;
        // A failed delete keeps the route listed, so the next start's cleanup tries it again.
        _added.Remove(route);
        SaveLedger();
        return true;
    }

    private void SaveLedger() =>
        File.WriteAllLines(Ledger, _added.Select(r => $"{r.Destination} {r.Mask} {r.Gateway}"));

    /// <summary>Windows' route command; there is no Windows routing anywhere else.</summary>
    private async Task<bool> RouteAsync(string arguments, CancellationToken cancel)
    {
        // Returning false lets every caller treat a missing platform as a failed route command.
        if (!OperatingSystem.IsWindows())
        {
            _logger.LogWarning("Маршруты Windows недоступны на этой системе: route {Args}", arguments);
            return false;
        }
        try
        {
            using var process = Process.Start(new ProcessStartInfo("route.exe", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            })!;
            // The read starts before the wait so a full output pipe cannot stall route.exe before
            // it exits.
            var output = process.StandardOutput.ReadToEndAsync(cancel);
            await process.WaitForExitAsync(cancel).ConfigureAwait(false);
            if (process.ExitCode == 0) return true;
            _logger.LogWarning("route {Args}: {Output}", arguments, await output.ConfigureAwait(false));
            return false;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Start failures and other errors become false; cancellation alone is allowed to
            // escape.
            _logger.LogWarning(e, "route {Args} не выполнен", arguments);
            return false;
        }
    }

    /// <summary>
    /// Matches the adapter name without regard to case and gives null when the adapter is missing
    /// or has no IPv4 properties.
    /// </summary>
    private static int? AdapterIndex(string name) =>
        NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(nic => nic.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?.GetIPProperties().GetIPv4Properties()?.Index;

    private static (string Destination, string Mask) Split(string cidr)
    {
        var parts = cidr.Split('/');
        // No "/" is read as a single host, prefix 32.
        var prefix = parts.Length > 1 ? int.Parse(parts[1]) : 32;
        // Example: /16 gives 0xFFFFFFFF << 16 = 0xFFFF0000. Zero is handled apart because C# masks
        // a uint shift count to five bits, so << 32 would leave every bit set.
        var mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
        return (parts[0], new IPAddress(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)mask))).ToString());
    }
}
