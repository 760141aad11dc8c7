/*
 * Checks the service's pipe protocol directly against the process that ServiceFixture starts. Each
 * test opens a connection, checks the status line that arrives first, writes one JSON command per
 * line and reads events until one of the wanted kind appears.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace CyriLin.Service.Tests;

[Collection("service")]
public sealed class PipeServiceTests
{
    /// <summary>
    /// Makes up to five attempts with a 200 ms pause between them; an IOException on the fifth
    /// attempt reaches the test.
    /// </summary>
    private static async Task<(StreamReader Reader, StreamWriter Writer, IDisposable Pipe)> OpenAsync()
    {
        // Вне Windows канал между двумя экземплярами сервера может сбросить подключение:
        // так же, как клиент приложения, тест подключается заново.
        for (var attempt = 1; ; attempt++)
        {
            var pipe = new NamedPipeClientStream(".", "CyriLinTunnel", PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync(5000);
                var reader = new StreamReader(pipe);
                // Первая строка — состояние, которое служба шлёт при подключении.
                Assert.Equal("""{"event":"status","status":"disconnected"}""", await reader.ReadLineAsync());
                // AutoFlush makes each WriteLineAsync reach the service right away, without
                // waiting for a buffer to fill.
                return (reader, new StreamWriter(pipe) { AutoFlush = true }, pipe);
            }
            catch (IOException) when (attempt < 5)
            {
                pipe.Dispose();
                await Task.Delay(200);
            }
        }
    }

    /// <summary>
    /// Events of other kinds are skipped, and a closed pipe ends the wait with EndOfStreamException
    /// rather than null.
    /// </summary>
    private static async Task<JsonElement> NextAsync(StreamReader reader, string evt)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        while (true)
        {
            var line = await reader.ReadLineAsync(timeout.Token) ?? throw new EndOfStreamException();
            var element = JsonDocument.Parse(line).RootElement;
            if (element.GetProperty("event").GetString() == evt) return element;
        }
    }

    [Fact]
    public async Task StatusAnswersDisconnected()
    {
        var (reader, writer, pipe) = await OpenAsync();
        using var _ = pipe;
        await writer.WriteLineAsync("""{"cmd":"status"}""");
        Assert.Equal("disconnected", (await NextAsync(reader, "status")).GetProperty("status").GetString());
    }

    [Fact]
    public async Task StopPublishesDisconnected()
    {
        var (reader, writer, pipe) = await OpenAsync();
        using var _ = pipe;
        await writer.WriteLineAsync("""{"cmd":"stop"}""");
        Assert.Equal("disconnected", (await NextAsync(reader, "status")).GetProperty("status").GetString());
    }

    /// <summary>
    /// Both NextAsync calls read forward through the same stream, so each case also requires the
    /// status event to arrive before the error event; otherwise the error would be skipped.
    /// </summary>
    [Theory]
    [InlineData("""{"cmd":"start","channel":"main","config":"{}","directRoutes":["not a route"]}""", "Команда подключения не принята")]
    [InlineData("""{"cmd":"start",""", "Команда не разобрана")]
    [InlineData("""{"cmd":"start","channel":"personal","corporate":true,"server":{}}""", "Личные подключения недоступны в корпоративном доступе")]
    public async Task RefusedStartLeavesStateAlone(string command, string error)
    {
        var (reader, writer, pipe) = await OpenAsync();
        using var _ = pipe;
        await writer.WriteLineAsync(command);
        Assert.Equal("disconnected", (await NextAsync(reader, "status")).GetProperty("status").GetString());
        Assert.Equal(error, (await NextAsync(reader, "error")).GetProperty("message").GetString());
    }
}
