using System.Diagnostics;
using System.IO.Pipes;

namespace CyriLin.Service.Tests;

/// <summary>
/// The service as README starts it: its own process, the engines taken from stubs/ and its data
/// in a temporary folder. The client's tests start it too; one test process at a time holds the
/// pipe's name, until it exits, since its clients dial every service that comes up while it runs.
/// </summary>
public sealed class ServiceFixture : IDisposable
{
    public static readonly string Root = FindRoot();
    private static readonly FileStream PipeNameLock = Hold(Path.Combine(Path.GetTempPath(), "cyrilin-service-tests.lock"));
    public readonly string DataDirectory = Directory.CreateTempSubdirectory("cyrilin-service-").FullName;
    private readonly Process _service;

    private static FileStream Hold(string path)
    {
        for (var deadline = DateTime.UtcNow.AddMinutes(15); ; Thread.Sleep(500))
        {
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow < deadline) { }
        }
    }

    public ServiceFixture()
    {
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "CyriLinService.dll")}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["LANDETRO_BIN_DIR"] = Path.Combine(Root, "stubs");
        start.Environment["LANDETRO_DATA_DIR"] = DataDirectory;
        _service = Process.Start(start)!;
        _service.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (Log) Log.Add(e.Data); };
        _service.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (Log) Log.Add(e.Data); };
        _service.BeginOutputReadLine();
        _service.BeginErrorReadLine();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                using var probe = new NamedPipeClientStream(".", "CyriLinTunnel", PipeDirection.InOut);
                probe.Connect(500);
                // Closed only once the service has answered: off Windows, a first connection that
                // is gone when the service takes it ends the pipe's only instance, and with it the
                // connection of the client that follows.
                new StreamReader(probe).ReadLine();
                return;
            }
            catch (Exception e) when (e is TimeoutException or IOException)
            {
                Thread.Sleep(200);
            }
        }
        throw new InvalidOperationException("Служба не открыла канал");
    }

    public List<string> Log { get; } = new();

    /// <summary>A client's first command; off Windows a new connection may be reset, and the client dials again.</summary>
    public static async Task DialAsync(Func<Task> command)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await command();
                return;
            }
            catch (IOException) when (attempt < 5) { }
        }
    }

    public void Dispose()
    {
        _service.Kill(entireProcessTree: true);
        _service.WaitForExit();
        Directory.Delete(DataDirectory, recursive: true);
    }

    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "CyriLin.sln"))) directory = directory.Parent!;
        return directory.FullName;
    }
}

[CollectionDefinition("service")]
public sealed class ServiceCollection : ICollectionFixture<ServiceFixture>;
