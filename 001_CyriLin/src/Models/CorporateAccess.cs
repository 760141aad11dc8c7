/*
 * Reads the corporate-access object of a connect response, or its saved copy, into immutable
 * records. Parse(string) wraps the element-based Parse, which finds the named object under the
 * root. Anything absent or of the wrong type gets a default. The object's raw text is kept so it
 * can be saved and parsed the same way later. The internal helpers Text, Flag, Number, Moment and
 * Strings do the typed reads, and CorporatePolicy reuses them for its policy block.
 */
using System.Text.Json;

namespace CyriLin.Models;

/// Корпоративный доступ из тела ответа /connect.
public sealed record CorporateAccess(
    string? Company,
    bool ReserveAllowed,
    int WarnMinutes,
    DateTimeOffset? SessionUntil,
    string? SessionReason,
    CorporatePolicy? Policy,
    string? RawJson = null)
{
    /// То, что показываем, когда резерв запрещён policy.
    public const string ReserveDeniedMessage =
        "Недоступно в корпоративном доступе. Обратитесь к администратору вашей компании";

    /// Что сохранено от прошлого запуска; null — сохранённое не разобралось.
    public static CorporateAccess? Parse(string savedJson)
    {
        // Only JsonException is caught, so a malformed save yields null. A well-formed save
        // without the expected object also yields null, through the inner Parse.
        try
        {
            using JsonDocument document = JsonDocument.Parse(savedJson);
            return Parse(document.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// Разбор блока landetro; RawJson хранит его в виде {"landetro":{...}}.
    public static CorporateAccess? Parse(JsonElement root)
    {
        // A missing object, or a value that is not an object, means no corporate access. The
        // caller gets null rather than a record filled with defaults.
        if (!root.TryGetProperty("landetro", out JsonElement landetro) || landetro.ValueKind != JsonValueKind.Object)
            return null;
        // A missing or non-object session leaves a default JsonElement whose ValueKind is
        // Undefined; the checks below use that to leave both session fields null.
        JsonElement session = landetro.TryGetProperty("session", out JsonElement s) && s.ValueKind == JsonValueKind.Object
            ? s : default;

        // Reserve is allowed unless the object sets it explicitly to false, and warn_minutes
        // defaults to 10. RawJson wraps the object back under its key, so calling Parse(string) on
        // it finds the same property again.
        return new CorporateAccess(
            Company: Text(landetro, "company"),
            ReserveAllowed: Flag(landetro, "reserve") ?? true,
            WarnMinutes: Number(landetro, "warn_minutes") ?? 10,
            SessionUntil: session.ValueKind == JsonValueKind.Object ? Moment(session, "until") : null,
            SessionReason: session.ValueKind == JsonValueKind.Object ? Text(session, "reason") : null,
            Policy: CorporatePolicy.Parse(landetro),
            RawJson: "{\"landetro\":" + landetro.GetRawText() + "}");
    }

    /// Сколько осталось до конца сессии; null — срок не задан.
    public TimeSpan? TimeLeft(DateTimeOffset now)
    {
        // No until value, or one that did not parse, gives null. A past deadline gives a negative
        // span: until 12:00 with now at 12:05 returns minus 5 minutes.
        if (SessionUntil is not DateTimeOffset until) return null;
        return until - now;
    }

    /// <summary>
    /// Only the exact reason "hours" maps to the daily-limit text. Any other reason, including
    /// null, reads as the end of the working window.
    /// </summary>
    public string ReasonText => SessionReason == "hours"
        ? "исчерпан дневной лимит часов"
        : "заканчивается рабочее окно";

    /// <summary>
    /// Returns null when the property is missing or is not a string, so numbers and booleans are
    /// never turned into text.
    /// </summary>
    internal static string? Text(JsonElement o, string name) =>
        o.TryGetProperty(name, out JsonElement x) && x.ValueKind == JsonValueKind.String ? x.GetString() : null;

    internal static bool? Flag(JsonElement o, string name) =>
        o.TryGetProperty(name, out JsonElement x)
            && (x.ValueKind == JsonValueKind.True || x.ValueKind == JsonValueKind.False)
            ? x.GetBoolean()
            : null;

    /// <summary>
    /// Gives null for non-integers and for values outside the Int32 range; for example, 10.5 and
    /// 3000000000 both give null.
    /// </summary>
    internal static int? Number(JsonElement o, string name) =>
        o.TryGetProperty(name, out JsonElement x) && x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out int n)
            ? n
            : null;

    /// <summary>
    /// An empty or unparsable string gives null. The null provider means the current culture's
    /// formats apply, and RoundtripKind keeps the offset as written.
    /// </summary>
    internal static DateTimeOffset? Moment(JsonElement o, string name) =>
        Text(o, name) is { Length: > 0 } text
            && DateTimeOffset.TryParse(text, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTimeOffset moment)
            ? moment
            : null;

    /// <summary>
    /// Keeps only the non-blank string elements, in their original order. A missing or non-array
    /// property gives an empty list, never null.
    /// </summary>
    internal static IReadOnlyList<string> Strings(JsonElement o, string name) =>
        o.TryGetProperty(name, out JsonElement x) && x.ValueKind == JsonValueKind.Array
            ? x.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString()!).Where(e => !string.IsNullOrWhiteSpace(e)).ToArray()
            : Array.Empty<string>();
}

/// Блок landetro.policy: что режет клиент и куда уводит DNS.
public sealed record CorporatePolicy(
    string? Name,
    IReadOnlyList<string> BlockGeosite,
    IReadOnlyList<string> BlockDomains,
    IReadOnlyList<string> AllowDomains,
    bool BlockTorrent,
    string? DohUrl,
    string? DohHost,
    string? DohIp)
{
    public static CorporatePolicy? Parse(JsonElement landetro)
    {
        // Without a policy object the result is null, not an empty policy.
        if (!landetro.TryGetProperty("policy", out JsonElement p) || p.ValueKind != JsonValueKind.Object)
            return null;
        string? doh = null, host = null, ip = null;
        // The DNS fields are read only from an object-valued dns. Otherwise all three stay null,
        // which makes HasDns false.
        if (p.TryGetProperty("dns", out JsonElement dns) && dns.ValueKind == JsonValueKind.Object)
        {
            doh = CorporateAccess.Text(dns, "doh");
            host = CorporateAccess.Text(dns, "host");
            ip = CorporateAccess.Text(dns, "ip");
        }
        // BlockTorrent is true only when block_torrent is literally true; a missing or non-boolean
        // value turns it off.
        return new CorporatePolicy(
            Name: CorporateAccess.Text(p, "name"),
            BlockGeosite: CorporateAccess.Strings(p, "block_geosite"),
            BlockDomains: CorporateAccess.Strings(p, "block_domains"),
            AllowDomains: CorporateAccess.Strings(p, "allow_domains"),
            BlockTorrent: CorporateAccess.Flag(p, "block_torrent") == true,
            DohUrl: doh, DohHost: host, DohIp: ip);
    }

    /// Свой DNS используется только если пришли и адрес запроса, и имя хоста, и IP.
    public bool HasDns => !string.IsNullOrWhiteSpace(DohUrl)
                          && !string.IsNullOrWhiteSpace(DohHost)
                          && !string.IsNullOrWhiteSpace(DohIp);
}
