/*
 * Talks to a background service over a named pipe that carries one JSON object per line in each
 * direction. The constructor starts a read loop that dials the pipe and publishes the writer
 * SendAsync uses. The loop turns incoming lines into Status, Progress or LastError updates, each
 * with its event. When the pipe ends or fails, the writer is cleared, Disconnected is synthesised
 * and the loop waits before dialling again. Any send in that window throws IOException.
 */
using System.IO.Pipes;
using System.Text.Json;
using CyriLin.Shared;

namespace CyriLin.Services;

/// <summary>
/// The service pipe client. Push-driven: AdoptExistingSessionAsync asks for the
/// current state once and the service then pushes it on every change. The GUI
/// never polls. A dropped pipe (service restarting) is re-dialled after a short
/// delay.
/// </summary>
public sealed class TunnelServiceClient : ITunnelController
{
    public const string PipeName = "CyriLinTunnel";

    public VpnStatus Status { get; private set; } = VpnStatus.Disconnected;
    public string? Progress { get; private set; }
    public string? LastError { get; private set; }

    public event Action<VpnStatus>? StatusChanged;
    public event Action<string?>? ErrorChanged;
    public event Action<string?>? ProgressChanged;

    /// <summary>
    /// Pause after a lost or failed connection before the next dial.
    /// </summary>
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Anonymous command members such as cmd or directRoutes are already camel case, so they go out
    /// under the names written in code.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Only one WriteLineAsync may run at a time, so concurrent commands never interleave on the
    /// shared writer.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly CancellationTokenSource _shutdown = new();
    private NamedPipeClientStream? _pipe;
    private StreamWriter? _writer;

    public TunnelServiceClient()
    {
        // Runs on the thread pool from construction onward, so every event below is raised on that
        // thread, not the caller's.
        _ = Task.Run(() => ReadLoopAsync(_shutdown.Token));
    }

    public async Task AdoptExistingSessionAsync(CancellationToken cancel = default)
    {
        // The read loop may still be connecting on a cold start; wait briefly.
        for (var attempt = 0; attempt < 10 && _writer == null; attempt++)
            await Task.Delay(200, cancel).ConfigureAwait(false);

        // The answer is not returned here; it arrives later as a "status" line that HandleEvent
        // applies.
        await SendAsync(new { cmd = "status" }, cancel).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the chosen tunnel to the service. Raw JSON is forwarded verbatim.
    /// </summary>
    public Task StartAsync(VpnChannel channel, CancellationToken cancel = default)
    {
        // Cleared silently: ErrorChanged is not raised here.
        LastError = null;
        // A non-empty Main policy is parsed so it is embedded as a JSON object, not a string;
        // malformed policy throws JsonException before anything is sent. Unknown channel types
        // send nothing.
        return channel switch
        {
            VpnChannel.Main (var json, var protus, var policy, var direct, var corp) =>
                SendAsync(new
                {
                    cmd = "start",
                    channel = "main",
                    config = json,
                    protusKey = protus,
                    directRoutes = direct,
                    corporate = corp,
                    policy = policy is { Length: > 0 } ? JsonDocument.Parse(policy).RootElement : (object?)null,
                }, cancel),
            VpnChannel.Personal (var server, var direct, var corp) =>
                SendAsync(new
                {
                    cmd = "start",
                    channel = "personal",
                    server = server.Validated(),
                    directRoutes = direct,
                    corporate = corp,
                }, cancel),
            VpnChannel.Reserve (var configs, var direct, var corp) =>
                SendAsync(new
                {
                    cmd = "start",
                    channel = "reserve",
                    configs,
                    directRoutes = direct,
                    corporate = corp,
                }, cancel),
            _ => Task.CompletedTask,
        };
    }

    public Task StopAsync(CancellationToken cancel = default) =>
        SendAsync(new { cmd = "stop" }, cancel);

    private async Task SendAsync(object command, CancellationToken cancel)
    {
        await _writeLock.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            // _writer is null whenever the pipe is not connected.
            var w = _writer ?? throw new IOException("Служба LANDETRO Connect не отвечает — переустановите приложение");
            await w.WriteLineAsync(JsonSerializer.Serialize(command, Json)).ConfigureAwait(false);
        }
        finally
        { _writeLock.Release(); }
    }

    private async Task ReadLoopAsync(CancellationToken cancel)
    {
        while (!cancel.IsCancellationRequested)
        {
            try
            {
                // Impersonation level lets the service act with the client user's identity.
                var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut,
                    PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Impersonation);
                await pipe.ConnectAsync(cancel).ConfigureAwait(false);
                _pipe = pipe;
                // AutoFlush makes each command line leave immediately.
                _writer = new StreamWriter(pipe) { AutoFlush = true };

                using var reader = new StreamReader(pipe);
                // ReadLineAsync yields null when the service closes the pipe, which ends this loop
                // without an exception.
                while (await reader.ReadLineAsync(cancel).ConfigureAwait(false) is { } line)
                    HandleEvent(line);
            }
            catch (OperationCanceledException)
            { break; }
            catch
            { /* service restarting, or not installed yet */ }
            finally
            {
                // Clearing the writer first makes later sends fail fast instead of writing to a
                // dead pipe.
                _writer = null;
                _pipe?.Dispose();
                _pipe = null;
            }

            // The connection is gone, and we will not learn the state
            // otherwise until we reconnect.
            Apply(VpnStatus.Disconnected, fromService: false);
            if (!cancel.IsCancellationRequested)
                await Task.Delay(ReconnectDelay, cancel).ConfigureAwait(false);
        }
    }

    private void HandleEvent(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            if (!doc.RootElement.TryGetProperty("event", out var evt))
                return;

            // Lines without "event", or with an unknown event name, are ignored.
            switch (evt.GetString())
            {
                case "status":
                    // For example {"event":"status","status":"connecting"} gives Connecting; a
                    // missing or unrecognised status gives Disconnected.
                    var status = doc.RootElement.TryGetProperty("status", out var s)
                        ? s.GetString() switch
                        {
                            "connected" => VpnStatus.Connected,
                            "connecting" => VpnStatus.Connecting,
                            _ => VpnStatus.Disconnected,
                        }
                        : VpnStatus.Disconnected;
                    Apply(status);
                    break;

                case "progress":
                    // A missing message still raises ProgressChanged, with null.
                    Progress = doc.RootElement.TryGetProperty("message", out var t) ? t.GetString() : null;
                    ProgressChanged?.Invoke(Progress);
                    break;

                case "error":
                    LastError = doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() : null;
                    ErrorChanged?.Invoke(LastError);
                    break;
            }
        }
        catch (JsonException)
        { /* a malformed line never kills the pipe */ }
    }

    /// <summary>
    /// Statuses from the service are always announced, so two "connected" lines raise StatusChanged
    /// twice.
    /// </summary>
    private void Apply(VpnStatus status, bool fromService = true)
    {
        // A disconnect synthesised from a dropped pipe is only announced
        // when it actually changes the status.
        if (!fromService && Status == status)
            return;

        Status = status;
        StatusChanged?.Invoke(status);
    }
}
