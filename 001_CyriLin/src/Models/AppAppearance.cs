namespace CyriLin.Models;

/// Внешний вид приложения.
public enum AppAppearance { System, Light, Dark }
