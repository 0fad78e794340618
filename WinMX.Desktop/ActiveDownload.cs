namespace WinMX.Desktop;

/// <summary>
/// A download that is running now, with its stop switch. Delete and Remove say what to do with
/// it once it has stopped: delete its unfinished file, or only clear it from Transfers.
/// </summary>
internal sealed class ActiveDownload(QueuedDownload download, CancellationTokenSource stop)
{
    internal QueuedDownload Download { get; } = download;
    internal CancellationTokenSource Stop { get; } = stop;
    internal bool Delete { get; set; }
    internal bool Remove { get; set; }
}
