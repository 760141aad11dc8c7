/*
 * Parses WireGuard-style INI text into a record of addresses, DNS servers, MTU, routes and
 * resolved endpoint IPs, plus a UAPI key=value text built from the interface and peer settings.
 * Parse walks the lines while tracking the current section, turns base64 keys into lowercase hex
 * and resolves endpoint host names to IPv4 addresses. It throws if no private key or no peer
 * public key was found. LastHandshakeSeconds reads a UAPI dump and returns its first positive
 * handshake time, or 0.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace CyriLin.Service;

/// <summary>Разобранный конфиг WireGuard/AmneziaWG резервного канала вместе с его UAPI-представлением.</summary>
public sealed record WireGuardConfig(
    IReadOnlyList<string> Addresses,
    IReadOnlyList<string> DnsServers,
    int? Mtu,
    IReadOnlyList<string> AllowedIps,
    IReadOnlyList<string> EndpointHosts,
    string Uapi)
{
    /// <summary>
    /// Interface keys copied into the UAPI text as written; keys are lowercased before lookup, so
    /// matching is effectively case-insensitive.
    /// </summary>
    private static readonly HashSet<string> AmneziaKeys = new(StringComparer.Ordinal)
    {
        "jc", "jmin", "jmax", "s1", "s2", "s3", "s4", "h1", "h2", "h3", "h4", "i1", "i2", "i3", "i4", "i5",
    };

    public static WireGuardConfig Parse(string text)
    {
        var addresses = new List<string>();
        var dnsServers = new List<string>();
        var allowedIps = new List<string>();
        var endpointHosts = new List<string>();
        int? mtu = null;
        var interfaceLines = new List<string>();
        var peerLines = new List<string>();
        // Where the current peer's lines begin; its public_key goes there, ahead of them.
        var peerStart = 0;
        var section = "";

        foreach (var rawLine in text.Split('\n'))
        {
            // Text after the first '#' is dropped, and Trim also removes a trailing '\r' from CRLF
            // input.
            var line = rawLine.Split('#')[0].Trim();
            if (line.Length == 0)
                continue;

            if (line.StartsWith('['))
            {
                // Keys under any section other than interface or peer match neither branch below
                // and are ignored.
                section = line.Trim('[', ']').ToLowerInvariant();
                // Every header resets the insert point to the end of the peer lines, so each
                // peer's public_key lands at the head of its own block.
                peerStart = peerLines.Count;
                continue;
            }

            var eq = line.IndexOf('=');
            if (eq < 0)
                continue;

            var key = line.Substring(0, eq).Trim().ToLowerInvariant();
            var value = line.Substring(eq + 1).Trim();
            // A key with an empty value, such as "DNS =", adds nothing.
            if (value.Length == 0)
                continue;

            if (section == "interface")
            {
                switch (key)
                {
                    case "privatekey":
                        interfaceLines.Add("private_key=" + ToHexKey(value));
                        break;
                    case "listenport":
                        interfaceLines.Add("listen_port=" + value);
                        break;
                    case "address":
                        addresses.AddRange(Split(value));
                        break;
                    case "dns":
                        dnsServers.AddRange(Split(value));
                        break;
                    case "mtu":
                        // An unparsable MTU keeps the earlier value, so the last valid MTU wins.
                        if (int.TryParse(value, out var parsedMtu))
                            mtu = parsedMtu;
                        break;
                    default:
                        if (AmneziaKeys.Contains(key))
                            interfaceLines.Add(key + "=" + value);
                        break;
                }
            }
            else if (section == "peer")
            {
                switch (key)
                {
                    case "publickey":
                        peerLines.Insert(peerStart, "public_key=" + ToHexKey(value));
                        break;
                    case "presharedkey":
                        peerLines.Add("preshared_key=" + ToHexKey(value));
                        break;
                    case "endpoint":
                        // The endpoint is resolved now, so endpointHosts gets the IP address, not
                        // the host name.
                        var (host, endpoint) = ResolveEndpoint(value);
                        endpointHosts.Add(host);
                        peerLines.Add("endpoint=" + endpoint);
                        break;
                    case "persistentkeepalive":
                        peerLines.Add("persistent_keepalive_interval=" + value);
                        break;
                    case "allowedips":
                        foreach (var allowedIp in Split(value))
                        {
                            allowedIps.Add(allowedIp);
                            peerLines.Add("allowed_ip=" + allowedIp);
                        }
                        break;
                }
            }
        }

        if (!interfaceLines.Any(l => l.StartsWith("private_key=", StringComparison.Ordinal)))
            throw new InvalidOperationException("В конфигурации резервного канала нет приватного ключа");

        if (!peerLines.Any(l => l.StartsWith("public_key=", StringComparison.Ordinal)))
            throw new InvalidOperationException("В конфигурации резервного канала нет сервера");

        var uapi = string.Join("\n", interfaceLines.Concat(peerLines)) + "\n";
        var routes = allowedIps.Count > 0 ? allowedIps : new List<string> { "0.0.0.0/0" };

        return new WireGuardConfig(addresses, dnsServers, mtu, routes, endpointHosts, uapi);
    }

    /// <summary>
    /// "a, ,b" yields "a" and "b": parts are trimmed and empty ones dropped.
    /// </summary>
    private static IEnumerable<string> Split(string value) =>
        value.Split(',').Select(part => part.Trim()).Where(part => part.Length > 0);

    /// <summary>
    /// A 32-byte key becomes 64 lowercase hex characters; invalid base64 throws FormatException.
    /// </summary>
    private static string ToHexKey(string base64) =>
        Convert.ToHexString(Convert.FromBase64String(base64)).ToLowerInvariant();

    private static (string Host, string Endpoint) ResolveEndpoint(string value)
    {
        // The last colon separates the port, so "[::1]:51820" splits correctly; a value with no
        // colon is returned unchanged as both host and endpoint.
        var colon = value.LastIndexOf(':');
        if (colon < 0)
            return (value, value);

        var host = value.Substring(0, colon).Trim('[', ']');
        var port = value.Substring(colon + 1);

        if (!IPAddress.TryParse(host, out var address))
        {
            try
            {
                // Only IPv4 results are used; First throws when there are none, and that or any
                // DNS error is rethrown with the host name.
                address = Dns.GetHostAddresses(host)
                    .First(candidate => candidate.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Не удалось найти резервный сервер (" + host + ")", ex);
            }
        }

        var ip = address.ToString();
        var endpoint = ip.Contains(':', StringComparison.Ordinal) ? "[" + ip + "]:" + port : ip + ":" + port;
        return (ip, endpoint);
    }

    /// <summary>
    /// Zero and unparsable values are skipped, so with several peers the first positive value is
    /// returned, and 0 means none had one.
    /// </summary>
    public static long LastHandshakeSeconds(string uapiDump)
    {
        const string prefix = "last_handshake_time_sec=";
        foreach (var line in uapiDump.Split('\n'))
        {
            if (line.StartsWith(prefix, StringComparison.Ordinal)
                && long.TryParse(line.Substring(prefix.Length).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds)
                && seconds > 0)
            {
                return seconds;
            }
        }

        return 0;
    }
}
