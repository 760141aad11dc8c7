namespace CyriLin.Models;

/// Состояние сети по замерам узлов.
public enum NetworkHealth { Good, Degraded, Down, Unknown }
