using CyriLin.Services;

namespace CyriLin.ViewModels;

public static class TunnelFactory
{
    /// <summary>
    /// Non-Windows platforms always get MockTunnelController. Only Windows gets
    /// TunnelServiceClient.
    /// </summary>
    public static ITunnelController Create()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new MockTunnelController();
        }
        return new TunnelServiceClient();
    }
}
