/*
 * Holds pending downloads in an in-memory ordered list. An entry is refused if its Id or its
 * destination (compared case-insensitively) is already queued. Entries are taken from the front,
 * or as the first match of a predicate, and readiness is gated by RetryAt.
 */
namespace WinMX.Desktop;

using WinMX.Core;

sealed record QueuedDownload(Guid Id, string Destination, IReadOnlyList<WpnLookup> Sources, DateTimeOffset QueuedAt, Action<string>? BrowseStatus = null)
{
    internal DateTimeOffset? RetryAt { get; init; }
    internal int UnansweredAttempts { get; init; }
    internal bool FindSourcesFirst { get; init; }

    /// <summary>
    /// No RetryAt means ready now; otherwise the entry is ready once that time is reached.
    /// </summary>
    internal bool IsReady(DateTimeOffset now) => RetryAt is not { } retryAt || retryAt <= now;
}

sealed class DownloadQueue
{
    readonly List<QueuedDownload> waiting = [];
    internal int Count => waiting.Count;
    internal bool Contains(Guid id, string destination) => waiting.Any(item => item.Id == id || item.Destination.Equals(destination, StringComparison.OrdinalIgnoreCase));
    internal bool Add(QueuedDownload download, bool first = false)
    {
        if (Contains(download.Id, download.Destination)) return false;
        if (first) waiting.Insert(0, download); else waiting.Add(download);
        return true;
    }
    internal bool Remove(QueuedDownload download) => waiting.Remove(download);
    internal bool HasReady(DateTimeOffset now) => waiting.Any(item => item.IsReady(now));
    internal QueuedDownload? Take(Predicate<QueuedDownload>? eligible = null)
    {
        // Without a predicate the head is taken; on an empty list index 0 fails the bounds check,
        // so null is returned.
        int index = eligible is null ? 0 : waiting.FindIndex(eligible);
        if (index < 0 || index >= waiting.Count) return null;
        var download = waiting[index]; waiting.RemoveAt(index); return download;
    }
    /// <summary>
    /// Returns a copy, so callers can iterate while the queue changes.
    /// </summary>
    internal QueuedDownload[] Snapshot() => [.. waiting];
}
