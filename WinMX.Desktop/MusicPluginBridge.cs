using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace WinMX.Desktop;

/// <summary>An open music room as the plugin sees it: the id it addresses announcements to.</summary>
internal sealed record MusicPluginRoom(Guid Id, string Name, string Address);

/// <summary>
/// One plugin request. Without a Room it lists the music rooms; with one it announces there that
/// the plugin was enabled, or the Track now playing.
/// </summary>
internal sealed record MusicPluginRequest(Guid? Room, bool Enable = false, string? Track = null);

/// <summary>The rooms for a listing (null otherwise), and whether an announcement was sent.</summary>
internal sealed record MusicPluginResponse(MusicPluginRoom[]? Rooms, bool Sent);

/// <summary>
/// Serves the music player plugin over a local named pipe. The plugin writes one request as a
/// line of JSON and reads one response line back, as often as it likes on each connection.
/// </summary>
internal sealed class MusicPluginBridge : IDisposable
{
    internal const string DefaultPipeName = "ElleTix.MusicPlugin";
    private static readonly Encoding Utf8 = new UTF8Encoding(false);
    private readonly Func<MusicPluginRequest, CancellationToken, Task<MusicPluginResponse>> handler;
    private readonly CancellationTokenSource stop = new();
    private readonly string pipeName;

    public MusicPluginBridge(Func<MusicPluginRequest, CancellationToken, Task<MusicPluginResponse>> handler, string pipeName = DefaultPipeName)
    {
        this.handler = handler;
        this.pipeName = pipeName;
        _ = ListenAsync();
    }

    private async Task ListenAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            }
            // Making the pipe failed (its name is held in a way this one cannot share): no plugin is served
            // here. A second running instance makes its pipe all the same: under Windows both serve the name,
            // under Mono the second takes the name over and serves every plugin that connects after it.
            catch (IOException) { return; }
            try { await pipe.WaitForConnectionAsync(stop.Token); }
            catch (Exception error) when (error is IOException or OperationCanceledException or ObjectDisposedException)
            {
                pipe.Dispose();
                continue;
            }
            _ = ServeAsync(pipe);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        // Closing the bridge also closes every plugin connection that is waiting for a line.
        using var closing = stop.Token.Register(pipe.Dispose);
        try
        {
            var reader = new StreamReader(pipe, Utf8);
            var writer = new StreamWriter(pipe, Utf8) { AutoFlush = true };
            while (await reader.ReadLineAsync() is { } line)
            {
                var request = JsonSerializer.Deserialize<MusicPluginRequest>(line) ?? throw new JsonException("Empty request.");
                var response = await handler(request, stop.Token);
                await writer.WriteLineAsync(JsonSerializer.Serialize(response));
            }
        }
        // A malformed line or a failed request ends that connection only.
        catch (Exception error) when (error is IOException or JsonException or OperationCanceledException
            or ObjectDisposedException or InvalidOperationException) { }
        finally { pipe.Dispose(); }
    }

    public void Dispose() => stop.Cancel();
}
