using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace CyriLin.Tests;

/// <summary>The account API stand-in of stubs/, started as README says with the tests' own accounts, on a free local port.</summary>
public sealed class AccountFixture : IDisposable
{
    private readonly Process _server;
    private readonly List<string> _console = new();
    public readonly string Url;

    public AccountFixture()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "CyriLin.sln"))) root = root.Parent!;
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        }
        var start = new ProcessStartInfo("python3", $"stubs/account-api.py --port {new Uri(Url).Port} --accounts 001_CyriLin/tests/accounts.json")
        {
            WorkingDirectory = root.FullName,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        start.Environment["LANDETRO_STUB_CODE_SECONDS"] = "8";
        _server = Process.Start(start)!;
        _server.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (_console) _console.Add(e.Data); };
        _server.BeginOutputReadLine();
        for (var attempt = 0; attempt < 100; attempt++)
        {
            lock (_console) if (_console.Count > 0) return;
            Thread.Sleep(100);
        }
        throw new InvalidOperationException("Заглушка API не запустилась");
    }

    /// <summary>A new user's client, pointed at the stand-in.</summary>
    public void Use()
    {
        Harness.FreshProfile(Url);
        Environment.SetEnvironmentVariable("LANDETRO_BOT_URL", Url + "bot/");
        Environment.SetEnvironmentVariable("LANDETRO_UPDATE_URL", Url + "update/latest.json");
    }

    /// <summary>The codes the stand-in has printed for the address so far.</summary>
    public List<string> Codes(string email)
    {
        lock (_console)
            return _console.Select(line => Regex.Match(line, $"код для {Regex.Escape(email)}: (\\d+)"))
                .Where(match => match.Success).Select(match => match.Groups[1].Value).ToList();
    }

    /// <summary>Requests a code for the address and returns it as the stand-in prints it.</summary>
    public async Task<string> CodeAfter(string email, Func<Task> request)
    {
        var seen = Codes(email).Count;
        await request();
        // The console line may arrive a moment after the HTTP answer.
        for (var attempt = 0; attempt < 100 && Codes(email).Count == seen; attempt++) await Task.Delay(50);
        return Codes(email)[^1];
    }

    public void Dispose() => _server.Kill();
}

[CollectionDefinition("accounts")]
public sealed class AccountCollection : ICollectionFixture<AccountFixture>;
