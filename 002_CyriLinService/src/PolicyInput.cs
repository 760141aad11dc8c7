using System.Text.Json;

namespace CyriLin.Service;

/// <summary>
/// Политика компании: блокируемые категории и домены, разрешённые домены,
/// блок BitTorrent и резолвер компании.
/// </summary>
/// <param name="BlockGeosite">Блокируемые категории.</param>
/// <param name="BlockDomains">Блокируемые домены.</param>
/// <param name="AllowDomains">Разрешённые домены — первым правилом, перед блоками.</param>
/// <param name="BlockTorrent">Блокировать протокол BitTorrent.</param>
/// <param name="DohUrl">Адрес резолвера компании.</param>
/// <param name="DohHost">Имя хоста резолвера, как в его адресе.</param>
/// <param name="DohIp">IP резолвера, прописываемый в hosts ядра.</param>
public sealed record PolicyInput(
    IReadOnlyList<string> BlockGeosite,
    IReadOnlyList<string> BlockDomains,
    IReadOnlyList<string> AllowDomains,
    bool BlockTorrent,
    string DohUrl,
    string DohHost,
    string DohIp)
{
    /// <summary>
    /// All three are needed, and PolicyPatch relies on this before using them with !.
    /// </summary>
    public bool HasDns => !string.IsNullOrWhiteSpace(DohUrl)
        && !string.IsNullOrWhiteSpace(DohHost)
        && !string.IsNullOrWhiteSpace(DohIp);

    public bool HasAnything => HasDns || BlockGeosite.Count > 0
        || BlockDomains.Count > 0 || AllowDomains.Count > 0 || BlockTorrent;
}

public static class PolicyInputReader
{
    /// <summary>
    /// block_torrent is on only for the JSON literal true. The string "true" or any other value
    /// leaves it off.
    /// </summary>
    public static PolicyInput Read(JsonElement p) => new(
        Strings(p, "block_geosite"),
        Strings(p, "block_domains"),
        Strings(p, "allow_domains"),
        p.TryGetProperty("block_torrent", out var bt) && bt.ValueKind == JsonValueKind.True,
        Text(p, "doh"),
        Text(p, "doh_host"),
        Text(p, "doh_ip"));

    /// <summary>
    /// Missing or non-string values become null, which HasDns treats as absent.
    /// </summary>
    internal static string? Text(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Missing or non-array values give an empty list. Non-string and blank entries are dropped,
    /// while order and duplicates are kept.
    /// </summary>
    private static IReadOnlyList<string> Strings(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray()
                .Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString()!)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToArray()
            : [];
}
