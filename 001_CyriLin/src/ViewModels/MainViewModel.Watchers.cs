using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyriLin.Models;
using CyriLin.Services;

namespace CyriLin.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    private static readonly TimeSpan StoredPolicyMaxAge = TimeSpan.FromDays(7);

    /// <summary>Connections that ended, newest first.</summary>
    public System.Collections.ObjectModel.ObservableCollection<HistoryItem> History { get; } = new();

    /// <summary>Auto mode has failed on both channels.</summary>
    [ObservableProperty] private bool _autoExhausted;

    /// <summary>The measured latency of the node in use; null while unknown.</summary>
    public int? CurrentLatencyMs =>
        Target.Node is { } node && _nodeLatency.TryGetValue(node.Endpoint, out var ms) ? ms : null;

    /// <summary>Starts Auto over from the balancer, with both channels to try again.</summary>
    [RelayCommand]
    private void RestartAuto()
    {
        AutoExhausted = false;
        _autoFellBackToProtus = false;
        _autoTriedBoth = false;
        _adoptedUnknown = false;
        ConnectMode = ConnectMode.Auto;
        Connect(ConnectionTarget.Balancer);
    }

    #region Автообновление

    private async Task RunUpdateChecksAsync()
    {
        while (true)
        {
            // The first check runs at once, then every six hours.
            await SilentUpdateCheckAsync().ConfigureAwait(false);
            await Task.Delay(TimeSpan.FromHours(6)).ConfigureAwait(false);
        }
    }

    #endregion

    private async Task WatchSessionAsync(CancellationToken token)
    {
        // --- session watchdog: обрыв по дисциплине компании / окнам доступа ---
        while (!token.IsCancellationRequested)
        {
            var corp = Corporate;
            // No session limit means nothing to watch, so the watchdog ends.
            if (corp?.SessionUntil == null) return;
            var left = corp.TimeLeft(DateTimeOffset.Now);
            string? text = null;
            if (left is { } expired && expired.TotalSeconds <= 0)
            {
                text = "Доступ на сегодня закончен — " + corp.ReasonText;
                Dispatcher.UIThread.Post(() =>
                {
                    // The watchdog posts again every 30 seconds while expired, so a stop already
                    // under way is not repeated.
                    if (ConnState is ConnState.Disconnected or ConnState.Disconnecting) return;
                    // expected end — don't let the tunnel's exit open the reserve auto-reconnect loop
                    _expectedDisconnect = true;
                    ConnState = ConnState.Disconnecting;
                    _ = _tunnel.StopAsync();
                });
            }
            else if (left is { } l && l.TotalMinutes <= corp.WarnMinutes)
            {
                // Rounds partial minutes up and never shows zero: 90 seconds left reads "2 min",
                // 10 seconds reads "1 min".
                var m = Math.Max(1, (int)Math.Ceiling(l.TotalMinutes));
                text = $"Соединение будет разорвано через {m} мин — {corp.ReasonText}";
            }
            // A null text clears a warning left from an earlier pass. A pass whose watcher was
            // replaced meanwhile posts nothing, so its warning does not outlive the policy change.
            Dispatcher.UIThread.Post(() => { if (!token.IsCancellationRequested) SessionWarning = text; });
            await Task.Delay(TimeSpan.FromSeconds(30), token).ConfigureAwait(false);
        }
    }

    #region Автоперезапуск и запоминание

    private async Task AutoReconnectAsync(CancellationToken cancel)
    {
        int[] delays = { 1, 3, 5, 10, 20, 30 };   // seconds between attempts
        // _reconnect is cleared however the loop ends: exhausted, broken off or cancelled.
        try
        {
            while (_reconnectAttempt < delays.Length)
            {
                await Task.Delay(TimeSpan.FromSeconds(delays[_reconnectAttempt]), cancel).ConfigureAwait(false);
                // _reconnectAttempt is a field, so the count carries across runs; six attempts at
                // most, about 69 seconds of pauses plus 8 seconds per try.
                _reconnectAttempt++;
                if (!AutoReconnectEnabled || ConnState != ConnState.Disconnected) break; // user acted / connected
                Dispatcher.UIThread.Post(() => Connect());
                // the attempt needs time to come up; if it doesn't, the next round retries
                await Task.Delay(TimeSpan.FromSeconds(8), cancel).ConfigureAwait(false);
                if (ConnState == ConnState.Connected) break;
            }
        }
        catch (OperationCanceledException) { }
        finally { _reconnect = null; }
    }

    #endregion
}
