using System.IO.Pipes;
using System.Security.Principal;

namespace CyriLin.Service;

/// <summary>Who sent the commands on one pipe connection.</summary>
public sealed record PipeClientIdentity(string? Sid)
{
    public static PipeClientIdentity Capture(NamedPipeServerStream pipe)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                string? sid = null;
                pipe.RunAsClient(() => sid = WindowsIdentity.GetCurrent(TokenAccessLevels.Query).User?.Value);
                return new PipeClientIdentity(sid);
            }
            return new PipeClientIdentity(pipe.GetImpersonationUserName());
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            return new PipeClientIdentity((string?)null);
        }
    }
}
