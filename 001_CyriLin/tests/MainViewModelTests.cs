using Avalonia.Headless.XUnit;
using CyriLin.Models;
using CyriLin.Services;
using CyriLin.ViewModels;

namespace CyriLin.Tests;

public sealed class MainViewModelTests
{
    private const string Reserve = """[{"conf":"[Interface]\nPrivateKey = AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=\nAddress = 10.8.0.2/32\n[Peer]\nPublicKey = AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=\nAllowedIPs = 0.0.0.0/0\nEndpoint = 192.0.2.1:51820"}]""";

    private static async Task<MainViewModel> ConnectedAsync()
    {
        var vm = new MainViewModel();
        vm.ToggleConnectionCommand.Execute(null);
        await Harness.Until(() => vm.ConnState == ConnState.Connected);
        // A switch counts as under way for three seconds after its start.
        await Task.Delay(3200);
        return vm;
    }

    [AvaloniaFact]
    public async Task ConnectsAndDisconnectsThroughTheMock()
    {
        Harness.FreshProfile();
        Harness.SignedIn();
        var vm = await ConnectedAsync();
        Assert.Equal("ПОДКЛЮЧЕНО", vm.StateWord);

        vm.ToggleConnectionCommand.Execute(null);
        await Harness.Until(() => vm.ConnState == ConnState.Disconnected);
        Assert.Null(vm.ConnectionError);
        Assert.Single(vm.History);
    }

    [AvaloniaFact]
    public async Task ModeChangeReconnectsInTheNewMode()
    {
        Harness.FreshProfile();
        Harness.SignedIn();
        var vm = await ConnectedAsync();

        vm.SelectModeCommand.Execute("main");
        Assert.Equal(ConnectMode.Main, vm.ConnectMode);
        Assert.Equal(ConnState.Connecting, vm.ConnState);
        await Harness.Until(() => vm.ConnState == ConnState.Connected);
        Assert.Equal("main", Session.ConnectMode);

        // Protus needs a key that this account does not have.
        vm.SelectModeCommand.Execute("protus");
        Assert.Equal(ConnectMode.Main, vm.ConnectMode);
        Assert.Equal("Protus не подключён к этому аккаунту", vm.Toast);
    }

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
        DirectRouteStore.Save(["*.example.com"]);
        var vm = new MainViewModel();
        vm.ConfirmReserveCommand.Execute(null);
        await Harness.Until(() => vm.ConnectionError is not null);
        Assert.Equal("В Резерве нельзя применить домен с поддоменами. Выберите основной канал.", vm.ConnectionError);
        Assert.Equal(ConnState.Disconnected, vm.ConnState);
        Assert.False(vm.IsReserveActive);
    }

    [AvaloniaFact]
    public void DirectRouteEditIsSaved()
    {
        Harness.FreshProfile();
        var vm = new MainViewModel();
        vm.DirectRouteInput = "Example.com";
        vm.DirectRouteIncludeSubdomains = true;
        vm.AddDirectRouteCommand.Execute(null);
        Assert.True(vm.DirectRouteCanSave);
        vm.SaveDirectRoutesCommand.Execute(null);
        Assert.Equal(["*.example.com"], DirectRouteStore.Load());
        Assert.False(vm.DirectRouteDirty);

        vm.DirectRouteInput = "not a route";
        vm.AddDirectRouteCommand.Execute(null);
        Assert.Equal("Проверьте адрес и лимит: не более 100 маршрутов", vm.DirectRouteMessage);
    }

    [AvaloniaFact]
    public void PersonalImportIsAddedAndAStaleRevisionRefused()
    {
        Harness.FreshProfile();
        var vm = new MainViewModel();
        vm.PersonalImportText = "vless://0b5f6f2e-1c2d-4e3f-8a9b-0c1d2e3f4a5b@vpn.example:443?security=tls#Дом";
        vm.PreviewPersonalImportCommand.Execute(null);
        Assert.True(vm.HasSinglePersonalPreview);
        vm.AddPersonalImportCommand.Execute(null);
        var profile = Assert.Single(vm.PersonalProfiles);
        Assert.Equal("Дом", profile.Name);
        Assert.Single(PersonalServerStore.Load().Profiles);

        // Another window of the client saves in between: this one's revision is stale.
        var stored = PersonalServerStore.Load();
        PersonalServerStore.Save([stored.Profiles[0] with { Name = "Дача" }], stored.Revision);
        vm.UpdatePersonal(profile, include: true);
        Assert.Equal("Не удалось сохранить изменения", vm.PersonalMessage);
        Assert.Equal("Дача", PersonalServerStore.Load().Profiles[0].Name);
    }

    [AvaloniaFact]
    public void SignOutForgetsTheSession()
    {
        Harness.FreshProfile();
        Harness.SignedIn();
        var vm = new MainViewModel();
        Assert.True(vm.IsConnectPage);
        vm.SignOutCommand.Execute(null);
        Assert.Equal(AuthStage.Idle, vm.AuthStage);
        Assert.True(vm.IsAuthPage);
        Assert.Null(Session.Load());
        Assert.Equal(AuthStage.Idle, new MainViewModel().AuthStage);
    }

    [AvaloniaFact]
    public void SettingsSurviveARestart()
    {
        Harness.FreshProfile();
        Harness.SignedIn();
        var vm = new MainViewModel
        {
            AutoReconnectEnabled = false,
            IsAppearanceDark = true,
        };
        vm.SelectModeCommand.Execute("main");

        var restarted = new MainViewModel();
        Assert.False(restarted.AutoReconnectEnabled);
        Assert.Equal(AppAppearance.Dark, restarted.Appearance);
        Assert.Equal(ConnectMode.Main, restarted.ConnectMode);
        Assert.Equal(AuthStage.LoggedIn, restarted.AuthStage);
    }
}
