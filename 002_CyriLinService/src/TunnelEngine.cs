using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CyriLin.Shared;

namespace CyriLin.Service;

/// <summary>
/// The tunnel itself. Owns the three child processes and the routes, and
/// is the only place allowed to change either.
///
/// Every state change goes through one lock. Connect can be requested
/// twice in a row, or from the app while the previous attempt is still
/// tearing down, and two concurrent attempts would leave the machine in a
/// state that is neither one. One at a time is the whole guarantee.
/// </summary>
public sealed class TunnelEngine
{
    private readonly ILogger<TunnelEngine> _logger;
    private readonly RouteManager _routes;
    private readonly ChildProcess _xray;
    private readonly SingBoxTunnel _tunnel;
    private readonly ReserveTunnel _reserve;
    private readonly ProtusTunnel _protus;

    // One explicit shutdown owns service cancellation, wait, cleanup, and the final
    // state notification. Exiting each Task.Run worker independently would let the
    // service host retire the process while route restoration or the final
    // Disconnected notification remain pending.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _serviceStopping = new();
    private readonly object _shutdownLock = new();
    private Task _startupTask = Task.CompletedTask;
    private Task? _shutdownTask;
    private CancellationTokenSource? _networkChangeDebounce;
    private bool _watchingNetwork;

    // What the business policy asked for, kept so the sing-box tunnel can be
    // brought back up by itself when it stops.
    private PolicyInput? _activePolicy;
    // Direct routes resolved for the connection being established, kept so that
    // raising the tunnel again does not depend on a second DNS lookup.
    private IReadOnlyList<DirectRouteEntry> _activeDirectRoutes = Array.Empty<DirectRouteEntry>();
    // The personal server's config while it runs. Its location is also what
    // teardown has to remove.
    private PrivateRuntimeFiles? _personalConfig;
    // Personal config files that could not be deleted, retried before the next
    // personal connection writes a new one.
    private readonly List<PrivateRuntimeFiles> _pendingSecretCleanup = new();
    private volatile bool _personalActive;
    public bool PersonalActive => _personalActive;
    private const int TunnelAttempts = 3;

    // The default gateway when the reserve tunnel came up. A network change with
    // the same gateway is our own adapter appearing; a different one means the
    // network really changed and the server address must be pinned again.
    private string? _pinnedGateway;

    private CancellationTokenSource? _carryWatch;
    // The public address before the tunnel came up; seeing it again while
    // connected means traffic goes around the tunnel.
    private string? _physicalExitIp;

    public const string LeakMessage = "Трафик идёт мимо защищённого подключения — отключитесь и подключитесь заново";
    public const string NetworkDeadMessage = "Сеть LANDETRO ИИ недоступна — воспользуйтесь резервным подключением";
    public const string PersonalDeadMessage = "Личный сервер не отвечает";

    private int _activeSocksPort;
    private int _tunnelRevivals;
    private const int MaxTunnelRevivals = 3;

    public TunnelStatus Status { get; private set; }
    public string? Progress { get; private set; }
    public string? LastError { get; private set; }
    public event Action<TunnelStatus, string?, string?>? StateChanged;

    // How long Xray gets to open its SOCKS inbound.
    private static readonly TimeSpan SocksWait = TimeSpan.FromSeconds(15);
    // How long sing-box gets to create its adapter.
    private static readonly TimeSpan AdapterWait = TimeSpan.FromSeconds(20);
    // How long sing-box must stay alive after the adapter appears.
    private static readonly TimeSpan TunnelSettle = TimeSpan.FromSeconds(2);
    // The whole budget for the carry check through SOCKS, and one round of it.
    private static readonly TimeSpan ProbeBudget = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ProbeRound = TimeSpan.FromSeconds(3);
    private static readonly string[] ProbeUrls =
    {
        "http://www.gstatic.com/generate_204",
        "http://cp.cloudflare.com/generate_204",
        "http://www.google.com/generate_204",
    };
    // How long the connect waits for the address read before the tunnel.
    private static readonly TimeSpan PhysicalIpWait = TimeSpan.FromSeconds(2);

    public TunnelEngine(ILogger<TunnelEngine> logger, ILoggerFactory factory)
    {
        _logger = logger;
        _routes = new RouteManager(factory.CreateLogger<RouteManager>());
        _xray = new ChildProcess("xray", factory.CreateLogger<TunnelEngine>());
        _tunnel = new SingBoxTunnel(factory.CreateLogger<SingBoxTunnel>(), factory);
        _reserve = new ReserveTunnel(factory.CreateLogger<ReserveTunnel>());
        _protus = new ProtusTunnel(factory.CreateLogger<ProtusTunnel>(), factory);
    }

    /// <summary>
    /// Service-owned preparation at start: cleans up legacy routes and warms up
    /// the tunnel adapter ahead of the first connect.
    /// The named-pipe accept loop is never held by this preparation.
    /// </summary>
    public void StartBackgroundWork()
    {
        lock (_shutdownLock)
        {
            // Once shutdown has begun, no new preparation starts.
            if (_shutdownTask is not null) return;
            // Assigned under the same lock ShutdownAsync takes, so ShutdownCoreAsync always awaits
            // the task that really runs.
            _startupTask = Task.Run(async () =>
            {
                var cancel = _serviceStopping.Token;
                try
                {
                    await _routes.CleanupLegacyAsync(cancel).ConfigureAwait(false);
                    // Stops between the two steps, so a stop during route cleanup skips the
                    // warm-up.
                    cancel.ThrowIfCancellationRequested();
                    await _tunnel.WarmUpAsync(cancel).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (cancel.IsCancellationRequested)
                {
                    // Stop is also the process shutdown, so there is nobody to report
                    // to. What matters is that the preparation does not hold the gate
                    // and race whatever the service is doing next.
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Не удалось подготовить туннель при старте");
                }
            });
        }
    }

    public Task ShutdownAsync()
    {
        lock (_shutdownLock)
        {
            // Repeated calls share one shutdown task.
            if (_shutdownTask is not null) return _shutdownTask;
            // Cancelled first so startup work, connects in progress and watchdogs unwind and
            // release the gate.
            _serviceStopping.Cancel();
            return _shutdownTask = ShutdownCoreAsync();
        }
    }

    private async Task ShutdownCoreAsync()
    {
        try
        {
            // Wait for the startup preparation to unwind before acquiring the gate,
            // so Stopping never races it.
            await _startupTask.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка завершения фоновой подготовки");
        }

        // No token here. Shutdown waits for whichever operation holds the gate, and those are
        // already cancelled through their linked tokens.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await TearDownAsync().ConfigureAwait(false);
            // Notify only after cleanup has completed.
            Publish(TunnelStatus.Disconnected, null, false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Deletes a prepared personal config; a failure is kept for a later retry.</summary>
    private void DisposePrepared(PrivateRuntimeFiles? file)
    {
        if (file is null) return;
        try { file.Dispose(); }
        catch
        {
            _pendingSecretCleanup.Add(file);
            _logger.LogError("Не удалось удалить временный файл личного подключения");
        }
    }

    /// <summary>A failed file deletion is retained and retried at the next safe point.</summary>
    private bool RetrySecretCleanup()
    {
        // Walks backwards so RemoveAt does not shift entries still to visit.
        for (var i = _pendingSecretCleanup.Count - 1; i >= 0; i--)
        {
            try { _pendingSecretCleanup[i].Dispose(); _pendingSecretCleanup.RemoveAt(i); }
            catch { }
        }
        // The live personal config is never deleted here.
        if (_personalConfig is not null && !_personalActive)
        {
            try
            {
                _personalConfig.Dispose();
                _personalConfig = null;
            }
            catch { }
        }
        // True only when no undeletable file is left behind.
        return _pendingSecretCleanup.Count == 0 && (_personalConfig is null || _personalActive);
    }

    private string? ProbeXrayConfig(string json) => Probe(json, _logger);

    /// <summary>
    /// Xray's config test over an arbitrary config, usable without an engine
    /// instance, so a preview runs the engine's own parser instead of a local
    /// approximation of it.
    /// </summary>
    internal static Func<string, string?> ProbeXrayConfigStatic(ILogger logger) =>
        json => Probe(json, logger);

    private static string? Probe(string json, ILogger logger)
    {
        // A fresh name per call, so concurrent probes never share a file.
        var path = Path.Combine(Path.GetTempPath(), $"landetro-probe-{Guid.NewGuid():N}.json");
        try
        {
            File.WriteAllText(path, json);
            using var p = new Process();
            // This is the engine's own parser and binder: a config it accepts is
            // one it will load.
            p.StartInfo = new ProcessStartInfo(Paths.Xray, $"run -test -c \"{path}\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
                CreateNoWindow         = true,
            };
            p.Start();
            // Both streams are read while the process runs, so a full pipe never holds it up.
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            // The test run gets 10 seconds; on timeout the whole process tree is killed.
            if (!p.WaitForExit(10_000)) { p.Kill(entireProcessTree: true); return null; }
            // Null means Xray accepted the config. Otherwise the returned text is stdout and
            // stderr combined.
            return p.ExitCode == 0 ? null : stdout.Result + stderr.Result;
        }
        catch (Exception e)
        {
            logger.LogWarning("политика: проверить категории не удалось — {Error}", e.Message);
            return null;
        }
        finally { try { File.Delete(path); } catch { } }
    }

    /// <summary>
    /// Starts the main Xray tunnel and then sing-box on top of it.
    /// </summary>
    public async Task StartMainAsync(
        string xrayConfigJson,
        string? protusKey,
        PolicyInput? policy,
        IReadOnlyList<DirectRouteEntry> direct,
        CancellationToken cancel,
        bool personal = false)
    {
        // Linked so a service stop also cancels a connect in progress, including its wait for the
        // gate.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancel, _serviceStopping.Token);
        cancel = lifetime.Token;
        cancel.ThrowIfCancellationRequested();
        // Refused before taking the gate, so the running connection is untouched.
        if (policy is not null && direct.Count > 0)
        {
            RejectWithoutStopping("Прямые маршруты недоступны для корпоративного подключения");
            return;
        }
        await _gate.WaitAsync(cancel).ConfigureAwait(false);
        PrivateRuntimeFiles? prepared = null;
        try
        {
            try { if (OperatingSystem.IsWindows()) PrivateRuntimeFiles.PrepareEngine(); }
            catch { RejectWithoutStopping("Защищённое хранилище движка недоступно"); return; }
            if (personal)
            {
                try
                {
                    // A leftover config that still cannot be deleted blocks any new personal
                    // connection. Configs over 4 MiB are refused too. Both cases go to the catch
                    // and are reported without stopping what runs.
                    if (!RetrySecretCleanup() || Encoding.UTF8.GetByteCount(xrayConfigJson) > 4 * 1024 * 1024)
                        throw new InvalidOperationException();
                    prepared = PrivateRuntimeFiles.Write(xrayConfigJson);
                }
                catch { RejectWithoutStopping("Не удалось подготовить защищённое личное подключение"); return; }
            }
            IReadOnlyList<DirectRouteEntry> resolvedDirect;
            try
            {
                var resolved = await RouteManager.ResolveDirectAsync(direct, cancel).ConfigureAwait(false);
                // The entries as given plus every resolved address. Duplicates collapse according
                // to DirectRouteEntry's equality.
                resolvedDirect = direct.Concat(resolved.Select(DirectRouteEntry.Parse)).Distinct().ToArray();
            }
            catch (Exception e) when (e is ArgumentException or SocketException or TimeoutException)
            {
                // Validation/resolution precedes any teardown: what is running stays.
                RejectWithoutStopping("Не удалось разрешить адрес прямого маршрута. Сохранённые настройки не применены.");
                return;
            }

            var since = Stopwatch.StartNew();
            void LogStep(string what) =>
                _logger.LogInformation("[{Ms} мс] {What}", since.ElapsedMilliseconds, what);
            try
            {
                // Started before the teardown, so the address is read over the
                // physical adapter.
                var physicalProbe = ExitIpAsync(cancel);
                cancel.ThrowIfCancellationRequested();

                // Teardown runs after the physical address probe starts and after validation, so a
                // refused request never loses the running tunnel.
                await TearDownAsync().ConfigureAwait(false);

                Publish(TunnelStatus.Connecting, null, clearError: true);

                if (!string.IsNullOrWhiteSpace(protusKey))
                {
                    LogStep("Ищу ближайший вход");
                    Publish(TunnelStatus.Connecting, "Ищу ближайший вход");
                    await ProtusResolver.RefreshAsync(TimeSpan.FromSeconds(2.5), cancel).ConfigureAwait(false);
                    var protusPort = _protus.Start(protusKey, ProtusEntries.Snapshot().Servers);
                    // The Xray config carries this placeholder for the local port Protus chose.
                    // Without a key, the config is used as given.
                    xrayConfigJson = xrayConfigJson.Replace("__PROTUS_PORT__", protusPort.ToString());
                }

                // Personal configs go to Xray unchanged.
                if (!personal)
                    xrayConfigJson = LeaveDnsToTunnel(xrayConfigJson, _logger);

                if (policy is not null && policy.HasAnything)
                {
                    policy = policy with
                    {
                        // A config the engine itself refuses is one nobody can connect
                        // with, and that is exactly how this happened before.
                        BlockGeosite = PolicyPatch.KnownCategories(policy.BlockGeosite, ProbeXrayConfig, _logger),
                    };
                    xrayConfigJson = PolicyPatch.Apply(xrayConfigJson, policy, _logger);
                }
                // Remember what this connection resolved to, so the tunnel can later be
                // raised again from the same facts.
                _activePolicy = policy;
                _activeDirectRoutes = resolvedDirect;
                // Parsed after teardown. On failure nothing new has started, and teardown again is
                // harmless.
                var plan = ParseConfig(xrayConfigJson);
                if (plan is null)
                {
                    Fail("Конфигурация не читается — войдите в приложение заново");
                    await TearDownAsync().ConfigureAwait(false);
                    return;
                }

                LogStep("Запускаю защищённое соединение");
                Publish(TunnelStatus.Connecting, "Запускаю защищённое соединение");
                // Set before Xray starts so WaitForSocksAsync already knows this is a personal
                // connection. On the personal path, neither engine output nor exception text
                // reaches the log or the reported message.
                _personalActive = personal;

                string configPath;
                if (personal)
                {
                    // Only one personal config may be live, and it must have been written before
                    // teardown. Moving ownership from prepared to _personalConfig and clearing
                    // prepared keeps the finally block from deleting the file Xray is about to
                    // read.
                    if (_personalConfig is not null || prepared is null)
                        throw new InvalidOperationException();
                    _personalConfig = prepared;
                    prepared = null;
                    configPath = _personalConfig.Path;
                }
                else
                {
                    File.WriteAllText(Paths.XrayConfig, xrayConfigJson);
                    configPath = Paths.XrayConfig;
                }
                _xray.Start(Paths.Xray, $"run -c \"{configPath}\"", null, personal);

                LogStep("Договариваюсь с сервером");
                Publish(TunnelStatus.Connecting, "Договариваюсь с сервером");

                // Xray is ready once its SOCKS inbound accepts connections.
                if (!await WaitForSocksAsync(plan.SocksPort, cancel).ConfigureAwait(false))
                {
                    Fail(personal
                        ? "Не удалось запустить личное подключение"
                        : "Не удалось запустить канал: " + _xray.RecentOutput);
                    await TearDownAsync().ConfigureAwait(false);
                    return;
                }

                // Read with a short limit; the watchdog compares against it to spot a leak.
                _physicalExitIp = await ResultWithin(physicalProbe, PhysicalIpWait, cancel).ConfigureAwait(false);
                _logger.LogInformation("Адрес до подключения: {Ip}", _physicalExitIp ?? "не успели узнать — проверка на утечку выключена");
                // Only a Protus connection gets the carry check. It goes through the SOCKS inbound
                // and not the adapter, so it can run while sing-box is still coming up.
                var carries = string.IsNullOrWhiteSpace(protusKey) ? null : ProbeThroughSocksAsync(plan.SocksPort, cancel);

                LogStep("Настраиваю сетевое подключение");
                Publish(TunnelStatus.Connecting, "Настраиваю сетевое подключение");

                // Kept so the watchdog can raise sing-box again on the same SOCKS port.
                _activeSocksPort = plan.SocksPort;
                _tunnelRevivals = 0;
                if (!await BringUpTunnelAsync(plan.SocksPort, cancel).ConfigureAwait(false))
                {
                    await TearDownAsync().ConfigureAwait(false);
                    return;
                }

                if (carries is not null)
                {
                    LogStep("Проверяю, что трафик идёт");
                    Publish(TunnelStatus.Connecting, "Проверяю, что трафик идёт");
                    if (!await carries.ConfigureAwait(false))
                    {
                        Fail("Protus не отвечает — ключ не принят или входы недоступны. " +
                             "Движок: " + _protus.RecentOutput);
                        await TearDownAsync().ConfigureAwait(false);
                        return;
                    }
                }
                LogStep("готово");
                Publish(TunnelStatus.Connected, null);
                _logger.LogInformation("Основной канал поднят");
                // Started only after Connected; the watchdog loop stops as soon as the status is
                // anything else.
                StartCarryWatchdog();
            }
            catch (Exception e)
            {
                if (personal)
                {
                    _logger.LogError("Ошибка личного подключения");
                    Fail("Не удалось подключить личный сервер");
                }
                else
                {
                    _logger.LogError(e, "Ошибка при подключении");
                    Fail(e.Message);
                }
                await TearDownAsync().ConfigureAwait(false);
            }
        }
        finally { DisposePrepared(prepared); _gate.Release(); }
    }

    /// <summary>
    /// The reserve path: a ready set of WireGuard configs tried in order until
    /// one answers.
    ///
    /// It tears down whatever is running first, then installs its own routes
    /// and watches for network changes that move the default gateway.
    /// </summary>
    public async Task StartReserveAsync(IReadOnlyList<string> configs, IReadOnlyList<DirectRouteEntry> direct, CancellationToken cancel)
    {
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancel, _serviceStopping.Token);
        cancel = lifetime.Token;
        cancel.ThrowIfCancellationRequested();

        // Validation and DNS resolution happen before the gate and before any teardown. A bad
        // direct route is refused while the current connection keeps running.
        IReadOnlyList<string> networks; IReadOnlyList<string> vpnNetworks;
        try
        {
            DirectRouteDraft.RequireReserveSupported(direct);
            networks = await RouteManager.ResolveDirectAsync(direct, cancel).ConfigureAwait(false);
            if (networks.Count > 0)
            {
                // Direct networks are only accepted if every config tunnels all traffic and keeps
                // its DNS outside those networks.
                RouteCover.RequireFullTunnel(configs);
                RouteCover.RequireDnsOutside(configs, networks);
            }
            vpnNetworks = RouteCover.Build(networks);
        }
        catch (Exception e) when (e is ArgumentException or SocketException or TimeoutException)
        {
            RejectWithoutStopping("Не удалось применить прямой маршрут в Резерве");
            return;
        }

        await _gate.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            try
            {
                try { if (OperatingSystem.IsWindows()) PrivateRuntimeFiles.PrepareEngine(); }
                catch { RejectWithoutStopping("Защищённое хранилище движка недоступно"); return; }
                cancel.ThrowIfCancellationRequested();

                await TearDownAsync().ConfigureAwait(false);
                Publish(TunnelStatus.Connecting, null, clearError: true);

                // Teardown has already run, so an empty list leaves the machine disconnected.
                if (configs.Count == 0)
                {
                    Fail("Нет доступных резервных серверов");
                    return;
                }
                // Shown to the user as an estimate: three configs give 3 × 2 × 15 = 90 seconds.
                var total = configs.Count * ReserveChannel.Sweeps * 15;
                Publish(TunnelStatus.Connecting, $"Подбираю сервер (может занять до {total} секунд)");
                if (!await _reserve.ConnectAsync(configs, _routes.ProbeReserveAsync, cancel).ConfigureAwait(false))
                {
                    Fail("Резервные серверы не отвечают — попробуйте позже");
                    await TearDownAsync().ConfigureAwait(false);
                    return;
                }

                Publish(TunnelStatus.Connecting, null);

                if (!await _routes.ApplyReserveAsync(_reserve.Active, networks, vpnNetworks, cancel).ConfigureAwait(false))
                {
                    Fail("Не удалось настроить маршруты резервного канала");
                    await TearDownAsync().ConfigureAwait(false);
                    return;
                }
                // Read after the reserve routes are in place. A later network event with this same
                // gateway is ignored.
                _pinnedGateway = _routes.DetectDefaultGateway();
                StartWatchingNetwork();
                Publish(TunnelStatus.Connected, null);
                _logger.LogInformation("Резервный канал поднят");
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка при подключении резервного канала");
                Fail(e.Message);
                await TearDownAsync().ConfigureAwait(false);
            }
        }
        finally { _gate.Release(); }
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await TearDownAsync().ConfigureAwait(false);
            Publish(TunnelStatus.Disconnected, null, false);
        }
        finally { _gate.Release(); }
    }

    // Reports an error from outside the engine: the state becomes Disconnected
    // with that message.
    public void ReportError(string message) => Fail(message);

    /// <summary>
    /// A request that cannot be accepted, reported without touching anything
    /// that is running.
    ///
    /// <para><see cref="Fail"/> is the wrong tool here: it publishes `Disconnected`.
    /// Tearing the tunnel down to tell a caller its request was refused would turn
    /// one refused request into a tunnel nobody asked to lose.</para>
    /// </summary>
    public void RejectWithoutStopping(string message)
    {
        LastError = message;
        StateChanged?.Invoke(Status, Progress, message);
    }

    /// <summary>
    /// Brings the tunnel mechanism up, retrying a few times: a single start of
    /// sing-box is not always enough.
    /// </summary>
    private async Task<bool> BringUpTunnelAsync(int socksPort, CancellationToken cancel)
    {
        for (var attempt = 1; attempt <= TunnelAttempts; attempt++)
        {
            // The adapter is recognised only by its name, so a leftover one from the previous
            // attempt would pass WaitForAdapterAsync at once. Waiting until it is gone keeps a
            // stale adapter from counting as success.
            await _tunnel.WaitForAdapterGoneAsync(cancel).ConfigureAwait(false);
            _tunnel.Start(socksPort, _activePolicy, _activeDirectRoutes);
            var up = await WaitForAdapterAsync(cancel).ConfigureAwait(false);
            if (up)
                up = await SettledAsync(cancel).ConfigureAwait(false);
            if (up)
            {
                if (attempt > 1)
                    _logger.LogInformation("Туннель поднялся с попытки {Attempt}", attempt);
                return true;
            }

            // Stopped before the next attempt so the next start begins from a stopped sing-box.
            _tunnel.Stop();
            if (attempt < TunnelAttempts)
            {
                _logger.LogWarning("Туннель не встал с попытки {Attempt}: {Output}", attempt, _tunnel.RecentOutput);
            }
            else
            {
                // Fail is published only after the last attempt. Callers just tear down.
                Fail("Не удалось поднять туннель: " + _tunnel.RecentOutput);
                return false;
            }
        }
        return false;
    }

    /// <summary>sing-box must stay alive for a moment after its adapter appears.</summary>
    private async Task<bool> SettledAsync(CancellationToken cancel)
    {
        // With a 2-second settle and 500 ms steps, sing-box is checked about four times, plus once
        // after the loop.
        var deadline = DateTime.UtcNow + TunnelSettle;
        while (DateTime.UtcNow < deadline)
        {
            // An adapter that appears while sing-box then exits does not count as up.
            if (!_tunnel.IsRunning) return false;
            await Task.Delay(TimeSpan.FromMilliseconds(500), cancel).ConfigureAwait(false);
        }
        return _tunnel.IsRunning;
    }

    private async Task TearDownAsync()
    {
        StopWatchingNetwork();
        // Resets the per-connection state the watchdog and revivals read.
        _carryWatch?.Cancel();
        _carryWatch?.Dispose();
        _carryWatch = null;
        _pinnedGateway = null;
        _tunnelRevivals = 0;
        _activeSocksPort = 0;
        _protus.Stop();
        _tunnel.Stop();

        // Uses its own timeout, not the caller's token, so a cancelled connect or a stopping
        // service still reverts the routes. The revert is bounded to 15 seconds.
        using var routeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            await _routes.RevertAsync(routeTimeout.Token).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Откат маршрутов не удался");
        }

        _reserve.Stop();
        _xray.Stop();

        // Runs only when the protected storage was prepared.
        if (OperatingSystem.IsWindows() && PrivateRuntimeFiles.IsReady)
        {
            try { PrivateRuntimeFiles.ClearEngineSecrets(); }
            catch { _logger.LogError("Не удалось удалить защищённые временные данные движка"); }
        }

        var personalConfig = _personalConfig;
        if (personalConfig is not null)
        {
            try
            {
                personalConfig.Dispose();
                // Cleared only when deletion succeeds. Since _personalActive becomes false below,
                // a file that could not be deleted here is retried by RetrySecretCleanup before
                // the next personal connect.
                _personalConfig = null;
            }
            catch { _logger.LogError("Не удалось удалить временный файл личного подключения"); }
        }
        // Cleared even when deletion failed, so RetrySecretCleanup treats the file as stale.
        _personalActive = false;
    }

    private async Task<bool> WaitForSocksAsync(int port, CancellationToken cancel)
    {
        var deadline = DateTime.UtcNow + SocksWait;
        while (DateTime.UtcNow < deadline)
        {
            cancel.ThrowIfCancellationRequested();
            // An early exit fails at once instead of waiting out the whole 15 seconds.
            if (!_xray.IsRunning)
            {
                if (_personalActive)
                    _logger.LogError("Движок личного подключения завершился на старте");
                else
                    _logger.LogError("xray завершился на старте: {Output}", _xray.RecentOutput);
                return false;
            }
            try
            {
                using var probe = new TcpClient();
                // A successful TCP connect on loopback is taken as the inbound listening. Failures
                // are retried every 250 ms.
                await probe.ConnectAsync(IPAddress.Loopback, port, cancel).ConfigureAwait(false);
                return true;
            }
            catch
            {
                await Task.Delay(250, cancel).ConfigureAwait(false);
            }
        }
        return false;
    }

    /// <summary>
    /// Checks that traffic actually goes through the SOCKS inbound: each round
    /// asks all probe addresses at once, and the first answer settles it.
    /// </summary>
    private async Task<bool> ProbeThroughSocksAsync(int port, CancellationToken cancel)
    {
        var deadline = DateTime.UtcNow + ProbeBudget;
        var round = 0;
        while (DateTime.UtcNow < deadline)
        {
            round++;
            var left = deadline - DateTime.UtcNow;
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // Each round lasts at most 3 seconds and never past the overall budget. With 20
            // seconds and 700 ms between rounds, that is about five rounds.
            attempt.CancelAfter(left < ProbeRound ? left : ProbeRound);
            var pending = ProbeUrls.Select(url => ProbeOnceAsync(port, url, attempt.Token)).ToList();
            while (pending.Count > 0)
            {
                var done = await Task.WhenAny(pending).ConfigureAwait(false);
                pending.Remove(done);
                // Rounds cut short by cancellation or a fault are skipped; only a completed true
                // counts.
                if (done.Status == TaskStatus.RanToCompletion && done.Result)
                {
                    // Cancels the probes still in flight once one has answered.
                    attempt.Cancel();
                    _logger.LogInformation("Канал отвечает (проверка {Round})", round);
                    return true;
                }
            }
            if (DateTime.UtcNow >= deadline) break;
            await Task.Delay(TimeSpan.FromMilliseconds(700), cancel).ConfigureAwait(false);
        }
        _logger.LogWarning("Канал не ответил за {Sec} с ({Rounds} проверки)", (int)ProbeBudget.TotalSeconds, round);
        return false;
    }

    private async Task<bool> ProbeOnceAsync(int port, string url, CancellationToken cancel)
    {
        try
        {
            using var handler = new HttpClientHandler
            {
                Proxy = new WebProxy($"socks5://127.0.0.1:{port}"),
                UseProxy = true,
            };
            using var client = new HttpClient(handler) { Timeout = ProbeRound };
            using var response = await client.GetAsync(url, cancel).ConfigureAwait(false);
            // Any HTTP response, whatever its status, shows that traffic carries.
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private async Task<bool> WaitForAdapterAsync(CancellationToken cancel)
    {
        var deadline = DateTime.UtcNow + AdapterWait;
        while (DateTime.UtcNow < deadline)
        {
            cancel.ThrowIfCancellationRequested();
            if (!_tunnel.IsRunning)
            {
                _logger.LogError("sing-box завершился: {Output}", _tunnel.RecentOutput);
                return false;
            }
            if (NetworkInterface.GetAllNetworkInterfaces()
                .Any(nic => nic.Name.Equals(SingBoxTunnel.AdapterName, StringComparison.OrdinalIgnoreCase)))
                return true;
            await Task.Delay(400, cancel).ConfigureAwait(false);
        }
        return false;
    }

    private void StartWatchingNetwork()
    {
        // Guards against subscribing the same handler twice.
        if (_watchingNetwork) return;
        _watchingNetwork = true;
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
    }

    private void StopWatchingNetwork()
    {
        if (!_watchingNetwork) return;
        _watchingNetwork = false;
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        // Drops a rebuild still pending from before the stop.
        _networkChangeDebounce?.Cancel();
        _networkChangeDebounce?.Dispose();
        _networkChangeDebounce = null;
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        // Each event cancels the rebuild still pending from the previous one, so only the last
        // event of a burst acts.
        _networkChangeDebounce?.Cancel();
        _networkChangeDebounce?.Dispose();
        if (_serviceStopping.IsCancellationRequested) return;
        var debounce = CancellationTokenSource.CreateLinkedTokenSource(_serviceStopping.Token);
        _networkChangeDebounce = debounce;
        // Taken before the run, since the source is disposed once the next event cancels it.
        var token = debounce.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                // Address changes come in bursts; act once the network has settled.
                await Task.Delay(TimeSpan.FromSeconds(2.5), token).ConfigureAwait(false);
                await RebuildAfterNetworkChangeAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Не удалось перестроить канал после смены сети");
            }
        });
    }

    private async Task RebuildAfterNetworkChangeAsync(CancellationToken cancel)
    {
        // If another operation holds the gate for 10 seconds, this change is dropped rather than
        // queued.
        if (!await _gate.WaitAsync(TimeSpan.FromSeconds(10), cancel).ConfigureAwait(false)) return;
        try
        {
            if (_serviceStopping.IsCancellationRequested || Status != TunnelStatus.Connected) return;

            var gateway = _routes.DetectDefaultGateway();
            // _pinnedGateway is left unchanged, so the next address event compares against the old
            // gateway again.
            if (gateway is null)
            {
                _logger.LogWarning("После смены сети шлюз не найден — перестройка отложена");
                return;
            }
            if (gateway == _pinnedGateway)
            {
                _logger.LogInformation("Событие смены сети без смены шлюза ({Gateway}) — это наш собственный адаптер, перестройка не нужна", gateway);
                return;
            }

            _logger.LogInformation("Сеть сменилась: шлюз {Old} → {New}", _pinnedGateway ?? "?", gateway);
            // Updated before repinning. If repinning fails, the connection is torn down anyway.
            _pinnedGateway = gateway;

            var wg = _reserve.Active;
            // Only the reserve path subscribes to network changes. Without an active WireGuard
            // config, only the gateway is recorded.
            if (wg is not null)
            {
                if (!await _routes.RepinAsync(wg.EndpointHosts, cancel).ConfigureAwait(false))
                {
                    // Teardown runs before Fail, so the Disconnected notification follows the
                    // cleanup.
                    await TearDownAsync().ConfigureAwait(false);
                    Fail("Не удалось восстановить маршруты после смены сети");
                    return;
                }
                _logger.LogInformation("Резервный канал: адрес сервера перезакреплён после смены сети");
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Removes Xray's own DNS block and lets it pass domains as they are, so name
    /// resolution is left to the tunnel layer.
    /// </summary>
    internal static string LeaveDnsToTunnel(string json, ILogger logger)
    {
        try
        {
            // A root that is not an object is returned as it is.
            if (JsonNode.Parse(json) is not JsonObject root) return json;
            root.Remove("dns");
            if (root["routing"] is not JsonObject routing)
            {
                // Created when missing so domainStrategy can always be set.
                routing = new JsonObject();
                root["routing"] = routing;
            }
            routing["domainStrategy"] = "AsIs";
            logger.LogInformation("DNS отдан туннельному слою: блок dns убран, domainStrategy = AsIs");
            return root.ToJsonString();
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Не удалось поправить конфигурацию Xray — оставляю как есть");
            return json;
        }
    }

    private ConnectionPlan? ParseConfig(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var socksPort = 0;
            if (root.TryGetProperty("inbounds", out var inbounds) && inbounds.ValueKind == JsonValueKind.Array)
            {
                foreach (var inbound in inbounds.EnumerateArray())
                {
                    // The first socks inbound with an integer port wins.
                    if (inbound.TryGetProperty("protocol", out var protocol) && protocol.GetString() == "socks"
                        && inbound.TryGetProperty("port", out var port) && port.TryGetInt32(out var value))
                    {
                        socksPort = value;
                        break;
                    }
                }
            }
            // Port 0 counts as a missing SOCKS inbound.
            if (socksPort == 0)
            {
                _logger.LogError("В конфигурации нет SOCKS-входа");
                return null;
            }

            var hosts = new List<string>();
            if (root.TryGetProperty("outbounds", out var outbounds) && outbounds.ValueKind == JsonValueKind.Array)
            {
                foreach (var outbound in outbounds.EnumerateArray())
                {
                    if (!outbound.TryGetProperty("settings", out var settings)) continue;
                    // Servers are collected from vnext and servers arrays and from a single
                    // settings.address.
                    foreach (var key in new[] { "vnext", "servers" })
                    {
                        if (!settings.TryGetProperty(key, out var servers) || servers.ValueKind != JsonValueKind.Array)
                            continue;
                        foreach (var server in servers.EnumerateArray())
                        {
                            if (server.TryGetProperty("address", out var address)
                                && address.GetString() is { Length: > 0 } host)
                                hosts.Add(host);
                        }
                    }
                    if (settings.TryGetProperty("address", out var single)
                        && single.GetString() is { Length: > 0 } singleHost)
                        hosts.Add(singleHost);
                }
            }
            if (hosts.Count == 0)
            {
                _logger.LogError("В конфигурации нет адресов серверов");
                return null;
            }

            _logger.LogInformation("SOCKS на {Port}, серверов {Count}", socksPort, hosts.Count);
            return new ConnectionPlan(socksPort, hosts);
        }
        catch (JsonException e)
        {
            _logger.LogError(e, "Конфигурация не разобрана");
            return null;
        }
    }

    private static async Task<string?> ResultWithin(Task<string?> task, TimeSpan limit, CancellationToken cancel)
    {
        // WhenAny does not throw, so a cancelled token ends the wait with null instead of an
        // exception. The probe task is left running.
        var first = await Task.WhenAny(task, Task.Delay(limit, cancel)).ConfigureAwait(false);
        // A probe that faulted or has not finished within the limit yields null.
        return first == task && task.IsCompletedSuccessfully ? task.Result : null;
    }

    /// <summary>
    /// Watches a connected tunnel: raises sing-box again when it stops by itself,
    /// reports a dead channel after two misses in a row, and reports a leak when
    /// the public address is again the one from before the tunnel.
    /// </summary>
    private void StartCarryWatchdog()
    {
        _carryWatch?.Cancel();
        _carryWatch?.Dispose();
        if (_serviceStopping.IsCancellationRequested) return;
        _carryWatch = CancellationTokenSource.CreateLinkedTokenSource(_serviceStopping.Token);
        var cancel = _carryWatch.Token;
        _ = Task.Run(async () =>
        {
            // Gives a fresh connection 20 seconds before the first check.
            await Task.Delay(TimeSpan.FromSeconds(20), cancel).ConfigureAwait(false);
            var misses = 0;
            string? warned = null;
            while (!cancel.IsCancellationRequested && Status == TunnelStatus.Connected)
            {
                if (!_tunnel.IsRunning)
                {
                    var output = _tunnel.RecentOutput;
                    _logger.LogWarning("Туннельный слой остановился сам: {Output}", output);
                    if (await RaiseTunnelAgainAsync(cancel).ConfigureAwait(false))
                    {
                        misses = 0;
                        warned = null;
                        LastError = null;
                        StateChanged?.Invoke(Status, Progress, null);
                        await Task.Delay(TimeSpan.FromSeconds(20), cancel).ConfigureAwait(false);
                    }
                    else
                    {
                        Fail("Туннель остановился: " + output);
                        // Not awaited: the watchdog holds no gate. StopAsync's teardown cancels
                        // this watchdog's token.
                        _ = StopAsync();
                        return;
                    }
                }
                else
                {
                    string? trouble;
                    if (!await ChannelAliveAsync(cancel).ConfigureAwait(false))
                    {
                        misses++;
                        // A single miss keeps whatever was already reported. Only the second miss
                        // in a row reports the channel as dead.
                        trouble = misses >= 2
                            ? (_personalActive ? PersonalDeadMessage : NetworkDeadMessage)
                            : warned;
                    }
                    else
                    {
                        misses = 0;
                        // A healthy check resets the revival count, so MaxTunnelRevivals limits
                        // restarts that follow each other without a working check in between.
                        _tunnelRevivals = 0;
                        var exitIp = await ExitIpAsync(cancel).ConfigureAwait(false);
                        // A leak is reported only when both addresses are known and equal. If the
                        // pre-tunnel address was not read in time, this check never fires.
                        trouble = exitIp is not null && exitIp == _physicalExitIp ? LeakMessage : null;
                    }

                    if (trouble != warned)
                    {
                        warned = trouble;
                        LastError = trouble;
                        if (trouble is null)
                            _logger.LogInformation("Сторож канала: всё в порядке");
                        else
                            _logger.LogWarning("Сторож канала: {Trouble}", trouble);
                        StateChanged?.Invoke(Status, Progress, LastError);
                    }
                    await Task.Delay(TimeSpan.FromSeconds(20), cancel).ConfigureAwait(false);
                }
            }
        }, cancel);
    }

    private async Task<bool> RaiseTunnelAgainAsync(CancellationToken cancel)
    {
        // Checked before taking the gate, so a tunnel past its limit is given up without waiting.
        if (_tunnelRevivals >= MaxTunnelRevivals)
        {
            _logger.LogError("Слой туннеля падал {Count} раза подряд — больше не поднимаю", _tunnelRevivals);
            return false;
        }
        // If the gate is busy for 20 seconds, the revival counts as failed and the watchdog
        // reports the stop.
        if (!await _gate.WaitAsync(TimeSpan.FromSeconds(20), cancel).ConfigureAwait(false)) return false;
        try
        {
            // Checked again under the gate, because a stop or a new connect may have run while
            // this was waiting.
            if (_serviceStopping.IsCancellationRequested || Status != TunnelStatus.Connected) return false;
            _tunnelRevivals++;
            _logger.LogInformation("Поднимаю слой туннеля заново, попытка {Count}", _tunnelRevivals);
            _tunnel.Stop();
            return await BringUpTunnelAsync(_activeSocksPort, cancel).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    private async Task<bool> ChannelAliveAsync(CancellationToken cancel)
    {
        var urls = new[]
        {
            "http://www.gstatic.com/generate_204",
            "http://www.google.com/generate_204",
            "http://cp.cloudflare.com/generate_204",
            "http://captive.apple.com/hotspot-detect.html",
        };
        foreach (var url in urls)
        {
            try
            {
                // No proxy is set, so the request follows the system routes, which pass through
                // the tunnel while it is up.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
                using var response = await client.GetAsync(url, cancel).ConfigureAwait(false);
                var code = (int)response.StatusCode;
                // Any status below 500 counts as alive. A 5xx or an exception moves on to the next
                // address. The worst case is four addresses × 6 s = 24 seconds.
                if (code >= 200 && code < 500) return true;
            }
            // A stop or a new connect ends the check, rather than counting as a miss.
            catch (Exception) when (!cancel.IsCancellationRequested)
            {
            }
        }
        return false;
    }

    private async Task<string?> ExitIpAsync(CancellationToken cancel)
    {
        foreach (var url in new[] { "https://api.ipify.org", "https://ifconfig.me/ip" })
        {
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                var text = (await client.GetStringAsync(url, cancel).ConfigureAwait(false)).Trim();
                // Only a body that parses as an IP address is accepted. Anything else tries the
                // next service, and null means none answered.
                if (IPAddress.TryParse(text, out _)) return text;
            }
            catch (Exception) when (!cancel.IsCancellationRequested)
            {
            }
        }
        return null;
    }

    private void Publish(TunnelStatus status, string? progress, bool clearError = false)
    {
        Status = status;
        Progress = progress;
        // Keeps an existing error unless the caller asks to clear it, so progress updates do not
        // erase a watchdog warning.
        if (clearError) LastError = null;
        StateChanged?.Invoke(status, progress, LastError);
    }

    /// <summary>
    /// Publishes Disconnected without stopping anything. Callers tear down themselves.
    /// </summary>
    private void Fail(string message)
    {
        LastError = message;
        Status = TunnelStatus.Disconnected;
        Progress = null;
        _logger.LogError("Подключение не удалось: {Message}", message);
        StateChanged?.Invoke(TunnelStatus.Disconnected, null, message);
    }

    private sealed record ConnectionPlan(int SocksPort, IReadOnlyList<string> ServerHosts);
}
