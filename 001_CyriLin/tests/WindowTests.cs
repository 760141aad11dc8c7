using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CyriLin.Models;
using CyriLin.Services;
using CyriLin.ViewModels;
using CyriLin.Views;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;

namespace CyriLin.Tests;

/// <summary>Each page's job, done through the window's own controls.</summary>
public sealed class WindowTests
{
    /// <summary>
    /// Show plus RunJobs lets bindings and OnDataContextChanged finish before any control is looked
    /// up.
    /// </summary>
    private static (MainWindow Window, MainViewModel Model) Open(MainViewModel? model = null)
    {
        model ??= new MainViewModel();
        var window = new MainWindow { DataContext = model };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (window, model);
    }

    private static T Find<T>(Window window, string name) where T : Control =>
        window.FindControl<T>(name) ?? throw new InvalidOperationException(name);

    private static void Click(Window window, string name)
    {
        var button = Find<Button>(window, name);
        // Only visible buttons are clicked, as a user could.
        Assert.True(button.IsEffectivelyVisible, name + " не виден");
        Press(button);
    }

    private static void Press(Button button)
    {
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Takes the first button whose content is exactly this text, and throws when there is none.
    /// </summary>
    private static Button Labelled(Window window, string text) =>
        window.GetLogicalDescendants().OfType<Button>().First(button => button.Content as string == text);

    private static void Type(Window window, string name, string text)
    {
        Find<TextBox>(window, name).Text = text;
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task AuthPageOpensTheEmailPanelAndShowsItsError()
    {
        Harness.FreshProfile();
        var (window, vm) = Open();
        Assert.True(Find<StackPanel>(window, "AuthPage").IsVisible);
        Assert.False(Find<StackPanel>(window, "ConnectPage").IsVisible);
        Click(window, "EmailLoginButton");
        Type(window, "EmailBox", "user@example.com");
        Assert.Equal("user@example.com", vm.EmailInput);
        Click(window, "RequestCodeButton");
        await Harness.Until(() => Find<TextBlock>(window, "EmailErrorText").IsEffectivelyVisible);
        Assert.Equal("Не удалось отправить код — попробуйте позже", Find<TextBlock>(window, "EmailErrorText").Text);
    }

    [AvaloniaFact]
    public async Task ConnectPageConnectsSwitchesModeAndLeadsToTheOtherPages()
    {
        Harness.FreshProfile();
        Harness.SignedIn();
        var (window, vm) = Open();
        Click(window, "ConnectButton");
        await Harness.Until(() => vm.ConnState == ConnState.Connected);
        Assert.Equal("ОТКЛЮЧИТЬ", Find<Button>(window, "ConnectButton").Content);
        Assert.Equal("ПОДКЛЮЧЕНО", Find<TextBlock>(window, "StateText").Text);

        // The switch may run through to Connected within the click's own jobs.
        var states = new List<ConnState>();
        // Every state change is recorded, since Connecting may be passed before Until looks.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.ConnState)) states.Add(vm.ConnState); };
        Click(window, "ModeMainButton");
        Assert.Equal(ConnectMode.Main, vm.ConnectMode);
        Assert.Contains("landetroPrimary", Find<Button>(window, "ModeMainButton").Classes);
        await Harness.Until(() => states.Contains(ConnState.Connecting) && vm.ConnState == ConnState.Connected);
        // Protus needs a key that this account does not have.
        Click(window, "ModeProtusButton");
        // A refused Protus switch leaves the mode at Main and explains why in a toast.
        Assert.Equal(ConnectMode.Main, vm.ConnectMode);
        Assert.Equal("Protus не подключён к этому аккаунту", vm.Toast);

        Click(window, "ConnectButton");
        await Harness.Until(() => vm.ConnState == ConnState.Disconnected);
        Assert.Null(vm.ConnectionError);
        // A disconnect by the user leaves no error and adds one history row.
        Assert.Single(vm.History);

        foreach (var (button, page) in new[] { ("OpenProfileButton", "ProfilePage"), ("OpenNetworkButton", "NetworkPage"),
                     ("OpenDirectRouteButton", "DirectRoutePage"), ("OpenPersonalServersButton", "PersonalServersPage") })
        {
            // Each of these buttons is on the connect page, so the test goes back there before
            // each one.
            vm.CurrentPage = AppPage.Connect;
            Dispatcher.UIThread.RunJobs();
            Click(window, button);
            Assert.True(Find<StackPanel>(window, page).IsVisible, page);
            Assert.False(Find<StackPanel>(window, "ConnectPage").IsVisible);
        }
    }

    [AvaloniaFact]
    public async Task ProfilePageShowsItsToastSavesASettingAndSignsOut()
    {
        Harness.FreshProfile();
        Harness.SignedIn();
        var (window, vm) = Open();
        vm.CurrentPage = AppPage.Profile;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("@tester", Find<TextBlock>(window, "AccountTitleText").Text);
        Press(Labelled(window, "Обновить статус"));
        await Harness.Until(() => vm.Toast is not null);
        Assert.Equal("Не получилось обновить статус", Find<TextBlock>(window, "ToastText").Text);
        Assert.True(Find<TextBlock>(window, "ToastText").IsEffectivelyVisible);
        Find<CheckBox>(window, "AutoReconnectBox").IsChecked = false;
        Find<RadioButton>(window, "AppearanceDarkButton").IsChecked = true;
        // Selecting a mode stores it; the new model below reads every setting back from storage.
        vm.SelectModeCommand.Execute("main");
        var restarted = new MainViewModel();
        Assert.False(restarted.AutoReconnectEnabled);
        Assert.Equal(AppAppearance.Dark, restarted.Appearance);
        Assert.Equal(ConnectMode.Main, restarted.ConnectMode);
        Assert.Equal(AuthStage.LoggedIn, restarted.AuthStage);

        Click(window, "SignOutButton");
        Assert.True(Find<StackPanel>(window, "AuthPage").IsVisible);
        Assert.Equal(AuthStage.Idle, vm.AuthStage);
        // Sign-out clears the stored session, so a fresh model starts Idle.
        Assert.Null(Session.Load());
        Assert.Equal(AuthStage.Idle, new MainViewModel().AuthStage);
    }

    [AvaloniaFact]
    public async Task NetworkPageLeadsToACountryThatConnects()
    {
        Harness.FreshProfile();
        Session.Save("tester", "", null, null, System.Text.Json.JsonSerializer.Serialize(new[]
        {
            new { name = "LANDETRO AI Network", config = Harness.Network },
            new { name = "Узел", config = Harness.Network.Replace("gate.example", "node.example") },
        }), null, "session-token", null);
        var (window, vm) = Open();
        Click(window, "OpenNetworkButton");
        Assert.Equal("Серверов: 1", Find<TextBlock>(window, "OnlineTextBlock").Text);
        Click(window, "OpenCountriesButton");
        var list = Find<ListBox>(window, "CountriesList");
        Assert.Single(list.Items);
        // Choosing a country returns to the connect page with that node as the target.
        list.SelectedIndex = 0;
        Dispatcher.UIThread.RunJobs();
        Assert.True(vm.IsConnectPage);
        Assert.Equal(TargetKind.Node, vm.Target.Kind);
        await Harness.Until(() => vm.ConnState == ConnState.Connected);
    }

    [AvaloniaFact]
    public void DirectRoutePageAddsAndSaves()
    {
        Harness.FreshProfile();
        Harness.SignedIn();
        var (window, vm) = Open();
        Click(window, "OpenDirectRouteButton");
        Type(window, "DirectRouteBox", "not a route");
        Click(window, "AddDirectRouteButton");
        // Text that is not a route is refused with this message.
        Assert.Equal("Проверьте адрес и лимит: не более 100 маршрутов", Find<TextBlock>(window, "DirectRouteMessageText").Text);
        Type(window, "DirectRouteBox", "10.1.0.0/16");
        Click(window, "AddDirectRouteButton");
        Type(window, "DirectRouteBox", "Example.com");
        Find<CheckBox>(window, "DirectRouteSubdomainsBox").IsChecked = true;
        Click(window, "AddDirectRouteButton");
        Assert.Equal(2, Find<ItemsControl>(window, "DirectRouteList").Items.Count);
        Click(window, "SaveDirectRoutesButton");
        // With the subdomains box checked, "Example.com" is stored lowercased as "*.example.com".
        Assert.Equal(["10.1.0.0/16", "*.example.com"], DirectRouteStore.Load());
        Assert.False(vm.DirectRouteDirty);
        Assert.Equal("Сохранено. Изменения применятся при следующем подключении.", Find<TextBlock>(window, "DirectRouteMessageText").Text);
    }

    [AvaloniaFact]
    public async Task PersonalServersPageImportsAndTheSavedKeyConnectsWithoutAskingWhenAskingIsOff()
    {
        Harness.FreshProfile();
        Harness.SignedIn();
        var (window, vm) = Open();
        Click(window, "OpenPersonalServersButton");
        Type(window, "PersonalImportBox", "vless://0b5f6f2e-1c2d-4e3f-8a9b-0c1d2e3f4a5b@vpn.example:443?security=tls");
        Click(window, "PreviewPersonalButton");
        Type(window, "PersonalPreviewNameBox", "Дом");
        Click(window, "AddPersonalButton");
        Assert.Single(Find<ItemsControl>(window, "PersonalConnectionsList").Items);
        Assert.Equal("Дом", PersonalServerStore.Load().Profiles[0].Name);

        // Another window of the client saves in between: this one's revision is stale.
        var stored = PersonalServerStore.Load();
        // Saves with the stored revision, which makes this window's copy out of date. Its next
        // update must fail and leave the other write in place.
        PersonalServerStore.Save([stored.Profiles[0] with { Name = "Дача" }], stored.Revision);
        vm.UpdatePersonal(vm.PersonalProfiles[0], include: true);
        Assert.Equal("Не удалось сохранить изменения", vm.PersonalMessage);
        Assert.Equal("Дача", PersonalServerStore.Load().Profiles[0].Name);

        // Asking is off: the saved key connects at once, with no dialog in between.
        vm.CurrentPage = AppPage.Connect;
        var keys = Find<ComboBox>(window, "ProfileTemplateComboBox");
        // The drop-down is opened so item containers exist and their text can be read.
        keys.IsDropDownOpen = true;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Дом", keys.ContainerFromIndex(0)!.GetVisualDescendants().OfType<TextBlock>().Single().Text);
        keys.IsDropDownOpen = false;
        var ask = Find<CheckBox>(window, "AskDirectCheckBox");
        ask.IsChecked = false;
        // Raising Click runs the handler that stores the choice.
        ask.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.False(Session.AskBeforeConnect);
        Find<ComboBox>(window, "ProfileTemplateComboBox").SelectedIndex = 0;
        await Harness.Until(() => vm.ConnState == ConnState.Connected);
        Assert.Equal(TargetKind.Personal, vm.Target.Kind);
        // No confirmation window was opened.
        Assert.Empty(window.OwnedWindows);
    }

    [AvaloniaFact]
    public async Task DeadMainChannelCountsDownToAuto()
    {
        Harness.FreshProfile();
        Harness.SignedIn();
        var (window, vm) = Open();
        vm.SelectModeCommand.Execute("main");
        vm.ConnectionError = MainViewModel.MainChannelDeadMessage;
        Dispatcher.UIThread.RunJobs();
        Assert.True(Find<Border>(window, "EmergencyPanel").IsVisible);
        Assert.Equal("3", Find<TextBlock>(window, "EmergencyCountdownText").Text);
        // The countdown lasts about three seconds, so six are allowed.
        await Harness.Until(() => vm.ConnectMode == ConnectMode.Auto, 6);
        Assert.False(Find<Border>(window, "EmergencyPanel").IsVisible);

        // Cancelled, the panel goes and the mode stays.
        vm.SelectModeCommand.Execute("main");
        // Clearing the error first re-arms the countdown for the same message.
        vm.ConnectionError = null;
        vm.ConnectionError = MainViewModel.MainChannelDeadMessage;
        Dispatcher.UIThread.RunJobs();
        Press(Labelled(window, "ОТМЕНА"));
        // Waits past the point where an uncancelled countdown would have switched modes.
        await Task.Delay(3500);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(ConnectMode.Main, vm.ConnectMode);
        Assert.False(Find<Border>(window, "EmergencyPanel").IsVisible);
    }

    [AvaloniaFact]
    public async Task DpiOverlayGoesWhenAConnectSucceeds()
    {
        Harness.FreshProfile();
        Harness.SignedIn();
        var (window, vm) = Open();
        vm.AutoExhausted = true;
        Dispatcher.UIThread.RunJobs();
        Assert.True(Find<Border>(window, "DpiExhaustedOverlay").IsVisible);
        Click(window, "ConnectButton");
        await Harness.Until(() => vm.ConnState == ConnState.Connected);
        Assert.False(Find<Border>(window, "DpiExhaustedOverlay").IsVisible);
    }

    [AvaloniaFact]
    public async Task ADropAddsAHistoryRowThatClearGoesWith()
    {
        Harness.FreshProfile();
        Harness.SignedIn();
        var tunnel = new MockTunnelController();
        var (window, vm) = Open(new MainViewModel(tunnel));
        // No reconnect loop outlives the test.
        vm.AutoReconnectEnabled = false;
        vm.ToggleConnectionCommand.Execute(null);
        await Harness.Until(() => vm.ConnState == ConnState.Connected);
        Assert.False(Find<Border>(window, "HistoryPanel").IsVisible);

        // Stopping the tunnel from outside counts as a drop and adds a history row.
        await tunnel.StopAsync();
        await Harness.Until(() => vm.ConnState == ConnState.Disconnected);
        Assert.True(Find<Border>(window, "HistoryPanel").IsVisible);
        var row = (HistoryItem)Assert.Single(Find<ItemsControl>(window, "HistoryList").Items)!;
        Assert.Equal("LANDETRO AI Network", row.Type);

        // Clearing the history hides its panel again.
        Press(Labelled(window, "Очистить"));
        Assert.False(Find<Border>(window, "HistoryPanel").IsVisible);
    }
}
