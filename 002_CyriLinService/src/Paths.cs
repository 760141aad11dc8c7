namespace CyriLin.Service;

/// <summary>
/// Where the engines live and where the service keeps its working files. Folders are created
/// on first use.
/// </summary>
public static class Paths
{
    /// <summary>
    /// The engines' folder: the service's own, unless LANDETRO_BIN_DIR points elsewhere.
    /// </summary>
    public static string BinDirectory =>
        Environment.GetEnvironmentVariable("LANDETRO_BIN_DIR") is { Length: > 0 } bin ? bin : AppContext.BaseDirectory;

    public static string Xray => Path.Combine(BinDirectory, "xray.exe");
    public static string SingBox => Path.Combine(BinDirectory, "sing-box.exe");
    public static string AmneziaWG => Path.Combine(BinDirectory, "awg.exe");

    /// <summary>
    /// The machine-wide data folder, or LANDETRO_DATA_DIR when set.
    /// </summary>
    public static string SharedDirectory => Ensure(
        Environment.GetEnvironmentVariable("LANDETRO_DATA_DIR") is { Length: > 0 } data
            ? data
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyriLin"));

    public static string RuntimeDirectory => Ensure(Path.Combine(SharedDirectory, "runtime"));
    public static string XrayConfig => Path.Combine(RuntimeDirectory, "xray.json");
    public static string SingBoxConfig => Path.Combine(RuntimeDirectory, "sing-box.json");

    private static string Ensure(string directory)
    {
        Directory.CreateDirectory(directory);
        return directory;
    }
}
