namespace CyriLin.Shared;

/// <summary>
/// Kind of a direct-route rule.
/// </summary>
public enum DirectRouteKind
{
    /// <summary>
    /// Network is zero, so a default-initialised kind reads as Network.
    /// </summary>
    Network,
    Domain,
    DomainSuffix,
}
