/*
 * Lets local instances share the rooms they host through one JSON file per process in a common
 * directory. `Publish` writes this process's entry, or deletes it when no room is hosted.
 * `ReadOtherInstances` reads the other processes' entries and deletes any whose process id no
 * longer matches a running process with the same start time. Both methods swallow file-system
 * errors, so sharing rooms never stops the caller.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using WinMX.Core;

namespace WinMX.Desktop;

// Local instances on one Windows account mutually import each other's exact rooms without adding any
// WPN2 wire field or probing announced ports.
internal sealed class LocalHostedRooms
{
    private readonly string directory;
    private readonly int processId = Environment.ProcessId;
    /// <summary>
    /// The process start time is paired with the id so that an entry left by an exited process is
    /// not credited to a later process that reuses its id.
    /// </summary>
    private readonly long started;

    internal LocalHostedRooms(string directory)
    {
        this.directory = directory;
        using var process = Process.GetCurrentProcess();
        started = process.StartTime.ToUniversalTime().Ticks;
    }

    internal static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WinMX Community", "Hosted Rooms");

    internal void Publish(WpnChannel? publicRoom, WpnChannel? lanRoom, string? loopback = null)
    {
        // The name is fixed for the life of the process, so each publish replaces the previous
        // one.
        var file = Path.Combine(directory, $"{processId}-{started}.json");
        try
        {
            if (publicRoom is null && lanRoom is null)
            {
                if (File.Exists(file)) File.Delete(file);
                return;
            }

            Directory.CreateDirectory(directory);
            // Writing to a uniquely named ".tmp" file and then moving it means readers enumerating
            // "*.json" never see a half-written entry.
            var temporary = $"{file}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(temporary, JsonSerializer.Serialize(
                    new Entry(processId, started, publicRoom, lanRoom, loopback)));
                File.Move(temporary, file, overwrite: true);
            }
            finally
            {
                // After a successful move the temporary file is already gone, and deleting a
                // missing file does not throw.
                File.Delete(temporary);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // LAN rooms are a convenience and can never cost the main hosted rooms their real listeners.
        }
    }

    internal IReadOnlyList<Entry> ReadOtherInstances()
    {
        var rooms = new List<Entry>();
        try
        {
            if (!Directory.Exists(directory)) return rooms;
            foreach (var candidate in Directory.EnumerateFiles(directory, "*.json"))
            {
                try
                {
                    // Files over 8 KiB (8192 bytes) are ignored without being read or deleted.
                    if (new FileInfo(candidate).Length <= 8 * 1024)
                    {
                        var entry = JsonSerializer.Deserialize<Entry>(File.ReadAllText(candidate));
                        // This process's own file is skipped, so it is never returned or deleted
                        // here.
                        if (entry is not null && entry.ProcessId != processId)
                        {
                            if (!MatchesRunningProcess(entry))
                            {
                                File.Delete(candidate);
                                continue;
                            }
                            // A null room counts as valid, so an entry hosting only a public or
                            // only a LAN room is kept, but one bad name drops the whole entry.
                            if (IsValid(entry.Public) && IsValid(entry.Lan)) rooms.Add(entry);
                        }
                    }
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
                {
                    // One malformed, vanished or permission-denied entry must not remove the rest.
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The hosted-rooms window remains usable without LAN discovery.
        }

        return rooms;
    }

    private static bool IsValid(WpnChannel? room)
    {
        if (room is null) return true;
        if (string.IsNullOrWhiteSpace(room.Name)) return false;
        // A name is valid only if `RoomAddress.Endpoint` parses it without a `FormatException`.
        // The parsed result itself is discarded.
        try { _ = RoomAddress.Endpoint(room.Name); return true; }
        catch (FormatException) { return false; }
    }

    private static bool MatchesRunningProcess(Entry room)
    {
        // A non-positive id is treated as dead, which leads the caller to delete the file.
        if (room.ProcessId <= 0) return false;
        try
        {
            // Every caught exception below means the process cannot be found or inspected, so the
            // entry is treated as stale and its file is deleted.
            using var process = Process.GetProcessById(room.ProcessId);
            return process.StartTime.ToUniversalTime().Ticks == room.Started;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
        catch (NotSupportedException)
        {
            return false;
        }
    }

    internal sealed record Entry(int ProcessId, long Started, WpnChannel? Public, WpnChannel? Lan,
        string? Loopback = null);
}
