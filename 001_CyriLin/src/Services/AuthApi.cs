using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using CyriLin.Models;
using static CyriLin.Models.CorporateAccess;

namespace CyriLin.Services;

/// <summary>
/// The account API over HTTP. The address comes from LANDETRO_API_URL, the Telegram bot's from
/// LANDETRO_BOT_URL; both have the product's own by default.
/// </summary>
public static class AuthApi
{
    /// <summary>
    /// One client serves every call. Its 20-second timeout surfaces as TaskCanceledException, which
    /// the request, verify, refresh and delete calls report as a network failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan LoginLifetime = TimeSpan.FromMinutes(5);

    private static string BaseUrl =>
        (Environment.GetEnvironmentVariable("LANDETRO_API_URL") is { Length: > 0 } url
            ? url : "https://api.vendor.example/apps/").TrimEnd('/') + "/";

    private static string BotUrl =>
        Environment.GetEnvironmentVariable("LANDETRO_BOT_URL") is { Length: > 0 } url
            ? url : "https://t.me/example_login_bot";

    /// <summary>A one-time token that ties the Telegram confirmation to this client.</summary>
    public static string NewLoginToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>The bot link that carries the token.</summary>
    public static string DeepLink(string token) => $"{BotUrl}?start={Uri.EscapeDataString(token)}";

    /// <summary>
    /// Waits until the bot has confirmed the token, then signs in; TimedOut once the token's
    /// lifetime has passed.
    /// </summary>
    public static async Task<AuthResult> PollLoginAsync(string token, CancellationToken cancel)
    {
        // The deadline is fixed once. With a five-minute lifetime and a two-second pause this
        // means at most about 150 polls, fewer when responses are slow.
        var deadline = DateTime.UtcNow + LoginLifetime;
        while (DateTime.UtcNow < deadline)
        {
            // Cancellation throws rather than returning a result; the delay below does the same.
            cancel.ThrowIfCancellationRequested();
            try
            {
                using var response = await Http.GetAsync(BaseUrl + "auth/telegram/" + Uri.EscapeDataString(token), cancel)
                    .ConfigureAwait(false);
                // Any status but 200 means the bot has not confirmed yet, so polling goes on. A
                // 200 body is a sign-in answer carrying the session.
                if (response.StatusCode == HttpStatusCode.OK)
                    return await SignInAsync(await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false))
                        .ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                // сеть пропала — следующая попытка через интервал
            }
            await Task.Delay(PollInterval, cancel).ConfigureAwait(false);
        }
        return new AuthResult.TimedOut();
    }

    public static async Task<RequestCodeResult> RequestEmailCodeAsync(string email)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync(BaseUrl + "auth/email/request", new { email }).ConfigureAwait(false);
            // Every status other than 200 and 400, server errors included, is reported as
            // NetworkError.
            return response.StatusCode switch
            {
                HttpStatusCode.OK => RequestCodeResult.Sent,
                HttpStatusCode.BadRequest => RequestCodeResult.InvalidEmail,
                _ => RequestCodeResult.NetworkError,
            };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return RequestCodeResult.NetworkError;
        }
    }

    public static async Task<VerifyCodeResult> VerifyEmailCodeAsync(string email, string code)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync(BaseUrl + "auth/email/verify", new { email, code }).ConfigureAwait(false);
            // 401 means a wrong code and 410 an expired one. Only a 200 goes on to sign in.
            return response.StatusCode switch
            {
                HttpStatusCode.OK => new VerifyCodeResult.Ok(
                    await SignInAsync(await response.Content.ReadAsStringAsync().ConfigureAwait(false)).ConfigureAwait(false)),
                HttpStatusCode.Unauthorized => new VerifyCodeResult.InvalidCode(),
                HttpStatusCode.Gone => new VerifyCodeResult.Expired(),
                _ => new VerifyCodeResult.NetworkError(),
            };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new VerifyCodeResult.NetworkError();
        }
    }

    /// <summary>
    /// The /connect answer for the session: user, subscription, configs, Protus key and the
    /// company's landetro block.
    /// </summary>
    public static async Task<AuthResult> RefreshAsync(string token)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "connect");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            // 402 means the account has no subscription, and 401 means the session is no longer
            // accepted. The token is passed as null here, so an Ok from a plain refresh never
            // carries a session token.
            return response.StatusCode switch
            {
                HttpStatusCode.OK => ParseConnect(await response.Content.ReadAsStringAsync().ConfigureAwait(false), null),
                HttpStatusCode.PaymentRequired => new AuthResult.NoSubscription(),
                HttpStatusCode.Unauthorized => new AuthResult.SessionRevoked(),
                _ => new AuthResult.Failed("Сервер ответил " + (int)response.StatusCode),
            };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new AuthResult.Failed("Нет связи с сервером");
        }
    }

    public static async Task<bool> DeleteAccountAsync(string token)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Delete, BaseUrl + "account");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            // Any 2xx counts as deleted. Other statuses and a lost connection both give false.
            return response.IsSuccessStatusCode;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>A sign-in answer carries the new session; its /connect answer completes it.</summary>
    private static async Task<AuthResult> SignInAsync(string json)
    {
        string? session;
        try
        {
            using var document = JsonDocument.Parse(json);
            // GetProperty throws KeyNotFoundException when "session" is absent, and GetString
            // throws InvalidOperationException when it is not a string. A JSON null gives null,
            // which is handled below.
            session = document.RootElement.GetProperty("session").GetString();
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return new AuthResult.Failed("Сервер прислал непонятный ответ");
        }
        if (session is null) return new AuthResult.Failed("Сервер прислал непонятный ответ");
        // The new session is attached only to an Ok; any other refresh result passes through
        // unchanged.
        return await RefreshAsync(session).ConfigureAwait(false) switch
        {
            AuthResult.Ok ok => ok with { SessionToken = session },
            var other => other,
        };
    }

    private static AuthResult ParseConnect(string json, string? sessionToken)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var user = root.GetProperty("user");
            // A missing or non-object subscription becomes an empty object, so every lookup on it
            // yields null instead of throwing.
            var subscription = root.TryGetProperty("subscription", out var s) && s.ValueKind == JsonValueKind.Object ? s : JsonSerializer.SerializeToElement(new { });
            // GetInt64 throws FormatException for numbers that do not fit a long, such as 1.5.
            // That exception is caught below.
            long? Number(JsonElement o, string name) =>
                o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : null;
            // Config arrays are kept as their raw JSON text; any other kind becomes null.
            string? Raw(string name) =>
                root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.GetRawText() : null;
            // Only username is required: without it the answer counts as malformed. Avatar falls
            // back to "". With RoundtripKind, an expires_at ending in "Z" parses as UTC.
            return new AuthResult.Ok(
                Text(user, "username") ?? throw new JsonException(),
                Text(user, "avatar") ?? "",
                Text(subscription, "url"),
                Raw("reserve_configs"),
                Text(root, "protus_key"),
                Raw("configs"),
                sessionToken,
                new SubscriptionInfo(
                    subscription.TryGetProperty("active", out var a)
                        && a.ValueKind is JsonValueKind.True or JsonValueKind.False ? a.GetBoolean() : null,
                    Text(subscription, "expires_at") is { } expires ? DateTime.Parse(expires, null, System.Globalization.DateTimeStyles.RoundtripKind) : null,
                    Number(subscription, "traffic_used"),
                    Number(subscription, "traffic_limit")),
                CorporateAccess.Parse(root));
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // Any malformed shape gets the same message as a malformed sign-in answer.
            return new AuthResult.Failed("Сервер прислал непонятный ответ");
        }
    }
}
