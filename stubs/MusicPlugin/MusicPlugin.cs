// Stand-in for the music player plugin: an outside program (a plugin in the user's media player)
// that cannot be had here. It speaks the bridge's pipe protocol, one JSON line each way, lists the
// open music rooms and posts a now-playing line (or the "enabled" line) to them.
//
// Usage: mono MusicPlugin.exe [--pipe NAME] [--room NAME] [--enable] ["Artist - Title"]
// With no track and no --enable it only lists the rooms.
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace MusicPlugin;

internal sealed record Room(Guid Id, string Name, string Address);
internal sealed record Request(Guid? Room, bool Enable = false, string? Track = null);
internal sealed record Response(Room[]? Rooms, bool Sent);

/// <summary>One connection to the player bridge.</summary>
internal sealed class BridgeClient(string pipeName) : IDisposable
{
    private static readonly Encoding Utf8 = new UTF8Encoding(false);
    private readonly NamedPipeClientStream pipe = new(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
    private StreamReader? reader;
    private StreamWriter? writer;

    public async Task ConnectAsync(int timeoutMilliseconds)
    {
        await pipe.ConnectAsync(timeoutMilliseconds);
        reader = new StreamReader(pipe, Utf8);
        writer = new StreamWriter(pipe, Utf8) { AutoFlush = true };
    }

    public async Task<Room[]> ListRoomsAsync() => (await SendAsync(new(null))).Rooms ?? [];

    public async Task<bool> AnnounceAsync(Guid room, string? track, bool enable = false) =>
        (await SendAsync(new(room, enable, track))).Sent;

    private async Task<Response> SendAsync(Request request)
    {
        await writer!.WriteLineAsync(JsonSerializer.Serialize(request));
        var line = await reader!.ReadLineAsync() ?? throw new IOException("ElleTix closed the plugin connection.");
        return JsonSerializer.Deserialize<Response>(line) ?? throw new IOException("Empty reply from ElleTix.");
    }

    public void Dispose() => pipe.Dispose();
}

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        string pipe = "ElleTix.MusicPlugin", room = "";
        string? track = null;
        var enable = false;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--pipe" && i + 1 < args.Length) pipe = args[++i];
            else if (args[i] == "--room" && i + 1 < args.Length) room = args[++i];
            else if (args[i] == "--enable") enable = true;
            else track = args[i];
        }
        using var client = new BridgeClient(pipe);
        try { await client.ConnectAsync(3000); }
        catch (Exception error) when (error is TimeoutException or IOException)
        {
            Console.Error.WriteLine("ElleTix is not running: " + error.Message);
            return 1;
        }
        var rooms = await client.ListRoomsAsync();
        foreach (var listed in rooms) Console.WriteLine($"{listed.Id}  {listed.Name}  ({listed.Address})");
        if (rooms.Length == 0) Console.WriteLine("No music rooms: join a room in ElleTix first.");
        if (track is null && !enable) return 0;
        var failed = 0;
        foreach (var target in rooms.Where(listed => room.Length == 0 || listed.Address.StartsWith(room, StringComparison.OrdinalIgnoreCase)))
        {
            var sent = await client.AnnounceAsync(target.Id, track, enable);
            Console.WriteLine((sent ? "Sent to " : "Not sent (composer busy or room gone): ") + target.Address);
            if (!sent) failed++;
        }
        return failed == 0 ? 0 : 2;
    }
}
