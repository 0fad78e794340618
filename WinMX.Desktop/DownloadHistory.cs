/*
 * Persists incomplete downloads as one JSON file per download, named by its Guid, so they can be
 * restored later. Load skips any file that is oversized, unreadable or inconsistent rather than
 * failing. Save writes through a temporary file and then moves it into place. TryClaim holds an
 * exclusive lock file so that only one holder works on an entry at a time.
 */
namespace WinMX.Desktop;

using System.Text.Json;
using System.Security.Cryptography;
using WinMX.Core;

sealed record IncompleteDownload(Guid Id, string Destination, WpnLookup[] Sources, DateTimeOffset? QueuedAt = null)
{
    public DateTimeOffset? RetryAt { get; init; }
    public int UnansweredAttempts { get; init; }
}

sealed class DownloadHistory(string directory)
{
    internal static string DefaultDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WinMX Community", "Incomplete Downloads");
    internal IReadOnlyList<IncompleteDownload> Load()
    {
        var entries = new List<IncompleteDownload>();
        try
        {
            if (!Directory.Exists(directory)) return entries;
            foreach (string file in Directory.EnumerateFiles(directory, "*.json"))
            {
                try
                {
                    // Files over 256 KiB are ignored without being read.
                    if (new FileInfo(file).Length > 262_144) continue;
                    var entry = JsonSerializer.Deserialize<IncompleteDownload>(File.ReadAllText(file));
                    // An entry is kept only if its file name is its Id in "N" format and its
                    // destination is fully qualified. It must also have 1 to 256 sources, each
                    // with a recipient name, a nonzero address and port, and non-blank text, and
                    // each must match the first source per WpnSession.SameDownload.
                    if (entry is null || entry.Id == Guid.Empty || !Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out Guid fileId) || fileId != entry.Id || string.IsNullOrWhiteSpace(entry.Destination) || !Path.IsPathFullyQualified(entry.Destination) || entry.Sources is not { Length: > 0 and <= 256 } || entry.Sources.Any(source => source is not { Recipient: { Name: { } recipient, PrimaryAddress: not 0, PrimaryPort: not 0 } } || string.IsNullOrWhiteSpace(source.Text) || string.IsNullOrWhiteSpace(recipient) || !WpnSession.SameDownload(entry.Sources[0], source))) continue;
                    entries.Add(entry);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return entries;
    }

    internal void Save(IncompleteDownload entry)
    {
        Directory.CreateDirectory(directory);
        string path = EntryPath(entry.Id);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(entry));
            // Moving over the old file means readers see either the previous or the new complete
            // JSON, never a partial write. The finally block then removes the temporary file if
            // the move did not consume it.
            File.Move(temporary, path, true);
        }
        finally { try { File.Delete(temporary); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }

    internal bool TryClaim(Guid id, out FileStream? claim)
    {
        claim = null;
        try
        {
            Directory.CreateDirectory(directory);
            // FileShare.None makes a second open fail with a sharing violation, and DeleteOnClose
            // removes the lock file when the claim is disposed.
            claim = new FileStream(Path.Combine(directory, id.ToString("N") + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33) { return false; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }

    internal void Remove(Guid id) => File.Delete(EntryPath(id));
    string EntryPath(Guid id) => Path.Combine(directory, id.ToString("N") + ".json");
}
