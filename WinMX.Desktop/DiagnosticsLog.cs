/*
 * Appends UTC-timestamped diagnostic lines to a per-process log file under local application data,
 * but only while enabled. A single lock serialises enabling, disabling and writing.
 */
namespace WinMX.Desktop;

using System.Security.Cryptography;

sealed class DiagnosticsLog
{
    static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WinMX Community");
    readonly object gate = new();
    bool enabled;
    public string FilePath { get; } = Path.Combine(DataDirectory, "Diagnostics", $"ElleTix-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
    /// <summary>
    /// Upper-casing before hashing makes room names that differ only in case share one ban file.
    /// </summary>
    public static string BanPath(string room) => Path.Combine(DataDirectory, "Room bans", Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(room.ToUpperInvariant()))) + ".txt");
    public bool SetEnabled(bool value)
    {
        lock (gate)
        {
            // The stop message is written before the flag is cleared, because Write drops entries
            // once logging is disabled.
            if (!value) { Write("Logging stopped."); enabled = false; return true; }
            enabled = true;
            Write("ElleTix v1.0 Preview 23 diagnostic logging started.");
            // Write turns logging off if the file cannot be written, so this reports whether
            // starting actually succeeded.
            return enabled;
        }
    }
    public void Write(string entry)
    {
        lock (gate)
        {
            if (!enabled) return;
            try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); File.AppendAllText(FilePath, $"{DateTimeOffset.UtcNow:O} {entry}{Environment.NewLine}"); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { enabled = false; }
        }
    }
}
