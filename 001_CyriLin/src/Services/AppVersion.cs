/*
 * Exposes the assembly version as a display string, a build number and one integer code for
 * ordering versions.
 */
using System.Reflection;

namespace CyriLin.Services;

public static class AppVersion
{
    public static string Current { get; } =
        Assembly.GetExecutingAssembly().GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "1.0.0";

    public static int Build { get; } = Assembly.GetExecutingAssembly().GetName().Version?.Revision ?? 0;

    public static int Code { get; } = Assembly.GetExecutingAssembly().GetName().Version is { } v ? ComparisonCode(v) : 10_000_000;

    internal static int ComparisonCode(Version version) =>
        checked((version.Major * 10_000 + version.Minor * 100 + Math.Max(0, version.Build)) * 1_000 +
                Math.Max(0, version.Revision));
}
