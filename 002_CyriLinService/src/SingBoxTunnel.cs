/*
 * Runs sing-box as a child process in TUN mode, sending system traffic to a local SOCKS5 port
 * while listed processes, private ranges and user direct routes go out directly. Start builds the
 * JSON with BuildConfig, writes it to Paths.SingBoxConfig and launches sing-box on that file; Stop
 * and Dispose act on the same ChildProcess. Start also sets a flag that WaitForAdapterGoneAsync
 * consumes, so that wait does anything only after a Start. WarmUpAsync runs a separate short-lived
 * sing-box with its own adapter and config file and never touches the main process.
 */
using System.IO;
using System.Net.NetworkInformation;
using CyriLin.Shared;
using Microsoft.Extensions.Logging;

namespace CyriLin.Service;

/// <summary>
/// TUN-режим: sing-box поднимает виртуальный адаптер, забирает IP-трафик системы
/// и передаёт его в локальный SOCKS5 xray. Собственные процессы клиента,
/// частные сети и заданные прямые маршруты идут мимо прокси.
/// </summary>
public sealed class SingBoxTunnel : IDisposable
{
    /// <summary>
    /// Used both as the TUN interface_name in the config and as the name WaitForAdapterGoneAsync
    /// looks for, so the two always agree.
    /// </summary>
    public const string AdapterName = "CyriLin";
    /// <summary>
    /// Combined with /30 in the config, giving the adapter a four-address block.
    /// </summary>
    public const string AdapterAddress = "198.18.0.1"; // RFC 2544, в публичный трафик не выходит
    public const int Mtu = 8500;

    private readonly ILogger _logger;
    private readonly ChildProcess _process;

    public SingBoxTunnel(ILogger logger, ILoggerFactory factory)
    {
        _logger = logger;
        // The child process logs through a logger from the factory, while this class's own
        // messages go to the logger passed in.
        _process = new ChildProcess("sing-box", factory.CreateLogger<SingBoxTunnel>());
    }

    public bool IsRunning => _process.IsRunning;
    public string RecentOutput => _process.RecentOutput;

    private static readonly TimeSpan AdapterReleaseWait = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Set by Start and cleared by the first WaitForAdapterGoneAsync after it, so repeated waits
    /// without a new Start return at once.
    /// </summary>
    private bool _heldAdapter;

    /// <param name="socksPort">локальный SOCKS5 xray</param>
    public void Start(int socksPort)
        => Start(socksPort, null);

    /// <summary>
    /// BuildConfig runs first, so if it throws, no file is written and nothing is launched.
    /// </summary>
    public void Start(int socksPort, PolicyInput? policy, IReadOnlyList<DirectRouteEntry>? direct = null)
    {
        string config = BuildConfig(socksPort, policy, direct);
        // The config must be on disk before launch because sing-box reads it from the path given
        // in the arguments.
        File.WriteAllText(Paths.SingBoxConfig, config);
        _process.Start(Paths.SingBox, $"run -c \"{Paths.SingBoxConfig}\"", hidden: false);
        _heldAdapter = true;
        _logger.LogInformation("sing-box запущен: адаптер {Adapter}, SOCKS {Port}", AdapterName, socksPort);
    }

    public void Stop() => _process.Stop();

    /// <summary>
    /// Прогревает драйвер виртуального адаптера: поднимает отдельный временный
    /// адаптер на несколько секунд, чтобы первое подключение не ждало драйвер.
    /// </summary>
    public async Task WarmUpAsync(CancellationToken cancel)
    {
        try
        {
            const string config = """
            {
              "log": { "level": "error" },
              "inbounds": [
                {
                  "type": "tun",
                  "tag": "warm",
                  "interface_name": "CyriLinWarm",
                  "address": ["198.19.0.1/30"],
                  "mtu": 1500,
                  "auto_route": false
                }
              ],
              "outbounds": [ { "type": "direct", "tag": "direct" } ]
            }
            """;
            string path = Path.Combine(Paths.RuntimeDirectory, "sing-box-warm.json");
            File.WriteAllText(path, config);
            using var warm = new ChildProcess("sing-box-warm", _logger);
            warm.Start(Paths.SingBox, $"run -c \"{path}\"", hidden: false);
            // If cancel fires here, the exception lands in the catch below and is logged as a
            // warning; Stop is skipped, but the using still disposes the process.
            await Task.Delay(TimeSpan.FromSeconds(4), cancel).ConfigureAwait(false);
            warm.Stop();
            _logger.LogInformation("Драйвер туннеля прогрет — первое подключение не будет ждать его");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Прогрев драйвера не удался");
        }
    }

    /// <summary>
    /// Ждёт, пока прежний адаптер исчезнет из системы, но не дольше заданного таймаута.
    /// </summary>
    public async Task WaitForAdapterGoneAsync(CancellationToken cancel)
    {
        if (!_heldAdapter)
        {
            return;
        }

        // The flag is cleared before polling, so even a cancelled or timed-out wait will not run
        // again until the next Start.
        _heldAdapter = false;
        var deadline = DateTime.UtcNow + AdapterReleaseWait;
        bool reported = false;
        // Polls every 400 ms for at most AdapterReleaseWait (3 s), which allows roughly eight
        // checks.
        while (DateTime.UtcNow < deadline)
        {
            var named = NetworkInterface.GetAllNetworkInterfaces()
                .Any(nic => nic.Name.Equals(AdapterName, StringComparison.OrdinalIgnoreCase));
            if (!named)
            {
                if (reported)
                {
                    _logger.LogInformation("Прежний адаптер {Adapter} освободился", AdapterName);
                }

                return;
            }

            if (!reported)
            {
                _logger.LogInformation("Жду, пока освободится прежний адаптер {Adapter}", AdapterName);
                reported = true;
            }

            // Cancellation is not caught here, so it propagates to the caller.
            await Task.Delay(TimeSpan.FromMilliseconds(400), cancel).ConfigureAwait(false);
        }

        // On timeout it only logs and returns normally; the caller proceeds anyway.
        _logger.LogWarning(
            "Прежний адаптер {Adapter} так и не исчез за {Sec} с — пробую поднять канал поверх",
            AdapterName, (int)AdapterReleaseWait.TotalSeconds);
    }

    public void Dispose() => _process.Dispose();

    /// <summary>
    /// Режим стека виртуального адаптера. <c>mixed</c> — штатный. Файл в общем каталоге
    /// позволяет переключать без пересборки.
    /// </summary>
    private static string Stack
    {
        get
        {
            // The file is read again on each access; anything other than system, gvisor or mixed
            // after trimming and lowercasing is ignored, and any read error also yields mixed.
            try
            {
                string overridePath = Path.Combine(Paths.SharedDirectory, "stack.txt");
                if (File.Exists(overridePath))
                {
                    string value = File.ReadAllText(overridePath).Trim().ToLowerInvariant();
                    if (value == "system" || value == "gvisor" || value == "mixed")
                    {
                        return value;
                    }
                }
            }
            catch
            {
                // не прочитали — штатный
            }

            return "mixed";
        }
    }

    /// <summary>
    /// These names are routed direct both for DNS and for traffic, so the processes that carry the
    /// tunnel's own traffic do not re-enter the tunnel.
    /// </summary>
    private static readonly string[] BypassProcesses = ["xray.exe", "chm-client.exe", "awg.exe", "sing-box.exe"];

    public static string BuildConfig(int socksPort) => BuildConfig(socksPort, null);

    private static string DohPath(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.AbsolutePath.Length > 0
            ? uri.AbsolutePath
            : "/dns-query";
    }

    public static string BuildConfig(int socksPort, PolicyInput? policy, IReadOnlyList<DirectRouteEntry>? direct = null)
    {
        // Throws if there are more than 1124 direct entries, or if a policy is given together with
        // any direct entry; a null or empty list passes.
        if (direct != null && direct.Count > 1124 || policy != null && direct != null && direct.Count > 0)
        {
            throw new ArgumentException("Прямой маршрут недоступен для корпоративного подключения");
        }
        var entries = direct ?? Array.Empty<DirectRouteEntry>();
        string[] cidrs = entries.Where(e => e.Kind == DirectRouteKind.Network).Select(e => e.Value).ToArray();
        string[] domains = entries.Where(e => e.Kind == DirectRouteKind.Domain).Select(e => e.Value).ToArray();
        // Drops the first two characters of each suffix value; a value shorter than two characters
        // makes the range throw.
        string[] suffixes = entries.Where(e => e.Kind == DirectRouteKind.DomainSuffix).Select(e => e.Value[2..]).ToArray();
        // Suffix values also go into the exact domain list, so the bare domain matches as well as
        // its subdomains; Distinct removes overlap with exact domains.
        string[] domainsAndExact = domains.Concat(suffixes).Distinct().ToArray();
        var rules = new List<string>();
        if (cidrs.Length > 0)
        {
            rules.Add($"{{ \"ip_cidr\": {System.Text.Json.JsonSerializer.Serialize(cidrs)}, \"action\": \"route\", \"outbound\": \"direct\" }}");
        }

        if (domainsAndExact.Length > 0)
        {
            rules.Add($"{{ \"domain\": {System.Text.Json.JsonSerializer.Serialize(domainsAndExact)}, \"action\": \"route\", \"outbound\": \"direct\" }}");
        }

        if (suffixes.Length > 0)
        {
            rules.Add($"{{ \"domain_suffix\": {System.Text.Json.JsonSerializer.Serialize(suffixes)}, \"action\": \"route\", \"outbound\": \"direct\" }}");
        }

        // The trailing comma is needed because this text is placed before the process rule in the
        // template; with no rules it is empty and the JSON stays valid.
        string userRules = rules.Count == 0 ? "" : string.Join(",\n", rules) + ",";
        string processList = string.Join(", ", Array.ConvertAll(BypassProcesses, name => "\"" + name + "\""));
        string dnsProxy = policy != null && policy.HasDns
            ? $$"""
              {
                "type": "https",
                "tag": "dns-proxy",
                "server": "{{policy.DohIp}}",
                "path": "{{DohPath(policy.DohUrl)}}",
                "detour": "proxy",
                "tls": { "enabled": true, "server_name": "{{policy.DohHost}}" }
              }
              """
            : """
              {
                "type": "tcp",
                "tag": "dns-proxy",
                "server": "1.1.1.1",
                "server_port": 53,
                "detour": "proxy"
              }
              """;
        // Route order matters: sniff, then DNS hijack, then user direct rules, then bypass
        // processes, then private ranges; anything unmatched goes to the SOCKS outbound.
        return $$"""
               {
                 "log": { "level": "warn", "timestamp": true },
                 "dns": {
                   "servers": [
                     {{dnsProxy}},
                     {
                       "type": "https",
                       "tag": "dns-direct",
                       "server": "1.1.1.1"
                     }
                   ],
                   "rules": [
                     {
                       "process_name": [{{processList}}],
                       "action": "route",
                       "server": "dns-direct"
                     }
                   ],
                   "final": "dns-proxy",
                   "strategy": "ipv4_only",
                   "independent_cache": true
                 },
                 "inbounds": [
                   {
                     "type": "tun",
                     "tag": "tun-in",
                     "interface_name": "{{AdapterName}}",
                     "address": ["{{AdapterAddress}}/30"],
                     "mtu": {{Mtu}},
                     "auto_route": true,
                     "strict_route": true,
                     "stack": "{{Stack}}"
                   }
                 ],
                 "outbounds": [
                   {
                     "type": "socks",
                     "tag": "proxy",
                     "server": "127.0.0.1",
                     "server_port": {{socksPort}},
                     "version": "5"
                   },
                   { "type": "direct", "tag": "direct" }
                 ],
                 "route": {
                   "rules": [
                     { "action": "sniff" },
                     { "protocol": "dns", "action": "hijack-dns" },
                     {{userRules}}
                     { "process_name": [{{processList}}], "action": "route", "outbound": "direct" },
                     { "ip_is_private": true, "action": "route", "outbound": "direct" }
                   ],
                   "final": "proxy",
                   "auto_detect_interface": true,
                   "default_domain_resolver": "dns-direct"
                 }
               }
               """;
    }
}
