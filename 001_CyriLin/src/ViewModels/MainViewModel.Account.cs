/*
 * Supplies the account, network-status, login, update and corporate-policy side of the main view
 * model. Computed properties turn shared fields such as Subscription, Corporate, _directNodes,
 * _nodeLatency, ConnState and Target into display text and flags, while relay commands drive
 * login, sign-out, account deletion and updates. Both login paths, Telegram polling and email
 * code, end in HandleAuthResult, which stores credentials, saves the session and calls
 * RebuildNodes; RestoreSession follows the same steps from saved data at startup. SignOut and
 * RevokeAccess undo that state and stop the tunnel. Background work is tied to cancellation
 * sources that a new start cancels first, and pool-thread results are posted back to the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyriLin.Models;
using CyriLin.Services;

namespace CyriLin.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Builds a new radial ring in the current mode colour on every read: transparent up to 72%
        /// of the radius, peaking at alpha 61 of 255 (about 24% opacity) at 88%, then fading back
        /// to transparent at the edge. It has no backing field, so NotifyModeColours must raise a
        /// change for bindings to fetch a brush in the new colour.
        /// </summary>
        public IBrush ModeHaloBrush
        {
            get
            {
                var c = ModeColor;
                var brush = new RadialGradientBrush();
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 0.72));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(61, c.R, c.G, c.B), 0.88));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1.0));
                return brush;
            }
        }

        // --- Статус сети ---
        public int NodesOnline => _directNodes.Count(n => _nodeLatency.ContainsKey(n.Endpoint));
        /// <summary>
        /// A node counts as online only while _nodeLatency holds a measurement for its endpoint, so
        /// NodesMeasured stays false until at least one node has replied, even when the list is not
        /// empty.
        /// </summary>
        public int NodesTotal => _directNodes.Count;
        public bool NodesMeasured => NodesTotal > 0 && NodesOnline > 0;

        /// <summary>
        /// Checked in order: IsActive equal to false or an empty node list gives Down, no measured
        /// node gives Unknown, otherwise the share of responding nodes decides. For example 3 of 4
        /// online is 0.75 and counts as Good, while 2 of 3 is about 0.67 and gives Degraded.
        /// </summary>
        public NetworkHealth NetworkHealth
        {
            get
            {
                if (Subscription.IsActive == false || NodesTotal == 0) return NetworkHealth.Down;
                if (!NodesMeasured) return NetworkHealth.Unknown;
                return (double)NodesOnline / NodesTotal >= 0.75 ? NetworkHealth.Good : NetworkHealth.Degraded;
            }
        }
        public bool IsHealthGood => NetworkHealth == NetworkHealth.Good;
        public bool IsHealthDegraded => NetworkHealth == NetworkHealth.Degraded;
        public bool IsHealthDown => NetworkHealth == NetworkHealth.Down;
        public bool IsHealthUnknown => NetworkHealth == NetworkHealth.Unknown;

        public bool HasConnectionError => ConnectionError != null;
        public bool HasToast => Toast != null;
        public bool HasEmailError => EmailError != null;
        /// <summary>
        /// Tests IsActive == false, while SubscriptionStatusText tests == true; a value that is
        /// neither, if IsActive allows one, shows as inactive there but does not set this flag.
        /// </summary>
        public bool SubscriptionInactive => Subscription.IsActive == false;

        /// <summary>
        /// The "N of M responding" form appears only after at least one node has a latency reading;
        /// before that only the total is shown.
        /// </summary>
        public string OnlineText => NodesMeasured
            ? $"Отвечают {NodesOnline} из {NodesTotal} серверов"
            : $"Серверов: {NodesTotal}";

        public string StatusPillText => IsRefreshingStatus ? "Обновляем…" : "Статус сети LANDETRO";

        // --- Аккаунт ---
        public string AccountTitle =>
            Corporate?.Company is { Length: > 0 } c ? c
            : TelegramUsername is { Length: > 0 } u ? "@" + u
            : "Клиент LANDETRO";
        /// <summary>
        /// Null for accounts without corporate access.
        /// </summary>
        public string? AccountKindText =>
            Corporate != null ? "корпоративный доступ" : null;
        public bool IsCorporate => Corporate != null;
        /// <summary>
        /// Without SessionUntil there is no limit. Otherwise shows the end time as local HH:mm plus
        /// the remaining minutes rounded up, so 90 seconds left shows as 2 minutes and any positive
        /// remainder shows at least 1; at or past the end the "ended" form is shown. The text is
        /// computed against the clock on each read.
        /// </summary>
        public string WorkWindowText
        {
            get
            {
                if (Corporate?.SessionUntil is not { } until) return "без ограничений";
                string clock = until.ToLocalTime().ToString("HH:mm");
                var left = until - DateTimeOffset.Now;
                return left.TotalSeconds <= 0
                    ? $"до {clock} · закончилось"
                    : $"до {clock} · осталось {(int)Math.Ceiling(left.TotalMinutes)} мин";
            }
        }
        /// <summary>
        /// Shown as available both when there is no corporate access at all and when the company
        /// allows the reserve channel.
        /// </summary>
        public string ReserveAvailabilityText => Corporate is null || Corporate.ReserveAllowed ? "доступен" : "не выдан";
        public string SubscriptionStatusText => Subscription.IsActive == true ? "● Активна" : "● Неактивна";
        /// <summary>
        /// Formats the local expiry date in Russian with the full month name; a missing date shows
        /// a dash.
        /// </summary>
        public string ExpiresText => Subscription.ExpiresAt is { } d
            ? d.ToLocalTime().ToString("d MMMM yyyy", new CultureInfo("ru-RU")) : "—";
        public string TrafficUsedText => Subscription.TrafficUsedBytes is { } v ? FormatBytes(v) : "—";
        /// <summary>
        /// A limit of 0 is shown as unlimited, which differs from null, meaning unknown, shown as a
        /// dash.
        /// </summary>
        public string TrafficLimitText => Subscription.TrafficLimitBytes switch
        {
            null => "—",
            0 => "без ограничений",
            long v => FormatBytes(v),
        };

        public string VersionText => "установлена версия " + AppVersion.Current;
        public string VersionLine => $"версия {AppVersion.Current} ({AppVersion.Build})";

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or the terabyte unit is reached. Plain
        /// bytes stay an exact integer, while larger units get one decimal with an
        /// invariant-culture dot. For example 1536 gives "1.5 КБ", 1023 gives "1023 Б", and
        /// anything beyond 1024 ТБ stays in ТБ. Negative input never enters the loop and prints as
        /// bytes.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            string[] units = { "Б", "КБ", "МБ", "ГБ", "ТБ" };
            double value = bytes;
            int i = 0;
            while (value >= 1024 && i < units.Length - 1) { value /= 1024; i++; }
            return i == 0 ? $"{bytes} {units[i]}" : string.Format(CultureInfo.InvariantCulture, "{0:F1} {1}", value, units[i]);
        }

        // --- Главный экран ---
        public string? StatusTitle
        {
            // While disconnected with _adoptedUnknown set, the user is asked to pick a server;
            // otherwise the hint names a personal server for Node or Personal targets and the
            // shared network for the rest. When connected, _adoptedUnknown gives a generic title,
            // a Reserve target gives null, and the auto-cascade flag picks the network name over
            // Target.Title. Connecting and any unlisted state return null.
            get
            {
                switch (ConnState)
                {
                    case ConnState.Disconnected:
                        if (_adoptedUnknown) return "Выберите сервер для подключения";
                        return Target.Kind is TargetKind.Node or TargetKind.Personal
                            ? $"Нажмите на глобус, чтобы подключиться\nк личному серверу"
                            : $"Нажмите на глобус, чтобы подключиться\nк распределённой ИИ сети LANDETRO";
                    case ConnState.Connecting:
                        return null;
                    case ConnState.Connected:
                        if (_adoptedUnknown) return "VPN подключён";
                        if (Target.Kind == TargetKind.Reserve) return null;
                        return IsAutoCascade ? "Сеть LANDETRO ИИ" : Target.Title;
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Detail text appears only for a connected target and is hidden while _adoptedUnknown is
        /// set.
        /// </summary>
        public string? StatusDetail =>
            ConnState == ConnState.Connected && !_adoptedUnknown ? Target.Detail : null;

        // --- Режим и настройки ---
        public bool AutoReconnectEnabled
        {
            get => Session.AutoReconnectEnabled;
            // Turning the option off also calls CancelReconnect, and the change is raised only
            // after the session value is written.
            set
            {
                Session.AutoReconnectEnabled = value;
                if (!value) CancelReconnect();
                OnPropertyChanged();
            }
        }

        public bool LaunchAtLogin
        {
            get => Session.LaunchAtLogin;
            // The saved setting and the system startup entry are updated together before the
            // change is raised.
            set
            {
                Session.LaunchAtLogin = value;
                StartupEntry.Apply(value);
                OnPropertyChanged();
            }
        }

        // --- Внешний вид (System / Light / Dark) ---

        public bool IsAppearanceSystem
        {
            // Each setter acts only on true, so the false sent when a radio option is unchecked
            // leaves Appearance alone; only the newly checked option writes.
            get => Appearance == AppAppearance.System;
            set { if (value) Appearance = AppAppearance.System; }
        }
        public bool IsAppearanceLight
        {
            get => Appearance == AppAppearance.Light;
            set { if (value) Appearance = AppAppearance.Light; }
        }
        public bool IsAppearanceDark
        {
            get => Appearance == AppAppearance.Dark;
            set { if (value) Appearance = AppAppearance.Dark; }
        }

        /// <summary>
        /// Does nothing before an Application instance exists. Any value other than Light or Dark,
        /// System included, maps to the Default variant.
        /// </summary>
        private static void ApplyAppearance(AppAppearance appearance)
        {
            var app = Avalonia.Application.Current;
            if (app is null) return;
            // Default — следовать системной теме ОС; явный вариант — принудительно.
            app.RequestedThemeVariant = appearance switch
            {
                AppAppearance.Light => Avalonia.Styling.ThemeVariant.Light,
                AppAppearance.Dark => Avalonia.Styling.ThemeVariant.Dark,
                _ => Avalonia.Styling.ThemeVariant.Default,
            };
        }

        /// <summary>
        /// Raises changes for every colour and brush derived from the mode, including
        /// ModeHaloBrush, which would otherwise keep its old colour in the view.
        /// </summary>
        private void NotifyModeColours()
        {
            OnPropertyChanged(nameof(StateWordBrush));
            OnPropertyChanged(nameof(ModeColor));
            OnPropertyChanged(nameof(ModeBrush));
            OnPropertyChanged(nameof(PendingBrush));
            OnPropertyChanged(nameof(ModeHaloBrush));
        }

        /// <summary>
        /// ConnectionProgress is exposed only while connecting or disconnecting, so a leftover step
        /// text is hidden once the state settles.
        /// </summary>
        public string? ConnectionStep =>
            ConnState is ConnState.Connecting or ConnState.Disconnecting ? ConnectionProgress : null;

        /// <summary>
        /// Whitespace-only progress text counts as no step.
        /// </summary>
        public bool HasConnectionStep => !string.IsNullOrWhiteSpace(ConnectionStep);

        // --- Вход ---
        [RelayCommand]
        private void StartTelegramLogin()
        {
            // The stage is set and a fresh login token is opened as a deep link before polling
            // starts, so the user can confirm in the external app while the poll runs.
            AuthStage = AuthStage.WaitingForTelegram;
            string token = AuthApi.NewLoginToken();
            OpenExternal(AuthApi.DeepLink(token));

            // Cancels the previous poll's source first; the new token is captured in a local, so a
            // later replacement of _login does not change which token this poll watches.
            _login?.Cancel();
            _login = new CancellationTokenSource();
            var cancel = _login.Token;
            // Polling runs on the thread pool, and its result is posted to the UI thread because
            // HandleAuthResult changes bound properties. Cancellation ends the task quietly.
            _ = Task.Run(async () =>
            {
                try
                {
                    var result = await AuthApi.PollLoginAsync(token, cancel).ConfigureAwait(false);
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => HandleAuthResult(result));
                }
                catch (OperationCanceledException) { }
            }, cancel);
        }

        [RelayCommand]
        private void CancelTelegramLogin()
        {
            // Cancels the background poll through its source and returns the stage to Idle.
            _login?.Cancel();
            AuthStage = AuthStage.Idle;
        }

        [RelayCommand]
        private void OpenEmailLogin()
        {
            // Resets the error, code flag and code input but keeps EmailInput, so a previously
            // typed address survives reopening the form.
            EmailError = null;
            EmailCodeSent = false;
            EmailCodeInput = "";
            IsEmailLoginOpen = true;
        }

        [RelayCommand]
        private void CloseEmailLogin() => IsEmailLoginOpen = false;

        // --- Ссылки абонента ---
        [RelayCommand]
        private void OpenSubscriptionBot() => OpenExternal("https://t.me/example_subscription_bot");

        [RelayCommand]
        private void OpenSupportBot() => OpenExternal("https://t.me/example_support_bot");

        [RelayCommand]
        private void AskDeleteAccount() => IsDeleteAccountOpen = true;

        [RelayCommand]
        private void CancelDeleteAccount() => IsDeleteAccountOpen = false;

        /// Удаление навсегда. Сначала рвём туннель, затем удаляем учётную запись.
        [RelayCommand]
        private async Task DeleteAccountAsync()
        {
            // Returns at once while a deletion is running or when there is no session token to
            // send. The dialog closes before the slow steps begin.
            if (DeleteAccountBusy || _sessionToken is not { } sessionToken) return;
            DeleteAccountBusy = true;
            IsDeleteAccountOpen = false;

            // The disconnect is marked as expected before the tunnel stops, and the tunnel is
            // fully stopped before the server is asked to delete the account.
            _expectedDisconnect = true;
            await _tunnel.StopAsync();

            // On success SignOut clears all local state; on failure the account and local session
            // remain, the tunnel stays stopped and a toast is shown.
            bool ok = await AuthApi.DeleteAccountAsync(sessionToken);
            DeleteAccountBusy = false;
            if (ok)
            {
                SignOut();
            }
            else
            {
                ShowToast("Не удалось удалить аккаунт. Попробуйте позже.", 3);
            }
        }

        [RelayCommand]
        private async Task CheckForUpdatesAsync()
        {
            // UpdateBusy keeps a second click from starting a parallel check. A null result clears
            // any earlier offer and reports the app as current; otherwise the offer is kept in
            // _update for InstallUpdateAsync.
            if (UpdateBusy) return;
            UpdateBusy = true;
            UpdateStatus = "Проверяю…";
            try
            {
                var update = await Updater.CheckAsync(force: true);
                if (update is null)
                {
                    _update = null;
                    UpdateStatus = null;
                    ShowToast("У вас последняя версия", 3);
                    return;
                }
                _update = update;
                UpdateStatus = $"Доступна версия {update.VersionName} — нажмите, чтобы обновить";
            }
            finally
            {
                // Runs even when the check throws, resetting busy and raising HasUpdate, which is
                // computed from _update.
                UpdateBusy = false;
                OnPropertyChanged(nameof(HasUpdate));
            }
        }

        [RelayCommand]
        private async Task InstallUpdateAsync()
        {
            // Requires an offer found earlier by CheckForUpdatesAsync and no other update work in
            // progress.
            if (_update is null || UpdateBusy) return;
            UpdateBusy = true;
            // Progress reports a fraction shown as a whole percent, for example 0.374 becomes
            // "37%"; each report is posted to the UI thread.
            var progress = new Progress<double>(value => Avalonia.Threading.Dispatcher.UIThread.Post(
                () => UpdateStatus = $"Загружаю… {value * 100:F0}%"));
            try
            {
                // The download cannot be cancelled. A null path means it failed, and the status
                // text is left for the user.
                string? path = await Updater.DownloadAsync(_update, progress, CancellationToken.None);
                if (path is null)
                {
                    UpdateStatus = "Не удалось скачать обновление";
                    return;
                }
                UpdateStatus = "Запускаю установку…";
                // After launching the installer the app waits one second and then shuts down, but
                // only under a classic desktop lifetime; otherwise it keeps running.
                Updater.Launch(path);
                await Task.Delay(TimeSpan.FromSeconds(1));
                if (Avalonia.Application.Current?.ApplicationLifetime
                    is IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    lifetime.Shutdown();
                }
            }
            catch (Exception e)
            {
                // Any exception during download, launch or shutdown is shown as status text, and
                // finally releases the busy flag.
                UpdateStatus = "Обновление не удалось: " + e.Message;
            }
            finally
            {
                UpdateBusy = false;
            }
        }

        /// Гасит туннель при выходе из приложения, с таймаутом — чтобы закрытие не зависло.
        public async Task DisconnectForExitAsync(TimeSpan timeout)
        {
            // CancelReconnect runs before the state check, so even an already disconnected app has
            // no reconnect pending at exit.
            CancelReconnect();
            if (ConnState == ConnState.Disconnected) return;
            // The stop is marked as expected and Disconnecting is shown before StopAsync is
            // awaited.
            _expectedDisconnect = true;
            ConnState = ConnState.Disconnecting;
            await _tunnel.StopAsync();
            // Then the tunnel status is polled every 150 ms until it reports Disconnected or the
            // timeout passes; the timeout counts from after StopAsync returns, so the total wait
            // can exceed it.
            var deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline && _tunnel.Status != VpnStatus.Disconnected)
                await Task.Delay(150);
        }

        // --- Корпоративные политики ---
        /// Резервный канал запрещён компанией.
        public bool ReserveDeniedByCompany => Corporate is { ReserveAllowed: false };

        /// Правила взяты из сохранённой копии, и она старше StoredPolicyMaxAge.
        public bool StoredPolicyExpired
        {
            // True only for a policy loaded from storage with a known save time older than
            // StoredPolicyMaxAge; a policy received at login never counts as expired here.
            get => CorporateFromStorage && CorporateSavedAt is { } saved
                   && DateTimeOffset.Now - saved > StoredPolicyMaxAge;
        }

        public string? StoredPolicyAgeText
        {
            get
            {
                // Null unless the policy came from storage with a save time, which also makes
                // HasStoredPolicyAge false. A copy under 24 hours old shows "today" even if it was
                // saved on the previous calendar day; older copies show day and month.
                if (!CorporateFromStorage || CorporateSavedAt is not { } saved) return null;
                var ru = new CultureInfo("ru-RU");
                string when = (DateTimeOffset.Now - saved).TotalDays < 1
                    ? "сегодня"
                    : saved.ToLocalTime().ToString("d MMMM", ru);
                return $"Правила компании от {when} — связаться с сервером не удалось";
            }
        }

        public bool HasStoredPolicyAge => StoredPolicyAgeText != null;

        /// Рабочее окно компании уже закрылось.
        public bool CorporateWindowClosed => Corporate?.SessionUntil is { } u && u <= DateTimeOffset.Now;

        /// <summary>
        /// Without SessionUntil only the general schedule message is possible. With it, reason
        /// "hours" gives the daily-limit text with the close time; any other reason reports when
        /// the window closed, as "today at HH:mm" when the local date matches today and as day,
        /// month and time otherwise.
        /// </summary>
        public string CorporateBlockText
        {
            get
            {
                if (Corporate?.SessionUntil is not { } u)
                    return "Доступ закрыт расписанием компании. Обратитесь к администратору вашей компании";
                var ru = new CultureInfo("ru-RU");
                string clock = u.ToLocalTime().ToString("HH:mm", ru);
                // Текст выбирается по reason от сервера, а не угадывается по времени окна.
                if (Corporate.SessionReason == "hours")
                    return $"Исчерпан дневной лимит часов (окно закрылось в {clock}). Обратитесь к администратору вашей компании";
                var local = u.ToLocalTime();
                string when = local.Date == DateTimeOffset.Now.Date
                    ? "сегодня в " + clock
                    : local.ToString("d MMMM, HH:mm", ru);
                return $"Рабочее окно компании закрылось {when}. Обратитесь к администратору вашей компании";
            }
        }

        public string ReserveTooltip => ReserveDeniedByCompany
            ? CorporateAccess.ReserveDeniedMessage
            : "Резервный канал";

        /// <summary>
        /// Dims the reserve control to 45% opacity when the company denies it.
        /// </summary>
        public double ReserveOpacity => ReserveDeniedByCompany ? 0.45 : 1.0;

        /// Записывает корпоративный доступ; без него предупреждение о сессии сбрасывается.
        private void ApplyCorporate(CyriLin.Models.CorporateAccess? corporate)
        {
            Corporate = corporate;
            if (corporate is null) SessionWarning = null;
        }

        /// Периодически пересчитывает предупреждение о конце рабочего окна.
        private void RestartSessionWatch()
        {
            // Cancels and drops any earlier watch and clears the warning first, so a watch for an
            // old window cannot linger; a new watch starts only when Corporate has a SessionUntil.
            _sessionWatch?.Cancel();
            _sessionWatch = null;
            SessionWarning = null;
            if (Corporate?.SessionUntil == null) return;
            var cancel = new CancellationTokenSource();
            _sessionWatch = cancel;
            var token = cancel.Token;
            // WatchSessionAsync runs on the thread pool with the new source's token.
            _ = Task.Run(() => WatchSessionAsync(token), token);
        }

        /// Политика компании для туннеля в виде JSON; null — политики нет.
        private string? PolicyForTunnel()
        {
            // Copies each string into a JsonArray; an empty list gives [].
            System.Text.Json.Nodes.JsonArray ToArray(IReadOnlyList<string> items)
            {
                var a = new System.Text.Json.Nodes.JsonArray();
                foreach (var item in items) a.Add(item);
                return a;
            }
            // Null when there is no corporate access or it carries no policy; otherwise the three
            // lists and the torrent flag are always written.
            var p = Corporate?.Policy;
            if (p == null) return null;
            var json = new System.Text.Json.Nodes.JsonObject
            {
                ["block_geosite"] = ToArray(p.BlockGeosite),
                ["block_domains"] = ToArray(p.BlockDomains),
                ["allow_domains"] = ToArray(p.AllowDomains),
                ["block_torrent"] = p.BlockTorrent,
            };
            // DNS-защита — под своим флагом, независимо от блокировок.
            if (p.HasDns)
            {
                // The three DoH keys appear only when HasDns is set.
                json["doh"] = p.DohUrl;
                json["doh_host"] = p.DohHost;
                json["doh_ip"] = p.DohIp;
            }
            return json.ToJsonString();
        }

        public bool HasUpdate => _update != null;

        [RelayCommand]
        private void ChangeEmail()
        {
            // Returns to the address step by clearing the sent flag, code and error, while keeping
            // EmailInput for editing.
            EmailCodeSent = false;
            EmailCodeInput = "";
            EmailError = null;
        }

        [RelayCommand]
        private async Task RequestEmailCodeAsync()
        {
            // EmailBusy blocks overlapping requests. An empty or whitespace-only address returns
            // silently after the error is cleared.
            if (EmailBusy) return;
            EmailError = null;
            string email = EmailInput.Trim();
            if (email.Length == 0) return;
            EmailBusy = true;
            var result = await AuthApi.RequestEmailCodeAsync(email);
            EmailBusy = false;
            // Sent switches the form to the code step; InvalidEmail and every other result only
            // set an error text.
            switch (result)
            {
                case RequestCodeResult.Sent:
                    EmailCodeSent = true;
                    break;
                case RequestCodeResult.InvalidEmail:
                    EmailError = "Проверьте адрес почты";
                    break;
                default:
                    EmailError = "Не удалось отправить код — попробуйте позже";
                    break;
            }
        }

        [RelayCommand]
        private async Task VerifyEmailCodeAsync()
        {
            // Codes shorter than 4 characters after trimming are ignored without an error, and the
            // address is trimmed again from EmailInput.
            if (EmailBusy) return;
            EmailError = null;
            string code = EmailCodeInput.Trim();
            if (code.Length < 4) return;
            EmailBusy = true;
            var result = await AuthApi.VerifyEmailCodeAsync(EmailInput.Trim(), code);
            EmailBusy = false;
            // Ok hands the result to HandleAuthResult, as the Telegram path does; Expired also
            // returns the form to the address step.
            switch (result)
            {
                case VerifyCodeResult.Ok ok:
                    HandleAuthResult(ok.Auth);
                    break;
                case VerifyCodeResult.InvalidCode:
                    EmailError = "Неверный код";
                    break;
                case VerifyCodeResult.Expired:
                    EmailError = "Код истёк — запросите новый";
                    EmailCodeSent = false;
                    break;
                default:
                    EmailError = "Нет связи — попробуйте позже";
                    break;
            }
        }

        public void HandleAuthResult(AuthResult result)
        {
            switch (result)
            {
                // On Ok, stored credentials and configs are replaced and the corporate policy
                // comes from the server, so the stored-copy flags are reset; the email form closes
                // and the stage becomes LoggedIn before saving.
                case AuthResult.Ok ok:
                    TelegramUsername = ok.Username;
                    TelegramAvatarDataUri = ok.AvatarDataUri;
                    _awgConfigsJson = ok.AwgConfigsJson;
                    _protusKey = ok.ProtusKey;
                    OnPropertyChanged(nameof(HasProtusKey));
                    _xrayConfigsJson = ok.XrayConfigsJson;
                    // Без нового токена текущая сессия остаётся в силе; поколение растёт со сменой токена.
                    if (ok.SessionToken is not null) { _sessionToken = ok.SessionToken; _sessionGeneration++; }
                    Subscription = ok.Subscription;
                    ApplyCorporate(ok.Corporate);
                    CorporateFromStorage = false;
                    CorporateSavedAt = null;
                    SignOutNotice = null;
                    IsEmailLoginOpen = false;
                    AuthStage = AuthStage.LoggedIn;
                    // A failed save leaves the user logged in for this run and only shows a toast.
                    if (!Session.Save(ok.Username, ok.AvatarDataUri, ok.SubscriptionUrl, ok.AwgConfigsJson,
                                      ok.XrayConfigsJson, ok.ProtusKey, _sessionToken, Corporate?.RawJson))
                    {
                        ShowToast("Не удалось сохранить сессию на этом устройстве", 8);
                    }
                    // RebuildNodes runs after the new xray configs are stored, because it parses
                    // _xrayConfigsJson.
                    RebuildNodes();
                    break;
                case AuthResult.NoSubscription:
                    AuthStage = AuthStage.NoSubscription;
                    break;
                case AuthResult.SessionRevoked:
                    RevokeAccess();
                    break;
                default:
                    AuthStage = AuthStage.Idle;
                    break;
            }
        }

        /// Доступ отозван: туннель рвём, сессию забываем и объясняем.
        private void RevokeAccess()
        {
            // SignOut runs first and may set its own notice when clearing fails; this overwrites
            // it with the revoke text, whose variant is chosen by Session.PersistenceError.
            SignOut();
            SignOutNotice = Session.PersistenceError
                ? "Доступ отозван. Не удалось очистить сохранённую сессию на устройстве."
                : "Доступ отозван — учётной записи больше нет. Войдите заново";
        }

        [RelayCommand]
        private void SignOut()
        {
            // Должно сработать и тогда, когда Session.Clear() не удастся.
            _login?.Cancel();
            // Every credential, config and the corporate policy are cleared in memory, and
            // _sessionGeneration is bumped as on any token change.
            TelegramUsername = null;
            TelegramAvatarDataUri = null;
            _awgConfigsJson = null;
            _xrayConfigsJson = null;
            _protusKey = null;
            OnPropertyChanged(nameof(HasProtusKey));
            ApplyCorporate(null);
            _sessionToken = null;
            _sessionGeneration++;
            Subscription = SubscriptionInfo.Unknown;
            EmailInput = "";
            EmailCodeInput = "";
            EmailCodeSent = false;
            AuthStage = AuthStage.Idle;
            _expectedDisconnect = true;            // отвязка учётки — это не обрыв
            // Disconnected comes with the tunnel's own status once it has stopped.
            if (ConnState != ConnState.Disconnected) ConnState = ConnState.Disconnecting;
            // StopAsync is not awaited, so SignOut returns while the tunnel is still stopping.
            _ = _tunnel.StopAsync();

            // Clearing stored data comes last, after memory is already cleared, so a failure only
            // adds a notice.
            if (!Session.Clear())
                SignOutNotice = "Не удалось очистить сохранённую сессию на устройстве.";
        }

        private void RestoreSession()
        {
            // Startup counterpart of the Ok branch, fed from Session.Load; nothing happens when
            // there is no saved session, and the stage becomes LoggedIn without contacting the
            // server here.
            var saved = Session.Load();
            if (saved is null) return;
            TelegramUsername = saved.Username;
            TelegramAvatarDataUri = saved.AvatarDataUri;
            _awgConfigsJson = saved.AwgConfigsJson;
            _protusKey = saved.ProtusKey;
            OnPropertyChanged(nameof(HasProtusKey));
            _xrayConfigsJson = saved.XrayConfigsJson;
            _sessionToken = saved.SessionToken;
            _sessionGeneration++;
            // Политика поверх всего: сервер мог запретить резервный канал до прошлого выхода.
            if (saved.CorporateJson is { Length: > 0 } corporateJson
                && CyriLin.Models.CorporateAccess.Parse(corporateJson) is { } corporate)
            {
                // The stored copy is applied only if it parses, and its origin and save time drive
                // StoredPolicyExpired and StoredPolicyAgeText.
                ApplyCorporate(corporate);
                CorporateFromStorage = true;
                CorporateSavedAt = saved.CorporateSavedAt;
            }
            AuthStage = AuthStage.LoggedIn;
            // RestoreSelectedNode runs after the node list is built from the restored configs.
            RebuildNodes();
            RestoreSelectedNode();
        }

        /// <summary>
        /// Parses the xray configs into _directNodes and discards the first part of the result;
        /// endpoints are compared case-sensitively.
        /// </summary>
        private void RebuildNodes()
        {
            (_, _directNodes) = SubscriptionCatalog.Parse(_xrayConfigsJson);

            // Замеры узлов, которых больше нет в списке, выбрасываются.
            var alive = new HashSet<string>(_directNodes.Select(n => n.Endpoint), StringComparer.Ordinal);
            // Stale keys are copied with ToList before removal, so the dictionary is not changed
            // while its keys are enumerated; dropping them also lowers NodesOnline.
            foreach (var stale in _nodeLatency.Keys.Where(key => !alive.Contains(key)).ToList())
                _nodeLatency.Remove(stale);

            // Выбранный узел больше не прислан — выбор сбрасывается и включается авто-режим.
            if (Target.Kind == TargetKind.Node && Target.Node is { } selected
                && !alive.Contains(selected.Endpoint))
            {
                // When the selected node is gone, the target falls back to the balancer, the saved
                // endpoint is cleared and the error text explains the switch.
                Target = ConnectionTarget.Balancer;
                _preferredTarget = ConnectionTarget.Balancer;
                Session.SelectedNodeEndpoint = null;
                ConnectionError = "Выбранный узел больше не доступен — включён LANDETRO AI Network";
            }

            // Publishes the list only after stale latencies and the selection have been
            // reconciled.
            PublishNodes();
        }
    }
}
