using System;
using System.IO;
using WinMX.Core;

namespace WinMX.Desktop;

internal static class ScreenNameSettings
{
    internal const string Default = "Username";

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WinMX Community",
        "screen-name.txt");

    /// <summary>A name is valid when it can be encoded within the wire cap (80 bytes).</summary>
    public static bool IsValid(string name) => LegacyRoomText.CanEncode(name, 80);

    /// <summary>The persisted screen name, or <see cref="Default"/>.</summary>
    public static string Load()
    {
        try
        {
            var file = new FileInfo(FilePath);
            // Larger files are never read; they fall back to Default like a missing file.
            if (file.Exists && file.Length <= 323L)
            {
                var name = File.ReadAllText(FilePath).Trim();
                if (IsValid(name))
                {
                    return name;
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        return Default;
    }

    /// <summary>Persist the screen name. Returns false when it cannot be stored (still usable for the session).</summary>
    public static bool Save(string name)
    {
        // A fresh GUID per call keeps concurrent saves from sharing one temporary file.
        var tempPath = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(tempPath, name);
            // The full text goes to a temporary file and is then moved over the target, so a
            // failed write never leaves a partial name at FilePath.
            File.Move(tempPath, FilePath, overwrite: true);
            return true;
        }
        catch (IOException)
        {
            // Cleanup failures are swallowed so Save still reports false instead of throwing.
            try { File.Delete(tempPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            try { File.Delete(tempPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return false;
        }
    }
}
