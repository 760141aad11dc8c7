/*
 * Checks a JSON manifest for a newer build, downloads its zip, extracts the installer and starts
 * it with elevation. CheckAsync limits itself to one attempt per day unless forced. It returns
 * null on any failure, and when the manifest's version code is not above the running one.
 * DownloadAsync streams the archive into a fixed temp folder while reporting progress. It then
 * checks an optional SHA-256 and extracts the first .exe it finds. The path it returns is what
 * Launch expects.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace CyriLin.Services;

/// Проверка, скачивание и запуск обновлений приложения.
public static class Updater
{
    /// The manifest's address; LANDETRO_UPDATE_URL points it elsewhere.
    private static string ManifestUrl =>
        Environment.GetEnvironmentVariable("LANDETRO_UPDATE_URL") is { Length: > 0 } url
            ? url : "https://downloads.vendor.example/apps/win/latest.json";
    private static readonly TimeSpan MinimumInterval = TimeSpan.FromDays(1);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static DateTime _lastCheck = DateTime.MinValue;

    public static async Task<AvailableUpdate?> CheckAsync(bool force = false)
    {
        // Without force, a call made within a day of the last attempt returns null and does not
        // touch the network.
        if (!force && DateTime.UtcNow - _lastCheck < MinimumInterval) return null;
        // The time is recorded before the request, so a failed attempt still counts toward the
        // one-day interval.
        _lastCheck = DateTime.UtcNow;
        try
        {
            string json = await Http.GetStringAsync(ManifestUrl).ConfigureAwait(false);
            AvailableUpdate? update = JsonSerializer.Deserialize<AvailableUpdate>(json);
            // An equal version code counts as no update, so only a strictly newer build is
            // returned.
            if (update is null || update.VersionCode <= AppVersion.Code) return null;
            return update;
        }
        catch { return null; }     // сети нет, манифест не разобрался — тихо, как и везде
    }

    /// Архив версии пишется во временную папку; возвращает путь к установщику в ней же.
    public static async Task<string> DownloadAsync(AvailableUpdate update,
        IProgress<double> progress, CancellationToken cancel)
    {
        string folder = Path.Combine(Path.GetTempPath(), "LANDETRO Connect update");
        Directory.CreateDirectory(folder);
        string archive = Path.Combine(folder, "LANDETRO-Connect-" + update.VersionName + ".zip");

        using (HttpResponseMessage response = await Http.GetAsync(
            update.Url, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            // Content-Length is used first and the manifest's Size second. When neither is
            // positive, no progress is reported.
            long total = response.Content.Headers.ContentLength ?? update.Size;
            await using Stream source = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
            await using FileStream target = File.Create(archive);
            byte[] buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
                done += read;
                // Progress is a fraction from 0 to 1; for example, 40960 bytes of 81920 reports
                // 0.5.
                if (total > 0) progress?.Report(done / (double)total);
            }
        }

        // The hash is computed only after the using block has closed the written file, so it
        // covers the complete archive. An empty or blank expected hash skips the check.
        if (!string.IsNullOrWhiteSpace(update.Sha256))
        {
            await using FileStream file = File.OpenRead(archive);
            string hash = Convert.ToHexString(
                await System.Security.Cryptography.SHA256.HashDataAsync(file, cancel)
                    .ConfigureAwait(false)).ToLowerInvariant();
            // Both sides are lowercased and the expected value trimmed, so letter case does not
            // matter. On a mismatch the archive is deleted before the exception is thrown.
            if (hash != update.Sha256.Trim().ToLowerInvariant())
            {
                File.Delete(archive);
                throw new InvalidOperationException("отпечаток файла не совпал — обновление отменено");
            }
        }

        using var zip = System.IO.Compression.ZipFile.OpenRead(archive);
        // Takes the first entry in archive order whose name ends in .exe, at any folder depth. The
        // entry is extracted flat into the temp folder under its own file name.
        System.IO.Compression.ZipArchiveEntry? entry = zip.Entries.FirstOrDefault(
            e => e.FullName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
        if (entry is null) throw new InvalidOperationException("в архиве нет установщика");
        string setup = Path.Combine(folder, entry.Name);
        // ExtractToFile without the overwrite flag throws if the file already exists, so an
        // installer left from an earlier download is removed first.
        if (File.Exists(setup)) File.Delete(setup);
        entry.ExtractToFile(setup);
        return setup;
    }

    public static void Launch(string setupPath)
    {
        // The runas verb requests elevation, and it takes effect only when UseShellExecute is
        // true.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = setupPath,
            UseShellExecute = true,
            Verb = "runas"          // установщик за машину — нужны права администратора
        });
    }
}
