using Avalonia.Headless.XUnit;
using CyriLin.Models;
using CyriLin.Services;
using CyriLin.ViewModels;

namespace CyriLin.Tests;

public sealed class MainViewModelTests
{
    /// <summary>
    /// One reserve config in the raw JSON array form that ParseConnect keeps as text.
    /// </summary>
    internal const string Reserve = """[{"conf":"[Interface]\nPrivateKey = AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=\nAddress = 10.8.0.2/32\n[Peer]\nPublicKey = AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=\nAllowedIPs = 0.0.0.0/0\nEndpoint = 192.0.2.1:51820"}]""";

    [AvaloniaFact]
    public async Task ReserveStartsAfterConfirmation()
    {
        Harness.FreshProfile();
        Harness.SignedIn(Reserve);
        var vm = new MainViewModel();
        vm.ToggleReserveCommand.Execute(null);
        Assert.True(vm.IsReserveConfirmOpen);
        vm.ConfirmReserveCommand.Execute(null);
        await Harness.Until(() => vm.ConnState == ConnState.Connected);
        Assert.True(vm.IsReserveActive);
        Assert.Equal("РЕЗЕРВ", vm.StateWord);
    }

    [AvaloniaFact]
    public async Task ReserveWithWildcardRouteIsRefusedAndStateRestored()
    {
        Harness.FreshProfile();
        Harness.SignedIn(Reserve);
        // A route with subdomains cannot be used in Reserve.
        DirectRouteStore.Save(["*.example.com"]);
        var vm = new MainViewModel();
        // Confirms without opening the dialog first. The refusal must leave the client
        // disconnected and Reserve off.
        vm.ConfirmReserveCommand.Execute(null);
        await Harness.Until(() => vm.ConnectionError is not null);
        Assert.Equal("В Резерве нельзя применить домен с поддоменами. Выберите основной канал.", vm.ConnectionError);
        Assert.Equal(ConnState.Disconnected, vm.ConnState);
        Assert.False(vm.IsReserveActive);
    }
}
