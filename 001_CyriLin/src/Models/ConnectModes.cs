/*
 * Converts connection modes to their stored ids and display titles, and parses stored ids back. A
 * null or unrecognized id falls back to Auto.
 */
namespace CyriLin.Models;

/// Имена режимов, под которыми они сохраняются в настройках.
public static class ConnectModes
{
    public static string Id(this ConnectMode mode) => mode switch
    {
        ConnectMode.Auto => "auto",
        ConnectMode.Main => "main",
        _ => "protus"
    };

    public static string Title(this ConnectMode mode) => mode switch
    {
        ConnectMode.Auto => "Авто",
        ConnectMode.Main => "Основной",
        _ => "Protus"
    };

    public static ConnectMode From(string? id) => id switch
    {
        "main" => ConnectMode.Main,
        "protus" => ConnectMode.Protus,
        _ => ConnectMode.Auto
    };
}
