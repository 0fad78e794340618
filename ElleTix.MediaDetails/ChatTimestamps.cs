/*
 * Holds one process-wide timestamp format for chat prefixes. The format is loaded once from a text
 * file in local application data and rewritten when SetFormat accepts a change. Menu items map to
 * the options by position, and the first item means no timestamp. MarkPrefix registers prefix
 * runs, which ColourPrefix later recognises by reference and recolours to match the run that
 * follows.
 */
namespace ElleTix.MediaDetails;

using System.Runtime.CompilerServices;
using WinMX.Core;

/// <summary>
/// Optional local clock prefix on chat messages.
/// </summary>
public static class ChatTimestamps {
    private static readonly string PreferencePath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "WinMX Community", "chat-timestamps.txt");
    /// <summary>
    /// Null means no timestamp. These are the only values accepted from the menu or the preference
    /// file.
    /// </summary>
    private static readonly string?[] Options = [null, "HH:mm", "HH:mm:ss", "h:mm tt"];
    private static string? format = ReadPreference(PreferencePath);
    /// <summary>
    /// Keyed by object identity, so only the exact instance passed to MarkPrefix is recognised, and
    /// its entry goes away once that run is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<ChatColourRun, object> Prefixes = new();
    private static readonly object PrefixMarker = new();

    public static string? GetFormat(object room) => format;

    public static void SetFormat(object room, string? value) {
        // Unknown formats and unchanged values return early, so the file is written only on a real
        // change.
        if (!Options.Contains(value) || value == format) return;
        format = value;
        WritePreference(PreferencePath, value);
    }

    /// <summary>
    /// Refreshes the submenu's checked state whenever it opens.
    /// </summary>
    public static void WireMenu(System.Windows.Forms.ToolStripMenuItem menu) => menu.DropDownOpening += (_, _) => {
        for (var i = 0; i < System.Math.Min(menu.DropDownItems.Count, Options.Length); i++)
            if (menu.DropDownItems[i] is System.Windows.Forms.ToolStripMenuItem item)
                item.Checked = Options[i] == format;
    };

    /// <summary>
    /// Registers a run as a timestamp prefix so that ColourPrefix can recognise it.
    /// </summary>
    public static ChatColourRun MarkPrefix(ChatColourRun prefix) {
        Prefixes.Add(prefix, PrefixMarker);
        return prefix;
    }

    private static string? ReadPreference(string path) {
        try {
            var value = System.IO.File.ReadAllText(path).Trim();
            // A stored null is written as an empty file, which matches no option and so reads back
            // as null.
            return Options.Contains(value) ? value : null;
        } catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException) {
            return null;
        }
    }

    private static void WritePreference(string path, string? value) {
        // The value is written to a uniquely named temp file, which is then moved over the target,
        // so the preference is replaced in one step. If that fails, the temp file is deleted and
        // the error is dropped.
        var temp = path + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
        try {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            System.IO.File.WriteAllText(temp, value ?? "");
            System.IO.File.Move(temp, path, true);
        } catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException) {
            try { System.IO.File.Delete(temp); } catch (System.Exception dex) when (dex is System.IO.IOException or System.UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// When the first run is a registered timestamp prefix, gives it the colour of the run
    /// that follows it; all runs are passed on in order.
    /// </summary>
    public static IEnumerable<ChatColourRun> ColourPrefix(IEnumerable<ChatColourRun> runs) {
        using var runEnumerator = runs.GetEnumerator();
        if (!runEnumerator.MoveNext()) yield break;
        var first = runEnumerator.Current;
        // A marked prefix with no run after it falls to the else branch and keeps its own colour.
        if (Prefixes.TryGetValue(first, out _) && runEnumerator.MoveNext()) {
            yield return first with { Rgb = runEnumerator.Current.Rgb };
            yield return runEnumerator.Current;
        } else {
            yield return first;
        }
        while (runEnumerator.MoveNext())
            yield return runEnumerator.Current;
    }
}
