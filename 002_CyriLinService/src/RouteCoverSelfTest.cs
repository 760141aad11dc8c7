/*
 * Exercises RouteCover and ReserveProbeGuard with fixed inputs and throws
 * InvalidOperationException naming the first expectation that fails. Run calls Check on several
 * exclusion lists, then tests the route cap and both profile checks, and ends with ProbeGuard.
 * Range converts a CIDR string into an inclusive numeric range the same way RouteCover does.
 */
namespace CyriLin.Service;

/// <summary>
/// Самопроверка покрытия маршрутов Резерва, проверок профилей
/// и охраны временного маршрута зонда.
/// </summary>
internal static class RouteCoverSelfTest
{
    static (ulong Start, ulong End) Range(string cidr)
    {
        var parts = cidr.Split('/');
        byte[] raw = System.Net.IPAddress.Parse(parts[0]).GetAddressBytes();
        var start = (ulong)raw[0] << 24 | (ulong)raw[1] << 16 | (ulong)raw[2] << 8 | raw[3];
        return (start, start + (1UL << (32 - int.Parse(parts[1]))) - 1);
    }


    /// <summary>
    /// Проверка ReserveProbeGuard: без своего маршрута зонд не запускается и
    /// ничего не удаляет, а сбой удаления маршрута не принимается.
    /// </summary>
    internal static void ProbeGuard()
    {
        int probes = 0;
        int deletes = 0;
        // First case: the first delegate reports false, and RunAsync must return false without
        // calling either of the other two delegates.
        if (ReserveProbeGuard.RunAsync(
                () => Task.FromResult(false),
                () => { probes++; return Task.FromResult(true); },
                () => { deletes++; return Task.FromResult(true); })
                .GetAwaiter().GetResult() || probes != 0 || deletes != 0)
            throw new InvalidOperationException("unowned probe route");
        // Second case: the third delegate reports false, and RunAsync must throw
        // InvalidOperationException; any other outcome fails the test.
        bool failed = false;
        try
        {
            ReserveProbeGuard.RunAsync(
                () => Task.FromResult(true), () => Task.FromResult(true),
                () => Task.FromResult(false)).GetAwaiter().GetResult();
        }
        catch (InvalidOperationException) { failed = true; }
        if (!failed) throw new InvalidOperationException("probe cleanup failure accepted");
    }


    static void Check(string[] excluded, ulong excludedSize)
    {
        var ranges = RouteCover.Build(excluded).Select(Range).ToArray();
        ulong covered = 0;
        for (int index = 0; index < ranges.Length; index++)
        {
            covered += ranges[index].End - ranges[index].Start + 1;
            // Because only neighbours are compared, Build's output also has to come in ascending
            // order for this check to pass.
            if (index > 0 && ranges[index - 1].End >= ranges[index].Start)
                throw new InvalidOperationException("overlap");
            foreach (var bad in excluded.Select(Range))
                if (ranges[index].Start <= bad.End && bad.Start <= ranges[index].End)
                    throw new InvalidOperationException("captured exclusion");
        }
        // excludedSize is the size of the union of the exclusions, so nested entries count once;
        // together with the overlap checks, this means routes and exclusions tile all 2^32
        // addresses exactly.
        if (covered + excludedSize != 1UL << 32) throw new InvalidOperationException("gap");
    }

    public static void Run()
    {
        Check([], 0);
        Check(["10.0.0.0/8", "10.1.0.0/16", "192.168.1.1/32"],
            (1UL << 24) + 1);
        Check(["1.0.0.0/8", "126.0.0.0/8", "128.0.0.0/8", "223.0.0.0/8"],
            1UL << 26);
        Check([.. Enumerable.Range(0, 100).Select(i => $"11.{i}.10.1/32")], 100);
        var excessive = Enumerable.Range(0, 1024)
            .Select(i => $"11.{i / 256}.{i % 256}.1/32").ToArray();
        bool refused = false;
        try { RouteCover.Build(excessive); }
        catch (ArgumentException) { refused = true; }
        if (!refused) throw new InvalidOperationException("route cap not enforced");
        RouteCover.RequireFullTunnel(["[Peer]\nAllowedIPs = 0.0.0.0/0, ::/0"]);
        bool partialRefused = false;
        try { RouteCover.RequireFullTunnel([
            "[Interface]\nAllowedIPs = 0.0.0.0/0\n[Peer]\nAllowedIPs = 10.0.0.0/8"]); }
        catch (ArgumentException) { partialRefused = true; }
        if (!partialRefused) throw new InvalidOperationException("partial profile accepted");
        RouteCover.RequireDnsOutside(["[Interface]\nDNS = 9.9.9.9"], ["10.0.0.0/8"]);

        bool dnsOverlapRefused = false;
        try { RouteCover.RequireDnsOutside(["[Interface]\nDNS = 1.1.1.1"], ["1.1.1.0/24"]); }
        catch (ArgumentException) { dnsOverlapRefused = true; }
        if (!dnsOverlapRefused) throw new InvalidOperationException("DNS overlap accepted");
        ProbeGuard();
    }
}
