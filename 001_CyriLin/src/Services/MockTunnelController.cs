namespace CyriLin.Services;

/// <summary>
/// The tunnel off Windows, where the service does not run: a start goes Connecting then
/// Connected, a stop Disconnected, with the events the service would send.
/// </summary>
public sealed class MockTunnelController : ITunnelController
{
    public VpnStatus Status { get; private set; } = VpnStatus.Disconnected;
    public string Progress { get; private set; } = "";
    public string? LastError { get; private set; }

    public event Action<VpnStatus>? StatusChanged;
    public event Action<string>? ProgressChanged;
    public event Action<string?>? ErrorChanged;

    public Task AdoptExistingSessionAsync(CancellationToken cancel = default) => Task.CompletedTask;

    public Task StartAsync(VpnChannel channel, CancellationToken cancel = default)
    {
        LastError = null;
        Publish(VpnStatus.Connecting, "Запускаю защищённое соединение");
        Publish(VpnStatus.Connected, "");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancel = default)
    {
        Publish(VpnStatus.Disconnected, "");
        return Task.CompletedTask;
    }

    private void Publish(VpnStatus status, string progress)
    {
        Status = status;
        Progress = progress;
        StatusChanged?.Invoke(status);
        ProgressChanged?.Invoke(progress);
        ErrorChanged?.Invoke(LastError);
    }
}
