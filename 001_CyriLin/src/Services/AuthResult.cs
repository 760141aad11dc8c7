using System;
using CyriLin.Models;

namespace CyriLin.Services;

// Трафик — Int64 на API. null, если поля нет в ответе.
public sealed record SubscriptionInfo(
    bool?     IsActive          = null,
    DateTime? ExpiresAt         = null,
    long?     TrafficUsedBytes  = null,
    long?     TrafficLimitBytes = null)
{
    /// <summary>
    /// All fields null means nothing is known, not an inactive subscription. Records are immutable,
    /// so one shared instance is enough.
    /// </summary>
    public static readonly SubscriptionInfo Unknown = new();
}

/// <summary>
/// Результат full-auth (bearer авторизован). Успех выражается выбором подкласса,
/// без «умного» суперрекорда. NoSubscription — не ошибка.
/// </summary>
public abstract record AuthResult
{
    /// <summary>
    /// Subscription is non-nullable; use SubscriptionInfo.Unknown when the response has no
    /// subscription data.
    /// </summary>
    public sealed record Ok(
        string Username,
        string AvatarDataUri,
        string? SubscriptionUrl,
        string? AwgConfigsJson,
        string? ProtusKey,
        string? XrayConfigsJson,
        string? SessionToken,
        SubscriptionInfo Subscription,
        CorporateAccess? Corporate) : AuthResult();

    public sealed record NoSubscription    : AuthResult;
    public sealed record SessionRevoked    : AuthResult;
    public sealed record TimedOut          : AuthResult;
    public sealed record Failed(string Message) : AuthResult;
}

/// <summary>Результат обмена кода из ссылки на bearer.</summary>
public abstract record VerifyCodeResult
{
    /// <summary>
    /// A redeemed code still wraps any AuthResult, including NoSubscription or Failed, so callers
    /// must inspect Auth too.
    /// </summary>
    public sealed record Ok(AuthResult Auth)          : VerifyCodeResult;
    public sealed record InvalidCode                  : VerifyCodeResult;
    public sealed record Expired                      : VerifyCodeResult;
    public sealed record NetworkError                 : VerifyCodeResult;
}
