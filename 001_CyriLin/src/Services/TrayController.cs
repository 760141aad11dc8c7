/*
 * Ties the main window and the view model to a tray icon. Menu and icon clicks are posted to the
 * UI thread, and minimizing hides the window instead. Closing the window and the exit item both
 * run one shutdown, which waits up to five seconds for a disconnect and then stops the desktop
 * lifetime. Changes to state, elapsed time, target or mode refresh the tooltip and the toggle
 * item. Dispose detaches all three handlers and removes the icon.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Threading;
using CyriLin.Models;
using CyriLin.ViewModels;

namespace CyriLin.Services;

/// <summary>
/// Меню трея: «Подключить/Отключить», «Открыть LANDETRO Connect», «Выйти и отключиться».
/// Окно вынесено в трей: при сворачивании прячется, закрытие отключает
/// туннель и завершает приложение. Текущее состояние отражается в подсказке трея.
/// </summary>
public sealed class TrayController : IDisposable
{
    private readonly MainViewModel _model;
    private readonly Window _window;
    private readonly IClassicDesktopStyleApplicationLifetime _desktop;
    private readonly TrayIcon _icon;
    private readonly NativeMenuItem _toggleItem;
    /// <summary>
    /// Set once, when shutdown starts. The exit item and repeated closes cannot start a second
    /// shutdown, and a Closing raised after that is let through instead of cancelled.
    /// </summary>
    private bool _exiting;

    public TrayController(MainViewModel model, Window window, IClassicDesktopStyleApplicationLifetime desktop)
    {
        _model = model;
        _window = window;
        _desktop = desktop;

        _toggleItem = new NativeMenuItem("Подключить");
        _toggleItem.Click += (_, _) => Dispatcher.UIThread.Post(() => _model.ToggleConnectionCommand.Execute(null));

        var show = new NativeMenuItem("Открыть LANDETRO Connect");
        show.Click += (_, _) => Dispatcher.UIThread.Post(Show);

        var exit = new NativeMenuItem("Выйти и отключиться");
        exit.Click += (_, _) => Dispatcher.UIThread.Post(() => { if (!_exiting) { _exiting = true; _ = ShutdownWithTunnelAsync(); } });

        var menu = new NativeMenu();
        menu.Add(show);
        menu.Add(_toggleItem);
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(exit);

        _icon = new TrayIcon { Icon = LoadIcon(), Menu = menu, IsVisible = true };
        // Щелчок по иконке поднимает окно.
        _icon.Clicked += (_, _) => Dispatcher.UIThread.Post(Show);
        TrayIcon.SetIcons(Application.Current!, new TrayIcons { _icon });

        _window.PropertyChanged += OnWindowPropertyChanged;
        _window.Closing += OnWindowClosing;
        _model.PropertyChanged += OnModelPropertyChanged;
        Refresh();
    }

    private static WindowIcon? LoadIcon()
    {
        try
        {
            using var stream = AssetLoader.Open(new Uri("avares://CyriLin/Assets/landetro-connect.ico"));
            return new WindowIcon(stream);
        }
        catch
        {
            return null;
        }
    }

    private void OnWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != Window.WindowStateProperty) return;
        // Сворачивание убирает окно в трей.
        // WindowState остаётся у скрытого окна, поэтому возвращаем Normal.
        if (_window.WindowState != WindowState.Minimized) return;
        // Setting Normal raises WindowStateProperty again, but that nested call stops at the
        // Minimized check, so Hide runs only once.
        _window.WindowState = WindowState.Normal;
        Hide();
    }

    /// <summary>Закрытие окна срабатывает как «Выйти и отключиться».</summary>
    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_exiting) return;
        // The first close is cancelled so the tunnel can be disconnected first.
        // ShutdownWithTunnelAsync then ends the application itself.
        e.Cancel = true;
        _exiting = true;
        _ = ShutdownWithTunnelAsync();
    }

    private async Task ShutdownWithTunnelAsync()
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so Shutdown below runs on the
            // UI thread where both callers start it.
            await _model.DisconnectForExitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(true);
        }
        catch
        {
            // Отключение уже ограничено таймаутом; выход не ждёт дольше.
        }

        // Reached even when the disconnect threw, so exit never depends on the tunnel closing
        // cleanly.
        _desktop.Shutdown();
    }

    private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these four properties affect the tray. Refresh is posted so that it updates the
        // icon and menu on the UI thread.
        if (e.PropertyName is nameof(MainViewModel.ConnState)
            or nameof(MainViewModel.ElapsedText)
            or nameof(MainViewModel.Target)
            or nameof(MainViewModel.ConnectMode))
            Dispatcher.UIThread.Post(Refresh);
    }

    private void Show()
    {
        _window.Show();
        _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    private void Hide() => _window.Hide();

    private void Refresh()
    {
        _icon.ToolTipText = BuildTooltip();
        _toggleItem.Header = _model.ConnState == ConnState.Connected ? "Отключить" : "Подключить";
        // Only the two stable states allow a click. For example, Connecting gives the header
        // "Подключить" and leaves the item disabled.
        _toggleItem.IsEnabled = _model.ConnState is ConnState.Disconnected or ConnState.Connected;
    }

    private string BuildTooltip()
    {
        // Reserve shows only the elapsed time. Other connected targets show the network name when
        // IsAutoCascade is set, otherwise the target title, then the time on a third line.
        // Unlisted states fall to "not connected".
        return _model.ConnState switch
        {
            ConnState.Connected
                => _model.Target.Kind == TargetKind.Reserve
                    ? $"LANDETRO Connect\nРезервный канал · {_model.ElapsedText}"
                    : $"LANDETRO Connect\nПодключено · {(_model.IsAutoCascade ? "Сеть LANDETRO ИИ" : _model.Target.Title)}\n{_model.ElapsedText}",
            ConnState.Connecting => "LANDETRO Connect\nПодключение…",
            ConnState.Disconnecting => "LANDETRO Connect\nОтключение…",
            _ => "LANDETRO Connect\nНе подключено"
        };
    }

    public void Dispose()
    {
        _window.PropertyChanged -= OnWindowPropertyChanged;
        _window.Closing -= OnWindowClosing;
        _model.PropertyChanged -= OnModelPropertyChanged;
        _icon.IsVisible = false;
        _icon.Dispose();
    }
}
