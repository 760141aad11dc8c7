using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CyriLin.Models;
using CyriLin.Services;
using CyriLin.ViewModels;

namespace CyriLin.Views;

public partial class MainWindow : Window
{
    // The panels' shake animations set RenderTransform, which has no animator of its own.
    static MainWindow() =>
        Avalonia.Animation.Animation.RegisterCustomAnimator<Avalonia.Media.ITransform, TransformAnimator>();

    /// <summary>
    /// A value that is not TransformOperations, null included, counts as identity, so a plain
    /// transform still interpolates.
    /// </summary>
    private sealed class TransformAnimator : Avalonia.Animation.InterpolatingAnimator<Avalonia.Media.ITransform>
    {
        public override Avalonia.Media.ITransform Interpolate(double progress, Avalonia.Media.ITransform oldValue, Avalonia.Media.ITransform newValue) =>
            Avalonia.Media.Transformation.TransformOperations.Interpolate(
                oldValue as Avalonia.Media.Transformation.TransformOperations ?? Avalonia.Media.Transformation.TransformOperations.Identity,
                newValue as Avalonia.Media.Transformation.TransformOperations ?? Avalonia.Media.Transformation.TransformOperations.Identity,
                progress);
    }

    private MainViewModel? _watched;
    private DispatcherTimer? _emergencyTimer;
    private int _emergencySeconds;
    private string? _emergencyDismissed;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The old model is unsubscribed first so a replaced view model stops driving this window.
        if (_watched is not null) _watched.PropertyChanged -= OnModelChanged;
        _watched = DataContext as MainViewModel;
        var autoConnect = this.FindControl<CheckBox>("AutoConnectCheckBox");
        // The handlers are not attached when the window's controls are not there.
        if (_watched is null || autoConnect is null) return;
        _watched.PropertyChanged += OnModelChanged;
        _watched.History.CollectionChanged += (_, _) => ShowState();
        this.FindControl<ComboBox>("ProfileTemplateComboBox")!.ItemsSource = _watched.PersonalProfiles;
        this.FindControl<ItemsControl>("HistoryList")!.ItemsSource = _watched.History;
        autoConnect.IsChecked = Session.ConnectAtStart;
        this.FindControl<CheckBox>("AskDirectCheckBox")!.IsChecked = Session.AskBeforeConnect;
        ShowState();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Minimizes only when a non-null error arrives while auto-minimize is checked.
        if (e.PropertyName == nameof(MainViewModel.ConnectionError) && _watched?.ConnectionError is not null
            && this.FindControl<CheckBox>("AutoMinimizeCheckBox")?.IsChecked == true)
            WindowState = WindowState.Minimized;
        ShowState();
    }

    /// <summary>Brings the connect panel's own controls in line with the view model.</summary>
    private void ShowState()
    {
        if (_watched is not { } vm) return;
        this.FindControl<Button>("ConnectButton")!.Content = vm.ConnState switch
        {
            ConnState.Connected => "ОТКЛЮЧИТЬ",
            ConnState.Connecting => "ПОДКЛЮЧЕНИЕ…",
            ConnState.Disconnecting => "ОТКЛЮЧЕНИЕ…",
            _ => "ПОДКЛЮЧИТЬ",
        };
        // While a connection step is set it is shown instead of the detail.
        this.FindControl<TextBlock>("ConnectionSummary")!.Text = vm.ConnectionStep ?? vm.StatusDetail;
        this.FindControl<Border>("HistoryPanel")!.IsVisible = vm.History.Count > 0;
        this.FindControl<Border>("DpiExhaustedOverlay")!.IsVisible = vm.AutoExhausted;
        this.FindControl<PingArcControl>("PingArc")!.LatencyMs = vm.CurrentLatencyMs;
        this.FindControl<Border>("PingArcWrapper")!.IsVisible = vm.CurrentLatencyMs is not null;

        // A dead main channel outside Auto counts down to Auto, once for each such error.
        var dead = vm.ConnectionError == MainViewModel.MainChannelDeadMessage && vm.ConnectMode != ConnectMode.Auto;
        // The dismissed error text is kept only while the dead state lasts. Clearing it re-arms
        // the countdown, so the same message set again starts a new one.
        if (!dead) _emergencyDismissed = null;
        // A running timer or a dismissal for this error blocks a second countdown.
        if (dead && _emergencyTimer is null && _emergencyDismissed is null) StartEmergency();
    }

    private void StartEmergency()
    {
        // Ticks come once a second, showing 2, 1, 0, and switching happens at 0, about three
        // seconds after start.
        _emergencySeconds = 3;
        this.FindControl<TextBlock>("EmergencyCountdownText")!.Text = "3";
        this.FindControl<Border>("EmergencyPanel")!.IsVisible = true;
        _emergencyTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _emergencyTimer.Tick += (_, _) =>
        {
            _emergencySeconds--;
            this.FindControl<TextBlock>("EmergencyCountdownText")!.Text = _emergencySeconds.ToString();
            if (_emergencySeconds <= 0) OnEmergencyNow(null, new RoutedEventArgs());
        };
        _emergencyTimer.Start();
    }

    private void StopEmergency()
    {
        _emergencyTimer?.Stop();
        _emergencyTimer = null;
        // Remembers which error was stopped so ShowState does not restart the countdown for it.
        _emergencyDismissed = _watched?.ConnectionError;
        this.FindControl<Border>("EmergencyPanel")!.IsVisible = false;
    }

    private void OnEmergencyCancel(object? sender, RoutedEventArgs e) => StopEmergency();

    private void OnEmergencyNow(object? sender, RoutedEventArgs e)
    {
        StopEmergency();
        // Switching to Auto itself ends the dead state, because that state requires a mode other
        // than Auto.
        _watched?.SelectModeCommand.Execute("auto");
    }

    private void OnDpiOverlayCancel(object? sender, RoutedEventArgs e)
    {
        if (_watched is not null) _watched.AutoExhausted = false;
    }

    private void OnDpiResetAuto(object? sender, RoutedEventArgs e) => _watched?.RestartAutoCommand.Execute(null);

    private void OnHistoryClear(object? sender, RoutedEventArgs e) => _watched?.History.Clear();

    private void OnConnectClick(object? sender, RoutedEventArgs e) => _watched?.ToggleConnectionCommand.Execute(null);

    private void OnProfileTemplateChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox { SelectedItem: PersonalProfile profile } box) return;
        // Cleared so that the same key can be chosen again.
        box.SelectedItem = null;
        // The profile goes in as the DataContext of a new Button sender.
        OnConnectPersonal(new Button { DataContext = profile }, e);
    }

    private void OnAutoConnectCheckedChanged(object? sender, RoutedEventArgs e) =>
        Session.ConnectAtStart = (sender as CheckBox)?.IsChecked == true;

    private void OnAskDirectCheckedChanged(object? sender, RoutedEventArgs e) =>
        Session.AskBeforeConnect = (sender as CheckBox)?.IsChecked == true;
}
