/*
 * Maps each appearance to the string stored in settings and to its display title, and maps a
 * stored string back. Any null or unrecognized id reads as System, so every stored value resolves
 * to an appearance.
 */
namespace CyriLin.Models;

public static class AppAppearanceExtensions
{
    /// Имя, под которым внешний вид сохраняется в настройках.
    public static string Id(this AppAppearance appearance) => appearance switch
    {
        AppAppearance.Light => "light",
        AppAppearance.Dark => "dark",
        _ => "system"
    };

    public static string Title(this AppAppearance appearance) => appearance switch
    {
        AppAppearance.Light => "Светлая",
        AppAppearance.Dark => "Тёмная",
        _ => "Системная"
    };

    public static AppAppearance From(string? id) => id switch
    {
        "light" => AppAppearance.Light,
        "dark" => AppAppearance.Dark,
        _ => AppAppearance.System
    };
}
