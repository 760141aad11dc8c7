using CyriLin.Services;

namespace CyriLin.ViewModels;

public static class TunnelFactory
{
    /// <summary>
    /// Windows gets TunnelServiceClient. Other platforms get MockTunnelController, unless
    /// LANDETRO_TUNNEL_SERVICE=1 asks for the service there too.
    /// </summary>
    public static ITunnelController Create()
    {
        if (!OperatingSystem.IsWindows() && Environment.GetEnvironmentVariable("LANDETRO_TUNNEL_SERVICE") != "1")
        {
            return new MockTunnelController();
        }
        return new TunnelServiceClient();
    }
}
