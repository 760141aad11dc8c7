namespace CyriLin.Models;

/// Состояние подключения, как его показывает окно.
public enum ConnState { Disconnected, Connecting, Connected, Disconnecting }
