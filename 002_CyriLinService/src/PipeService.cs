/*
 * Hosts a named-pipe server as a background service: it accepts clients, reads their
 * newline-delimited commands and pushes tunnel state to them as JSON lines. ExecuteAsync creates
 * one pipe instance at a time, waits for a client, records the pipe in _connections and starts
 * HandleClientAsync without awaiting it. Each client's outgoing lines go through its own
 * ClientWriter, a bounded queue drained by one pump task. A client joins _clients, the broadcast
 * set, only after its first command line. Engine StateChanged events call Broadcast, which queues
 * status, progress and error lines to every writer in _clients.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CyriLin.Service;

public sealed partial class PipeService : BackgroundService
{
    private const string PipeName = "CyriLinTunnel";
    /// <summary>
    /// Passed as the maximum number of server instances, so a ninth simultaneous instance cannot be
    /// created; CreateServer then throws and the accept loop logs the error and retries one second
    /// later.
    /// </summary>
    private const int MaxInstances = 8;
    /// <summary>
    /// The anonymous messages serialize as "event", "status" and "message" keys.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    private readonly TunnelEngine _engine;
    private readonly ILogger<PipeService> _logger;

    /// <summary>
    /// Broadcast targets, keyed by connection id; entries exist only between a client's first
    /// command and its disconnect or fault.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ClientWriter> _clients = new();
    /// <summary>
    /// Holds every accepted pipe until its handler finishes, so StopAsync can dispose connections
    /// that are still open.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, NamedPipeServerStream> _connections = new();

    // Допускает одновременно только одну команду изменения состояния.
    private readonly SemaphoreSlim _commands = new(1, 1);
    private readonly object _broadcastLock = new();
    private string? _personalOwnerSid;

    public PipeService(TunnelEngine engine, ILogger<PipeService> logger)
    {
        _engine = engine;
        _logger = logger;
        // The handler lives as long as the service. Broadcast only enqueues, so the thread raising
        // the event never waits on pipe I/O.
        _engine.StateChanged += (status, progress, error) => Broadcast(status, progress, error);
    }

    protected override async Task ExecuteAsync(CancellationToken stopping)
    {
        _logger.LogInformation("Служба LANDETRO Connect запущена, канал {Pipe}", PipeName);

        // On non-Windows the condition is true through its first operand, but the inner check
        // skips preparation, so only the pipe server runs. On Windows, a false result from
        // CleanupAtStartup skips preparation and logs an error instead.
        if (!OperatingSystem.IsWindows() || PrivateRuntimeFiles.CleanupAtStartup())
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    PrivateRuntimeFiles.PrepareEngine();
                    _engine.StartBackgroundWork();
                }
            }
            catch
            {
                // Any preparation failure is logged without exception details, and the accept loop
                // still starts.
                _logger.LogError("Защищённое хранилище движка недоступно; подготовка отложена");
            }
        }
        else
        {
            _logger.LogError("Защищённое хранилище личных подключений недоступно; личные подключения выключены");
        }

        while (!stopping.IsCancellationRequested)
        {
            try
            {
                // The next instance is created only after this one has a client, so at most one
                // instance is waiting at any time.
                var server = CreateServer();
                try
                {
                    await server.WaitForConnectionAsync(stopping).ConfigureAwait(false);
                }
                catch
                {
                    // The instance is not yet in _connections, so StopAsync cannot dispose it;
                    // this is the only place it gets released.
                    server.Dispose();
                    throw;
                }

                // Covers a client that connects just as stopping is signalled.
                if (stopping.IsCancellationRequested)
                {
                    server.Dispose();
                    return;
                }

                var connectionId = Guid.NewGuid();
                // The pipe is registered before its handler starts, so a stop that begins now
                // still finds it.
                _connections[connectionId] = server;
                // Not awaited, so the loop goes straight back to accepting. HandleClientAsync
                // catches its own exceptions.
                _ = HandleClientAsync(connectionId, server, stopping);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Не удалось принять подключение по каналу");
                // Prevents a tight retry loop when creation keeps failing. If a stop is signalled
                // during the delay, ExecuteAsync ends with a cancellation exception.
                await Task.Delay(TimeSpan.FromSeconds(1), stopping).ConfigureAwait(false);
            }
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Engine shutdown starts before the base stop, so the two run concurrently. The finally
        // still awaits it if the base stop throws.
        var shutdown = _engine.ShutdownAsync();
        var stopping = base.StopAsync(cancellationToken);

        // Закрывает уже подключённые каналы; ожидание нового подключения прерывает токен остановки.
        foreach (var server in _connections.Values)
        {
            try
            {
                // Disposing a connected pipe ends its handler's reading, and the handler's finally
                // removes it from both dictionaries.
                server.Dispose();
            }
            catch (IOException)
            {
            }
        }

        try
        {
            await stopping.ConfigureAwait(false);
        }
        finally
        {
            await shutdown.ConfigureAwait(false);
        }
    }

    private static NamedPipeServerStream CreateServer()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new NamedPipeServerStream(
                PipeName,
                PipeDirection.InOut,
                MaxInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
        }

        var security = new PipeSecurity();
        // Чтение и запись разрешены любому вошедшему пользователю, полный доступ — SYSTEM.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite,
            AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        // Windows path: the ACL above is applied when the instance is created, with 64 KiB in and
        // out buffers.
        return NamedPipeServerStreamAcl.Create(
            PipeName,
            PipeDirection.InOut,
            MaxInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 64 * 1024,
            outBufferSize: 64 * 1024,
            pipeSecurity: security);
    }

    private async Task HandleClientAsync(
        Guid id,
        NamedPipeServerStream pipe,
        CancellationToken stopping)
    {
        // The fault callback runs when a write fails or times out, or when Close is called. It
        // drops the client from broadcasts and disposes the pipe, which also ends this handler's
        // read loop.
        using var writer = new ClientWriter(pipe, () =>
        {
            _clients.TryRemove(id, out _);
            try
            {
                pipe.Dispose();
            }
            catch (IOException)
            {
            }
        });
        try
        {
            // Клиент попадает в рассылку только после первой команды, когда снято его удостоверение.
            await SendAsync(writer, StatusEvent()).ConfigureAwait(false);
            using var reader = new StreamReader(pipe);
            PipeClientIdentity? identity = null;
            // An oversized line throws IOException, which is handled below like a disconnect.
            await foreach (var line in ReadBoundedLines(reader, stopping).ConfigureAwait(false))
            {
                if (identity is null)
                {
                    // Captured once, on the first line, and reused for every later command from
                    // this connection.
                    identity = PipeClientIdentity.Capture(pipe);
                    _clients[id] = writer;
                }
                // Commands from one client run one at a time; the next line is not handled until
                // this call completes.
                await HandleCommandAsync(line, writer, identity, stopping).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException)
        {
            // клиент отключился
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка в обслуживании клиента");
        }
        finally
        {
            // The fault callback may already have removed the entry; TryRemove tolerates an absent
            // key.
            _clients.TryRemove(id, out _);
            _connections.TryRemove(id, out _);
            try
            {
                pipe.Dispose();
            }
            catch
            {
            }
        }
    }

    // Каждая строка проверяется до десериализации: превышение лимита закрывает только этот клиент.
    // В отличие от ReadLineAsync, ошибка протокола не прерывает цикл обслуживания и не закрывает другие каналы.
    private static async IAsyncEnumerable<string> ReadBoundedLines(
        StreamReader reader,
        [EnumeratorCancellation] CancellationToken cancel)
    {
        // Counted in chars, not bytes. Example: 2,097,152 chars followed by '\n' are accepted, but
        // one more char before the newline throws.
        const int maxLine = 2 * 1024 * 1024;
        var line = new StringBuilder();
        var chunk = new char[4096];

        while (true)
        {
            // A count of zero means end of stream; a trailing partial line without '\n' is
            // dropped.
            var count = await reader.ReadAsync(chunk.AsMemory(), cancel).ConfigureAwait(false);
            if (count == 0)
            {
                yield break;
            }

            for (var index = 0; index < count; index++)
            {
                if (chunk[index] == '\n')
                {
                    // Strips the carriage return from CRLF endings; the builder is reused for the
                    // next line.
                    yield return line.ToString().TrimEnd('\r');
                    line.Clear();
                    continue;
                }

                if (line.Length >= maxLine)
                {
                    throw new IOException("Слишком большая команда");
                }
                line.Append(chunk[index]);
            }
        }
    }

    /// <summary>
    /// Any status other than Connecting or Connected is reported as "disconnected".
    /// </summary>
    private object StatusEvent() => new
    {
        @event = "status",
        status = _engine.Status switch
        {
            TunnelStatus.Connecting => "connecting",
            TunnelStatus.Connected => "connected",
            _ => "disconnected"
        }
    };

    // Передача состояния выполняется в очереди клиента: медленное чтение не блокирует вход, другие
    // клиенты и изменение состояния. Повреждённый или недостаточно быстрый клиент закрывается.
    private void Broadcast(TunnelStatus status, string? progress, string? error)
    {
        // Serialized once and shared by all clients. Progress and error are sent even when null
        // and then serialize as "message":null.
        var payloads = new[]
        {
            JsonSerializer.Serialize(new
            {
                @event = "status",
                status = status switch
                {
                    TunnelStatus.Connecting => "connecting",
                    TunnelStatus.Connected => "connected",
                    _ => "disconnected"
                }
            }, Json),
            JsonSerializer.Serialize(new { @event = "progress", message = progress }, Json),
            JsonSerializer.Serialize(new { @event = "error", message = error }, Json)
        };

        // Concurrent broadcasts are serialized, so every client queues whole payload sets in the
        // same order.
        lock (_broadcastLock)
        {
            foreach (var (id, writer) in _clients)
            {
                // TryWrite fails when 128 sets are already pending or the queue is completed. The
                // close runs on the thread pool so the lock is not held while it disposes the
                // pipe.
                if (!writer.TryQueue(payloads))
                {
                    _clients.TryRemove(id, out _);
                    _ = Task.Run(writer.Close);
                }
            }
        }
    }

    /// <summary>
    /// Limit for each single line write in the pump. A longer write faults the client.
    /// </summary>
    private static readonly TimeSpan BroadcastTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Only enqueues and returns a completed task. The IOException lets HandleClientAsync treat a
    /// full queue as a disconnect.
    /// </summary>
    private static Task SendAsync(ClientWriter writer, object message)
    {
        if (!writer.TryQueue(new[] { JsonSerializer.Serialize(message, Json) }))
        {
            throw new IOException("Клиент не принимает сообщения");
        }

        return Task.CompletedTask;
    }

    // Один поток записи на клиента сохраняет порядок и не допускает параллельной записи в pipe.
    private sealed class ClientWriter : IDisposable
    {
        private readonly StreamWriter _writer;
        private readonly Action _onFault;
        /// <summary>
        /// Wait mode makes TryWrite return false on a full queue instead of dropping items.
        /// Multiple writers are allowed because broadcasts and the client's own handler both
        /// enqueue.
        /// </summary>
        private readonly Channel<string[]> _pending = Channel.CreateBounded<string[]>(new BoundedChannelOptions(128)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false
        });

        public ClientWriter(NamedPipeServerStream pipe, Action onFault)
        {
            // AutoFlush pushes each line to the pipe as it is written.
            _writer = new StreamWriter(pipe) { AutoFlush = true };
            _onFault = onFault;
            // The pump runs until the queue is completed and drained, or a write fails.
            _ = PumpAsync();
        }

        public bool TryQueue(string[] lines) => _pending.Writer.TryWrite(lines);

        private async Task PumpAsync()
        {
            try
            {
                await foreach (var lines in _pending.Reader.ReadAllAsync().ConfigureAwait(false))
                {
                    foreach (var line in lines)
                    {
                        await _writer.WriteLineAsync(line)
                            .WaitAsync(BroadcastTimeout)
                            .ConfigureAwait(false);
                    }
                }
            }
            catch
            {
                // Any write failure or timeout runs the fault callback, and the sets still queued
                // are abandoned.
                _onFault();
            }
        }

        public void Close()
        {
            // The queue is completed before the callback disposes the pipe, so later TryQueue
            // calls return false.
            _pending.Writer.TryComplete();
            _onFault();
        }

        /// <summary>
        /// Only completes the queue; the pump still writes what is pending, and the pipe is
        /// disposed elsewhere.
        /// </summary>
        public void Dispose() => _pending.Writer.TryComplete();
    }
}
