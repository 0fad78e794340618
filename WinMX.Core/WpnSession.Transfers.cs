/*
 * Downloads a shared file from its source, either whole with retries (DownloadAsync) or as two
 * halves from two sources at once (TryDownloadDirectPairAsync). It also serves other users'
 * downloads on the upload port or through the Primary's relay. Both download paths go through
 * FetchAsync, which follows redirects and hands the data frame to ReceiveDataAsync.
 * ReceiveDataAsync writes into the partial file and throttles against the session's download
 * limit. Each download path ends in FinishAsync, which trims the partial file, checks its hash and
 * moves it into place.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace WinMX.Core;

/// <summary>
/// Downloads into "destination.incomplete" and moves the file to its destination once every byte
/// is there and matches the source's hash. A download resumes from the bytes already saved.
/// </summary>
public sealed partial class WpnSession
{
    const string PartialSuffix = ".incomplete";

    /// <summary>
    /// Two lookups are the same download only when their byte counts (Number) match. Then, if both
    /// carry a hash, the hashes must match ignoring case; otherwise the bare file names must. For
    /// example, two hashless 4,000-byte entries a\x.mp3 and b/X.MP3 match.
    /// </summary>
    public static bool SameDownload(WpnLookup a, WpnLookup b) =>
        a.Number == b.Number && (HasHash(a) && HasHash(b)
            ? string.Equals(a.FileHash, b.FileHash, StringComparison.OrdinalIgnoreCase)
            : FileName(a).Equals(FileName(b), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A hash counts only when it is non-empty and has at least one character other than '0'.
    /// Otherwise SameDownload compares names and FinishAsync skips the hash check.
    /// </summary>
    static bool HasHash(WpnLookup file) => file.FileHash is { Length: > 0 } hash && hash.Any(c => c != '0');

    /// <summary>
    /// Backslashes become slashes first, so Path.GetFileName strips a Windows-style folder even
    /// where the separator is '/'.
    /// </summary>
    static string FileName(WpnLookup file) => Path.GetFileName(file.Text.Replace('\\', '/'));

    public static string? GetPartialDownloadPath(WpnLookup file, string destination) =>
        File.Exists(destination + PartialSuffix) ? destination + PartialSuffix : null;

    public static uint GetPartialDownloadBytes(WpnLookup file, string destination)
    {
        var partial = new FileInfo(destination + PartialSuffix);
        // The count is capped at Number, so a partial file longer than the download reports
        // exactly the full size, and FinishAsync trims the extra bytes. A missing file gives 0,
        // where a fresh download starts.
        return partial.Exists ? (uint)Math.Min(partial.Length, file.Number) : 0;
    }

    /// <summary>Completes a download whose partial file already holds every byte.</summary>
    public static async Task<bool> TryFinishSavedDownloadAsync(WpnLookup file, string destination, CancellationToken token)
    {
        // Nothing is touched unless the size is nonzero and the partial file holds at least Number
        // bytes.
        if (file.Number == 0 || GetPartialDownloadBytes(file, destination) != file.Number) return false;
        try
        {
            // A hash mismatch is reported as false, and FinishAsync has already deleted the
            // partial file by then, so the next download starts from zero. Other exceptions
            // propagate.
            await FinishAsync(file, destination, token);
            return true;
        }
        catch (InvalidDataException) { return false; }
    }

    /// <summary>
    /// Both tests look for a marker key in the exception's Data, so they recognise only
    /// IOExceptions tagged with that key when thrown.
    /// </summary>
    public static bool IsDownloadRetryLimit(Exception error) => error is IOException && error.Data.Contains("WpnRetryLimit");

    public static bool IsDownloadSourceRejected(Exception error) => error is IOException && error.Data.Contains("WpnSourceRejected");

    static async Task FinishAsync(WpnLookup file, string destination, CancellationToken token)
    {
        string partial = destination + PartialSuffix;
        // The partial file is trimmed to Number first, so extra bytes from a source change neither
        // the hash nor the final size.
        using (var stream = new FileStream(partial, FileMode.Open, FileAccess.ReadWrite))
            if (stream.Length > file.Number) stream.SetLength(file.Number);
        if (HasHash(file))
        {
            // Hashing reads the whole file, so it runs on the thread pool. The token only stops it
            // before it starts.
            string hash = await Task.Run(() =>
            {
                using var stream = new FileStream(partial, FileMode.Open, FileAccess.Read);
                return WpnFileHash.Compute(stream);
            }, token);
            if (!hash.Equals(file.FileHash, StringComparison.OrdinalIgnoreCase))
            {
                // The mismatching file is deleted so that a later resume does not extend bad data.
                File.Delete(partial);
                throw new InvalidDataException("The downloaded file does not match the source's hash.");
            }
        }
        // File.Move without overwrite needs the destination path to be free.
        File.Move(partial, destination);
    }

    /// <summary>
    /// Downloads the file from its source, resuming from the partial file. progress reports the bytes
    /// saved, timing each wait before a retry, queuePosition the place in the source's upload queue.
    /// retryMode is how many times an unanswered source is tried again; autoEnterQueueLimit, when set,
    /// is the worst queue position worth waiting in.
    /// </summary>
    public async Task DownloadAsync(WpnLookup file, string destination, CancellationToken token, IProgress<uint> progress, IProgress<TimeSpan> timing,
        int retryMode, IProgress<ushort> queuePosition, bool allowSourceDiscovery, int? autoEnterQueueLimit)
    {
        string partial = destination + PartialSuffix;
        // The folder is created up front because ReceiveDataAsync opens the partial file in it
        // with OpenOrCreate.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        // An upper half left by a paired download that never finished is not reused.
        File.Delete(partial + ".2");
        // Each attempt re-reads the partial file's length. Bytes saved by a failed attempt are
        // kept, and the next request resumes after them.
        for (int attempt = 0; ; attempt++)
        {
            uint saved = GetPartialDownloadBytes(file, destination);
            // If the download is already complete (or has size 0 with an existing partial file),
            // fetching is skipped and FinishAsync runs directly.
            if (saved == file.Number && File.Exists(partial)) break;
            try
            {
                // Offset and file position are both saved, so the data lands right after the kept
                // bytes and progress reports the running total. A count of 0 asks for everything
                // to the end.
                await Task.Run(() => FetchAsync(file, saved, 0, partial, saved, progress, queuePosition, autoEnterQueueLimit, token));
                break;
            }
            catch (Exception error) when (error is IOException or SocketException or TimeoutException && !IsDownloadRetryLimit(error) && !token.IsCancellationRequested)
            {
                // Only transport failures and timeouts are retried, and only while not cancelled
                // and not tagged as a retry limit. Anything else, such as InvalidDataException
                // from an unexpected reply, leaves at once. retryMode is the number of retries, so
                // 0 fails on the first error.
                if (attempt >= retryMode) throw WpnWire.TransferFailure("The source did not answer.", false, error);
                // The wait doubles from 5 seconds and stops growing at the fifth retry: attempts 0
                // to 4 wait 5, 10, 20, 40 and 80 seconds, and every later attempt waits 80.
                var delay = TimeSpan.FromSeconds(5 << Math.Min(attempt, 4));
                timing.Report(delay);
                await Task.Delay(delay, token);
            }
        }
        await FinishAsync(file, destination, token);
    }

    /// <summary>
    /// Fetches bytes [offset, offset + count) of the file (count 0: to its end) from its source,
    /// following redirects to the owner's upload port or the public relay, into path at position.
    /// </summary>
    async Task FetchAsync(WpnLookup file, uint offset, uint count, string path, long position, IProgress<uint>? progress,
        IProgress<ushort>? queuePosition, int? queueLimit, CancellationToken token)
    {
        // The first connection goes to the recipient's Primary. A Redirect reply replaces endpoint
        // and relayed for the next hop.
        var endpoint = WpnWire.PrimaryOf(file.Recipient);
        bool relayed = false;
        // At most three connections are made. The IOException after the loop is one that
        // DownloadAsync retries.
        for (int hop = 0; hop < 3; hop++)
        {
            using var source = await WpnLink.ConnectAsync(endpoint, token);
            // Disposing the link on cancellation ends a pending receive or read. ReceiveOrCancel
            // and ReceiveDataAsync then report it as cancellation.
            using var cancel = token.Register(source.Dispose);
            // Through the relay, the wanted user is named with a fresh id before the normal Get
            // request.
            if (relayed) await source.SendAsync(WpnWire.RelayConnect, writer => { writer.Write(Guid.NewGuid().ToByteArray()); writer.Write(file.Recipient.Name); });
            await source.SendAsync(WpnWire.Get, writer =>
            {
                writer.Write(file.Recipient.Name);
                writer.Write(file.Text);
                writer.Write(offset);
                writer.Write(count);
                writer.Write(Identity);
            });
            // Queued replies can repeat, so the loop keeps reading until a reply of another type
            // arrives.
            while (true)
            {
                var (type, body) = await ReceiveOrCancel(source, token);
                if (type == WpnWire.Queued)
                {
                    ushort place = body.ReadUInt16();
                    queuePosition?.Report(place);
                    // With a null queueLimit the lifted comparison is false, so any place is
                    // accepted. The paired download passes 0, so being queued at all aborts that
                    // half.
                    if (place > queueLimit) throw WpnWire.TransferFailure($"Queued at position {place} at the source.", false);
                }
                else if (type == WpnWire.Refused)
                    throw WpnWire.TransferFailure(body.ReadString(), body.ReadBoolean());
                else if (type == WpnWire.Redirect)
                {
                    // The redirect carries a packed IPv4 address, a port, and whether the new
                    // endpoint is the relay.
                    endpoint = new IPEndPoint(WpnWire.Unpack(body.ReadUInt32()), body.ReadUInt16());
                    relayed = body.ReadBoolean();
                    break;
                }
                else if (type == WpnWire.Data)
                {
                    // offset - position turns the file position into a position within the whole
                    // file. For example, the upper half of a 1,000-byte file is written from 0
                    // into its own file with offset 500, so a file position of 200 reports 700.
                    await ReceiveDataAsync(source, body.ReadUInt32(), path, position, offset - position, progress, token);
                    return;
                }
                else throw new InvalidDataException("The source sent an unexpected transfer reply.");
            }
        }
        throw new IOException("The source redirected the download too often.");
    }

    static async Task<(ushort Type, BinaryReader Body)> ReceiveOrCancel(WpnLink source, CancellationToken token)
    {
        // A cancelled token disposes the link, so the resulting IOException is reported as
        // cancellation rather than as a lost source.
        try { return await source.ReceiveAsync(); }
        catch (IOException) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
    }

    async Task ReceiveDataAsync(WpnLink source, uint length, string path, long position, long reportBase, IProgress<uint>? progress, CancellationToken token)
    {
        // SetLength(position) drops anything past the resume point, so the file never holds
        // uncounted bytes. FileShare.Read lets others read the file while it grows.
        using var target = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
        target.SetLength(position);
        target.Position = position;
        var buffer = new byte[16384];
        long received = 0;
        while (received < length)
        {
            int read;
            // Each read is capped by the bytes still expected, so nothing past the announced
            // length is taken from the stream.
            try { read = await source.Stream.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, length - received), token); }
            catch (Exception error) when (error is ObjectDisposedException or SocketException or IOException)
            {
                // Cancellation is checked first because disposing the link on cancel itself causes
                // one of these exceptions.
                token.ThrowIfCancellationRequested();
                throw new IOException("The source closed the transfer.", error);
            }
            if (read == 0)
            {
                token.ThrowIfCancellationRequested();
                throw new EndOfStreamException("The source closed the transfer.");
            }
            await target.WriteAsync(buffer, 0, read);
            // Flushing every chunk keeps the file length in step with the bytes received, and that
            // length is what a resume reads back.
            await target.FlushAsync();
            received += read;
            downloaded?.Invoke(read);
            progress?.Report((uint)(reportBase + target.Position));
            // The limit is read atomically for each chunk, so SetTransferLimits takes effect in
            // the middle of a transfer.
            await downloadPace.WaitAsync(Interlocked.Read(ref downloadLimit), read);
        }
    }

    /// <summary>Downloads the two halves of a file from two sources at once; null when that fails.</summary>
    public async Task<(WpnLookup First, WpnLookup? Second)?> TryDownloadDirectPairAsync(IReadOnlyList<WpnLookup> sources, string destination,
        CancellationToken token, IProgress<uint> progress, bool flag)
    {
        var first = sources[0];
        // The second source must be the same download held by a different user. Without one, or
        // for fewer than 2 bytes, null tells the caller to fall back.
        var second = sources.Skip(1).FirstOrDefault(source => SameDownload(first, source) && source.Recipient != first.Recipient);
        if (second is null || first.Number < 2) return null;
        string partial = destination + PartialSuffix, upper = partial + ".2";
        // For 1,001 bytes, half is 500: the lower half covers bytes 0 to 499 and the upper half
        // 500 to 1,000, which is 501 bytes.
        uint half = first.Number / 2;
        long lowDone = 0, highDone = 0;
        var low = new Progress<uint>(bytes => { lowDone = bytes; progress.Report((uint)(lowDone + highDone)); });
        // Progress is the sum of both halves. The upper half reports absolute positions starting
        // at half, so half is subtracted back out.
        var high = new Progress<uint>(bytes => { highDone = bytes - half; progress.Report((uint)(lowDone + highDone)); });
        using var both = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
            // A half that fails or has to queue cancels its twin at once.
            async Task FetchHalfAsync(Func<Task> fetch)
            {
                try { await Task.Run(fetch); }
                catch { both.Cancel(); throw; }
            }
            // The lower half writes the partial file from position 0, discarding any earlier
            // partial data, and the upper half writes its own ".2" file. A queue limit of 0 means
            // neither half waits in a queue.
            await Task.WhenAll(
                FetchHalfAsync(() => FetchAsync(first, 0, half, partial, 0, low, null, 0, both.Token)),
                FetchHalfAsync(() => FetchAsync(second, half, first.Number - half, upper, 0, high, null, 0, both.Token)));
            // Once both halves are complete, the upper file is appended to the lower one, so the
            // partial file holds the whole byte range in order.
            using (var target = new FileStream(partial, FileMode.Append, FileAccess.Write))
            using (var rest = new FileStream(upper, FileMode.Open, FileAccess.Read))
                await rest.CopyToAsync(target);
        }
        catch (Exception error) when (error is IOException or SocketException or TimeoutException or OperationCanceledException && !token.IsCancellationRequested)
        {
            // Failures return null unless the caller cancelled, in which case the exception
            // propagates. Bytes already written by the lower half stay in the partial file.
            return null;
        }
        finally { File.Delete(upper); }
        await FinishAsync(first, destination, token);
        return (first, second);
    }

    /// <summary>Searches the network for other sources of the same file, leaving out the excluded users.</summary>
    public async Task<IReadOnlyList<WpnLookup>> FindAlternateDownloadSourcesAsync(WpnLookup file, IEnumerable<WpnLookup> exclude, CancellationToken token)
    {
        // The id has its high bit set. The collector registered under it makes ReceiveAsync hand
        // hits to this method instead of raising SearchResult.
        uint id = (uint)Environment.TickCount | 0x80000000;
        var found = new ConcurrentQueue<WpnLookup>();
        internalSearches[id] = result => found.Enqueue(result.File);
        try
        {
            // The search uses the file name without extension in any mode, and exact matches are
            // filtered afterwards with SameDownload.
            await StartSearchAsync(id, Path.GetFileNameWithoutExtension(FileName(file)), WpnSearchMode.Any);
            await Task.Delay(3000, token);
            await StopSearchAsync(id);
        }
        finally { internalSearches.TryRemove(id, out _); }
        var excluded = exclude.Select(source => source.Recipient).ToHashSet();
        // Non-matching files and excluded users are dropped, and each remaining user is kept once.
        return found.Where(source => SameDownload(file, source) && !excluded.Contains(source.Recipient)).DistinctBy(source => source.Recipient).ToArray();
    }

    async Task AcceptUploadsAsync(TcpListener listener)
    {
        // Stopping the listener in Dispose makes the pending accept throw, which ends the loop.
        while (!IsClosed)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception error) when (error is ObjectDisposedException or SocketException or InvalidOperationException) { return; }
            // Each connection is served without awaiting, so one slow client does not hold up the
            // next accept.
            _ = ServeAsync(new WpnLink(client));
        }
    }

    async Task ServeAsync(WpnLink source)
    {
        using (source)
        {
            try
            {
                // The first frame must arrive within 15 seconds. Ping gets Pong, Get goes to the
                // upload server, and any other type just closes the connection.
                using var opening = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var (type, body) = await source.ReceiveAsync(opening.Token);
                if (type == WpnWire.Ping) await source.SendAsync(WpnWire.Pong);
                else if (type == WpnWire.Get) await uploads.ServeAsync(source, body);
            }
            catch (Exception error) when (error is IOException or InvalidDataException or OperationCanceledException or TimeoutException) { }
        }
    }

    /// <summary>Without an open upload port, a download arrives through the Primary's public relay: connect out to it.</summary>
    async Task ServeThroughRelayAsync(Guid id, ushort port)
    {
        try
        {
            // The relay listens on the connected Primary's address at the port given in the
            // RelayRequest. After RelayAccept with the same id, the link is served like an
            // accepted connection.
            var relay = await WpnLink.ConnectAsync(new IPEndPoint(link.Remote.Address, port), CancellationToken.None);
            await relay.SendAsync(WpnWire.RelayAccept, writer => writer.Write(id.ToByteArray()));
            await ServeAsync(relay);
        }
        catch (Exception error) when (error is IOException or SocketException or TimeoutException) { }
    }
}
