/*
 * Adds or removes the running executable under the current user's Run key so that it starts at
 * logon. Apply is the only entry point, and it does nothing off Windows or when any registry step
 * throws.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace CyriLin.Services;

// HKCU + ключ «Run». На не-Windows ничего не делает.
public static class StartupEntry
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "LANDETRO Connect";

    public static void Apply(bool enabled)
    {
        if (!OperatingSystem.IsWindows()) return;
        try { ApplyWindows(enabled); } catch { } // best-effort: непроваренный реестр не ломает работу
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void ApplyWindows(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
        if (key is null) return;
        if (!enabled)
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }
        var exe = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrEmpty(exe)) return;
        // The path is wrapped in quotes so that a path with spaces is read as a single program.
        key.SetValue(ValueName, "\"" + exe + "\"");
    }
}
