/*
 * Parses a subscription's core configuration as a JSON tree, points its DNS at the company
 * resolver, puts the policy routing rules ahead of the subscription's own rules, and serializes
 * the result. Apply runs ApplyDns and then ApplyRules on the same JsonObject, and keys the policy
 * does not touch are left as they were. Text that fails to parse, or whose root is not an object,
 * is returned unchanged. KnownCategories is used separately: it narrows a category list by
 * repeatedly passing a minimal probe config to a caller-supplied check.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace CyriLin.Service;

/// <summary>
/// Встраивает политику компании (DNS и правила маршрутизации) в готовую
/// конфигурацию ядра, пришедшую с подпиской. Остальные ключи конфигурации
/// остаются на месте и уходят в ядро без правок.
/// </summary>
public static class PolicyPatch
{
    public static string? Apply(string configJson, PolicyInput policy, ILogger logger)
    {
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(configJson);
        }
        catch (JsonException e)
        {
            logger.LogError("политика не применена — конфигурация не разобралась: {Error}", e.Message);
            // Returning the original text lets the subscription config still reach the core, just
            // without the policy.
            return configJson;
        }
        // A root that is an array or a scalar also passes through untouched.
        if (root is not JsonObject config) return configJson;

        ApplyDns(config, policy, logger);
        ApplyRules(config, policy, logger);

        return config.ToJsonString();
    }

    private static void ApplyDns(JsonObject config, PolicyInput policy, ILogger logger)
    {
        // DNS is rewritten only when the URL, host and IP are all non-blank; otherwise any
        // existing dns section stays as it is.
        if (!policy.HasDns) return;

        if (config["dns"] is not JsonObject dns)
        {
            dns = new JsonObject();
            config["dns"] = dns;
        }

        // Replaces whatever servers the subscription listed with the single company resolver.
        dns["servers"] = new JsonArray(policy.DohUrl!);

        // Existing hosts entries are kept; only the resolver's host name is set to its IP,
        // overwriting any earlier entry for that name.
        var hosts = dns["hosts"] as JsonObject ?? new JsonObject();
        hosts[policy.DohHost!] = new JsonArray(policy.DohIp!);
        dns["hosts"] = hosts;

        logger.LogInformation("политика: DNS переведён на резолвер компании ({Host})",
            policy.DohHost);
    }

    /// <summary>
    /// Оставляет только те категории, которые ядро согласно принять. Пробный
    /// конфиг с категориями отдаётся в <paramref name="probe"/>; категория,
    /// названная в ошибке, отбрасывается, и проверка повторяется. Если ядро
    /// отвергло конфиг, не назвав ни одной категории, отбрасываются все разом.
    /// </summary>
    public static IReadOnlyList<string> KnownCategories(
        IReadOnlyList<string> requested, Func<string, string?> probe, ILogger logger)
    {
        if (requested.Count == 0) return requested;

        var accepted = requested.ToList();
        var dropped = new List<string>();
        // Each failing pass removes at least one category, and the bound of requested.Count + 1
        // probes stops the loop even if the probe keeps failing. For example, with ["geosite:a",
        // "geosite:b"] and an error that mentions "b", b is dropped; the second probe with
        // ["geosite:a"] returns null, and [a] is returned.
        for (var attempt = 0; attempt <= requested.Count && accepted.Count > 0; attempt++)
        {
            var error = probe(ProbeConfig(accepted));
            // A null result from the probe means the core accepted the config.
            if (error is null) break;

            // Matching uses the part after the colon and ignores case, and the first category in
            // list order whose tail appears in the error is taken.
            var culprit = accepted.FirstOrDefault(code =>
                error.Contains(Tail(code), StringComparison.OrdinalIgnoreCase));
            if (culprit is null)
            {
                logger.LogWarning("политика: категории отброшены целиком — ядро отвергло их, не назвав виновную: {Error}", error);
                dropped.AddRange(accepted);
                accepted.Clear();
                break;
            }
            accepted.Remove(culprit);
            dropped.Add(culprit);
        }

        if (dropped.Count > 0)
            logger.LogWarning(
                "политика: категорий не найдено в файле категорий и они пропущены: {Dropped}. "
                    + "Эти запросы всё равно режет резолвер компании",
                string.Join(", ", dropped));
        return accepted;
    }

    private static string Tail(string code)
    {
        // "geosite:ads" gives "ads"; a code without a colon is used whole.
        var colon = code.IndexOf(':');
        return colon < 0 ? code : code[(colon + 1)..];
    }

    /// <summary>
    /// Минимальный конфиг для проверки категорий: один inbound, outbound-ы
    /// direct и block и одно правило с нашими категориями.
    /// </summary>
    private static string ProbeConfig(IReadOnlyList<string> categories)
    {
        var config = new JsonObject
        {
            ["inbounds"] = new JsonArray(new JsonObject
            {
                ["tag"] = "probe-in",
                ["listen"] = "127.0.0.1",
                ["port"] = 1,
                ["protocol"] = "socks",
            }),
            ["outbounds"] = new JsonArray(
                new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom" },
                new JsonObject { ["tag"] = "block", ["protocol"] = "blackhole" }),
            ["routing"] = new JsonObject
            {
                ["rules"] = new JsonArray(Rule(categories, "block")),
            },
        };
        return config.ToJsonString();
    }

    private static JsonObject Rule(IReadOnlyList<string> domains, string outbound) => new()
    {
        ["type"] = "field",
        ["domain"] = new JsonArray(domains.Select(d => (JsonNode?)JsonValue.Create(d)).ToArray()),
        ["outboundTag"] = outbound,
    };

    /// <summary>
    /// Правило пропуска для allow_domains: ведёт в первый балансировщик
    /// подписки, если он есть, иначе — в первый прокси-outbound.
    /// </summary>
    private static JsonObject AllowRule(IReadOnlyList<string> domains, JsonObject config)
    {
        // Only the first balancer is considered, and only if its tag is a non-empty string.
        var tag = (config["routing"] as JsonObject)?["balancers"] is JsonArray ba && ba.Count > 0
            && ba[0] is JsonObject b && b["tag"]?.GetValue<string>() is { Length: > 0 } t
                ? t : null;
        if (tag is null) return Rule(domains, ProxyTag(config));
        return new()
        {
            ["type"] = "field",
            ["domain"] = new JsonArray(domains.Select(d => (JsonNode?)JsonValue.Create(d)).ToArray()),
            ["balancerTag"] = tag,
        };
    }

    /// <summary>
    /// Ставит правила политики — пропуск, блок доменов и категорий, блок
    /// BitTorrent — впереди правил подписки.
    /// </summary>
    private static void ApplyRules(JsonObject config, PolicyInput policy, ILogger logger)
    {
        var rules = new JsonArray();

        if (policy.AllowDomains.Count > 0)
            rules.Add(AllowRule(policy.AllowDomains, config));
        // Categories and plain domains share one block rule, with the categories listed first.
        var blocked = policy.BlockGeosite.Concat(policy.BlockDomains).ToArray();
        if (blocked.Length > 0)
            rules.Add(Rule(blocked, "block"));
        if (policy.BlockTorrent)
            rules.Add(new JsonObject
            {
                ["type"] = "field",
                ["protocol"] = new JsonArray("bittorrent"),
                ["outboundTag"] = "block",
            });

        if (rules.Count == 0) return;  // правил нет — маршрутизацию не трогаем

        var routing = config["routing"] as JsonObject;
        if (routing is null)
        {
            routing = new JsonObject();
            config["routing"] = routing;
        }
        // Правила подписки идут после наших.
        var existing = routing["rules"] as JsonArray ?? new JsonArray();
        // The array is copied with ToArray before it is changed. Each node is removed from its old
        // parent before it is added to the new array, because a node cannot belong to two parents.
        // The subscription rules keep their order after allow, block and torrent.
        foreach (var r in existing.ToArray())
        {
            existing.Remove(r);
            rules.Add(r);
        }
        routing["rules"] = rules;

        // The policy rules send traffic to the "block" tag, so an outbound with that tag must
        // exist.
        EnsureBlockOutbound(config);

        // At this point rules.Count also includes the subscription rules that were moved in.
        logger.LogInformation("политика: правил добавлено {Count} (разрешено {Allow}, запрещено {Block}, торренты {Torrent})",
            rules.Count, policy.AllowDomains.Count, blocked.Length,
            policy.BlockTorrent ? "закрыты" : "не трогаем");
    }

    /// <summary>
    /// Тег первого outbound подписки, кроме <c>block</c> и <c>direct</c>;
    /// если такого нет — <c>proxy</c>.
    /// </summary>
    private static string ProxyTag(JsonObject config)
    {
        // Outbounds without a string tag are skipped; the first tag other than block or direct
        // wins.
        if (config["outbounds"] is JsonArray outbounds)
            foreach (var o in outbounds)
                if (o is JsonObject ob && ob["tag"]?.GetValue<string>() is { Length: > 0 } tag
                    && tag is not ("block" or "direct"))
                    return tag;
        // "proxy" is returned even when no outbound carries that tag.
        return "proxy";
    }

    private static void EnsureBlockOutbound(JsonObject config)
    {
        if (config["outbounds"] is not JsonArray outbounds)
        {
            outbounds = new JsonArray();
            config["outbounds"] = outbounds;
        }
        // Only the tag is checked, so an existing "block" outbound is kept whatever its protocol.
        foreach (var o in outbounds)
            if (o is JsonObject ob && ob["tag"]?.GetValue<string>() == "block")
                return;
        // The new outbound is appended at the end, so the order of the subscription's outbounds
        // does not change.
        outbounds.Add(new JsonObject { ["tag"] = "block", ["protocol"] = "blackhole" });
    }
}
