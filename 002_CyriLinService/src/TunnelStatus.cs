/*
 * Three tunnel states, declared as Disconnected, Connecting, then Connected.
 */
namespace CyriLin.Service;

public enum TunnelStatus
{
    Disconnected,
    Connecting,
    Connected,
}
