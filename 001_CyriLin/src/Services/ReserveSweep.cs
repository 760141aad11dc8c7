namespace CyriLin.Services;

/// <summary>
/// Shared timing values for scanning reserve servers.
/// </summary>
public static class ReserveSweep
{
    /// <summary>
    /// Maximum time in seconds for checking one server.
    /// </summary>
    public const int PerServerSeconds = 5;

    /// <summary>
    /// Number of passes over the server list.
    /// </summary>
    public const int Sweeps = 2;
}
