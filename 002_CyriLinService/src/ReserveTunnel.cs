/*
 * Runs a helper process that drives the reserve adapter and tries reserve profiles on it one after
 * another, using a line protocol on the helper's standard streams. ConnectAsync starts the helper
 * through StartHelperAsync. For each profile it sends the config with SendConfigAsync and then
 * polls AwaitHandshakeAsync, which asks for a state dump through DumpAsync; every reply is read
 * through ReadLineAsync with its own timeout. These steps share the process and the
 * _unfinishedReply flag, and Stop resets both along with Active. The first profile that completes
 * a handshake and passes the caller's traffic check stays loaded, and the helper keeps running.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;

namespace CyriLin.Service;

/// <summary>
/// Резервный туннель: фоновый процесс AmneziaWG, которому профили
/// передаются через UAPI по стандартным вводу и выводу.
/// </summary>
public sealed class ReserveTunnel : IDisposable
{
    /// <summary>
    /// Passed to the helper as its only argument, wrapped in quotes so the name arrives as a single
    /// argument.
    /// </summary>
    public const string AdapterName = "LANDETROReserve";
    /// <summary>
    /// The wait for a first handshake on each profile; AwaitHandshakeAsync polls every PollInterval
    /// until this time has passed.
    /// </summary>
    static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(ReserveChannel.PerServerSeconds);
    static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    static readonly TimeSpan HelperStartTimeout = TimeSpan.FromSeconds(15);
    readonly ILogger _logger;
    /// <summary>
    /// Null when no helper is running; every exchange checks it before using the streams, and Stop
    /// disposes and clears it.
    /// </summary>
    Process? _helper;
    // A get reply that ran out of time midway still has lines to come, up to its empty line.
    bool _unfinishedReply;

    public ReserveTunnel(ILogger logger) => _logger = logger;

    /// <summary>
    /// Set only by a successful ConnectAsync and cleared by Stop.
    /// </summary>
    public WireGuardConfig? Active { get; private set; }

    /// <summary>
    /// Запускает резервный движок и перебирает профили в два прохода, пока один
    /// не ответит handshake и не пропустит трафик по проверке
    /// <paramref name="carriesTraffic"/>. Следующий профиль подаётся без
    /// перезапуска движка.
    /// </summary>
    public async Task<bool> ConnectAsync(
        IReadOnlyList<string> configs,
        Func<WireGuardConfig, CancellationToken, Task<bool>> carriesTraffic,
        CancellationToken cancel)
    {
        // StartHelperAsync first stops any helper left from an earlier call, so each connect
        // attempt begins with a fresh process.
        if (!await StartHelperAsync(cancel).ConfigureAwait(false))
            return false;
        // Each sweep walks the whole list again, so a profile that failed on one sweep is retried
        // on the next, and an unreadable one is logged again on every sweep.
        for (int sweep = 1; sweep <= ReserveChannel.Sweeps; sweep++)
        {
            for (int index = 0; index < configs.Count; index++)
            {
                cancel.ThrowIfCancellationRequested();
                WireGuardConfig profile;
                try { profile = WireGuardConfig.Parse(configs[index]); }
                catch (Exception exception)
                {
                    _logger.LogWarning("Резервный сервер {N}: конфигурация не читается — {Message}",
                        index + 1, exception.Message);
                    continue;
                }
                // A refused or undelivered config moves on to the next profile; if the helper has
                // exited, every remaining profile is skipped this way and the loop ends in Stop.
                if (!await SendConfigAsync(profile.Uapi, cancel).ConfigureAwait(false))
                    continue;
                if (!await AwaitHandshakeAsync(cancel).ConfigureAwait(false))
                {
                    _logger.LogWarning(
                        "Резервный сервер {N}/{Total}, проход {Sweep}: не ответил",
                        index + 1, configs.Count, sweep);
                    continue;
                }
                // A handshake alone is not enough: the caller's check must confirm traffic through
                // this profile before it is kept.
                if (!await carriesTraffic(profile, cancel).ConfigureAwait(false))
                {
                    _logger.LogWarning("Резервный сервер {N}/{Total}, проход {Sweep}: соединился, но не пропускает трафик",
                        index + 1, configs.Count, sweep);
                    continue;
                }
                _logger.LogInformation("Резервный сервер {N}/{Total} ответил на проходе {Sweep}",
                    index + 1, configs.Count, sweep);
                // Returning here leaves the helper running with this profile loaded; it ends only
                // through Stop or Dispose.
                Active = profile;
                return true;
            }
        }
        // All sweeps failed, so the helper is stopped, which also leaves Active null.
        Stop();
        return false;
    }

    async Task<bool> StartHelperAsync(CancellationToken cancel)
    {
        Stop();
        _helper = Process.Start(new ProcessStartInfo
        {
            FileName = Paths.AmneziaWG, Arguments = "\"" + AdapterName + "\"", WorkingDirectory = Paths.BinDirectory,
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        });
        // Process.Start can return null without throwing; that case counts as failure, as does a
        // missing ready greeting below.
        if (_helper is null) { _logger.LogError("Не удалось запустить резервный движок"); return false; }
        // Redirected stderr has to be read, or the helper can block once the pipe fills. The loop
        // reads this helper's stream, whatever the field holds later, and ends when it closes.
        var stderr = _helper.StandardError;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                string? line = await stderr.ReadLineAsync().ConfigureAwait(false);
                if (line is null) break;
                _logger.LogWarning("awg: {Line}", line);
            }
        }, CancellationToken.None);
        // The helper must send a single ready line within HelperStartTimeout; any other first
        // line, a timeout or an early exit stops it.
        string? greeting = await ReadLineAsync(HelperStartTimeout, cancel).ConfigureAwait(false);
        if (greeting != "ready")
        {
            _logger.LogError("Резервный движок не поднялся: {Answer}", greeting ?? "нет ответа");
            Stop();
            return false;
        }
        return true;
    }

    async Task<bool> SendConfigAsync(string uapi, CancellationToken cancel)
    {
        if (_helper is null || _helper.HasExited) return false;
        // Диагностика по файлу awg-debug: UAPI пишется в журнал со скрытыми ключами.
        if (File.Exists(Path.Combine(Paths.BinDirectory, "awg-debug")))
        {
            // Only lines that start with private_key= or preshared_key= are masked, and they keep
            // their key name; empty lines are dropped and the rest are joined with " | ".
            string shown = string.Join(" | ", uapi.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.StartsWith("private_key=", StringComparison.Ordinal)
                             || line.StartsWith("preshared_key=", StringComparison.Ordinal)
                    ? line[..line.IndexOf('=')] + "=<скрыт>" : line));
            _logger.LogInformation("UAPI резерва: {Uapi}", shown);
        }
        try
        {
            // Command framing is a set line, then the UAPI body, then a line break; the helper
            // answers with one line, and ok is the only answer accepted.
            await _helper.StandardInput.WriteLineAsync("set").ConfigureAwait(false);
            await _helper.StandardInput.WriteAsync(uapi).ConfigureAwait(false);
            // Ends the body's last line even when uapi has no trailing newline.
            await _helper.StandardInput.WriteLineAsync().ConfigureAwait(false);
            await _helper.StandardInput.FlushAsync(cancel).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Не удалось передать конфигурацию резервному движку");
            return false;
        }
        // The reply must arrive within five seconds; no answer counts as a refusal.
        string? answer = await ReadLineAsync(TimeSpan.FromSeconds(5), cancel).ConfigureAwait(false);
        if (answer == "ok") return true;
        _logger.LogWarning("Резервный движок отклонил конфигурацию: {Answer}", answer ?? "нет ответа");
        return false;
    }

    /// <summary>
    /// UAPI get отдаёт last_handshake_time_sec нулём, пока туннелю не ответят,
    /// и секундами эпохи после первого ответа.
    /// </summary>
    async Task<bool> AwaitHandshakeAsync(CancellationToken cancel)
    {
        // Each round waits PollInterval first and then asks for a dump, so the first check comes
        // about 250 ms after the config was set; a dump that sits on its 3 s line timeout uses up
        // part of the same deadline.
        DateTime deadline = DateTime.UtcNow + HandshakeTimeout;
        while (DateTime.UtcNow < deadline)
        {
            cancel.ThrowIfCancellationRequested();
            await Task.Delay(PollInterval, cancel).ConfigureAwait(false);
            string? dump = await DumpAsync(cancel).ConfigureAwait(false);
            // A dump that timed out, or one without a positive handshake time, just leads to
            // another round until the deadline passes.
            if (dump is not null && WireGuardConfig.LastHandshakeSeconds(dump) > 0) return true;
        }
        return false;
    }

    async Task<string?> DumpAsync(CancellationToken cancel)
    {
        if (_helper is null || _helper.HasExited) return null;
        try
        {
            // A write failure, such as a closed pipe after the helper has exited, is reported as
            // null, the same as a timeout.
            await _helper.StandardInput.WriteLineAsync("get").ConfigureAwait(false);
            await _helper.StandardInput.FlushAsync(cancel).ConfigureAwait(false);
        }
        catch { return null; }
        StringBuilder builder = new();
        while (true)
        {
            // Each line gets its own 3 s limit, so a long reply can take more than 3 s in total.
            string? line = await ReadLineAsync(TimeSpan.FromSeconds(3), cancel).ConfigureAwait(false);
            if (line is null) { _unfinishedReply = true; return null; }
            // An empty line ends the get reply. A timeout or exit midway returns null, and the
            // caller polls again; the rest of the reply is read off before the next answer.
            if (line.Length == 0) break;
            builder.AppendLine(line);
        }
        // Returns the reply lines joined with newlines, without the closing empty line.
        return builder.ToString();
    }

    async Task<string?> ReadLineAsync(TimeSpan timeout, CancellationToken cancel)
    {
        if (_helper is null) return null;
        try
        {
            using CancellationTokenSource deadline =
                CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // One timeout covers both the drain below and the answer itself.
            deadline.CancelAfter(timeout);
            // Lines left over from an abandoned get reply are read off first, up to and including
            // its empty line, so the line returned belongs to the latest command. If the drain
            // itself times out, the flag stays set and the next call carries on with it; end of
            // stream yields null and clears the flag.
            while (_unfinishedReply)
                _unfinishedReply = await _helper.StandardOutput.ReadLineAsync(deadline.Token)
                    .ConfigureAwait(false) is { Length: > 0 };
            return await _helper.StandardOutput.ReadLineAsync(deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            return null;   // таймаут ожидания ответа движка
        }
        catch { return null; }
    }

    public void Stop()
    {
        // Returns at once when no helper is running, so repeated calls do nothing.
        if (_helper is null) return;
        // The finally block runs whether or not shutdown succeeds, so afterwards the instance is
        // ready to start a new helper.
        try
        {
            // Asks the helper to quit, gives it 3 s to exit, and then kills its whole process
            // tree.
            if (!_helper.HasExited)
            {
                try { _helper.StandardInput.WriteLine("quit"); _helper.StandardInput.Flush(); } catch { }
                if (!_helper.WaitForExit(3000)) _helper.Kill(entireProcessTree: true);
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Резервный движок не остановился чисто");
        }
        finally { _helper.Dispose(); _helper = null; Active = null; _unfinishedReply = false; }
    }

    public void Dispose() => Stop();
}
