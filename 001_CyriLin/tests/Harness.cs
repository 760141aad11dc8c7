using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using CyriLin.Services;

[assembly: AvaloniaTestApplication(typeof(CyriLin.Tests.Harness))]
// One application for the whole run: view models of earlier tests still post to its dispatcher.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
// Every test points the client's data folder somewhere of its own through the environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyriLin.Tests;

public static class Harness
{
    public const string Network = """{"inbounds":[{"protocol":"socks","port":10808}],"outbounds":[{"protocol":"vless","settings":{"vnext":[{"address":"gate.example","port":443}]}}]}""";

    public static readonly string Configs = System.Text.Json.JsonSerializer.Serialize(new[]
    {
        new { name = "LANDETRO AI Network", config = Network },
    });

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>A new user's data folder, and an account address on this machine that answers nothing.</summary>
    public static string FreshProfile(string api = "http://127.0.0.1:9/")
    {
        var folder = Directory.CreateTempSubdirectory("cyrilin-client-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        Environment.SetEnvironmentVariable("LANDETRO_API_URL", api);
        return folder;
    }

    public static void SignedIn(string? reserveConfigs = null, string? corporateJson = null, string? protusKey = null) =>
        Assert.True(Session.Save("tester", "", null, reserveConfigs, Configs, protusKey, "session-token", corporateJson));

    /// <summary>Runs the dispatcher until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, double seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Условие не выполнилось");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}
