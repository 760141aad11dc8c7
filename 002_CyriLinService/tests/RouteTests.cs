/*
 * Checks that the reserve probe guard deletes its route even after a failed probe, and that
 * direct-route resolution passes networks through and rejects names that do not resolve.
 */
using System.Net.Sockets;
using CyriLin.Shared;

namespace CyriLin.Service.Tests;

public sealed class RouteTests
{
    [Fact]
    public async Task ProbeGuardDeletesItsRouteAfterAFailedProbe()
    {
        var calls = new List<string>();
        Task<bool> Step(string name, bool result) { calls.Add(name); return Task.FromResult(result); }

        Assert.False(await ReserveProbeGuard.RunAsync(() => Step("add", true), () => Step("probe", false), () => Step("delete", true)));
        // The order proves that delete runs after the probe, not merely that it runs.
        Assert.Equal(["add", "probe", "delete"], calls);
    }

    [Fact]
    public async Task ResolveDirectKeepsNetworksAndRefusesUnknownNames()
    {
        var networks = await RouteManager.ResolveDirectAsync([DirectRouteEntry.Parse("10.1.0.0/16")], default);
        Assert.Equal(["10.1.0.0/16"], networks);

        var error = await Record.ExceptionAsync(() =>
            RouteManager.ResolveDirectAsync([DirectRouteEntry.Parse("no-such-host.invalid")], default));
        // Either error is accepted, since an unknown name may fail at once or run into the resolve
        // timeout.
        Assert.True(error is SocketException or TimeoutException, error?.ToString());
    }

    [Fact]
    public void RouteCoverSelfTestPasses() => RouteCoverSelfTest.Run();
}
