/*
 * Builds and starts the VPN channel for a switch request, reporting each refusal through the
 * callbacks it receives. It may refresh the subscription, then rechecks _sessionGeneration on the
 * UI thread after awaits and stops silently if a newer session began. Policy, login and Reserve
 * route checks come next, and then a Personal, Reserve or Main channel is chosen. Pending routes
 * are stored and the tunnel is started with _expectedDisconnect and _switchingChannels raised.
 * EditPersonalProfiles separately returns an edited copy of a profile list.
 */
using Avalonia.Threading;
using CyriLin.Models;
using CyriLin.Services;
using CyriLin.Shared;

namespace CyriLin.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    private async Task SwitchChannelAsync(
        bool personal,
        PersonalProfile? chosenPersonal,
        long connectionGeneration,
        Action<string> reject,
        Action rejectPendingSwitch,
        Action showCorporateWindowClosed,
        Action requireLogin,
        Func<(string[] Direct, bool Corporate, string? Policy, bool ReserveAllowed)> readSwitchSettings,
        Action rejectReserveRoutes,
        Action handleStartFailure)
    {
        bool refreshed = false;
        // Non-personal switches to any target but Protus, and any switch while the corporate
        // window is flagged closed, refresh first; refreshed records success so the refresh is not
        // repeated below.
        if (!personal && (Target.Kind != TargetKind.Protus || CorporateWindowClosed))
        {
            refreshed = await RefreshSubscriptionAsync().ConfigureAwait(false);
        }

        // A changed generation means a newer session superseded this request, which then ends
        // without any callback.
        if (await Dispatcher.UIThread.InvokeAsync(() => _sessionGeneration != connectionGeneration)) return;

        if (CorporateWindowClosed)
        {
            if (!refreshed) refreshed = await RefreshSubscriptionAsync().ConfigureAwait(false);
            if (await Dispatcher.UIThread.InvokeAsync(() => _sessionGeneration != connectionGeneration)) return;
            // Only a successful refresh that still reports the window closed stops the switch
            // here; a failed refresh continues to the checks below.
            if (refreshed && CorporateWindowClosed)
            {
                Dispatcher.UIThread.Post(showCorporateWindowClosed);
                return;
            }
        }

        // An expired stored policy needs a refresh from this call, so a personal switch that
        // skipped both refreshes is rejected here.
        if (StoredPolicyExpired && !refreshed)
        {
            Dispatcher.UIThread.Post(() =>
                reject("Не удалось получить правила компании. Подключитесь к интернету и попробуйте снова"));
            return;
        }

        if (AuthStage != AuthStage.LoggedIn)
        {
            Dispatcher.UIThread.Post(requireLogin);
            return;
        }

        var settings = await Dispatcher.UIThread.InvokeAsync(readSwitchSettings);
        string[] direct = settings.Direct;

        if (Target.Kind == TargetKind.Reserve)
        {
            if (!settings.ReserveAllowed)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                    reject(CorporateAccess.ReserveDeniedMessage));
                return;
            }

            try
            {
                // A value that no longer parses throws the same ArgumentException as a suffix
                // entry or an oversized list, so these cases all end in rejectReserveRoutes.
                DirectRouteDraft.RequireReserveSupported(direct.Select(DirectRouteEntry.Parse).ToArray());
            }
            catch (ArgumentException)
            {
                await Dispatcher.UIThread.InvokeAsync(rejectReserveRoutes);
                return;
            }
        }

        VpnChannel channel;
        // A personal request without a chosen profile falls through to the Target-based branches.
        // Personal channels are refused under corporate access and are built with false as their
        // third argument.
        if (personal && chosenPersonal is not null)
        {
            if (settings.Corporate)
            {
                Dispatcher.UIThread.Post(() => reject("Личный сервер недоступен в корпоративном доступе"));
                return;
            }
            channel = new VpnChannel.Personal(chosenPersonal.Server, direct, false);
        }
        else if (Target.Kind == TargetKind.Reserve)
        {
            IReadOnlyList<string> reserveConfigs = SubscriptionConfigs.ReserveConfigs(_awgConfigsJson);
            if (reserveConfigs.Count == 0)
            {
                Dispatcher.UIThread.Post(() => reject("Нет доступных резервных серверов"));
                return;
            }
            channel = new VpnChannel.Reserve(reserveConfigs, direct, settings.Corporate);
        }
        else if (Target.Kind == TargetKind.Protus)
        {
            string protusKey = (_protusKey ?? "").Trim();
            if (protusKey.Length == 0)
            {
                Dispatcher.UIThread.Post(() => reject("Protus не подключён к этому аккаунту — обратитесь в поддержку"));
                return;
            }
            channel = new VpnChannel.Main(ProtusXrayConfig, protusKey, settings.Policy, direct, settings.Corporate);
        }
        else
        {
            string? config = SubscriptionConfigs.SelectXrayConfig(_xrayConfigsJson, Target);
            if (config == null)
            {
                Dispatcher.UIThread.Post(() => reject("Нет активного доступа — войдите заново"));
                return;
            }
            channel = new VpnChannel.Main(config, null, settings.Policy, direct, settings.Corporate);
        }

        // Stored on the UI thread before the tunnel starts, so the routes and reject callback of
        // this switch are in place while it runs.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _pendingDirectRoutes = direct;
            _rejectPendingSwitch = rejectPendingSwitch;
        });

        _expectedDisconnect = true;
        _switchingChannels = true;
        try
        {
            await _tunnel.StartAsync(channel, default).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Any start exception goes to handleStartFailure, and the delay below still runs, so
            // _switchingChannels is cleared on both paths.
            await Dispatcher.UIThread.InvokeAsync(handleStartFailure);
        }

        // Both flags end when the tunnel reports Connecting (ApplyVpnStatus); _switchingChannels
        // ends 3 seconds after the start at the latest.
        await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        _switchingChannels = false;
    }

    private static List<PersonalProfile> EditPersonalProfiles(
        IEnumerable<PersonalProfile> profiles,
        PersonalProfile profile,
        string? name,
        bool? include,
        bool delete)
    {
        // Matches by Id and keeps order. A null name or include leaves that field unchanged, and
        // delete drops the match, so name "A" with include null and delete false only renames the
        // profile.
        return profiles
            .Select(p => p.Id != profile.Id
                ? p
                : p with { Name = name ?? p.Name, IncludeInAuto = include ?? p.IncludeInAuto })
            .Where(p => !delete || p.Id != profile.Id)
            .ToList();
    }
}
