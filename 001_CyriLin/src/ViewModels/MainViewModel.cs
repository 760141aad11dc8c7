/*
 * Drives the main window: login stage, page navigation, tunnel connection state and the colours
 * and texts bound to them. The tunnel controller raises its events off the UI thread, so each
 * handler posts its work through the dispatcher before touching bound properties. The constructor
 * loads saved routes, personal servers and the session in that order, then starts InitializeAsync,
 * unless UI preview mode is on. InitializeAsync adopts any tunnel that is already running,
 * refreshes the subscription, may auto-connect, and then starts the 15-minute subscription watch
 * and the update checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyriLin.Models;
using CyriLin.Services;

namespace CyriLin.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        private readonly ITunnelController _tunnel;
        private readonly DispatcherTimer _timer;

        [ObservableProperty] private AuthStage _authStage;
        [ObservableProperty] private string? _signOutNotice;
        [ObservableProperty] private AppPage _currentPage;
        [ObservableProperty] private ConnState _connState;
        [ObservableProperty] private ConnectionTarget _target = ConnectionTarget.Balancer;
        [ObservableProperty] private string? _telegramUsername;
        [ObservableProperty] private string? _telegramAvatarDataUri;
        [ObservableProperty] private SubscriptionInfo _subscription = SubscriptionInfo.Unknown;
        [ObservableProperty] private string _elapsedText = "00:00:00";
        [ObservableProperty] private string _emailInput = "";
        [ObservableProperty] private string _emailCodeInput = "";
        [ObservableProperty] private string? _connectionError;
        [ObservableProperty] private string? _toast;
        [ObservableProperty] private bool _isDeleteAccountOpen;
        [ObservableProperty] private bool _isReserveConfirmOpen;
        [ObservableProperty] private bool _updateBusy;
        [ObservableProperty] private string? _updateStatus;
        [ObservableProperty] private bool _deleteAccountBusy;
        [ObservableProperty] private string? _connectionProgress;
        [ObservableProperty] private bool _isRefreshingStatus;
        [ObservableProperty] private bool _latencyNeedsDisconnect;
        [ObservableProperty] private bool _emailCodeSent;
        [ObservableProperty] private string? _emailError;
        [ObservableProperty] private bool _emailBusy;
        /// <summary>
        /// Read once from the saved session when the view model is built, so later changes to the
        /// session do not reach this field unless something assigns it again.
        /// </summary>
        [ObservableProperty] private ConnectMode _connectMode = ConnectModes.From(Session.ConnectMode);
        private string? _awgConfigsJson;
        private string? _protusKey;

        private const string ProtusXrayConfig = "{\n  \"log\": { \"loglevel\": \"warning\" },\n  \"inbounds\": [\n    { \"tag\": \"in\", \"listen\": \"127.0.0.1\", \"port\": 10808, \"protocol\": \"socks\",\n      \"settings\": { \"udp\": true },\n      \"sniffing\": { \"enabled\": true, \"destOverride\": [\"http\", \"tls\"] } }\n  ],\n  \"outbounds\": [\n    { \"tag\": \"protus\", \"protocol\": \"socks\",\n      \"settings\": { \"servers\": [ { \"address\": \"127.0.0.1\", \"port\": __PROTUS_PORT__ } ] } },\n    { \"tag\": \"direct\", \"protocol\": \"freedom\" },\n    { \"tag\": \"block\", \"protocol\": \"blackhole\" }\n  ],\n  \"routing\": {\n    \"domainStrategy\": \"AsIs\",\n    \"rules\": [\n      { \"type\": \"field\", \"ip\": [\"10.0.0.0/8\",\"172.16.0.0/12\",\"192.168.0.0/16\",\"127.0.0.0/8\",\"100.64.0.0/10\"], \"outboundTag\": \"direct\" },\n      { \"type\": \"field\", \"network\": \"udp\", \"outboundTag\": \"block\" },\n      { \"type\": \"field\", \"network\": \"tcp\", \"outboundTag\": \"protus\" }\n    ]\n  }\n}";

        private string? _xrayConfigsJson;
        private string? _sessionToken;
        private long _sessionGeneration;
        /// <summary>
        /// Invoked when the tunnel reports an error while a direct-route change is still pending
        /// and no Connecting state has been seen for it.
        /// </summary>
        private Action? _rejectPendingSwitch;
        private DateTime? _connectedSince;
        private bool _expectedDisconnect;
        /// <summary>
        /// True when a tunnel was already up at startup and the user had not connected explicitly;
        /// it blocks connect-at-start.
        /// </summary>
        private bool _adoptedUnknown;
        private bool _explicitConnection;
        private bool _autoFellBackToProtus;
        private bool _autoTriedBoth;
        private ConnectionTarget? _beforeReserve;
        private bool _switchingChannels;
        private CancellationTokenSource? _login;
        private CancellationTokenSource? _reconnect;
        private CancellationTokenSource? _toastTimer;
        private int _reconnectAttempt;
        private CancellationTokenSource? _subscriptionWatch;
        [ObservableProperty] private AppAppearance _appearance;
        [ObservableProperty] private bool _isEmailLoginOpen;
        [ObservableProperty] private CorporateAccess? _corporate;
        private CancellationTokenSource? _sessionWatch;
        private AvailableUpdate? _update;
        private IReadOnlyList<string>? _appliedDirectRoutes;
        private IReadOnlyList<string>? _pendingDirectRoutes;
        private bool _routeSawConnecting;
        private Guid _activePersonalId;
        private byte[]? _personalRevision;
        private bool _personalAutoSwitching;
        private bool _personalAutoExhausted;

        private List<DirectNode> _directNodes = new List<DirectNode>();
        private readonly Dictionary<string, int> _nodeLatency = new Dictionary<string, int>();
        private ConnectionTarget _preferredTarget = ConnectionTarget.Balancer;
        private bool _directStoreReadable = true;
        private IReadOnlyList<string> _savedDirectRoutes = Array.Empty<string>();
        private IReadOnlyList<PersonalImport> _personalPreview = Array.Empty<PersonalImport>();
        private readonly Queue<Guid> _personalAutoQueue = new Queue<Guid>();
        private bool _personalStatusUnknown = true;
        private bool _personalStoreReadable = true;

        /// <summary>The shared "main channel is dead, here's the way out"
        /// Russian instruction.</summary>
        public const string MainChannelDeadMessage = "Сеть LANDETRO ИИ недоступна — воспользуйтесь резервным подключением";

        public ObservableCollection<NodeRow> Servers { get; } = new ObservableCollection<NodeRow>();
        public ObservableCollection<string> DirectRouteDraftEntries { get; } = new ObservableCollection<string>();
        public ObservableCollection<PersonalProfile> PersonalProfiles { get; } = new ObservableCollection<PersonalProfile>();

        /// <summary>
        /// A key made only of whitespace counts as absent.
        /// </summary>
        public bool HasProtusKey => !string.IsNullOrWhiteSpace(_protusKey);

        /// <summary>
        /// Parameterless constructor for the view framework; it takes whatever controller the
        /// factory builds for this platform.
        /// </summary>
        public MainViewModel() : this(TunnelFactory.Create())
        {
        }

        public MainViewModel(ITunnelController tunnel)
        {
            _tunnel = tunnel;
            // The controller may raise these events on any thread, so every handler is posted to
            // the UI thread before it updates bound properties.
            _tunnel.StatusChanged += status => Dispatcher.UIThread.Post(() => ApplyVpnStatus(status));
            _tunnel.ProgressChanged += progress => Dispatcher.UIThread.Post(() => ConnectionProgress = progress);
            _tunnel.ErrorChanged += error => Dispatcher.UIThread.Post(() =>
            {
                if (error is not null)
                {
                    // The route change has failed before the tunnel ever reached Connecting, so
                    // the pending switch is rolled back.
                    if (_pendingDirectRoutes is not null && !_routeSawConnecting)
                        _rejectPendingSwitch?.Invoke();
                    ConnectionError = error;
                    PersonalTrafficFailure(error);
                    return;
                }
                // A null error clears the shown error only while connecting or connected. While
                // disconnected, the last failure stays visible.
                if (ConnState is ConnState.Connecting or ConnState.Connected)
                    ConnectionError = null;
            });

            // One-second tick that keeps ElapsedText current. It runs for the life of the view
            // model, even while disconnected.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (_, _) => UpdateElapsed();
            _timer.Start();

            AutoReconnectEnabled = Session.AutoReconnectEnabled;
            Appearance = AppAppearanceExtensions.From(Session.Appearance);
            // Direct routes and personal servers are loaded before RestoreSession, so the restored
            // session can refer to them.
            LoadDirectRoutes();
            LoadPersonalServers();
            RestoreSession();
            if (AuthStage != AuthStage.LoggedIn && Session.LegacyMayExist)
                SignOutNotice = "После обновления войдите в аккаунт заново.";
            // Assigned after the legacy notice, so a persistence failure replaces that message
            // when both apply.
            if (Session.PersistenceError)
                SignOutNotice = "Не удалось открыть сохранённую сессию.";
            ApplyAppearance(Appearance);

            // Preview mode fills in sample account data and returns early. The tunnel is never
            // adopted, and no subscription or update checks start.
            if (Environment.GetEnvironmentVariable("LANDETRO_UI_PREVIEW") == "1")
            {
                TelegramUsername = "preview";
                if (Environment.GetEnvironmentVariable("LANDETRO_UI_CORP") == "1")
                {
                    Corporate = new CorporateAccess("LANDETRO Проверка клиентов", false, 10,
                        DateTimeOffset.Now.AddMinutes(7), "schedule", null, null);
                }
                Subscription = new SubscriptionInfo(true, DateTime.UtcNow.AddDays(214), 41231686144L, 0L);
                AuthStage = AuthStage.LoggedIn;
                return;
            }
            _ = InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            // ConfigureAwait(false) means the rest of this method runs off the UI thread, which is
            // why each state change below is posted.
            await _tunnel.AdoptExistingSessionAsync(CancellationToken.None).ConfigureAwait(false);
            Dispatcher.UIThread.Post(() =>
            {
                // If the user connected before adoption finished, their connection is not marked
                // as adopted.
                if (!_explicitConnection)
                    _adoptedUnknown = _tunnel.Status != VpnStatus.Disconnected;
                ApplyVpnStatus(_tunnel.Status);
                // Raised by hand because the status texts also depend on tunnel state that is not
                // itself an observable property.
                OnPropertyChanged(nameof(StatusTitle));
                OnPropertyChanged(nameof(StatusDetail));
            });
            await RefreshSubscriptionAsync().ConfigureAwait(false);
            if (Session.ConnectAtStart)
                Dispatcher.UIThread.Post(() =>
                {
                    // Auto-connect runs only when logged in, fully disconnected and no tunnel was
                    // adopted at startup, so an existing tunnel is not reconnected over.
                    if (AuthStage == AuthStage.LoggedIn && ConnState == ConnState.Disconnected && !_adoptedUnknown)
                        Connect();
                });
            StartSubscriptionWatch();
            _ = RunUpdateChecksAsync();
        }

        private async Task SilentUpdateCheckAsync()
        {
            // Checked again after the await, because an update may have started while the check
            // was in flight. Any failure of the check is swallowed, so the banner just stays as it
            // was.
            if (UpdateBusy) return;
            try
            {
                var available = await Updater.CheckAsync(true).ConfigureAwait(false);
                Dispatcher.UIThread.Post(() =>
                {
                    if (UpdateBusy) return;
                    _update = available;
                    UpdateStatus = available is null
                        ? null
                        : "Доступна версия " + available.VersionName + " — нажмите, чтобы обновить";
                    OnPropertyChanged(nameof(HasUpdate));
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only one watch starts: once the field is set, later calls return at once. Cancelling the
        /// source makes Task.Delay throw, and that ends the loop quietly.
        /// </summary>
        private void StartSubscriptionWatch()
        {
            if (_subscriptionWatch is not null) return;
            _subscriptionWatch = new CancellationTokenSource();
            var cancel = _subscriptionWatch.Token;
            Task.Run(async () =>
            {
                try
                {
                    while (!cancel.IsCancellationRequested)
                    {
                        await Task.Delay(TimeSpan.FromMinutes(15), cancel).ConfigureAwait(false);
                        // With no session token, the refresh is skipped for this round but the
                        // loop keeps running.
                        if (_sessionToken is not null)
                            await RefreshSubscriptionAsync().ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                }
            }, cancel);
        }

        // The connect mode applies only to the automatic balancer channel
        // and the Protus cascade. Direct endpoints are an explicit user
        // choice, and the AmneziaWG configs in the response are server-side
        // AWG tunnels — neither is built by the xray cascade, so the
        // selector must not act (or look active) for those channels.
        private bool ModeApplies =>
            Target.Kind == TargetKind.Balancer || Target.Kind == TargetKind.Protus;

        /// <summary>
        /// True only for the balancer or Protus channels in Auto mode; for a direct node or the
        /// reserve every mode flag is false.
        /// </summary>
        public bool IsAutoCascade => ModeApplies && ConnectMode == ConnectMode.Auto;
        public bool IsModeAuto => ModeApplies && ConnectMode == ConnectMode.Auto;
        public bool IsModeMain => ModeApplies && ConnectMode == ConnectMode.Main;
        public bool IsModeProtus => ModeApplies && ConnectMode == ConnectMode.Protus;

        /// <summary>The two named channels keep their colors; the reserve,
        /// tied to no such channel, takes a deliberately startling one so it
        /// cannot pass for a mode or a node.</summary>
        public Avalonia.Media.Color ModeColor => Target.Kind switch
        {
            TargetKind.Node => Color.Parse("#8B5CF6"),
            TargetKind.Reserve => Color.Parse("#E0524A"),
            _ => ConnectMode switch
            {
                ConnectMode.Main => Color.Parse("#2ECC71"),
                ConnectMode.Protus => Color.Parse("#3B82F6"),
                _ => Color.Parse("#F5A623"),
            },
        };
        /// <summary>
        /// A new brush is built on every read, so it always matches the current ModeColor.
        /// </summary>
        public IBrush ModeBrush => new SolidColorBrush(ModeColor);

        public bool IsConnected => ConnState == ConnState.Connected;
        /// <summary>
        /// Both transitional states count as connecting, so the UI shows one pending look for
        /// either direction.
        /// </summary>
        public bool IsConnecting => ConnState is ConnState.Connecting or ConnState.Disconnecting;
        public bool IsDisconnected => ConnState == ConnState.Disconnected;
        public bool IsAuthPage => CurrentPage == AppPage.Auth;
        public bool IsConnectPage => CurrentPage == AppPage.Connect;
        public bool IsProfilePage => CurrentPage == AppPage.Profile;
        public bool IsNetworkPage => CurrentPage == AppPage.Network;
        public bool IsCountriesPage => CurrentPage == AppPage.Countries;
        public bool IsIdle => AuthStage == AuthStage.Idle;
        public bool IsWaitingForTelegram => AuthStage == AuthStage.WaitingForTelegram;
        public bool IsNoSubscription => AuthStage == AuthStage.NoSubscription;
        /// <summary>
        /// A connected reserve channel is labelled differently, so it is not mistaken for an
        /// ordinary connection.
        /// </summary>
        public string StateWord => ConnState switch
        {
            ConnState.Connected => Target.Kind == TargetKind.Reserve ? "РЕЗЕРВ" : "ПОДКЛЮЧЕНО",
            ConnState.Connecting => "ПОДКЛЮЧЕНИЕ…",
            ConnState.Disconnecting => "ОТКЛЮЧЕНИЕ…",
            _ => "ОТКЛЮЧЕНО",
        };
        public IBrush StateWordBrush => ConnState switch
        {
            ConnState.Connected => ModeBrush,
            ConnState.Connecting or ConnState.Disconnecting => new SolidColorBrush(DimmedModeColor),
            _ => new SolidColorBrush(Color.Parse("#93989F")),
        };

        // The pending colour is not a third colour: it IS the selected mode at
        // 72 % brightness.
        private Color DimmedModeColor
        {
            get
            {
                var mode = ModeColor;
                // Each channel is scaled and truncated. For example, main green #2ECC71 gives
                // 46×0.72=33.12→33, 204×0.72=146.88→146 and 113×0.72=81.36→81, which is #219251.
                return Color.FromRgb((byte)(mode.R * 0.72), (byte)(mode.G * 0.72), (byte)(mode.B * 0.72));
            }
        }
        public IBrush PendingBrush => new SolidColorBrush(DimmedModeColor);

        /// <summary>
        /// Stays true while the reserve is connecting or disconnecting, not just once it is
        /// connected.
        /// </summary>
        public bool IsReserveActive => Target.Kind == TargetKind.Reserve && ConnState != ConnState.Disconnected;
        /// <summary>
        /// Depends only on the chosen target, not on whether a connection is up.
        /// </summary>
        public bool IsDirectActive => Target.Kind == TargetKind.Node;

        // A direct endpoint is remembered by its endpoint and looked up among
        // the direct nodes, which know their own endpoint.
        private DirectNode? RememberedDirectNode
        {
            get
            {
                var saved = Session.SelectedNodeEndpoint;
                if (saved is null) return null;
                // Null when nothing was saved or when the saved endpoint is no longer among the
                // loaded direct nodes.
                return _directNodes.FirstOrDefault(n => n.Endpoint == saved);
            }
        }

        /// <summary>
        /// Reconnects to the remembered direct node and shows the connect page. If there is none,
        /// it opens the network page so the user can pick one.
        /// </summary>
        [RelayCommand]
        private void SelectDirect()
        {
            var remembered = RememberedDirectNode;
            if (remembered is not null)
            {
                // Saved again, so the chosen endpoint is stored as the selection before
                // connecting.
                Session.SelectedNodeEndpoint = remembered.Endpoint;
                Connect(ConnectionTarget.Direct(remembered));
                CurrentPage = AppPage.Connect;
                return;
            }
            OpenNetwork();
        }
    }
}
