/*
 * Tests the service's jobs end to end through the client's TunnelServiceClient, on the pipe of the
 * process ServiceFixture starts. Client collects progress steps and errors from the pipe's events
 * into queues, and its Until method polls for a condition. Each test opens a client and starts a
 * channel, then checks adapters, files in the fixture's data folder or the service's log. The
 * alias keeps the client's CyriLin namespaces apart from the service's ones with the same names.
 */
extern alias client;
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using client::CyriLin.Services;
using client::CyriLin.Shared;
using client::CyriLin.ViewModels;

namespace CyriLin.Service.Tests;

/// <summary>
/// The service's jobs through the client's TunnelServiceClient over the real pipe, with the
/// engines of stubs/.
/// </summary>
[Collection("service")]
public sealed class TunnelJobTests(ServiceFixture service)
{
    private const string MainConfig = """{"inbounds":[{"protocol":"socks","listen":"127.0.0.1","port":10808}],"outbounds":[{"protocol":"vless","settings":{"vnext":[{"address":"gate.example","port":443}]}}]}""";

    private sealed class Client
    {
        public readonly TunnelServiceClient Pipe = new();
        public readonly ConcurrentQueue<string> Steps = new();
        public readonly ConcurrentQueue<string> Errors = new();

        public Client()
        {
            // Events that clear a value (null) are not queued, so the queues hold only real steps
            // and errors.
            Pipe.ProgressChanged += step => { if (step is not null) Steps.Enqueue(step); };
            Pipe.ErrorChanged += error => { if (error is not null) Errors.Enqueue(error); };
        }

        public static async Task<Client> OpenAsync()
        {
            var client = new Client();
            // Retries the first contact on IOException, as the client does off Windows.
            await ServiceFixture.DialAsync(() => client.Pipe.AdoptExistingSessionAsync());
            return client;
        }

        /// <summary>
        /// Polls every 50 ms; on timeout the message carries every error seen so far.
        /// </summary>
        public async Task Until(Func<bool> condition, double seconds = 40)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("Ошибки: " + string.Join(" | ", Errors));
                await Task.Delay(50);
            }
        }

        public async Task<string> ErrorAfter(Func<Task> command)
        {
            // Clearing first means an error from an earlier command cannot be taken as this
            // command's answer.
            Errors.Clear();
            await command();
            await Until(() => !Errors.IsEmpty);
            return Errors.First();
        }

        public async Task StopAsync()
        {
            await Pipe.StopAsync();
            await Until(() => Pipe.Status == VpnStatus.Disconnected);
        }
    }

    /// <summary>
    /// Compares names exactly, with case.
    /// </summary>
    private static bool Adapter(string name) =>
        NetworkInterface.GetAllNetworkInterfaces().Any(nic => nic.Name == name);

    private async Task<Client> ConnectedAsync(VpnChannel channel)
    {
        var client = await Client.OpenAsync();
        await client.Pipe.StartAsync(channel);
        await client.Until(() => client.Pipe.Status == VpnStatus.Connected);
        return client;
    }

    [Fact]
    public async Task MainConnectsThroughItsStepsAndRefusalsLeaveItRunning()
    {
        var client = await ConnectedAsync(new VpnChannel.Main(MainConfig));
        // Empty steps and repeats are dropped; the three remaining steps must come in this order.
        Assert.Equal(["Запускаю защищённое соединение", "Договариваюсь с сервером", "Настраиваю сетевое подключение"],
            client.Steps.Where(step => step.Length > 0).Distinct());
        Assert.True(Adapter("CyriLin"));

        // A refused start while connected must return an error and leave the running connection
        // and its adapter as they were.
        Assert.Equal("Не удалось разрешить адрес прямого маршрута. Сохранённые настройки не применены.",
            await client.ErrorAfter(() => client.Pipe.StartAsync(new VpnChannel.Main(MainConfig, DirectRoutes: ["no-such-host.invalid"]))));
        Assert.Equal("Прямые маршруты недоступны для корпоративного подключения",
            await client.ErrorAfter(() => client.Pipe.StartAsync(
                new VpnChannel.Main(MainConfig, PolicyJson: """{"block_torrent":true}""", DirectRoutes: ["10.1.0.0/16"], Corporate: true))));
        Assert.Equal(VpnStatus.Connected, client.Pipe.Status);
        Assert.True(Adapter("CyriLin"));

        await client.StopAsync();
        // The adapter gets 10 seconds to disappear after the status reports Disconnected.
        await client.Until(() => !Adapter("CyriLin"), 10);
    }

    [Fact]
    public async Task PolicyReachesXrayWithoutUnknownCategories()
    {
        // The policy includes one unknown geosite list, which must not appear in the generated
        // xray.json; the DoH URL must come first among the DNS servers.
        const string policy = """{"block_geosite":["geosite:ads","geosite:no-such-list"],"block_domains":["blocked.example"],"doh":"https://dns.company.example/dns-query","doh_host":"dns.company.example","doh_ip":"192.0.2.53"}""";
        var client = await ConnectedAsync(new VpnChannel.Main(MainConfig, PolicyJson: policy, Corporate: true));
        var config = File.ReadAllText(Path.Combine(service.DataDirectory, "runtime", "xray.json"));
        var root = JsonNode.Parse(config)!;
        Assert.Contains("geosite:ads", config);
        Assert.Contains("blocked.example", config);
        Assert.DoesNotContain("no-such-list", config);
        Assert.Equal("https://dns.company.example/dns-query", root["dns"]!["servers"]![0]!.GetValue<string>());
        await client.StopAsync();
    }

    [Fact]
    public async Task ProtusStartsBothEnginesAndEndsAtTheCarryCheck()
    {
        // A listener on a free loopback port gives the resolver one entry that accepts a TCP
        // connect.
        using var entry = new TcpListener(IPAddress.Loopback, 0);
        entry.Start();
        File.WriteAllText(Path.Combine(service.DataDirectory, "protus-entries.txt"), $"127.0.0.1:{((IPEndPoint)entry.LocalEndpoint).Port}\n");
        // Reads the client's private static Protus config by reflection, so the test uses the same
        // config as the app.
        var config = (string)typeof(MainViewModel).GetField("ProtusXrayConfig", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

        var client = await Client.OpenAsync();
        // The run is expected to pass the entry search and end at the carry check with an error
        // that names the entry.
        var error = await client.ErrorAfter(() => client.Pipe.StartAsync(new VpnChannel.Main(config, "protus-key")));
        Assert.Contains("Ищу ближайший вход", client.Steps);
        Assert.Contains("Проверяю, что трафик идёт", client.Steps);
        Assert.StartsWith("Protus не отвечает — ключ не принят или входы недоступны.", error);
        Assert.Contains($"entries: 127.0.0.1:{((IPEndPoint)entry.LocalEndpoint).Port}", error);
        await client.Until(() => client.Pipe.Status == VpnStatus.Disconnected);
    }

    [Fact]
    public async Task PersonalConnectsAndItsPrivateConfigGoesWithTheStop()
    {
        var server = new PersonalServer("vless", "vpn.example", 443, "0b5f6f2e-1c2d-4e3f-8a9b-0c1d2e3f4a5b",
            "tls", "vpn.example", "", "", "", "");
        var client = await ConnectedAsync(new VpnChannel.Personal(server));
        var folder = Path.Combine(service.DataDirectory, "runtime", "private");
        // While the personal connection runs, exactly one personal config sits in the private
        // folder; after the stop none may remain.
        Assert.Single(Directory.GetFiles(folder, "personal-*.json"));

        await client.StopAsync();
        Assert.Empty(Directory.GetFiles(folder, "personal-*.json"));
    }

    [Fact]
    public async Task ReserveHelperHandshakesAndTheRunEndsAtTheRouteProbe()
    {
        // The second config names its Endpoint before its PublicKey; both servers must connect on
        // pass 1 and then fail the route probe.
        const string wireGuard = "[Interface]\nPrivateKey = AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=\nAddress = 10.8.0.2/32\n"
            + "[Peer]\nPublicKey = AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=\nAllowedIPs = 0.0.0.0/0\nEndpoint = 192.0.2.1:51820\n";
        // A peer may name its endpoint before its key; the endpoint is still that peer's.
        var endpointFirst = wireGuard.Replace("PublicKey = AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=\n", "")
            + "PublicKey = AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=\n";
        var client = await Client.OpenAsync();
        Assert.Equal("Резервные серверы не отвечают — попробуйте позже",
            await client.ErrorAfter(() => client.Pipe.StartAsync(new VpnChannel.Reserve([wireGuard, endpointFirst]))));
        lock (service.Log) Assert.Contains(service.Log, line => line.Contains("1/2, проход 1: соединился, но не пропускает трафик"));
        lock (service.Log) Assert.Contains(service.Log, line => line.Contains("2/2, проход 1: соединился, но не пропускает трафик"));

        // A config that cannot be parsed yields the same error for the user, while the log records
        // why.
        Assert.Equal("Резервные серверы не отвечают — попробуйте позже",
            await client.ErrorAfter(() => client.Pipe.StartAsync(new VpnChannel.Reserve(["not a config"]))));
        lock (service.Log) Assert.Contains(service.Log, line => line.Contains("конфигурация не читается"));
        Assert.Equal(VpnStatus.Disconnected, client.Pipe.Status);
    }
}
