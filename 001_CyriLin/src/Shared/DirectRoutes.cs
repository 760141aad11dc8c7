/*
 * Turns one user-typed bypass value into a canonical DirectRouteEntry and keeps lists of entries
 * within bounds. Parse handles three input shapes. A "*." suffix is reparsed without its prefix
 * and must come back as a domain. An IPv4 address or CIDR block goes to ParseNetwork. Anything
 * else is treated as a domain, possibly taken from an http or https URL, and is IDN-mapped and
 * lowercased. DirectRouteDraft builds new lists from parsed entries and checks whether a list
 * suits the Reserve target.
 */
using System.Globalization;

namespace CyriLin.Shared;

/// <summary>A normalized entry from the user's direct route bypass list.</summary>
public sealed record DirectRouteEntry
{
    public string Value { get; }
    public DirectRouteKind Kind { get; }

    /// <summary>
    /// Private, so every instance comes from Parse or ParseNetwork and holds an already normalized
    /// value; record equality compares Value and Kind.
    /// </summary>
    private DirectRouteEntry(string value, DirectRouteKind kind)
    {
        Value = value;
        Kind = kind;
    }

    /// <summary>Parses one direct-route value into its normalized form.</summary>
    public static DirectRouteEntry Parse(string? input)
    {
        if (input is null) throw Invalid();

        string trimmed = input.Trim();
        if (trimmed.Length is > 2048 or 0 || trimmed.Any(char.IsWhiteSpace)) throw Invalid();

        bool explicitSuffix = trimmed.StartsWith("*.", StringComparison.Ordinal);
        if (explicitSuffix)
        {
            string suffixBase = trimmed[2..];
            // The suffix base may not carry another wildcard, a port, path, userinfo or query, so
            // "*.a.com:80" fails here instead of being reparsed.
            if (suffixBase.IndexOfAny(['*', ':', '/', '@', '?', '#', '\\']) >= 0) throw Invalid();
            DirectRouteEntry exact = Parse(suffixBase);
            if (exact.Kind != DirectRouteKind.Domain) throw Invalid();
            return new DirectRouteEntry("*." + exact.Value, DirectRouteKind.DomainSuffix);
        }

        if (trimmed.Contains('*')) throw Invalid();

        // Input made only of digits, dots and slashes, or containing a slash outside a URL, goes
        // to ParseNetwork; "a.com/path" therefore fails there on its octet count.
        if (trimmed.All(c => char.IsAsciiDigit(c) || c is '.' or '/') ||
            (trimmed.Contains('/') && !trimmed.Contains("://", StringComparison.Ordinal)))
        {
            return ParseNetwork(trimmed);
        }

        if (trimmed.Contains("://", StringComparison.Ordinal))
        {
            int start = trimmed.IndexOf("://", StringComparison.Ordinal) + 3;
            int end = trimmed.IndexOfAny(['/', '?', '#'], start);
            string authority = end < 0 ? trimmed[start..] : trimmed[start..end];

            // Ports, userinfo, percent escapes and IPv6 brackets in the authority are refused, and
            // only absolute http or https URLs with a host pass.
            if (trimmed.Contains('\\') ||
                authority.IndexOfAny([':', '@', '%', '[', ']', '*']) >= 0 ||
                !Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? uri) ||
                uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps ||
                !string.IsNullOrEmpty(uri.UserInfo) || string.IsNullOrEmpty(uri.Host))
            {
                throw Invalid();
            }
            return Parse(authority);
        }

        if (trimmed.IndexOfAny([':', '@', '?', '#', '\\', '/']) >= 0) throw Invalid();

        string value = trimmed;
        if (value.All(c => char.IsAsciiDigit(c) || c == '.')) return ParseNetwork(value);

        string[] numericLabels = value.Split('.');
        // Hosts whose labels are all decimal or 0x-hex, such as "0x7f.1", are rejected rather than
        // accepted as domains.
        if (numericLabels.All(label => label.Length > 0 &&
            (label.All(char.IsAsciiDigit) ||
             (label.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
              label.Length > 2 && label[2..].All(char.IsAsciiHexDigit)))))
        {
            throw Invalid();
        }

        if (value.Contains(':') || value.Contains('[') || value.Contains(']')) throw Invalid();
        if (value.EndsWith('.')) value = value[..^1];

        try
        {
            // STD3 rules limit labels to letters, digits and hyphens, and non-ASCII labels become
            // xn-- Punycode. Mapping failures surface as ArgumentException.
            value = new IdnMapping { UseStd3AsciiRules = true }
                .GetAscii(value).ToLowerInvariant();
        }
        catch (ArgumentException)
        {
            throw Invalid();
        }

        string[] labels = value.Split('.');
        // A domain needs at least two labels, each 1 to 63 letters, digits or inner hyphens, a
        // total length of at most 253, and a last label that is not all digits, so "localhost" and
        // "a.123" fail.
        if (value.Length > 253 || labels.Length < 2 || labels.Any(label =>
            label.Length is 0 or > 63 || label[0] == '-' || label[^1] == '-' ||
            label.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-')) || labels[^1].All(char.IsAsciiDigit))
        {
            throw Invalid();
        }
        return new DirectRouteEntry(value, DirectRouteKind.Domain);
    }

    private static DirectRouteEntry ParseNetwork(string text)
    {
        string[] halves = text.Split('/');
        if (halves.Length > 2) throw Invalid();
        string[] octets = halves[0].Split('.');
        if (octets.Length != 4) throw Invalid();
        uint network = 0;
        foreach (string octet in octets)
        {
            if (octet.Length is 0 or > 3 ||
                octet.Length > 1 && octet[0] == '0' ||
                !octet.All(char.IsAsciiDigit) ||
                !uint.TryParse(octet, out uint value) || value > 255)
            {
                throw Invalid();
            }
            network = (network << 8) | value;
        }
        int prefix = 32;
        if (halves.Length == 2 && (halves[1].Length == 0 || !halves[1].All(char.IsAsciiDigit) ||
            !int.TryParse(halves[1], out prefix) || prefix is < 1 or > 32))
        {
            throw Invalid();
        }
        uint mask = uint.MaxValue << (32 - prefix);
        uint first = network & mask;
        uint broadcast = first | ~mask;
        if (network != first || first <= 0x00FF_FFFF || broadcast >= 0xE000_0000 ||
            (first <= 0x7FFF_FFFF && broadcast >= 0x7F00_0000))
        {
            throw Invalid();
        }
        return new DirectRouteEntry(
            $"{first >> 24}.{(first >> 16) & 255}.{(first >> 8) & 255}.{first & 255}/{prefix}",
            DirectRouteKind.Network);
    }

    private static ArgumentException Invalid() => new("Некорректный прямой маршрут");
}

/// <summary>Limits and edits for the direct-route list.</summary>
public static class DirectRouteDraft
{
    public const int MaximumEntries = 100;

    /// <summary>
    /// Returns a new list and leaves entries untouched. Any entry with the same Value, or with the
    /// matching domain or "*." counterpart, is removed before the new one is appended. Adding
    /// "*.example.com" therefore replaces "example.com", and a full list of 100 accepts only such a
    /// replacement.
    /// </summary>
    public static IReadOnlyList<DirectRouteEntry> Add(
        IReadOnlyList<DirectRouteEntry> entries,
        DirectRouteEntry entry)
    {
        if (entries.Count > MaximumEntries) throw new ArgumentException("Слишком много маршрутов");
        var next = entries.Where(existing =>
            existing.Value != entry.Value && !Opposite(existing, entry)).ToList();
        if (next.Count >= MaximumEntries) throw new ArgumentException("Слишком много маршрутов");
        next.Add(entry);
        return next;
    }

    private static bool Opposite(DirectRouteEntry a, DirectRouteEntry b) =>
        a.Kind == DirectRouteKind.Domain && b.Kind == DirectRouteKind.DomainSuffix &&
            "*." + a.Value == b.Value ||
        b.Kind == DirectRouteKind.Domain && a.Kind == DirectRouteKind.DomainSuffix &&
            "*." + b.Value == a.Value;

    public static void RequireReserveSupported(IReadOnlyList<DirectRouteEntry> entries)
    {
        if (entries.Count > MaximumEntries || entries.Any(e => e.Kind == DirectRouteKind.DomainSuffix))
        {
            throw new ArgumentException("В Резерве нельзя применить домен с поддоменами");
        }
    }
}
