/*
 * Drives the connection side of the main view model. It publishes the node list sorted by measured
 * latency, refreshes the account subscription, and turns tunnel status events into UI state,
 * reconnects and Auto-mode fallbacks. User commands such as ToggleConnection, SelectMode,
 * SelectNode and ConfirmReserve lead into Connect. Connect resolves the target, saves the prior
 * state and hands off to SwitchChannelAsync with callbacks that can roll that state back.
 * ApplyVpnStatus then moves ConnState as Connecting, Connected and Disconnected arrive. Shared
 * flags such as _expectedDisconnect, _switchingChannels and _adoptedUnknown let it tell a planned
 * switch from a drop.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyriLin.Models;
using CyriLin.Services;

namespace CyriLin.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    private void PublishNodes()
    {
        // Servers is rebuilt from scratch each time. Nodes with no measured latency sort as
        // int.MaxValue, so they go last, and the stable OrderBy keeps them in _directNodes order.
        // Example: latencies 40, none, 12 publish as 12, 40, then the unmeasured node.
        Servers.Clear();
        foreach (var row in _directNodes
            .Select(node => new NodeRow(node, _nodeLatency.TryGetValue(node.Endpoint, out var latency) ? latency : null))
            .OrderBy(row => row.LatencyMs ?? int.MaxValue))
            Servers.Add(row);

        // These counts and the health flags are read from the rebuilt list and latency map, so
        // they are raised only after Servers is filled.
        OnPropertyChanged(nameof(NodesOnline));
        OnPropertyChanged(nameof(NodesTotal));
        OnPropertyChanged(nameof(NodesMeasured));
        OnPropertyChanged(nameof(OnlineText));
        NotifyHealth();
    }

    private void NotifyHealth()
    {
        OnPropertyChanged(nameof(NetworkHealth));
        OnPropertyChanged(nameof(IsHealthGood));
        OnPropertyChanged(nameof(IsHealthDegraded));
        OnPropertyChanged(nameof(IsHealthDown));
        OnPropertyChanged(nameof(IsHealthUnknown));
    }

    private void RestoreSelectedNode()
    {
        // If nothing was saved, or the saved endpoint is no longer among _directNodes, Target is
        // left as it was.
        var saved = Session.SelectedNodeEndpoint;
        if (saved is null) return;
        var node = _directNodes.FirstOrDefault(candidate => candidate.Endpoint == saved);
        if (node is null) return;
        Target = ConnectionTarget.Direct(node);
        // Setting _preferredTarget too means ResolveCascade, when asked for Protus outside Protus
        // mode, returns to this node instead of the Balancer.
        _preferredTarget = Target;
    }

    public async Task MeasureLatenciesAsync()
    {
        // Nothing is measured unless fully disconnected. The flag asks the UI for a disconnect,
        // but stays false when there are no nodes to measure anyway.
        if (ConnState != ConnState.Disconnected)
        {
            LatencyNeedsDisconnect = _directNodes.Count > 0;
            return;
        }

        LatencyNeedsDisconnect = false;
        // Iterates a copy, so _directNodes may be replaced during the awaits below without
        // breaking the loop.
        var snapshot = _directNodes.ToList();
        foreach (var node in snapshot)
        {
            // Probes run one after another. ConfigureAwait(true) brings each continuation back to
            // the captured context before the map and Servers are touched. A probe that returns
            // nothing keeps the node's earlier latency.
            var measured = await LatencyProbe.MeasureAsync(node.Host, node.Port).ConfigureAwait(true);
            if (measured is { } milliseconds)
            {
                _nodeLatency[node.Endpoint] = milliseconds;
                PublishNodes();
            }
        }
    }

    public async Task<bool> RefreshSubscriptionAsync()
    {
        // Token and generation are captured before the request. After the ConfigureAwait(false)
        // await, the UI-thread blocks compare them again, so a logout or a new login made
        // meanwhile discards this result.
        var token = _sessionToken;
        if (token is null) return false;
        var generation = _sessionGeneration;
        var result = await AuthApi.RefreshAsync(token).ConfigureAwait(false);
        if (result is AuthResult.SessionRevoked)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Access is revoked only if the same session is still logged in.
                if (_sessionGeneration == generation
                    && _sessionToken == token
                    && AuthStage == AuthStage.LoggedIn)
                    RevokeAccess();
            });
            return false;
        }
        // Any other non-Ok result changes nothing and reports failure.
        if (result is not AuthResult.Ok ok) return false;

        return await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (_sessionGeneration != generation || _sessionToken != token
                || AuthStage != AuthStage.LoggedIn)
                return false;

            TelegramUsername = ok.Username;
            TelegramAvatarDataUri = ok.AvatarDataUri;
            _awgConfigsJson = ok.AwgConfigsJson;
            _protusKey = ok.ProtusKey;
            OnPropertyChanged(nameof(HasProtusKey));
            _xrayConfigsJson = ok.XrayConfigsJson;
            Subscription = ok.Subscription;
            ApplyCorporate(ok.Corporate);
            // The corporate data just applied came from the server, so it is no longer marked as
            // loaded from storage.
            CorporateFromStorage = false;
            CorporateSavedAt = null;

            // A failed save only shows a toast; the new data stays in memory and the refresh still
            // counts as successful.
            if (!Session.Save(ok.Username, ok.AvatarDataUri, ok.SubscriptionUrl,
                    ok.AwgConfigsJson, ok.XrayConfigsJson, ok.ProtusKey, token, Corporate?.RawJson))
                ShowToast("Не удалось сохранить сессию на этом устройстве", 8);

            // Nodes are rebuilt from the configs just received.
            RebuildNodes();
            return true;
        });
    }

    [RelayCommand]
    private async Task RefreshSubscriptionInteractivelyAsync()
    {
        // Re-entry guard: a second press while a refresh runs is ignored.
        if (IsRefreshingStatus) return;
        IsRefreshingStatus = true;
        var updated = await RefreshSubscriptionAsync().ConfigureAwait(true);
        // Runs after the refresh; while connected it measures nothing and only sets
        // LatencyNeedsDisconnect.
        await MeasureLatenciesAsync().ConfigureAwait(true);
        IsRefreshingStatus = false;
        ShowToast(updated ? "Статус обновлён" : "Не получилось обновить статус", 3);
    }

    public void ShowToast(string text, int seconds = 3)
    {
        Toast = text;
        // Cancelling the previous timer means only the newest toast's delay can clear the text.
        _toastTimer?.Cancel();
        _toastTimer = new CancellationTokenSource();
        var cancel = _toastTimer.Token;
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(TimeSpan.FromSeconds(seconds), cancel); }
            catch (TaskCanceledException) { return; }
            // The timer runs on the thread pool, so clearing Toast is posted back to the UI
            // thread. A newer toast shown before the post runs has cancelled it and stays.
            Dispatcher.UIThread.Post(() => { if (!cancel.IsCancellationRequested) Toast = null; });
        }, cancel);
    }

    /// <summary>
    /// Maps each tunnel status onto ConnState and the connection flags. A status for a tunnel this
    /// client did not start (no _explicitConnection) marks it adopted; adopted connections get no
    /// reconnect or Auto fallback, and Connect without a target then asks for a server.
    /// </summary>
    private void ApplyVpnStatus(VpnStatus status)
    {
        switch (status)
        {
            case VpnStatus.Connected:
                if (!_explicitConnection) _adoptedUnknown = true;
                _personalAutoSwitching = false;
                // _routeSawConnecting is set only when a Connecting arrived while routes were
                // pending, so this Connected confirms the new tunnel carries them.
                if (_routeSawConnecting)
                {
                    _personalStatusUnknown = false;
                    if (Target.Kind is not (TargetKind.Personal or TargetKind.PersonalAuto))
                        _activePersonalId = Guid.Empty;
                }
                // The pending routes become the applied ones, which updates
                // DirectRouteCanReconnect.
                if (_routeSawConnecting && _pendingDirectRoutes is { } applied)
                {
                    _appliedDirectRoutes = applied;
                    _pendingDirectRoutes = null;
                    _routeSawConnecting = false;
                    NotifyDirectRoutes();
                }
                // A successful connection resets the reconnect backoff to 5 s and re-arms the
                // one-time Auto fallback.
                _reconnectAttempt = 0;
                // While connected on Protus the fallback flag is kept, so ResolveCascade keeps
                // choosing Protus.
                if (Target.Kind != TargetKind.Protus) _autoFellBackToProtus = false;
                _autoTriedBoth = false;
                AutoExhausted = false;
                // _connectedSince is set only on the transition, so a repeated Connected does not
                // restart the elapsed timer.
                if (ConnState != ConnState.Connected)
                {
                    _connectedSince = DateTime.UtcNow;
                    ConnState = ConnState.Connected;
                }
                break;
            case VpnStatus.Connecting:
                if (!_explicitConnection) _adoptedUnknown = true;
                // The service sends Connecting first for a start or a switch: from here on the
                // switch is under way, and a Disconnected is its outcome or a later drop.
                _switchingChannels = false;
                // Any Disconnected after this Connecting counts as unexpected again.
                _expectedDisconnect = false;
                // Pending routes are confirmed by the next Connected.
                if (_pendingDirectRoutes is not null)
                {
                    _routeSawConnecting = true;
                    _rejectPendingSwitch = null;
                }
                _connectedSince = null;
                ElapsedText = "00:00:00";
                ConnState = ConnState.Connecting;
                break;
            case VpnStatus.Disconnected:
                // A Disconnected during a channel switch, before its Connecting, is part of the
                // switch. The UI stays in Connecting, and no fallback or reconnect is triggered.
                if (_switchingChannels)
                {
                    _expectedDisconnect = false;
                    _connectedSince = null;
                    ElapsedText = "00:00:00";
                    ConnState = ConnState.Connecting;
                    break;
                }
                // wasActive is read before ConnState is overwritten; a drop from Connecting also
                // counts.
                var wasActive = ConnState != ConnState.Disconnected;
                ConnState = ConnState.Disconnected;
                // History gets a row only if a connection had actually been up. It records the
                // tunnel's last error or "отключено", the elapsed text and the local time.
                if (wasActive && _connectedSince is not null)
                    History.Insert(0, new HistoryItem(Target.Title, _tunnel.LastError ?? "отключено", ElapsedText,
                        DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture)));
                _personalStatusUnknown = false;
                _pendingDirectRoutes = null;
                _connectedSince = null;
                ElapsedText = "00:00:00";
                if (_tunnel.LastError is { } stopped)
                    ConnectionError = stopped;
                // A drop is unexpected when something was active and ToggleConnection had not
                // marked it as planned.
                var unexpected = wasActive && !_expectedDisconnect;
                _expectedDisconnect = false;
                // Reconnects only after unexpected drops of connections this client started
                // itself. A fallback below that fails before the service answers is retried too.
                if (unexpected && AutoReconnectEnabled && !_adoptedUnknown) ScheduleReconnect();
                // After an unexpected drop or a failed start, Auto mode tries the other channel
                // once. Balancer falls back to Protus when a Protus key exists, and Protus falls
                // back to Balancer. _autoTriedBoth blocks a second switch until a connect succeeds
                // or a mode is selected again.
                if (unexpected && !_adoptedUnknown && ConnectMode == ConnectMode.Auto
                    && Target.Kind is TargetKind.Balancer or TargetKind.Protus
                    && ConnectionError is not null && !_autoTriedBoth)
                {
                    // Example: in Auto, Balancer fails with an error and a Protus key exists, so
                    // Protus is tried next. If Protus then fails too, _autoTriedBoth blocks
                    // another switch and AutoExhausted becomes true.
                    _autoTriedBoth = true;
                    ConnectionError = null;
                    if (Target.Kind == TargetKind.Balancer && HasProtusKey)
                    {
                        _autoFellBackToProtus = true;
                        // Posted, so Connect runs after this status handler has returned.
                        Dispatcher.UIThread.Post(() => Connect(ConnectionTarget.Protus));
                        break;
                    }
                    if (Target.Kind == TargetKind.Protus)
                    {
                        _autoFellBackToProtus = false;
                        Dispatcher.UIThread.Post(() => Connect(ConnectionTarget.Balancer));
                        break;
                    }
                }
                // AutoExhausted is true only when Auto has already used its one switch and an
                // error still stands.
                AutoExhausted = !_adoptedUnknown && ConnectMode == ConnectMode.Auto && _autoTriedBoth
                    && ConnectionError is not null;
                break;
        }
    }

    private void UpdateElapsed()
    {
        if (_connectedSince is not { } since)
        {
            ElapsedText = "00:00:00";
            return;
        }
        // Negative spans are clamped to zero. Example: 90061 s gives 1 day, remainder 3661 s, so
        // the text is "1д 01:01:01".
        var seconds = (long)Math.Max(0, (DateTime.UtcNow - since).TotalSeconds);
        var days = seconds / 86400;
        var hours = (seconds % 86400) / 3600;
        var minutes = (seconds % 3600) / 60;
        var secs = seconds % 60;
        ElapsedText = days > 0
            ? string.Format(CultureInfo.InvariantCulture, "{0}д {1:D2}:{2:D2}:{3:D2}", days, hours, minutes, secs)
            : string.Format(CultureInfo.InvariantCulture, "{0:D2}:{1:D2}:{2:D2}", hours, minutes, secs);
    }

    /// <summary>
    /// Only one reconnect loop exists at a time, and a call while one is pending does nothing. Each
    /// try connects only while disconnected or adopted. The loop stops once a connection is up or
    /// CancelReconnect runs.
    /// </summary>
    private void ScheduleReconnect()
    {
        if (_reconnect is not null) return;
        _reconnect = new CancellationTokenSource();
        var cancel = _reconnect.Token;
        _ = Task.Run(async () =>
        {
            while (!cancel.IsCancellationRequested)
            {
                // Each wait is longer than the last (see ReconnectDelay) and ends the loop at once
                // if cancelled.
                try { await Task.Delay(TimeSpan.FromSeconds(ReconnectDelay()), cancel); }
                catch (TaskCanceledException) { break; }
                if (cancel.IsCancellationRequested) break;
                // Connect changes UI state, so it runs on the UI thread and has started before the
                // result is polled. A connection made during the delay is left alone.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (ConnState == ConnState.Disconnected || _adoptedUnknown) Connect();
                });
                // Stops once Connected. A Disconnected or a timeout leads to the next, longer
                // wait.
                if (await WaitForConnectionResultAsync(cancel)) break;
            }
            // A loop that has ended leaves room for the next drop's.
            Dispatcher.UIThread.Post(() => { if (_reconnect?.Token == cancel) _reconnect = null; });
        }, cancel);
    }

    private async Task<bool> WaitForConnectionResultAsync(CancellationToken cancel)
    {
        // Polls at most 50 times, 100 ms apart, so about 5 s. A connection still Connecting after
        // that counts as a failed try.
        for (var polls = 0; polls < 50 && !cancel.IsCancellationRequested; polls++)
        {
            // ConnState is read synchronously on the UI thread, where it is written.
            var state = Dispatcher.UIThread.Invoke(() => ConnState);
            if (state == ConnState.Connected) return true;
            if (state == ConnState.Disconnected) return false;
            try { await Task.Delay(100, cancel); }
            catch (TaskCanceledException) { return false; }
        }
        return false;
    }

    // Переподключение: 5с, 30с, затем каждые 60с
    private int ReconnectDelay()
    {
        // The counter goes back to 0 on a Connected status and in CancelReconnect. Example: tries
        // 0, 1, 2, 3 wait 5, 30, 60 and 60 seconds.
        var attempt = _reconnectAttempt++;
        return attempt == 0 ? 5 : attempt == 1 ? 30 : 60;
    }

    private void CancelReconnect()
    {
        // After this, the ended loop's final post sees a different or null token and leaves any
        // newer loop in place.
        _reconnect?.Cancel();
        _reconnect = null;
        _reconnectAttempt = 0;
    }

    [RelayCommand]
    private void ToggleConnection()
    {
        switch (ConnState)
        {
            case ConnState.Disconnected:
                // An adopted connection that dropped has no known target, so the user has to pick
                // one first.
                if (_adoptedUnknown)
                {
                    ShowToast("Выберите сервер для подключения", 3);
                    return;
                }
                if (Target.Kind == TargetKind.PersonalAuto)
                {
                    ConnectPersonalAuto();
                    return;
                }
                Connect();
                return;
            case ConnState.Connected:
                CancelReconnect();
                // Disconnecting from Reserve returns to the connection that ran before it instead
                // of stopping the tunnel.
                if (Target.Kind == TargetKind.Reserve && _beforeReserve is { } restored)
                {
                    _beforeReserve = null;
                    Connect(restored);
                    return;
                }
                _beforeReserve = null;
                // Marks the coming Disconnected as planned, so it triggers neither a reconnect nor
                // an Auto fallback.
                _expectedDisconnect = true;
                ConnState = ConnState.Disconnecting;
                // Not awaited; ConnState reaches Disconnected through ApplyVpnStatus.
                _ = _tunnel.StopAsync();
                break;
            // Presses are ignored while a transition is under way.
            case ConnState.Connecting:
            case ConnState.Disconnecting:
                break;
        }
    }

    [RelayCommand]
    private void SelectMode(string id)
    {
        var mode = ConnectModes.From(id);
        // Choosing the current mode again does nothing, unless the connection is adopted or a
        // personal target is active; in those cases it switches back to a mode target.
        if (!_adoptedUnknown && mode == ConnectMode &&
            Target.Kind is not (TargetKind.Personal or TargetKind.PersonalAuto)) return;
        if (mode == ConnectMode.Protus && !HasProtusKey)
        {
            ShowToast("Protus не подключён к этому аккаунту", 3);
            return;
        }
        ConnectMode = mode;
        _adoptedUnknown = false;
        _explicitConnection = true;
        // A fresh choice gets a full Auto fallback round again.
        _autoFellBackToProtus = false;
        _autoTriedBoth = false;
        // Node and personal targets are replaced by the Balancer, and ResolveCascade then applies
        // the mode.
        if (Target.Kind is TargetKind.Node or TargetKind.Personal or TargetKind.PersonalAuto)
        {
            Session.SelectedNodeEndpoint = null;
            Target = ConnectionTarget.Balancer;
            _preferredTarget = ConnectionTarget.Balancer;
        }
        // An active connection switches at once. While on Reserve, the new mode only takes effect
        // on a later Connect.
        if (Target.Kind != TargetKind.Reserve && ConnState != ConnState.Disconnected)
            Connect();
    }

    private ConnectionTarget ResolveCascade(ConnectionTarget requested)
    {
        // Examples: mode Protus, Balancer requested, gives Protus. Mode Main, Protus requested,
        // with _preferredTarget a node, gives that node; if the preferred target is Protus too, it
        // gives the Balancer.
        if (requested.Kind is TargetKind.Node or TargetKind.Personal or TargetKind.PersonalAuto)
            return requested;
        if (ConnectMode == ConnectMode.Protus
            || (ConnectMode != ConnectMode.Main && HasProtusKey && _autoFellBackToProtus))
            return ConnectionTarget.Protus;
        return requested.Kind != TargetKind.Protus ? requested
            : _preferredTarget.Kind != TargetKind.Protus ? _preferredTarget : ConnectionTarget.Balancer;
    }

    public void Connect(ConnectionTarget? newTarget = null)
    {
        if (_adoptedUnknown && newTarget is null)
        {
            ShowToast("Выберите сервер для подключения", 3);
            return;
        }
        // The effective target is newTarget when given, otherwise the current Target.
        var personal = (newTarget ?? Target).Kind is TargetKind.Personal or TargetKind.PersonalAuto;
        // PersonalAuto uses the profile in _activePersonalId, Personal its own PersonalId. An
        // unknown id gives null, which refuses below without changing any state.
        var chosenPersonal = personal
            ? PersonalProfiles.FirstOrDefault(profile => profile.Id == ((newTarget ?? Target).Kind == TargetKind.PersonalAuto
                ? _activePersonalId
                : (newTarget ?? Target).PersonalId))
            : null;
        if (personal && (IsCorporate || chosenPersonal is null))
        {
            PersonalMessage = "Личный сервер недоступен";
            return;
        }
        // Captured so that Reject does nothing once the session has changed, such as after a
        // logout.
        var connectionGeneration = _sessionGeneration;
        // Snapshot of every field changed below, restored by RollBack.
        var previousTarget = Target;
        var previousPreferredTarget = _preferredTarget;
        var previousConnState = ConnState;
        var previousPersonalStatusUnknown = _personalStatusUnknown;
        var previousConnectedSince = _connectedSince;
        var previousElapsedText = ElapsedText;
        var previousExplicitConnection = _explicitConnection;
        var previousAdoptedUnknown = _adoptedUnknown;
        var previousExpectedDisconnect = _expectedDisconnect;
        var previousSwitchingChannels = _switchingChannels;
        var previousBeforeReserve = _beforeReserve;
        // Entering Reserve from a running non-Reserve target remembers that target for
        // ToggleConnection to return to. From a disconnected state, or from Reserve, nothing is
        // remembered.
        if (newTarget?.Kind == TargetKind.Reserve)
            _beforeReserve = ConnState != ConnState.Disconnected
                && Target.Kind != TargetKind.Reserve ? Target : null;

        _explicitConnection = true;
        if (newTarget is not null)
        {
            _adoptedUnknown = false;
            Target = newTarget;
            // Reserve never becomes the preferred target.
            if (newTarget.Kind != TargetKind.Reserve) _preferredTarget = newTarget;
        }
        // Reserve is used as is; every other target goes through the mode cascade.
        if (Target.Kind != TargetKind.Reserve) Target = ResolveCascade(Target);
        // Route confirmation starts over for this attempt.
        _pendingDirectRoutes = null;
        _routeSawConnecting = false;
        _personalStatusUnknown = true;
        _connectedSince = null;
        ElapsedText = "00:00:00";
        // The UI shows Connecting straight away. Refusals undo this through RollBack; status
        // events move it on.
        ConnState = ConnState.Connecting;
        ConnectionError = null;
        // Every refusal puts back the state saved above, so whatever ran before keeps showing.
        void RollBack()
        {
            Target = previousTarget;
            _preferredTarget = previousPreferredTarget;
            _personalStatusUnknown = previousPersonalStatusUnknown;
            _connectedSince = previousConnectedSince;
            ElapsedText = previousElapsedText;
            _explicitConnection = previousExplicitConnection;
            _adoptedUnknown = previousAdoptedUnknown;
            _expectedDisconnect = previousExpectedDisconnect;
            _switchingChannels = previousSwitchingChannels;
            _beforeReserve = previousBeforeReserve;
            _pendingDirectRoutes = null;
            _rejectPendingSwitch = null;
            ConnState = previousConnState;
        }
        void Reject(string message)
        {
            // A refusal for an older session leaves the current state alone.
            if (_sessionGeneration != connectionGeneration) return;
            RollBack();
            ConnectionError = message;
        }
        // Not awaited. The tuple gives the saved direct routes (none under corporate access), the
        // corporate flag, the tunnel policy and whether the company allows Reserve.
        _ = SwitchChannelAsync(
            personal,
            chosenPersonal,
            connectionGeneration,
            Reject,
            RollBack,
            () => Reject(CorporateBlockText),
            () => { RollBack(); CurrentPage = AppPage.Auth; },
            () => (IsCorporate ? [] : _savedDirectRoutes.ToArray(), IsCorporate, PolicyForTunnel(), !ReserveDeniedByCompany),
            () => Reject("В Резерве нельзя применить домен с поддоменами. Выберите основной канал."),
            () => Reject(_tunnel.LastError ?? "Служба LANDETRO Connect не отвечает — переустановите приложение"));
    }

    private void Fail(string message)
    {
        ConnState = ConnState.Disconnected;
        ConnectionError = message;
    }

    [RelayCommand]
    private void ClearConnectionError() => ConnectionError = null;

    [RelayCommand]
    private void OpenProfile() => CurrentPage = AppPage.Profile;

    [RelayCommand]
    private void OpenNetwork()
    {
        CurrentPage = AppPage.Network;
        // Not awaited; while connected it only raises LatencyNeedsDisconnect.
        _ = MeasureLatenciesAsync();
    }

    [RelayCommand]
    private void OpenCountries() => CurrentPage = AppPage.Countries;

    [RelayCommand]
    private void BackToConnect() => CurrentPage = AppPage.Connect;

    [RelayCommand]
    private void BackToNetwork() => CurrentPage = AppPage.Network;

    [RelayCommand]
    private void SelectBalancer()
    {
        // Clearing the saved endpoint stops RestoreSelectedNode from bringing back a node later.
        Session.SelectedNodeEndpoint = null;
        Connect(ConnectionTarget.Balancer);
        CurrentPage = AppPage.Connect;
    }

    [RelayCommand]
    private void ToggleReserve()
    {
        // While Reserve is active this acts as a disconnect, which ToggleConnection turns into a
        // return to the previous target.
        if (IsReserveActive)
        {
            ToggleConnection();
            CurrentPage = AppPage.Connect;
            return;
        }
        // Only an explicit ReserveAllowed false blocks; with no corporate data Reserve is offered.
        if (Corporate is { ReserveAllowed: false })
        {
            ShowToast(CorporateAccess.ReserveDeniedMessage, 5);
            return;
        }
        IsReserveConfirmOpen = true;
    }

    [RelayCommand]
    private void CancelReserve() => IsReserveConfirmOpen = false;

    [RelayCommand]
    private void ConfirmReserve()
    {
        IsReserveConfirmOpen = false;
        Connect(ConnectionTarget.Reserve);
        CurrentPage = AppPage.Connect;
    }

    [RelayCommand]
    private void SelectNode(NodeRow? row)
    {
        if (row is null) return;
        // Saved, so RestoreSelectedNode can pick this node again.
        Session.SelectedNodeEndpoint = row.Node.Endpoint;
        Connect(ConnectionTarget.Direct(row.Node));
        CurrentPage = AppPage.Connect;
    }

    private static void OpenExternal(string url)
    {
        // Any failure to start the shell handler is silently ignored.
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch { }
    }
}
