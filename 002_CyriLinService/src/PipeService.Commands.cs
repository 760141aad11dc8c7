using System.Text.Json;
using CyriLin.Shared;

namespace CyriLin.Service;

public sealed partial class PipeService
{
    /// <summary>
    /// One command line from the client. A command that can't be taken is reported through the
    /// engine and leaves the running tunnel alone.
    /// </summary>
    private async Task HandleCommandAsync(
        string line,
        ClientWriter writer,
        PipeClientIdentity identity,
        CancellationToken cancel)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(line);
        }
        catch (JsonException)
        {
            _engine.RejectWithoutStopping("Команда не разобрана");
            return;
        }

        using (document)
        {
            var root = document.RootElement;
            var command = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("cmd", out var cmd)
                && cmd.ValueKind == JsonValueKind.String ? cmd.GetString() : null;
            switch (command)
            {
                case "status":
                    await SendAsync(writer, StatusEvent()).ConfigureAwait(false);
                    return;
                case "stop":
                    await _commands.WaitAsync(cancel).ConfigureAwait(false);
                    try
                    {
                        await _engine.StopAsync().ConfigureAwait(false);
                        _personalOwnerSid = null;
                    }
                    finally { _commands.Release(); }
                    return;
                case "start":
                    await StartAsync(root, identity, cancel).ConfigureAwait(false);
                    return;
                default:
                    _engine.RejectWithoutStopping("Неизвестная команда");
                    return;
            }
        }
    }

    private async Task StartAsync(JsonElement root, PipeClientIdentity identity, CancellationToken cancel)
    {
        IReadOnlyList<DirectRouteEntry> direct;
        string? config = null;
        PersonalServer? server = null;
        string[]? configs = null;
        var channel = PolicyInputReader.Text(root, "channel");
        var corporate = root.TryGetProperty("corporate", out var corp) && corp.ValueKind == JsonValueKind.True;
        try
        {
            direct = root.TryGetProperty("directRoutes", out var routes) && routes.ValueKind == JsonValueKind.Array
                ? routes.EnumerateArray().Select(route => DirectRouteEntry.Parse(route.GetString())).ToArray()
                : Array.Empty<DirectRouteEntry>();
            switch (channel)
            {
                case "main":
                    config = PolicyInputReader.Text(root, "config") ?? throw new ArgumentException("Нет конфигурации");
                    break;
                case "personal":
                    if (corporate)
                    {
                        _engine.RejectWithoutStopping("Личные подключения недоступны в корпоративном доступе");
                        return;
                    }
                    server = root.GetProperty("server").Deserialize<PersonalServer>(Json)
                        ?? throw new ArgumentException("Нет сервера");
                    config = server.EngineConfig();
                    break;
                case "reserve":
                    configs = root.GetProperty("configs").EnumerateArray().Select(c => c.GetString() ?? "").ToArray();
                    break;
                default:
                    throw new ArgumentException("Неизвестный канал");
            }
        }
        catch (Exception e) when (e is ArgumentException or JsonException or InvalidOperationException or KeyNotFoundException or NotSupportedException)
        {
            _engine.RejectWithoutStopping(channel == "personal"
                ? "Личный сервер не принят"
                : "Команда подключения не принята");
            return;
        }

        var policy = channel == "main" && root.TryGetProperty("policy", out var p) && p.ValueKind == JsonValueKind.Object
            ? PolicyInputReader.Read(p)
            : null;

        await _commands.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            switch (channel)
            {
                case "main":
                    _personalOwnerSid = null;
                    await _engine.StartMainAsync(config!, PolicyInputReader.Text(root, "protusKey"), policy, direct, cancel).ConfigureAwait(false);
                    break;
                case "personal":
                    _personalOwnerSid = identity.Sid;
                    await _engine.StartMainAsync(config!, null, null, direct, cancel, personal: true).ConfigureAwait(false);
                    break;
                default:
                    _personalOwnerSid = null;
                    await _engine.StartReserveAsync(configs!, direct, cancel).ConfigureAwait(false);
                    break;
            }
        }
        finally { _commands.Release(); }
    }
}
