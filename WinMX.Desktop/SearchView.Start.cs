using System.Diagnostics;
using WinMX.Core;

namespace WinMX.Desktop;

internal sealed partial class SearchView
{
    /// <summary>
    /// Starts a search for the terms: through the Secondary session when there is one, else
    /// through this client's Primary connection. Any running search is stopped first and its
    /// results cleared; the timeout stops the new one after 25 seconds.
    /// </summary>
    private async Task StartAsync()
    {
        string text = SearchTerms;
        if (text.Length < 2)
        {
            status.Text = "Enter at least two characters.";
            return;
        }
        if (busy) return;
        busy = true;
        try
        {
            await StopAsync();
            int revision = ++searchRevision;
            groups.Clear();
            results.Items.Clear();
            count = 0;
            fetch.Enabled = resume.Enabled = false;
            WpnSession? session = getSession();
            WpnPrimaryConnection? primary = session is null ? getPrimary() : null;
            if (session is null && (primary is null || primary.IsClosed))
            {
                status.Text = "Connect to the network to search.";
                return;
            }
            // Pictures and Audio are sent as Any and filtered by extension in OnResult.
            WpnSearchMode mode = type.SelectedIndex switch { 1 => WpnSearchMode.Mp3, 2 => WpnSearchMode.Video, _ => WpnSearchMode.Any };
            searchId = (uint)Interlocked.Increment(ref nextSearchId);
            searchStarted = Stopwatch.GetTimestamp();
            stop.Enabled = true;
            type.Enabled = false;
            status.Text = "Searching…";
            timeout.Start();
            if (primary is not null)
            {
                var pending = primarySearch = new CancellationTokenSource();
                _ = RunPrimarySearchAsync(primary, pending, searchId, text, mode);
                return;
            }
            searching = session;
            session!.SearchResult += OnResult;
            try
            {
                await session.StartSearchAsync(searchId, text, mode);
            }
            catch (Exception exception) when (exception is IOException or System.Net.Sockets.SocketException or
                ObjectDisposedException or OperationCanceledException)
            {
                // A search closed or replaced meanwhile keeps the view as its own stop left it.
                if (revision != searchRevision || searching != session) return;
                timeout.Stop();
                Detach();
                ShowSearchFinished(exception.Message);
            }
        }
        finally { busy = false; }
    }
}
