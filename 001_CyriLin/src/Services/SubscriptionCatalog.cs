using System.Text.Json;

namespace CyriLin.Services;

/// <summary>Прямой сервер, видимый в выборе подключения.</summary>
/// <param name="Endpoint">host:port.</param>
/// <param name="Config">Полный VLESS-URI узла.</param>
public sealed record DirectNode(string Endpoint, string Config)
{
    /// <summary>Хост из endpoint (всё до последнего двоеточия).</summary>
    public string Host
    {
        get
        {
            // The last colon is used so that a host with colons keeps them, e.g. "[::1]:8443"
            // gives host "[::1]".
            int colon = Endpoint.LastIndexOf(':');
            return colon >= 0 ? Endpoint.Substring(0, colon) : Endpoint;
        }
    }

    /// <summary>Порт из endpoint; без разборчивого порта — 443.</summary>
    public int Port
    {
        get
        {
            int colon = Endpoint.LastIndexOf(':');
            // With no colon, or with port text that is not an integer, the result is 443, e.g.
            // "example.org" gives 443.
            return colon >= 0 && int.TryParse(Endpoint.Substring(colon + 1), out var port) ? port : 443;
        }
    }

    /// <summary>
    /// Человекочитаемое имя узла по endpoint — детерминированно: один и тот же
    /// сервер всегда носит одну и ту же метку. Четырёхзначный
    /// номер из диапазона 1000–9999, как в LANDETRO-блоке «Сеть». Стабильный FNV-1a, а
    /// не string.GetHashCode() — тот не гарантирует метку между запусками.
    /// </summary>
    public string DisplayLabel => LabelFor(Endpoint);

    public static string LabelFor(string endpoint)
    {
        // These are the 32-bit FNV-1a offset basis and prime, and the multiply relies on unchecked
        // uint wraparound.
        uint hash = 2166136261;
        foreach (char c in endpoint)
        {
            // The hash runs over UTF-16 chars, not bytes, so non-ASCII hosts hash differently than
            // byte-wise FNV would.
            hash ^= c;
            hash *= 16777619;
        }
        // hash % 9000 gives 0..8999, so labels run from 1000 to 9999, and two endpoints can share
        // a label.
        return $"Узел {1000 + hash % 9000}";
    }
}

/// <summary>Разбор источников списка.</summary>
public static class SubscriptionCatalog
{
    /// <summary>Имя общей сети: её конфиг идёт в режим Cascade.</summary>
    public const string CascadeRemark = "LANDETRO AI Network";

    /// <summary>
    /// Конфиги item-ов <c>[{"name":…,"config":…}]</c>; порядок и дубликаты
    /// сохраняются. Записи без config или без адреса сервера пропускаются.
    /// </summary>
    public static (string? config, List<DirectNode> nodes) Parse(string json)
    {
        var nodes = new List<DirectNode>();
        // Null or blank input gives no network config and no nodes.
        if (string.IsNullOrWhiteSpace(json)) return (null, nodes);

        List<XrayConfigEntry>? items;
        try
        {
            items = JsonSerializer.Deserialize<List<XrayConfigEntry>>(json, Options);
        }
        catch (JsonException)
        {
            // Malformed JSON, or a root that is not an array, gives the same empty result.
            return (null, nodes);
        }

        string? config = null;
        // A literal JSON null makes Deserialize return null, which is treated as an empty list.
        foreach (var item in items ?? [])
        {
            // If several entries carry this name, the last one wins, even when its Config is null,
            // and it never becomes a direct node.
            if (string.Equals(item.Name, CascadeRemark, StringComparison.Ordinal))
                // Имя сравнивается точно. Общая сеть не показывается
                // в интерфейсе — это только конфигурация для Automatic/Cascade.
                config = item.Config;
            else if (item.Config is { } itemConfig && EndpointOf(itemConfig) is { } direct)
                // Прямым узлом остаётся любой сервер из списка: индивидуально
                // выбираемые записи не прячутся за режимом подключения.
                nodes.Add(new DirectNode(direct, itemConfig));
        }

        return (config, nodes);
    }

    /// <summary>host:port сервера конфигурации; для не-серверных outbound `null`.</summary>
    public static string? EndpointOf(string config)
    {
        JsonDocument doc;
        try
        {
            // The document is disposed below only once parsing has succeeded.
            doc = JsonDocument.Parse(config);
        }
        catch (JsonException)
        {
            return null;
        }

        using (doc)
        {
            if (!doc.RootElement.TryGetProperty("outbounds", out var outbounds)
                || outbounds.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            foreach (var outbound in outbounds.EnumerateArray())
            {
                // Freedom, blackhole and dns outbounds are skipped, ignoring case, while an
                // outbound without a string protocol is still examined.
                if (outbound.TryGetProperty("protocol", out var protocol)
                    && protocol.ValueKind == JsonValueKind.String
                    && NonServerProtocols.Contains(protocol.GetString() ?? ""))
                {
                    continue;
                }

                // The lookup order is vnext, then servers, then address and port directly on
                // settings, and the first outbound that yields an endpoint wins.
                if (outbound.TryGetProperty("settings", out var settings)
                    && settings.ValueKind == JsonValueKind.Object)
                {
                    // vnext-формат (Xray vless/vmess): берётся первый элемент массива
                    // серверов.
                    if (FirstOf(settings, "vnext") is { } vnextNode
                        && Read(vnextNode) is { } vnext)
                    {
                        return vnext;
                    }

                    if (FirstOf(settings, "servers") is { } serverNode
                        && Read(serverNode) is { } server)
                    {
                        return server;
                    }

                    if (Read(settings) is { } direct)
                    {
                        return direct;
                    }
                }
            }
        }

        return null;
    }

    private static JsonElement? FirstOf(JsonElement settings, string name)
    {
        // Only the first element is used, and a missing or empty array gives null.
        return settings.TryGetProperty(name, out var array)
            && array.ValueKind == JsonValueKind.Array
            && array.EnumerateArray().GetEnumerator() is var e && e.MoveNext()
            ? e.Current
            : null;
    }

    private static readonly HashSet<string> NonServerProtocols =
        new(StringComparer.OrdinalIgnoreCase) { "freedom", "blackhole", "dns" };

    private static string? Read(JsonElement holder)
    {
        if (holder.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // A string address and a numeric port are both required; otherwise this holder does not
        // count.
        if (!holder.TryGetProperty("address", out var address)
            || address.ValueKind != JsonValueKind.String
            || !holder.TryGetProperty("port", out var port)
            || port.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        var host = address.GetString();
        return string.IsNullOrWhiteSpace(host) ? null : $"{host}:{port.GetInt32()}";
    }

    private sealed record XrayConfigEntry(string? Name, string? Config);

    /// <summary>
    /// Names match regardless of case, so both "Name" and "name" bind.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
}
