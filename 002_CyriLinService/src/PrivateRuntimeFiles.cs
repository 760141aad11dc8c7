using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CyriLin.Service;

/// <summary>
/// The protected folder for files that carry secrets: personal configs and the engine's own
/// data. On Windows it is open to SYSTEM and Administrators only.
/// </summary>
public sealed class PrivateRuntimeFiles : IDisposable
{
    private static string Folder => System.IO.Path.Combine(Paths.RuntimeDirectory, "private");
    private static string EngineFolder => System.IO.Path.Combine(Folder, "engine");

    /// <summary>Set once PrepareEngine has secured the engine's folder.</summary>
    public static bool IsReady { get; private set; }

    public string Path { get; }

    private PrivateRuntimeFiles(string path) => Path = path;

    /// <summary>
    /// Removes whatever an earlier run left behind; false when the folder cannot be secured or
    /// emptied.
    /// </summary>
    public static bool CleanupAtStartup()
    {
        try
        {
            Secure(Folder);
            foreach (var file in Directory.EnumerateFiles(Folder, "*", SearchOption.AllDirectories))
                File.Delete(file);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void PrepareEngine()
    {
        Secure(Folder);
        Secure(EngineFolder);
        IsReady = true;
    }

    public static void ClearEngineSecrets()
    {
        foreach (var file in Directory.EnumerateFiles(EngineFolder))
            File.Delete(file);
    }

    public static PrivateRuntimeFiles Write(string json)
    {
        Secure(Folder);
        var path = System.IO.Path.Combine(Folder, $"personal-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, json);
        return new PrivateRuntimeFiles(path);
    }

    /// <summary>Deletes the file; throws when it is still there.</summary>
    public void Dispose()
    {
        File.Delete(Path);
        if (File.Exists(Path)) throw new IOException("Файл не удалён");
    }

    private static void Secure(string folder)
    {
        var info = Directory.CreateDirectory(folder);
        if (OperatingSystem.IsWindows()) Restrict(info);
    }

    [SupportedOSPlatform("windows")]
    private static void Restrict(DirectoryInfo folder)
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }
        folder.SetAccessControl(security);
    }
}
