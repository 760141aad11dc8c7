/*
 * Holds one proxy server profile, VLESS or Hysteria2, read from JSON. Validated checks each field
 * against the chosen protocol, transport and security, normalises host names through HostName, and
 * returns a copy. EngineConfig validates again and turns that copy into a JSON engine
 * configuration whose local SOCKS inbound sends all traffic to the server. Every rejection goes
 * through Invalid, so callers get one exception type and one message whatever field failed.
 */
using System.Text.Json.Serialization;

namespace CyriLin.Shared;

/// <summary>
/// JSON deserialization throws on any property this record does not declare, rather than dropping
/// it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PersonalServer(
    string Protocol,
    string Host,
    int Port,
    string Credential,
    string Security,
    string ServerName,
    string Fingerprint,
    string PublicKey,
    string ShortId,
    string Flow,
    string Transport = "tcp",
    string Path = "",
    string HttpHost = "",
    string ServiceName = "",
    string Authority = "",
    string Mode = "",
    string Alpn = "",
    string SpiderX = "/")
{
    /// <summary>
    /// Returns a normalised copy or throws the shared Invalid() error. Host names are
    /// IDN-lowercased, the VLESS id is canonical, the short id is lowercase, and REALITY gets a
    /// default fingerprint.
    /// </summary>
    public PersonalServer Validated()
    {
        if (Protocol is not ("vless" or "hysteria2") || Port is < 1 or > 65535)
            throw Invalid();
        // Null checks come before the length and control-character checks so those checks never
        // dereference null.
        if (Transport is not ("tcp" or "ws" or "grpc" or "xhttp") || Path == null || HttpHost == null ||
            ServiceName == null || Authority == null || Mode == null || Alpn == null || SpiderX == null ||
            Path.Length > 2048 || HttpHost.Length > 253 || ServiceName.Length > 1024 || Authority.Length > 253 || Mode.Length > 20 || Alpn.Length > 512 || SpiderX.Length > 2048 ||
            new[] { Path, HttpHost, ServiceName, Authority, Mode, Alpn, SpiderX }.Any(x => x.Any(char.IsControl)))
            throw Invalid();
        // ALPN is a comma list of at most 8 entries, each 1 to 64 characters with no whitespace;
        // "h2,http/1.1" passes, while "h2," fails on its empty second entry.
        if (Alpn.Length > 0 && (Alpn.Split(',').Length > 8 || Alpn.Split(',')
                .Any(x => x.Length is > 64 or 0 || x.Any(char.IsWhiteSpace))))
            throw Invalid();
        // SpiderX must start with exactly one slash and can differ from "/" only under REALITY,
        // which in turn takes no ALPN.
        if (!SpiderX.StartsWith('/') || SpiderX.StartsWith("//", StringComparison.Ordinal) ||
            (Security != "reality" && SpiderX != "/") || (Security == "reality" && Alpn.Length > 0))
            throw Invalid();
        // Hysteria2 allows only the default tcp transport with every transport-specific field left
        // empty.
        if (Protocol == "hysteria2" && (Transport != "tcp" || Path != "" || HttpHost != "" || ServiceName != "" ||
                                        Authority != "" || Mode != ""))
            throw Invalid();
        if (Transport == "tcp" && (Path != "" || HttpHost != "" || ServiceName != "" || Authority != "" || Mode != ""))
            throw Invalid();
        var httpHost = HttpHost;
        // ws and xhttp accept only Path, HttpHost and, for xhttp, one of the listed modes; an
        // empty Path is allowed and EngineConfig later writes it as "/".
        if (Transport is "ws" or "xhttp")
        {
            if ((Path.Length > 0 && (!Path.StartsWith('/') || Path.StartsWith("//", StringComparison.Ordinal)))
                || ServiceName != "" || Authority != "" || (Transport == "ws" && Mode != "") ||
                (Transport == "xhttp" && Mode is not ("" or "auto" or "packet-up" or "stream-up" or "stream-one")))
                throw Invalid();
            if (HttpHost.Length > 0) httpHost = HostName(HttpHost);
        }

        if (Transport == "grpc" && (Path != "" || HttpHost != "" || Mode is not ("" or "gun" or "multi")))
            throw Invalid();
        // Authority can only be non-empty for grpc, since every other transport branch rejects it,
        // and it is normalised only when present.
        var authority = Authority.Length > 0 ? HostName(Authority) : Authority;
        var host = HostName(Host);
        // HostName throws on an empty value, so ServerName is required even when Host is an IP
        // address.
        var serverName = HostName(ServerName);
        if (Credential == null || Credential.Length is < 1 or > 4096 ||
            Credential.Any(char.IsControl) || Fingerprint == null ||
            !new[] { "", "chrome", "firefox", "safari", "ios", "android", "edge", "360", "qq", "random", "randomized", "randomizednoalpn" }.Contains(
                Fingerprint))
            throw Invalid();
        if (Protocol == "vless")
        {
            // The credential must be a hyphenated GUID, and it is rewritten in the canonical
            // lowercase "D" form; the vision flow is allowed only over tcp.
            if (!Guid.TryParseExact(Credential, "D", out var id) ||
                Security is not ("tls" or "reality") || Flow is not ("" or "xtls-rprx-vision") ||
                (Flow == "xtls-rprx-vision" && Transport != "tcp")) throw Invalid();
            if (Security == "reality")
            {
                if (Transport == "ws") throw Invalid();
                // A REALITY public key is 43 base64url characters, optionally followed by padding;
                // the short id holds up to 16 hex digits of even length.
                if (PublicKey == null || PublicKey.Length is < 43 or > 44 || PublicKey.TrimEnd('=').Length != 43 ||
                    PublicKey.TrimEnd('=').Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_')) ||
                    ShortId == null || ShortId.Length > 16 || ShortId.Length % 2 == 1 || ShortId.Any(c => !char.IsAsciiHexDigit(c))) throw Invalid();
                try
                {
                    // Appending one "=" pads the 43 characters to 44 after base64url is mapped to
                    // standard base64, and they must decode to exactly 32 bytes.
                    if (Convert.FromBase64String(PublicKey.TrimEnd('=').Replace('-', '+').Replace('_', '/') + "=")
                            .Length != 32) throw Invalid();
                }
                catch (FormatException)
                {
                    throw Invalid();
                }
            }
            else if (!string.IsNullOrEmpty(PublicKey) || !string.IsNullOrEmpty(ShortId)) throw Invalid();

            // ShortId may still be null here under TLS, hence the fallback; REALITY with no
            // fingerprint defaults to "chrome".
            return this with
            {
                Host = host, ServerName = serverName, HttpHost = httpHost, Authority = authority, Credential = id.ToString("D"), ShortId = (ShortId ?? "").ToLowerInvariant(),
                Fingerprint = Security == "reality" && Fingerprint.Length == 0 ? "chrome" : Fingerprint
            };
        }

        // Hysteria2 needs TLS and takes no REALITY key, short id or flow.
        if (Security != "tls" || !string.IsNullOrEmpty(PublicKey) || !string.IsNullOrEmpty(ShortId) || !string.IsNullOrEmpty(Flow))
            throw Invalid();
        return this with { Host = host, ServerName = serverName };
    }


    private static string HostName(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 253 || value.Any(char.IsWhiteSpace) ||
            value.IndexOfAny(['/', '\\', ':', '@', '%', '*', '?', '#']) >= 0) throw Invalid();
        // An IP literal is accepted only as IPv4 written in its canonical form, because the
        // literal is returned unchanged; IPv6 cannot reach here since ':' was already rejected.
        if (System.Net.IPAddress.TryParse(value, out var ip))
            return ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && ip.ToString() == value
                ? value
                : throw Invalid();
        string ascii;
        try
        {
            // Converts internationalised names to ASCII under the STD3 rules and lowercases them;
            // any conversion failure becomes the shared error.
            ascii = new System.Globalization.IdnMapping { UseStd3AsciiRules = true }.GetAscii(value).ToLowerInvariant();
        }
        catch (ArgumentException)
        {
            throw Invalid();
        }

        var labels = ascii.Split('.');
        // A name in which every label is all digits or a 0x hex number, such as "0x7f.1", is
        // rejected so that numeric-looking names never pass as domain names.
        if (labels.All(label => label.Length > 0 && label.All(char.IsAsciiDigit) ||
                                label.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && label.Length > 2 &&
                                label[2..].All(char.IsAsciiHexDigit))) throw Invalid();

        // Checks standard DNS limits on the ASCII form: 253 characters overall, labels of 1 to 63
        // letters, digits or hyphens, with no hyphen at either end.
        if (ascii.Length > 253 || labels.Any(x => x.Length is > 63 or 0 || x[0] == '-' || x[^1] == '-' ||
                                                  x.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-'))) throw Invalid();
        return ascii;
    }

    public string EngineConfig()
    {
        // Validating again means the output uses the normalised values, and an invalid profile
        // throws here instead of producing a configuration.
        var v = Validated();
        var stream = new Dictionary<string, object>
            { ["network"] = v.Protocol == "vless" ? v.Transport : "hysteria", ["security"] = v.Security };
        if (v.Transport == "ws")
            stream["wsSettings"] = new
            {
                path = v.Path.Length == 0 ? "/" : v.Path, host = v.HttpHost
            };
        if (v.Transport == "xhttp")
            stream["xhttpSettings"] = new
            {
                path = v.Path.Length == 0 ? "/" : v.Path, host = v.HttpHost, mode = v.Mode.Length == 0 ? "auto" : v.Mode
            };
        if (v.Transport == "grpc")
            stream["grpcSettings"] = new
                { serviceName = v.ServiceName, authority = v.Authority, multiMode = v.Mode == "multi" };
        // The same dictionary becomes realitySettings or tlsSettings, so serverName and
        // fingerprint appear in either case.
        var security = new Dictionary<string, object> { ["serverName"] = v.ServerName };
        if (v.Fingerprint.Length > 0) security["fingerprint"] = v.Fingerprint;
        if (v.Security == "reality")
        {
            security["publicKey"] = v.PublicKey;
            security["shortId"] = v.ShortId;
            security["spiderX"] = v.SpiderX;
            stream["realitySettings"] = security;
        }
        else
        {
            security["allowInsecure"] = false;
            // The comma list is sent as a JSON array, e.g. "h2,http/1.1" becomes
            // ["h2","http/1.1"].
            if (v.Alpn.Length > 0) security["alpn"] = v.Alpn.Split(',');
            stream["tlsSettings"] = security;
        }

        object settings;
        if (v.Protocol == "vless")
            settings = new
            {
                vnext = new[]
                {
                    new
                    {
                        address = v.Host, port = v.Port,
                        users = new[] { new { id = v.Credential, encryption = "none", flow = v.Flow } }
                    }
                }
            };
        else
        {
            // Hysteria2 takes its address in settings and its auth in stream settings, unlike
            // VLESS, which nests the user in vnext.
            settings = new { version = 2, address = v.Host, port = v.Port };
            stream["hysteriaSettings"] = new { version = 2, auth = v.Credential };
        }

        return System.Text.Json.JsonSerializer.Serialize(new
        {
            log = new { access = "none" },
            inbounds = new[]
            {
                new
                {
                    // A SOCKS listener on loopback port 10808 with UDP enabled; sniffing reads
                    // HTTP and TLS destinations from the traffic.
                    tag = "in", listen = "127.0.0.1", port = 10808, protocol = "socks", settings = new { udp = true },
                    sniffing = new
                        { enabled = true, destOverride = new[] { "http", "tls" } }
                }
            },
            outbounds = new object[]
            {
                new
                {
                    tag = "personal", protocol = v.Protocol == "vless" ? "vless" : "hysteria", settings,
                    streamSettings = stream
                },
                new { tag = "block", protocol = "blackhole" }
            },
            routing = new
                { domainStrategy = "AsIs", rules = new[] { new { type = "field", network = "tcp,udp", outboundTag = "personal" } } }
        });
    }

    /// <summary>
    /// The message names no field, so the caller learns only that the profile was rejected.
    /// </summary>
    public static ArgumentException Invalid()
    {
        return new("Не удалось прочитать профиль. Проверьте адрес и параметры доступа.");
    }
}
