// Чистые функции для конфигурации режимов поверх конфига подписки.
// Платформенно-независимы.

using System.Text.Json;
using CyriLin.Models;

namespace CyriLin.Services;

/// <summary>Внутренний формат конфигурации подписки.</summary>
public static class SubscriptionConfigs
{
    /// <summary>
    /// reserveConfigs: массив <c>{ "conf": "&lt;полный VLESS-URI&gt;", ... }</c>.
    /// Порядок соблюдается; любые сбои → []. Корень не массив → тоже [].
    /// </summary>
    public static IReadOnlyList<string> ReserveConfigs(string? json)
    {
        // Every early exit returns this same empty list.
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(json)) return result;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return result;
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                // Non-object items and a missing or non-string "conf" are skipped, and the rest
                // keep their order.
                if (item.ValueKind == JsonValueKind.Object
                    && item.TryGetProperty("conf", out var conf)
                    && conf.ValueKind == JsonValueKind.String)
                {
                    var value = conf.GetString();
                    // A null or empty string is dropped, but a whitespace-only value is kept.
                    if (value is { Length: > 0 }) result.Add(value);
                }
            }
        }
        catch (JsonException) { /* нет конфига запасного управления → пустое множество */ }
        return result;
    }

    /// <summary>Какой конфигурации подключаться: для прямого узла — его
    /// сохранённая, иначе — конфигурация сети из подписки.</summary>
    public static string? SelectXrayConfig(string json, ConnectionTarget target)
        => target.Kind == TargetKind.Node ? target.Node?.Config : SubscriptionCatalog.Parse(json).config;
}
