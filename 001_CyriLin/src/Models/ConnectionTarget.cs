/*
 * Describes where traffic is routed. Shared static instances cover the kinds that carry no data,
 * and the Personal and Direct factories build targets for a personal server or a node. Title and
 * Detail give the caption and subtitle for each kind. Equivalent compares targets by kind, node
 * endpoint and personal id rather than by reference.
 */
using CyriLin.Services;

namespace CyriLin.Models;

public enum TargetKind { Balancer, Node, Protus, Reserve, Personal, PersonalAuto }

/// На что направлять трафик: балансировщик, конкретный узел, личный сервер
/// (или «Авто» по ним), сам Protus и резервный канал.
public sealed class ConnectionTarget
{
    public static readonly ConnectionTarget Balancer = new() { Kind = TargetKind.Balancer };
    public static readonly ConnectionTarget Protus = new() { Kind = TargetKind.Protus };
    public static readonly ConnectionTarget Reserve = new() { Kind = TargetKind.Reserve };
    public static readonly ConnectionTarget PersonalAuto = new() { Kind = TargetKind.PersonalAuto };

    /// <summary>
    /// When no initializer sets Kind, it keeps the enum's first value, Balancer.
    /// </summary>
    public TargetKind Kind { get; init; }
    /// Задан только для Kind == Node.
    public DirectNode? Node { get; init; }
    /// Задан только для Kind == Personal.
    public Guid PersonalId { get; init; }
    /// <summary>
    /// Only the Personal factory sets this; when it is null, Title falls back to a default caption.
    /// </summary>
    public string? PersonalName { get; init; }

    public static ConnectionTarget Personal(Guid id, string name) =>
        new() { Kind = TargetKind.Personal, PersonalId = id, PersonalName = name };

    public static ConnectionTarget Direct(DirectNode node) =>
        new() { Kind = TargetKind.Node, Node = node };

    /// Подпись цели подключения.
    public string Title => Kind switch
    {
        TargetKind.Balancer => "LANDETRO AI Network",
        TargetKind.Node => Node!.DisplayLabel,
        TargetKind.Protus => "Protus",
        TargetKind.Reserve => "Резерв",
        TargetKind.Personal => PersonalName ?? "Мой сервер",
        TargetKind.PersonalAuto => "Мои сервера · Авто",
        _ => throw new ArgumentOutOfRangeException()
    };

    public string Detail => Kind switch
    {
        TargetKind.Balancer => "распределённый доступ · автоматический выбор узла",
        TargetKind.Node => "прямое подключение · быстрый канал",
        TargetKind.Protus => "собственный протокол · автоматический выбор узла Protus",
        TargetKind.Reserve => "АКТИВИРОВАН РЕЗЕРВНЫЙ КАНАЛ",
        TargetKind.Personal => "личный сервер",
        TargetKind.PersonalAuto => "личные серверы · автоматический выбор",
        _ => throw new ArgumentOutOfRangeException()
    };

    /// <summary>
    /// Two Node targets match when their endpoints are equal, even if they hold different
    /// DirectNode objects. For every kind except Personal, PersonalId stays Guid.Empty on both
    /// sides, so it never tells such targets apart.
    /// </summary>
    public bool Equivalent(ConnectionTarget other) =>
        Kind == other.Kind && Node?.Endpoint == other.Node?.Endpoint && PersonalId == other.PersonalId;
}
