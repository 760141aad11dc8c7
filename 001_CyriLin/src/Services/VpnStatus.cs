namespace CyriLin.Services;

/// <summary>
/// Connection state of the CyriLin Windows client.
/// </summary>
public enum VpnStatus
{
    /// <summary>
    /// Disconnected is zero, so an uninitialised status reads as Disconnected.
    /// </summary>
    Disconnected,
    Connecting,
    Connected
}
