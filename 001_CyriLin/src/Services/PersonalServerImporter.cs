/*
 * Turns pasted text into a list of PersonalImport entries, each pairing a PersonalServer that has
 * passed Validated with a display name. Parse picks the format: trimmed text starting with '{' or
 * '[' goes to ParseJson, text with a line beginning "server:" goes to ParseYaml, and anything else
 * is read as one vless, hysteria2 or hy2 share link per line through ParseLink. The readers reject
 * unknown or repeated keys, insecure TLS flags and any encryption or header type other than
 * "none". Lists must hold 1 to 100 entries, and two entries whose servers compare equal are
 * rejected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using CyriLin.Shared;

namespace CyriLin.Services;

public static class PersonalServerImporter
{
    /// <summary>
    /// Shared empty object returned by OptionalObj when a settings block is absent, so Keys passes
    /// and Str and Int return their fallbacks; it is never disposed.
    /// </summary>
    private static readonly JsonDocument EmptyObject = JsonDocument.Parse("{}");
    /// <summary>
    /// Limit in UTF-8 bytes (1 MiB), not characters.
    /// </summary>
    public const int MaximumBytes = 1_048_576;

    public static IReadOnlyList<PersonalImport> Parse(string source)
    {
        // The size check counts encoded bytes, so 600,000 two-byte characters (1,200,000 bytes)
        // fail. YAML is detected only by "server:" at the very start of a line. Link mode splits
        // the untrimmed source and trims each line, which also drops a trailing '\r', then skips
        // '#' comment lines. The catch turns every failure, including JSON syntax errors and
        // anything from the helpers, into PersonalServer.Invalid().
        try { if (source is null || Encoding.UTF8.GetByteCount(source) > MaximumBytes) throw PersonalServer.Invalid(); var text = source.Trim(); if (text.StartsWith('{') || text.StartsWith('[')) return ParseJson(text); if (text.Split('\n').Any(line => line.StartsWith("server:", StringComparison.Ordinal))) return ParseYaml(text); var lines = source.Split('\n').Select(static s => s.Trim()).Where(static s => s.Length > 0 && !s.StartsWith('#')).ToArray(); if (lines.Length is > 100 or 0) throw PersonalServer.Invalid(); var imports = lines.Select(ParseLink).ToArray(); if (imports.Select(static x => x.Server).Distinct().Count() != imports.Length) throw PersonalServer.Invalid(); return imports; } catch { throw PersonalServer.Invalid(); }
    }

    private static PersonalImport ParseLink(string input)
    {
        // Uri supplies the scheme, host, query and fragment, but the path must be empty or a
        // single "/".
        if (input.Contains('\\') || !Uri.TryCreate(input, UriKind.Absolute, out var uri) || uri.Scheme is not ("vless" or "hysteria2" or "hy2") || uri.Host.Length == 0 || (uri.AbsolutePath.Length > 0 && uri.AbsolutePath != "/")) throw PersonalServer.Invalid();
        var atSign = input.IndexOf('@');
        var authorityStart = input.IndexOf("://", StringComparison.Ordinal) + 3;
        var authorityEnd = input.IndexOfAny(['/', '?', '#'], authorityStart);
        var userAuthority = authorityEnd < 0 ? input[authorityStart..] : input[authorityStart..authorityEnd];
        // Exactly one '@' is allowed, and it must fall inside the authority rather than in the
        // query or fragment.
        if (atSign < authorityStart || userAuthority.Count(c => c == '@') != 1) throw PersonalServer.Invalid();
        var hostPort = userAuthority[(userAuthority.IndexOf('@') + 1)..];
        // Percent signs and brackets are refused, so encoded hosts and bracketed IPv6 literals are
        // not accepted and host:port splits on a single colon.
        if (hostPort.Contains('%') || hostPort.Contains('[') || hostPort.Contains(']')) throw PersonalServer.Invalid();
        var hostParts = hostPort.Split(':'); if (hostParts.Length > 2 || hostParts[0].Length == 0) throw PersonalServer.Invalid();
        // A vless link without a port passes 0 on to Validated, while hysteria2 defaults to 443;
        // an explicit port must be 1 to 65535.
        var port = uri.Scheme == "vless" ? 0 : 443;
        if (hostParts.Length == 2 && (!int.TryParse(hostParts[1], out port) || port is < 1 or > 65_535)) throw PersonalServer.Invalid();
        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        if (uri.Query.Length > 1)
        {
            foreach (var part in uri.Query[1..].Split('&'))
            {
                // Splits at the first '=' only, so values may contain '='; a key with no '=' gets
                // "". UnescapeDataString leaves '+' as '+'.
                var pair = part.Split('=', 2);
                var key = Uri.UnescapeDataString(pair[0]);
                var value = pair.Length == 2 ? Uri.UnescapeDataString(pair[1]) : "";
                // A repeated key, compared ordinally after unescaping, rejects the link.
                if (!query.TryAdd(key, value)) throw PersonalServer.Invalid();
            }
        }
        // Local helper that returns the fallback only when the key is absent; a present but empty
        // value stays "".
        string QueryValue(string key, string fallback = "") => query.TryGetValue(key, out var value) ? value : fallback;
        // These flags may appear only as "0" or "false"; a bare "insecure" has value "" and is
        // rejected.
        foreach (var insecureParameter in new[] { "insecure", "allowInsecure" }) if (query.ContainsKey(insecureParameter) && QueryValue(insecureParameter) is not ("0" or "false")) throw PersonalServer.Invalid();
        var vless = uri.Scheme == "vless";
        var allowed = vless
            ? new[] { "security", "type", "encryption", "flow", "sni", "fp", "pbk", "sid", "insecure", "allowInsecure", "path", "host", "serviceName", "authority", "mode", "headerType", "alpn", "spx" }
            : new[] { "security", "sni", "fp", "insecure", "allowInsecure", "alpn" };
        // encryption and headerType may be left out, but if present must equal "none".
        if (query.Keys.Any(key => !allowed.Contains(key)) || QueryValue("encryption", "none") != "none" || QueryValue("headerType", "none") != "none") throw PersonalServer.Invalid();
        // The unescaped text before '@' is the vless UUID or the hysteria2 auth string.
        var uuidOrAuth = Uri.UnescapeDataString(userAuthority[..userAuthority.IndexOf('@')]);
        // Maps the "raw" and "splithttp" aliases to "tcp" and "xhttp"; hysteria2 cannot set type,
        // so it stays "tcp".
        var type = QueryValue("type", "tcp") switch { "raw" => "tcp", "splithttp" => "xhttp", var value => value };
        // security defaults to "" for vless and "tls" for hysteria2, sni to the host and spx to
        // "/".
        var server = new PersonalServer(vless ? "vless" : "hysteria2", hostParts[0], port, uuidOrAuth, QueryValue("security", vless ? "" : "tls"), QueryValue("sni", hostParts[0]), QueryValue("fp"), QueryValue("pbk"), QueryValue("sid"), QueryValue("flow"), type, QueryValue("path"), QueryValue("host"), QueryValue("serviceName"), QueryValue("authority"), QueryValue("mode"), QueryValue("alpn"), QueryValue("spx", "/")).Validated();
        // The fragment is the name: after trimming, at most 160 characters and no control
        // characters; otherwise a name such as "VLESS · host" is built.
        var requestedName = uri.Fragment.Length > 1 ? Uri.UnescapeDataString(uri.Fragment[1..]).Trim() : "";
        if (requestedName.Length > 160 || requestedName.Any(char.IsControl)) throw PersonalServer.Invalid();
        if (requestedName.Length == 0) requestedName = (vless ? "VLESS" : "Hysteria2") + " · " + server.Host;
        return new PersonalImport(server, requestedName);
    }

    /// <summary>
    /// Requires a JSON object whose property names are all in the allowed list and appear once
    /// each; it does not require any of them to be present.
    /// </summary>
    private static void Keys(JsonElement obj, params string[] allowed)
    {
        if (obj.ValueKind != JsonValueKind.Object) throw PersonalServer.Invalid();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in obj.EnumerateObject()) if (!seen.Add(property.Name) || !allowed.Contains(property.Name)) throw PersonalServer.Invalid();
    }
    /// <summary>
    /// A missing key yields the empty object, but a present key that is not an object is rejected.
    /// </summary>
    private static JsonElement OptionalObj(JsonElement source, string key) => source.TryGetProperty(key, out _) ? Obj(source, key) : EmptyObject.RootElement;
    private static JsonElement Obj(JsonElement source, string key) { if (!source.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Object) throw PersonalServer.Invalid(); return value; }

    /// <summary>
    /// A missing key gives the fallback; a present value of any other kind, including JSON null, is
    /// rejected.
    /// </summary>
    private static string Str(JsonElement source, string key, string fallback = "") { if (!source.TryGetProperty(key, out var value)) return fallback;
        if (value.ValueKind != JsonValueKind.String) throw PersonalServer.Invalid(); return value.GetString() ?? throw PersonalServer.Invalid(); }
    /// <summary>
    /// The value must be a JSON number that fits in Int32, so 1.5 or 3000000000 is rejected.
    /// </summary>
    private static int Int(JsonElement source, string key, int fallback = 0) { if (!source.TryGetProperty(key, out var value)) return fallback;
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result)) throw PersonalServer.Invalid(); return result; }

    private static IReadOnlyList<PersonalImport> ParseJson(string text)
    {
        using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 32 });
        var root = document.RootElement; var outbounds = new List<JsonElement>();
        // Three shapes are accepted: a config object with an "outbounds" array, a bare array of
        // outbounds or one outbound object.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("outbounds", out var value))
        {
            var rootNames = new HashSet<string>(StringComparer.Ordinal);
            // Duplicate top-level names are checked only for the config shape; other top-level
            // names are not checked against any list.
            foreach (var rootProperty in root.EnumerateObject()) if (!rootNames.Add(rootProperty.Name)) throw PersonalServer.Invalid();
            if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > 120) throw PersonalServer.Invalid();
            // freedom, blackhole and dns outbounds are dropped here; any other protocol is kept
            // and rejected later by ParseOutbound unless it is vless or hysteria.
            foreach (var item in value.EnumerateArray()) { if (item.ValueKind != JsonValueKind.Object) throw PersonalServer.Invalid(); var protocol = Str(item, "protocol"); if (protocol is not ("freedom" or "blackhole" or "dns")) outbounds.Add(item); }
        }
        else if (root.ValueKind == JsonValueKind.Array) outbounds.AddRange(root.EnumerateArray()); else outbounds.Add(root);
        // The 1..100 bound applies after filtering, so a config holding only freedom outbounds is
        // rejected.
        if (outbounds.Count is > 100 or 0) throw PersonalServer.Invalid();
        var imports = outbounds.Select(ParseOutbound).ToArray();
        if (imports.Select(static x => x.Server).Distinct().Count() != imports.Length) throw PersonalServer.Invalid();
        return imports;
    }

    private static PersonalImport ParseOutbound(JsonElement outbound)
    {
        Keys(outbound, "tag", "protocol", "settings", "streamSettings");
        var protocol = Str(outbound, "protocol");
        // JSON names the protocol "hysteria" and needs version 2; it is stored as "hysteria2" like
        // the link and YAML forms.
        if (protocol is not ("vless" or "hysteria")) throw PersonalServer.Invalid();
        var settings = Obj(outbound, "settings");
        string host, uuidOrAuth, flow = "";
        int port;
        if (protocol == "vless")
        {
            // In the flat form user stays equal to settings, so id, flow and encryption are read
            // from settings itself.
            JsonElement user = settings;
            if (settings.TryGetProperty("vnext", out var vnextValue))
            {
                Keys(settings, "vnext");
                // vnext must hold exactly one server, and that server exactly one user.
                if (vnextValue.ValueKind != JsonValueKind.Array || vnextValue.GetArrayLength() != 1) throw PersonalServer.Invalid();
                var vnext = vnextValue[0];
                Keys(vnext, "address", "port", "users");
                host = Str(vnext, "address"); port = Int(vnext, "port");
                if (!vnext.TryGetProperty("users", out var usersValue) || usersValue.ValueKind != JsonValueKind.Array || usersValue.GetArrayLength() != 1) throw PersonalServer.Invalid();
                user = usersValue[0]; Keys(user, "id", "encryption", "flow");
            }
            else
            {
                Keys(settings, "address", "port", "id", "encryption", "flow");
                host = Str(settings, "address"); port = Int(settings, "port");
            }
            uuidOrAuth = Str(user, "id"); flow = Str(user, "flow");
            if (Str(user, "encryption", "none") != "none") throw PersonalServer.Invalid();
        }
        else
        {
            Keys(settings, "version", "address", "port");
            if (Int(settings, "version") != 2) throw PersonalServer.Invalid();
            // The hysteria auth string is filled in later from hysteriaSettings.
            host = Str(settings, "address"); port = Int(settings, "port"); uuidOrAuth = "";
        }
        var stream = Obj(outbound, "streamSettings");
        // Network defaults to "tcp" for vless and "hysteria" for hysteria, with the same raw and
        // splithttp aliases as links.
        var network = Str(stream, "network", protocol == "vless" ? "tcp" : "hysteria") switch
        { "raw" => "tcp", "splithttp" => "xhttp", var value => value };
        var security = Str(stream, "security");
        Keys(stream, "network", "security", "tlsSettings", "realitySettings", "wsSettings", "grpcSettings", "xhttpSettings", "splithttpSettings", "tcpSettings", "rawSettings", "hysteriaSettings");
        if (protocol == "hysteria" && network != "hysteria") throw PersonalServer.Invalid();
        if (protocol == "vless" && network is not ("tcp" or "ws" or "grpc" or "xhttp")) throw PersonalServer.Invalid();
        var headerPath = ""; var headerHost = ""; var serviceName = ""; var authority = ""; var mode = "";
        // A settings block may be present only if it matches the security (tlsSettings for "tls",
        // realitySettings otherwise) or the network, with rawSettings and splithttpSettings as
        // aliases; ws over tls with grpcSettings present is rejected.
        foreach (var key in new[] { "wsSettings", "grpcSettings", "xhttpSettings", "splithttpSettings", "tcpSettings", "rawSettings", "hysteriaSettings", "tlsSettings", "realitySettings" })
        { var allowedKey = key == (security == "tls" ? "tlsSettings" : "realitySettings") || key == network + "Settings" || (network == "tcp" && key == "rawSettings") || (network == "xhttp" && key == "splithttpSettings"); if (stream.TryGetProperty(key, out _) && !allowedKey) throw PersonalServer.Invalid(); }
        if (network is "ws" or "xhttp")
        { if (network == "xhttp" && stream.TryGetProperty("xhttpSettings", out _) && stream.TryGetProperty("splithttpSettings", out _)) throw PersonalServer.Invalid();
          var obj = network == "xhttp" && stream.TryGetProperty("splithttpSettings", out _) ? Obj(stream, "splithttpSettings") : OptionalObj(stream, network + "Settings");
          Keys(obj, network == "ws" ? new[] { "path", "host" } : new[] { "path", "host", "mode" }); headerPath = Str(obj, "path"); headerHost = Str(obj, "host"); mode = Str(obj, "mode"); }
        else if (network == "grpc")
        { var obj = OptionalObj(stream, "grpcSettings"); Keys(obj, "serviceName", "authority", "multiMode"); serviceName = Str(obj, "serviceName"); authority = Str(obj, "authority");
          // multiMode true becomes "multi" and false "gun"; any other JSON kind is rejected, and
          // leaving it out keeps mode "".
          if (obj.TryGetProperty("multiMode", out var multi)) mode = multi.ValueKind switch { JsonValueKind.True => "multi", JsonValueKind.False => "gun", _ => throw PersonalServer.Invalid() }; }
        else if (network == "tcp")
        { if (stream.TryGetProperty("tcpSettings", out _) && stream.TryGetProperty("rawSettings", out _)) throw PersonalServer.Invalid();
          var obj = stream.TryGetProperty("rawSettings", out _) ? Obj(stream, "rawSettings") : OptionalObj(stream, "tcpSettings"); Keys(obj, "header");
          if (obj.TryGetProperty("header", out var header)) { Keys(header, "type"); if (Str(header, "type", "none") != "none") throw PersonalServer.Invalid(); } }
        else if (network == "hysteria")
        { var obj = Obj(stream, "hysteriaSettings"); Keys(obj, "version", "auth"); if (Int(obj, "version") != 2) throw PersonalServer.Invalid(); uuidOrAuth = Str(obj, "auth"); }
        if (security is not ("tls" or "reality")) throw PersonalServer.Invalid();
        // tlsSettings may be left out, but reality needs realitySettings.
        var sec = security == "tls" ? OptionalObj(stream, "tlsSettings") : Obj(stream, "realitySettings");
        Keys(sec, security == "tls" ? new[] { "serverName", "fingerprint", "allowInsecure", "alpn" } : new[] { "serverName", "fingerprint", "publicKey", "shortId", "spiderX" });
        // allowInsecure may appear only as the literal false.
        if (sec.TryGetProperty("allowInsecure", out var insecure) && insecure.ValueKind != JsonValueKind.False) throw PersonalServer.Invalid();
        var alpn = "";
        if (sec.TryGetProperty("alpn", out var alpnValue))
        {
            // alpn must be 1 to 8 strings without commas; ["h2","http/1.1"] becomes "h2,http/1.1",
            // the same shape as the link's alpn value.
            if (alpnValue.ValueKind != JsonValueKind.Array || alpnValue.GetArrayLength() is > 8 or 0) throw PersonalServer.Invalid();
            var values = new List<string>();
            foreach (var item in alpnValue.EnumerateArray())
            { if (item.ValueKind != JsonValueKind.String || item.GetString()!.Contains(',')) throw PersonalServer.Invalid(); values.Add(item.GetString()!); }
            alpn = string.Join(",", values);
        }
        // The hysteria network is stored as "tcp", as ParseLink does, and serverName defaults to
        // the host.
        var server = new PersonalServer(protocol == "vless" ? "vless" : "hysteria2", host, port, uuidOrAuth, security, Str(sec, "serverName", host), Str(sec, "fingerprint"), Str(sec, "publicKey"), Str(sec, "shortId"), flow, network == "hysteria" ? "tcp" : network, headerPath, headerHost, serviceName, authority, mode, alpn, Str(sec, "spiderX", "/")).Validated();
        // The outbound tag becomes the name, with the same 160-character and control-character
        // rules as links.
        var requestedName = Str(outbound, "tag").Trim();
        if (requestedName.Length > 160 || requestedName.Any(char.IsControl)) throw PersonalServer.Invalid();
        if (requestedName.Length == 0) requestedName = (protocol == "vless" ? "VLESS" : "Hysteria2") + " · " + host;
        return new PersonalImport(server, requestedName);
    }

    private static IReadOnlyList<PersonalImport> ParseYaml(string text)
    {
        // Reads a small YAML subset: top-level server and auth plus a "tls:" block holding sni and
        // insecure indented by two spaces; section records whether the current line is inside that
        // block.
        var values = new Dictionary<string, string>(StringComparer.Ordinal); string section = "";
        // The 100-line cap counts blank and comment lines too.
        var lines = text.Split('\n'); if (lines.Length > 100) throw PersonalServer.Invalid();
        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd('\r'); if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#')) continue;
            if (line.Contains('\t')) throw PersonalServer.Invalid(); var leading = line.Length - line.TrimStart(' ').Length;
            // Indents other than 0 or 2 spaces are rejected, and tabs are refused before this
            // check.
            if (leading is not (0 or 2)) throw PersonalServer.Invalid();
            // Splits at the first colon, so "server: h:443" gives key "server" and value "h:443".
            var content = line[leading..]; var separator = content.IndexOf(':'); if (separator <= 0) throw PersonalServer.Invalid();
            var key = content[..separator]; var value = content[(separator + 1)..].Trim();
            // "tls:" with an empty value opens the block; any other top-level key closes it.
            if (leading == 0 && key == "tls" && value == "") { section = "tls"; continue; } if (leading == 0) section = "";
            if (leading == 2 && section != "tls") throw PersonalServer.Invalid(); var full = leading == 2 ? section + "." + key : key;
            // Only the four known keys are allowed, each once, and every value must pass Scalar.
            if (!new ReadOnlySpan<string>(new[] { "server", "auth", "tls.sni", "tls.insecure" }).Contains(full) || !values.TryAdd(full, Scalar(value))) throw PersonalServer.Invalid();
        }
        if (!values.TryGetValue("server", out var server) || !values.TryGetValue("auth", out var auth)) throw PersonalServer.Invalid();
        var hostParts = server.Split(':'); if (hostParts.Length is < 1 or > 2 || hostParts[0].Length == 0) throw PersonalServer.Invalid();
        // NumberStyles.None with the invariant culture accepts plain digits only, so "+443" or "
        // 443" is rejected.
        var port = 443; if (hostParts.Length == 2 && (!int.TryParse(hostParts[1], NumberStyles.None, CultureInfo.InvariantCulture, out port) || port is < 1 or > 65_535)) throw PersonalServer.Invalid();
        // Compared after Scalar removes quotes, so both false and "false" pass.
        if (values.TryGetValue("tls.insecure", out var insecure) && insecure != "false") throw PersonalServer.Invalid();
        // Always hysteria2 over tls, with sni defaulting to the host.
        var result = new PersonalServer("hysteria2", hostParts[0], port, auth, "tls", values.GetValueOrDefault("tls.sni", hostParts[0]), "", "", "", "", "tcp", "", "", "", "", "", "", "/").Validated();
        return [new PersonalImport(result, "Hysteria2 · " + result.Host)];
    }

    private static string Scalar(string value)
    {
        // Characters with special meaning in YAML are refused outright, as is an empty value.
        if (value.Length == 0 || value.Contains('\\') || value.Contains('#') || value.Contains('&') || value.Contains('*') || value.Contains('{') || value.Contains('}') || value.Contains('[') || value.Contains(']') || value.Contains('!') || value.Contains('|') || value.Contains('>')) throw PersonalServer.Invalid();
        if (value[0] is '"' or '\'')
        {
            // A quoted value needs a matching closing quote and no inner copy of it; "'a b'"
            // returns "a b".
            if (value.Length < 2 || value[^1] != value[0] || value[1..^1].Contains(value[0])) throw PersonalServer.Invalid();
            return value[1..^1];
        }
        // Unquoted values must be a single word, so "a b" is rejected.
        if (value.Contains(' ') || value.Contains('\'') || value.Contains('"')) throw PersonalServer.Invalid();
        return value;
    }
}
