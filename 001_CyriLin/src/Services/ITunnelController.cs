using System.Threading;
using System.Threading.Tasks;
using CyriLin.ViewModels;

namespace CyriLin.Services;

/// <summary>
/// Controls the CyriLin Windows tunnel.
/// </summary>
public interface ITunnelController
{
    /// <summary>
    /// Status, Progress and LastError are read-only here; the matching events report changes to
    /// them.
    /// </summary>
    VpnStatus Status { get; }
    string Progress { get; }
    string? LastError { get; }
    event System.Action<VpnStatus>? StatusChanged;
    event System.Action<string>? ProgressChanged;
    /// <summary>
    /// Handlers must accept null as well as text, since the message type is nullable.
    /// </summary>
    event System.Action<string?>? ErrorChanged;

    /// <summary>
    /// Takes over a session that is already running, e.g. after a client restart.
    /// </summary>
    Task AdoptExistingSessionAsync(CancellationToken cancel = default);

    /// <summary>
    /// The token is optional; the default never cancels.
    /// </summary>
    Task StartAsync(VpnChannel channel, CancellationToken cancel = default);
    Task StopAsync(CancellationToken cancel = default);
}
