using System.Text.Json;
using CyriLin.Shared;

namespace CyriLin.Services;

/// <summary>
/// Which tunnel to bring up. A closed hierarchy rather than a flag: each
/// channel carries exactly the material its path needs.
/// </summary>
public abstract record VpnChannel
{
    /// <summary>
    /// XrayConfigJson is forwarded as an unparsed string. PolicyJson, when non-empty, must be valid
    /// JSON because StartAsync parses it.
    /// </summary>
    public sealed record Main(
        string XrayConfigJson,
        string? ProtusKey = null,
        string? PolicyJson = null,
        IReadOnlyList<string>? DirectRoutes = null,
        bool Corporate = false) : VpnChannel;

    public sealed record Personal(
        PersonalServer Server,
        IReadOnlyList<string>? DirectRoutes = null,
        bool Corporate = false) : VpnChannel;

    public sealed record Reserve(
        IReadOnlyList<string> Configs,
        IReadOnlyList<string>? DirectRoutes = null,
        bool Corporate = false) : VpnChannel;
}
