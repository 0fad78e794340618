// Stand-in for the maker's update library SyleVio.Updates, which cannot be had here.
// The real update service is unreachable, so the startup check never reports an update.
using System.Diagnostics;

namespace SyleVio.Updates;

public static class StartupUpdate
{
    /// <summary>Asks the update service for a newer build; calls <paramref name="available"/> with its version and installer path when there is one.</summary>
    public static Task CheckAsync(string currentVersion, Action<string, string> available) => Task.CompletedTask;

    /// <summary>Opens the reported installer or download page with the shell.</summary>
    public static void OpenDownload(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
}
