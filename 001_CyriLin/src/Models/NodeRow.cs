using CyriLin.Services;

namespace CyriLin.Models;

/// Строка из сводки балансировщика — имя и задержка даются как есть.
public sealed class NodeRow
{
    public NodeRow(DirectNode node, int? latencyMs)
    {
        Node = node;
        LatencyMs = latencyMs;
    }

    public DirectNode Node { get; }
    public int? LatencyMs { get; }

    public string DisplayLabel => Node.DisplayLabel;
    /// Быстрым считается отклик меньше 100 мс.
    public string PingText => LatencyMs is { } ms ? $"{ms} мс" : "—";
    /// <summary>
    /// Unknown latency is never fast. 99 ms is fast and 100 ms is not.
    /// </summary>
    public bool PingIsFast => LatencyMs is { } ms && ms < 100;
}
