namespace CyriLin.Models;

/// Режим подключения — автоматический выбор, основной канал или Protus.
public enum ConnectMode { Auto, Main, Protus }
