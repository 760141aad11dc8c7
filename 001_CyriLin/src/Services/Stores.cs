using System.Security.Cryptography;
using System.Text.Json;
using CyriLin.Shared;

namespace CyriLin.Services;

/// <summary>A personal server as the user saved it.</summary>
public sealed record PersonalProfile(Guid Id, string Name, bool IncludeInAuto, PersonalServer Server)
{
    /// <summary>A normalised copy: a trimmed name of 1–160 characters and a validated server.</summary>
    public PersonalProfile Validated()
    {
        var name = Name?.Trim() ?? "";
        if (name.Length is 0 or > 160 || name.Any(char.IsControl)) throw PersonalServer.Invalid();
        return this with { Name = name, Server = Server.Validated() };
    }
}

/// <summary>One server read from an import, with the name it came with.</summary>
public sealed record PersonalImport(PersonalServer Server, string Name);

/// <summary>The saved direct-route values.</summary>
public static class DirectRouteStore
{
    private static string FilePath => AppData.File("direct-routes.json");

    /// <summary>Throws when the file cannot be read or holds a value that is not a route.</summary>
    public static IReadOnlyList<string> Load()
    {
        if (!File.Exists(FilePath)) return [];
        var values = JsonSerializer.Deserialize<string[]>(File.ReadAllText(FilePath)) ?? throw new JsonException();
        foreach (var value in values) DirectRouteEntry.Parse(value);
        return values;
    }

    public static void Save(IReadOnlyList<string> values) =>
        File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
}

/// <summary>
/// The saved personal servers. The revision is the hash of the stored file, so a save made
/// from an outdated list is refused instead of overwriting a newer one.
/// </summary>
public static class PersonalServerStore
{
    private static string FilePath => AppData.File("personal-servers.json");

    public sealed record Snapshot(byte[] Revision, IReadOnlyList<PersonalProfile> Profiles);

    public static Snapshot Load()
    {
        var bytes = Read();
        var profiles = bytes.Length == 0
            ? []
            : JsonSerializer.Deserialize<PersonalProfile[]>(bytes) ?? throw new JsonException();
        return new Snapshot(SHA256.HashData(bytes), profiles.Select(profile => profile.Validated()).ToArray());
    }

    /// <summary>Stores the list and returns its new revision.</summary>
    public static byte[] Save(IReadOnlyList<PersonalProfile> profiles, byte[]? revision)
    {
        if (revision is null || !SHA256.HashData(Read()).SequenceEqual(revision))
            throw new InvalidOperationException("Список личных серверов изменился");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(profiles);
        File.WriteAllBytes(FilePath, bytes);
        return SHA256.HashData(bytes);
    }

    private static byte[] Read() => File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : [];
}

/// <summary>How long a TCP connect to a node takes.</summary>
public static class LatencyProbe
{
    /// <summary>Milliseconds of a TCP connect, or null when it fails or takes over 3 seconds.</summary>
    public static async Task<int?> MeasureAsync(string host, int port)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        using var client = new System.Net.Sockets.TcpClient();
        var watch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            await client.ConnectAsync(host, port, timeout.Token).ConfigureAwait(false);
            return (int)watch.ElapsedMilliseconds;
        }
        catch (Exception e) when (e is System.Net.Sockets.SocketException or OperationCanceledException)
        {
            return null;
        }
    }
}
