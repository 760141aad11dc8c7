/*
 * Declares view-model state whose bindable properties and change hooks the CommunityToolkit source
 * generator creates, and fills in those partial change hooks. Each hook raises PropertyChanged
 * again for the derived read-only properties that depend on the changed value, so bound views
 * refresh them instead of showing stale text, flags or brushes. Some hooks do more: the auth stage
 * picks the current page, connect mode and appearance are written into Session, and a corporate
 * access change restarts the session watch. The generated setter calls a hook only when the value
 * actually changes, after storing it, so derived getters read the new state.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyriLin.Models;
using CyriLin.Services;
using ConnState = CyriLin.Models.ConnState;

namespace CyriLin.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// These two values drive the stored-policy properties together, which is why both hooks below
    /// refresh the same three properties.
    /// </summary>
    [ObservableProperty] bool corporateFromStorage;
    [ObservableProperty] DateTimeOffset? corporateSavedAt;
    [ObservableProperty] string? sessionWarning;
    [ObservableProperty] string directRouteInput = string.Empty;
    [ObservableProperty] bool directRouteIncludeSubdomains;
    /// <summary>
    /// Initial hint shown on the direct-route page before the user has added anything.
    /// </summary>
    [ObservableProperty] string? directRouteMessage = "Маршрут добавится и в Общий режим — перезаход не нужен. Он сохраняется на этом устройстве.";
    [ObservableProperty] string personalImportText = string.Empty;
    /// <summary>
    /// Initial guidance for the personal-server import flow, shown until a message replaces it.
    /// </summary>
    [ObservableProperty] string? personalMessage = "Выберите JSON входа, затем сервер. «Проверить» появляется, когда оба выбора на месте.";
    [ObservableProperty] string personalPreviewText = string.Empty;
    [ObservableProperty] string personalPreviewName = string.Empty;

    /// <summary>
    /// LoggedIn leads to the Connect page and every other stage forces the Auth page, so leaving
    /// LoggedIn sends the user back. Assigning CurrentPage in turn fires OnCurrentPageChanged.
    /// </summary>
    partial void OnAuthStageChanged(AuthStage value) { OnPropertyChanged(nameof(IsIdle)); OnPropertyChanged(nameof(IsWaitingForTelegram)); OnPropertyChanged(nameof(IsNoSubscription)); CurrentPage = value == AuthStage.LoggedIn ? AppPage.Connect : AppPage.Auth; }
    /// <summary>
    /// All page flags are raised, so the flag that became false refreshes as well as the one that
    /// became true.
    /// </summary>
    partial void OnCurrentPageChanged(AppPage value) { OnPropertyChanged(nameof(IsAuthPage)); OnPropertyChanged(nameof(IsConnectPage)); OnPropertyChanged(nameof(IsProfilePage)); OnPropertyChanged(nameof(IsNetworkPage)); OnPropertyChanged(nameof(IsCountriesPage)); OnPropertyChanged(nameof(IsDirectRoutePage)); OnPropertyChanged(nameof(IsPersonalServersPage)); }
    /// <summary>
    /// Connection state feeds status text, brushes, the reserve indicator and direct-route
    /// availability, so all of them are refreshed here.
    /// </summary>
    partial void OnConnStateChanged(ConnState value) { NotifyDirectRoutes(); OnPropertyChanged(nameof(IsConnected)); OnPropertyChanged(nameof(IsConnecting)); OnPropertyChanged(nameof(IsDisconnected)); OnPropertyChanged(nameof(StateWord)); OnPropertyChanged(nameof(StateWordBrush)); OnPropertyChanged(nameof(PendingBrush)); OnPropertyChanged(nameof(ConnectionStep)); OnPropertyChanged(nameof(HasConnectionStep)); OnPropertyChanged(nameof(IsReserveActive)); OnPropertyChanged(nameof(StatusTitle)); OnPropertyChanged(nameof(StatusDetail)); NotifyModeColours(); }
    partial void OnTargetChanged(ConnectionTarget value) { NotifyModeColours(); OnPropertyChanged(nameof(StateWord)); OnPropertyChanged(nameof(IsReserveActive)); OnPropertyChanged(nameof(StatusTitle)); OnPropertyChanged(nameof(StatusDetail)); OnPropertyChanged(nameof(IsModeAuto)); OnPropertyChanged(nameof(IsModeMain)); OnPropertyChanged(nameof(IsModeProtus)); OnPropertyChanged(nameof(IsDirectActive)); }
    partial void OnCorporateFromStorageChanged(bool value) { OnPropertyChanged(nameof(StoredPolicyExpired)); OnPropertyChanged(nameof(StoredPolicyAgeText)); OnPropertyChanged(nameof(HasStoredPolicyAge)); }
    /// <summary>
    /// Forwards to the storage hook with the current flag, because the same derived properties
    /// depend on both values.
    /// </summary>
    partial void OnCorporateSavedAtChanged(DateTimeOffset? value) => OnCorporateFromStorageChanged(CorporateFromStorage);
    partial void OnTelegramUsernameChanged(string value) => OnPropertyChanged(nameof(AccountTitle));
    partial void OnSubscriptionChanged(SubscriptionInfo value) { OnPropertyChanged(nameof(SubscriptionInactive)); OnPropertyChanged(nameof(SubscriptionStatusText)); OnPropertyChanged(nameof(ExpiresText)); OnPropertyChanged(nameof(TrafficUsedText)); OnPropertyChanged(nameof(TrafficLimitText)); }
    partial void OnConnectionErrorChanged(string value) => OnPropertyChanged(nameof(HasConnectionError));
    partial void OnToastChanged(string value) => OnPropertyChanged(nameof(HasToast));
    partial void OnConnectionProgressChanged(string value) { OnPropertyChanged(nameof(StatusTitle)); OnPropertyChanged(nameof(ConnectionStep)); OnPropertyChanged(nameof(HasConnectionStep)); }
    partial void OnIsRefreshingStatusChanged(bool value) => OnPropertyChanged(nameof(StatusPillText));
    partial void OnEmailErrorChanged(string value) => OnPropertyChanged(nameof(HasEmailError));
    /// <summary>
    /// Stores the mode's id in Session before refreshing the mode flags and colours.
    /// </summary>
    partial void OnConnectModeChanged(ConnectMode value) { Session.ConnectMode = value.Id(); OnPropertyChanged(nameof(IsModeAuto)); OnPropertyChanged(nameof(IsModeMain)); OnPropertyChanged(nameof(IsModeProtus)); NotifyModeColours(); }
    /// <summary>
    /// Stores the appearance id in Session, refreshes the three radio flags, then applies the
    /// theme.
    /// </summary>
    partial void OnAppearanceChanged(AppAppearance value) { Session.Appearance = value.Id(); OnPropertyChanged(nameof(IsAppearanceSystem)); OnPropertyChanged(nameof(IsAppearanceLight)); OnPropertyChanged(nameof(IsAppearanceDark)); ApplyAppearance(value); }
    /// <summary>
    /// Company policy changes account, reserve and work-window texts, and the session watch is
    /// restarted after the notifications.
    /// </summary>
    partial void OnCorporateChanged(CorporateAccess value)
    { NotifyDirectRoutes(); OnPropertyChanged(nameof(ReserveDeniedByCompany)); OnPropertyChanged(nameof(AccountTitle)); OnPropertyChanged(nameof(AccountKindText)); OnPropertyChanged(nameof(IsCorporate)); OnPropertyChanged(nameof(WorkWindowText)); OnPropertyChanged(nameof(ReserveAvailabilityText)); OnPropertyChanged(nameof(ReserveTooltip)); OnPropertyChanged(nameof(ReserveOpacity)); RestartSessionWatch(); }
}
