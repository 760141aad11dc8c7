/*
 * Checks reserve profile texts and computes the IPv4 routes sent through the reserve tunnel: every
 * address except the direct subnets, written as CIDR blocks. RequireFullTunnel and
 * RequireDnsOutside read keys out of INI-style profile text. They throw ArgumentException for any
 * profile that does not route all of IPv4, or whose DNS server falls inside a direct subnet. Build
 * turns the direct subnets into sorted intervals, subtracts them from each half of the address
 * space, and passes each remaining gap to Emit, which splits it into aligned blocks and enforces
 * MaximumRoutes.
 */
namespace CyriLin.Service;

/// <summary>
/// Покрытие адресного пространства IPv4 маршрутами Резерва за вычетом
/// прямых подсетей и проверки резервных профилей.
/// </summary>
internal static class RouteCover
{
    /// <summary>
    /// Emit throws as soon as the output grows past this count, so no more than 2048 routes are
    /// ever returned.
    /// </summary>
    public const int MaximumRoutes = 2048;

    /// <summary>
    /// Отклоняет профили, чей DNS (по умолчанию 1.1.1.1 и 8.8.8.8) не является
    /// IPv4-адресом или попадает в один из прямых маршрутов.
    /// </summary>
    public static void RequireDnsOutside(
        IReadOnlyList<string> configurations, IReadOnlyList<string> direct)
    {
        // With no direct routes nothing can overlap, so the DNS values are not even checked for
        // being IPv4.
        if (direct.Count == 0) return;
        foreach (string raw in configurations)
        {
            List<string> dns = [];
            string section = "";
            foreach (string maybeLine in raw.Split('\n'))
            {
                // Text after # is dropped and the rest is trimmed, which also removes a trailing
                // carriage return; several DNS lines in [Interface] add up.
                string line = maybeLine.Split('#')[0].Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                    continue;
                }
                var separator = line.IndexOf('=');
                if (!section.Equals("interface", StringComparison.OrdinalIgnoreCase)
                    || separator < 0
                    || !line[..separator].Trim().Equals(
                        "DNS", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (string value in line[(separator + 1)..].Split(','))
                    dns.Add(value.Trim());
            }
            // The defaults apply only when the profile names no DNS at all; an empty value such as
            // "DNS =" yields an empty string, which fails the IPv4 check.
            if (dns.Count == 0) dns.AddRange(["1.1.1.1", "8.8.8.8"]);
            foreach (string server in dns)
            {
                if (!System.Net.IPAddress.TryParse(server, out var address)
                    || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    throw new ArgumentException(
                        "DNS Резерва несовместим с прямыми маршрутами");
                byte[] dnsBytes = address.GetAddressBytes();
                var dnsNumber = (ulong)dnsBytes[0] << 24 | (ulong)dnsBytes[1] << 16
                    | (ulong)dnsBytes[2] << 8 | dnsBytes[3];
                foreach (string entry in direct)
                {
                    var parsed = CyriLin.Shared.DirectRouteEntry.Parse(entry);
                    // Every direct entry has to be a network; any other kind is rejected.
                    if (parsed.Kind !=
                        CyriLin.Shared.DirectRouteKind.Network)
                        throw new ArgumentException();
                    var parts = parsed.Value.Split('/');
                    byte[] bytes = System.Net.IPAddress.Parse(parts[0]).GetAddressBytes();
                    var start = (ulong)bytes[0] << 24 | (ulong)bytes[1] << 16
                        | (ulong)bytes[2] << 8 | bytes[3];
                    ulong end = start + (1UL << (32 - int.Parse(parts[1]))) - 1;
                    if (dnsNumber >= start && dnsNumber <= end)
                        throw new ArgumentException(
                            "Прямой маршрут пересекает DNS Резерва");
                }
            }
        }
    }

    public static void RequireFullTunnel(IReadOnlyList<string> configurations)
    {
        // An empty list is refused outright instead of passing with nothing to check.
        if (configurations.Count == 0)
            throw new ArgumentException("Нет профилей Резерва");
        foreach (string raw in configurations)
        {
            // AllowedIPs from all [Peer] sections go into one set, and values under any other
            // section are ignored.
            HashSet<string> allowed = new(StringComparer.OrdinalIgnoreCase);
            string section = "";
            foreach (string maybeLine in raw.Split('\n'))
            {
                string line = maybeLine.Split('#')[0].Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                    continue;
                }
                var separator = line.IndexOf('=');
                if (!section.Equals("peer", StringComparison.OrdinalIgnoreCase)
                    || separator < 0
                    || !line[..separator].Trim().Equals(
                        "AllowedIPs", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (string value in line[(separator + 1)..].Split(','))
                    allowed.Add(value.Trim());
            }
            if (!allowed.Contains("0.0.0.0/0")
                && (!allowed.Contains("0.0.0.0/1")
                    || !allowed.Contains("128.0.0.0/1")))
                throw new ArgumentException(
                    "Резервный профиль не поддерживает полный IPv4-маршрут");
        }
    }

    public static IReadOnlyList<string> Build(IReadOnlyList<string> direct)
    {
        // More than 1024 direct entries are refused before parsing; a list of up to 1024 can still
        // fail later on the route cap.
        if (direct.Count > 1024)
            throw new ArgumentException("Слишком много адресов для Резерва");
        List<Interval> exclude = [];
        foreach (string entry in direct)
        {
            var parsed = CyriLin.Shared.DirectRouteEntry.Parse(entry);
            if (parsed.Kind != CyriLin.Shared.DirectRouteKind.Network)
                throw new ArgumentException("Некорректная подсеть");
            var parts = parsed.Value.Split('/');
            int prefix = int.Parse(parts[1]);
            byte[] bytes = System.Net.IPAddress.Parse(parts[0]).GetAddressBytes();
            var start = (ulong)bytes[0] << 24 | (ulong)bytes[1] << 16
                | (ulong)bytes[2] << 8 | bytes[3];
            exclude.Add(new Interval(start, start + (1UL << (32 - prefix)) - 1));
        }
        // Sorting by start lets one cursor walk each half; nested or overlapping entries need no
        // merging because the cursor only moves forward.
        exclude.Sort((a, b) => a.Start.CompareTo(b.Start));
        List<string> output = [];
        foreach (Interval boundary in new[]
        {
            new Interval(0, int.MaxValue),
            new Interval(int.MaxValue + 1UL, uint.MaxValue)
        })
        {
            ulong cursor = boundary.Start;
            foreach (Interval range in exclude)
            {
                // Skips exclusions that end before the cursor (already passed, or left of this
                // half) and exclusions that start after this half.
                if (range.End < cursor || range.Start > boundary.End) continue;
                ulong overlapStart = Math.Max(range.Start, boundary.Start);
                ulong overlapEnd = Math.Min(range.End, boundary.End);
                if (overlapStart > cursor) Emit(cursor, overlapStart - 1, output);
                cursor = Math.Max(cursor, overlapEnd + 1);
                // Stops early when an exclusion reaches the end of the half, so no tail is emitted
                // after it.
                if (cursor > boundary.End) break;
            }
            if (cursor <= boundary.End) Emit(cursor, boundary.End, output);
        }
        return output;
    }

    private static void Emit(ulong start, ulong end, List<string> output)
    {
        while (start <= end)
        {
            // Picks the largest block aligned at start: its lowest set bit (start & -start), or
            // 2^32 when start is zero. The block is then halved until it fits the remaining range.
            ulong blockSize = start == 0 ? 1UL << 32 : start & (~start + 1);
            while (blockSize > end - start + 1) blockSize >>= 1;
            int prefix = 32;
            // The prefix is 32 minus log2 of the block size.
            for (ulong size = blockSize; size > 1; size >>= 1) prefix--;
            output.Add($"{start >> 24}.{(start >> 16) & 0xff}." +
                $"{(start >> 8) & 0xff}.{start & 0xff}/{prefix}");
            if (output.Count > MaximumRoutes)
                throw new ArgumentException("Слишком много маршрутов для Резерва");
            start += blockSize;
        }
    }

    /// <summary>
    /// Inclusive bounds of a 32-bit address range, held in ulong.
    /// </summary>
    private readonly record struct Interval(ulong Start, ulong End);
}
