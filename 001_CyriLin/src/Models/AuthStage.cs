namespace CyriLin.Models;

/// Этап входа в аккаунт.
public enum AuthStage { Idle, WaitingForTelegram, NoSubscription, LoggedIn }
