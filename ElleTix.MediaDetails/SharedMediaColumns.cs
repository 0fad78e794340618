/*
 * Fills the bitrate, duration and sample-rate columns of list view rows for media files without
 * blocking the caller. Fill queues a request holding a weak reference to the row and the caller's
 * synchronization context. One lazily started STA background thread drains the queue and reads the
 * properties through the late-bound shell COM object. It caches results per path and posts the
 * text back to the caller's context.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ElleTix.MediaDetails;

/* Shared lists operate on many files. Shell COM columns are only available on STA, so one worker reads media metadata. */

public static class SharedMediaColumns
{
    /// <summary>
    /// Path.GetExtension keeps the leading dot, and the comparer ignores case, so "song.MP3"
    /// matches ".mp3".
    /// </summary>
    private static readonly HashSet<string> MediaExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".wav", ".flac", ".ogg", ".opus", ".m4a", ".aac", ".wma",
        ".mp4", ".m4v", ".wmv", ".avi", ".mov", ".mkv", ".webm", ".mpeg", ".mpg",
    };

    private static readonly BlockingCollection<Request> Requests = new(new ConcurrentQueue<Request>());
    private static readonly Lazy<Thread> Reader = new(StartReader);

    public static ListViewItem Fill(ListViewItem row, string path)
    {
        // Without a current synchronization context there is nowhere to post results, so nothing
        // is queued and the row is returned unchanged.
        var ui = SynchronizationContext.Current;
        if (ui != null && MediaExtensions.Contains(Path.GetExtension(path)))
        {
            // Reading Value starts the reader thread once, before the first request can sit in the
            // queue unconsumed.
            _ = Reader.Value;
            // The weak reference lets a row discarded while waiting be collected instead of kept
            // alive by the queue.
            Requests.Add(new(path, new(row), ui));
        }
        return row;
    }

    private static Thread StartReader()
    {
        var thread = new Thread(ReadRequests)
        {
            IsBackground = true,
            Name = "Shared media metadata",
        };
        // Apartment state must be set before Start; the shell columns need STA.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    private static void ReadRequests()
    {
        // Only the reader thread touches this cache, so it needs no locking; an entry is reused
        // only while both length and UTC write time are unchanged.
        var cache = new Dictionary<string, (long Length, DateTime Modified, MediaDetails Details)>(StringComparer.OrdinalIgnoreCase);
        foreach (var request in Requests.GetConsumingEnumerable())
        {
            // A row already collected is skipped before any disk or shell work.
            if (!request.Row.TryGetTarget(out var row))
                continue;
            MediaDetails details;
            try
            {
                var file = new FileInfo(request.Path);
                if (!file.Exists)
                    continue;

                var length = file.Length;
                var modified = file.LastWriteTimeUtc;
                if (cache.TryGetValue(request.Path, out var cached)
                    && cached.Length == length && cached.Modified == modified)
                {
                    details = cached.Details;
                }
                else
                {
                    details = Read(file);
                    // At 8192 entries the whole cache is dropped rather than evicting single
                    // entries.
                    if (cache.Count >= 8192)
                        cache.Clear();
                    cache[request.Path] = (length, modified, details);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or COMException or ArgumentException
                or InvalidComObjectException
                or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
                // Mono has no COM: asking for the shell's ProgID throws instead of returning null.
                or NotImplementedException)
            {
                // A failed read caches nothing and leaves the row's columns as they were.
                continue;
            }

            try
            {
                request.Ui.Post(_ =>
                {
                    // The row is checked again on the UI side, since it may have been collected
                    // after the read; subitems 2 to 4 are the fixed media columns.
                    if (request.Row.TryGetTarget(out var visible) && visible.SubItems.Count >= 5)
                    {
                        visible.SubItems[2].Text = details.Bitrate;
                        visible.SubItems[3].Text = details.Duration;
                        visible.SubItems[4].Text = details.Frequency;
                    }
                }, null);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    private static MediaDetails Read(FileInfo file)
    {
        object? shell = null;
        object? folder = null;
        object? item = null;
        try
        {
            // An unregistered ProgID yields null, which gives blank details.
            var type = Type.GetTypeFromProgID("Shell.Application");
            if (type == null)
                return MediaDetails.Empty;

            shell = Activator.CreateInstance(type);
            if (shell == null)
                return MediaDetails.Empty;
            /* Late-bound API so builds without Windows PackageReferences still work. */
            dynamic dynamicShell = shell;
            folder = dynamicShell.NameSpace(file.DirectoryName);
            if (folder == null)
                return MediaDetails.Empty;

            dynamic dynamicFolder = folder;
            item = dynamicFolder.ParseName(file.Name);
            if (item == null)
                return MediaDetails.Empty;

            dynamic details = item;
            // Bitrate is divided by 1000 and rounded, so 320000 shows as "320".
            long bitrate = PositiveNumber(details.ExtendedProperty("System.Audio.EncodingBitrate"));
            // Duration is read as TimeSpan ticks: 2,450,000,000 ticks is 245 seconds and shows as
            // "4:05", while one hour, two minutes and three seconds shows as "1:02:03".
            long ticks = PositiveNumber(details.ExtendedProperty("System.Media.Duration"));
            long frequency = PositiveNumber(details.ExtendedProperty("System.Audio.SampleRate"));
            var duration = TimeSpan.FromTicks(ticks);
            return new(
                bitrate > 0 ? Math.Round(bitrate / 1000D).ToString(CultureInfo.InvariantCulture) : "",
                ticks == 0 ? ""
                    : duration.TotalHours >= 1
                        ? FormattableString.Invariant($"{(int)duration.TotalHours}:{duration.Minutes:00}:{duration.Seconds:00}")
                        : FormattableString.Invariant($"{duration.Minutes}:{duration.Seconds:00}"),
                frequency > 0 ? frequency.ToString(CultureInfo.InvariantCulture) : "");
        }
        finally
        {
            // Releasing runs in reverse order of acquisition, also after an early return or an
            // exception.
            Release(item);
            Release(folder);
            Release(shell);
        }
    }

    /// <summary>
    /// Unparsable values become 0 and negatives are clamped to 0, so for example "abc" and -5 both
    /// give 0 and leave that column blank.
    /// </summary>
    private static long PositiveNumber(object? value)
        => long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
               NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? Math.Max(0, number)
            : 0;

    private static void Release(object? value)
    {
        if (value != null && Marshal.IsComObject(value))
            Marshal.ReleaseComObject(value);
    }

    private sealed record Request(string Path, WeakReference<ListViewItem> Row, SynchronizationContext Ui);
    /// <summary>
    /// Empty has all three texts blank, for files the shell cannot describe.
    /// </summary>
    private sealed record MediaDetails(string Bitrate, string Duration, string Frequency)
    { public static MediaDetails Empty { get; } = new("", "", ""); }
}
