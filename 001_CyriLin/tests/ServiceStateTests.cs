using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CyriLin.Models;
using CyriLin.Service.Tests;
using CyriLin.Services;
using CyriLin.ViewModels;

namespace CyriLin.Tests;

/// <summary>
/// MainViewModel's connection state as the tunnel service reports it: TunnelServiceClient over the
/// real pipe, the service with the engines of stubs/.
/// </summary>
[Collection("service")]
public sealed class ServiceStateTests
{
    private static async Task<(MainViewModel Model, TunnelServiceClient Tunnel)> OpenAsync(string? reserve = null, string? protusKey = null)
    {
        Harness.FreshProfile();
        Harness.SignedIn(reserve, protusKey: protusKey);
        var tunnel = await PipeAsync();
        var vm = new MainViewModel(tunnel);
        // The status the model asks the service for at its start comes back before the test acts.
        await Task.Delay(500);
        Dispatcher.UIThread.RunJobs();
        return (vm, tunnel);
    }

    /// <summary>A client on the pipe.</summary>
    private static async Task<TunnelServiceClient> PipeAsync()
    {
        var tunnel = new TunnelServiceClient();
        await ServiceFixture.DialAsync(() => tunnel.AdoptExistingSessionAsync());
        return tunnel;
    }

    /// <summary>
    /// Connected, then stopped through the tunnel behind the model's back: a drop it did not ask
    /// for. The service allows eight connections and the tests' clients stay, so no other is opened.
    /// </summary>
    private static async Task<(MainViewModel Model, TunnelServiceClient Tunnel)> DroppedAsync()
    {
        var (vm, tunnel) = await OpenAsync();
        vm.ToggleConnectionCommand.Execute(null);
        await Harness.Until(() => vm.ConnState == ConnState.Connected, 40);
        await tunnel.StopAsync();
        await Harness.Until(() => vm.ConnState == ConnState.Disconnected, 40);
        return (vm, tunnel);
    }

    /// <summary>Signs out, which stops the tunnel and leaves this model nothing to start later.</summary>
    private static async Task CloseAsync(MainViewModel vm, TunnelServiceClient tunnel)
    {
        vm.SignOutCommand.Execute(null);
        await Harness.Until(() => tunnel.Status == VpnStatus.Disconnected, 40);
    }

    [AvaloniaFact]
    public async Task AReserveStartTheServiceRefusesEndsDisconnectedWithItsMessage()
    {
        var (vm, tunnel) = await OpenAsync(MainViewModelTests.Reserve);
        vm.AutoReconnectEnabled = false;
        vm.ConfirmReserveCommand.Execute(null);
        await Harness.Until(() => vm.ConnectionError is not null && vm.ConnState == ConnState.Disconnected, 40);
        Assert.Equal("Резервные серверы не отвечают — попробуйте позже", vm.ConnectionError);
        Assert.Equal("ОТКЛЮЧЕНО", vm.StateWord);
        await CloseAsync(vm, tunnel);
    }

    [AvaloniaFact]
    public async Task ADropTheClientDidNotAskForReconnects()
    {
        var (vm, tunnel) = await OpenAsync();
        vm.ToggleConnectionCommand.Execute(null);
        await Harness.Until(() => vm.ConnState == ConnState.Connected, 40);

        // Stopped by another client of the service, twice: each drop brings the connection back.
        var other = await PipeAsync();
        for (var drop = 1; drop <= 2; drop++)
        {
            await other.StopAsync();
            await Harness.Until(() => vm.ConnState == ConnState.Disconnected, 40);
            Assert.Equal(drop, vm.History.Count);
            await Harness.Until(() => vm.ConnState == ConnState.Connected, 40);
        }
        await CloseAsync(vm, tunnel);
    }

    [AvaloniaFact]
    public async Task AConnectByHandWhileTheReconnectWaitsIsNotStartedAgain()
    {
        var (vm, tunnel) = await DroppedAsync();
        var dropped = DateTime.UtcNow;
        vm.ToggleConnectionCommand.Execute(null);
        await Harness.Until(() => vm.ConnState == ConnState.Connected, 4);
        var restarted = false;
        tunnel.StatusChanged += status => restarted |= status != VpnStatus.Connected;
        // The reconnect loop's 5 s run out with the connection up.
        await Harness.Until(() => DateTime.UtcNow > dropped.AddSeconds(7), 10);
        Assert.False(restarted);
        Assert.Equal(ConnState.Connected, vm.ConnState);
        await CloseAsync(vm, tunnel);
    }

    [AvaloniaFact]
    public async Task TurningReconnectOffWhileItsLoopWaitsStartsNoTry()
    {
        var (vm, tunnel) = await DroppedAsync();
        var dropped = DateTime.UtcNow;
        vm.AutoReconnectEnabled = false;
        var started = false;
        tunnel.StatusChanged += status => started |= status != VpnStatus.Disconnected;
        // The loop's 5 s run out with the setting off.
        await Harness.Until(() => DateTime.UtcNow > dropped.AddSeconds(8), 10);
        Assert.False(started);
        Assert.Equal(ConnState.Disconnected, vm.ConnState);
        await CloseAsync(vm, tunnel);
    }

    [AvaloniaFact]
    public async Task DisconnectInAutoWithAnErrorOnScreenStops()
    {
        var (vm, tunnel) = await OpenAsync(protusKey: "protus-key");
        vm.ToggleConnectionCommand.Execute(null);
        await Harness.Until(() => vm.ConnState == ConnState.Connected, 40);
        // The service's events that came with Connected are applied before the error shows.
        await Task.Delay(500);
        Dispatcher.UIThread.RunJobs();
        vm.ConnectionError = MainViewModel.MainChannelDeadMessage;

        vm.ToggleConnectionCommand.Execute(null);
        await Harness.Until(() => tunnel.Status == VpnStatus.Disconnected && vm.ConnState == ConnState.Disconnected, 40);
        await Task.Delay(500);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(ConnState.Disconnected, vm.ConnState);
        Assert.Equal(TargetKind.Balancer, vm.Target.Kind);
        await CloseAsync(vm, tunnel);
    }
}
