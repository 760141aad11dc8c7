/*
 * Enumerates three route kinds: Network, Domain and DomainSuffix.
 */
namespace CyriLin.Shared;

public enum DirectRouteKind
{
    Network,
    Domain,
    DomainSuffix,
}
