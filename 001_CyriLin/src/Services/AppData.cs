namespace CyriLin.Services;

/// <summary>The user's application-data folder of the client; created on first use.</summary>
internal static class AppData
{
    public static string File(string name)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "CyriLin");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, name);
    }
}
