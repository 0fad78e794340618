/*
 * Hashes local files into shares, keeps the set that may be served, and answers Get requests by
 * streaming file bytes under a slot limit and a bytes-per-second limit. HashAsync builds WpnShare
 * records that Add or Restrict put into the served set. ServeAsync looks a request up there, then
 * takes a slot or waits in a first-come queue, sends the bytes, and gives the slot back through
 * Grant. The slot counts, the queue and the share map share one lock, while the byte total uses
 * Interlocked and TransferPace spaces the chunks.
 */
using System.Diagnostics;
using System.IO;

namespace WinMX.Core;

/// <summary>A shared file as published on the network: local path, size and WinMX hash.</summary>
internal sealed record WpnShare(string Path, uint Size, string Hash)
{
    /// <summary>
    /// Runs on the thread pool so hashing does not hold up the caller. A file that throws
    /// IOException or UnauthorizedAccessException, or is too large for the uint size, counts as
    /// skipped; any other exception ends the whole call.
    /// </summary>
    internal static async Task<(List<WpnShare> Shares, int Skipped)> HashAsync(IEnumerable<SharedFile> files) => await Task.Run(() =>
    {
        var shares = new List<WpnShare>();
        int skipped = 0;
        foreach (var file in files)
        {
            try
            {
                using var stream = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // Size travels as a uint, so a file of 4 GiB or more cannot be described and is
                // left out.
                if (stream.Length > uint.MaxValue) { skipped++; continue; }
                shares.Add(new WpnShare(file.Path, (uint)stream.Length, WpnFileHash.Compute(stream)));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { skipped++; }
        }
        return (shares, skipped);
    });

    internal void Write(BinaryWriter writer)
    {
        // Read takes the fields back in this same order, so the two must change together.
        writer.Write(Path);
        writer.Write(Size);
        writer.Write(Hash);
    }

    internal static WpnShare Read(BinaryReader reader) => new(reader.ReadString(), reader.ReadUInt32(), reader.ReadString());
}

/// <summary>
/// Serves shared files to other users: only files in the allowed set, at most the slot count at
/// once (later requests wait in a queue and are told their position), within the byte limit.
/// </summary>
internal sealed class WpnUploads(Action<WpnUploadStatus>? status, int slots)
{
    /// <summary>
    /// Guards active, slots, waiting and the files reference; TransferPace and bytesUploaded do not
    /// use it.
    /// </summary>
    readonly object gate = new();
    readonly List<TaskCompletionSource<bool>> waiting = [];
    /// <summary>
    /// Keyed by path ignoring case, and replaced whole by Add and Restrict rather than edited in
    /// place.
    /// </summary>
    Dictionary<string, WpnShare> files = new(StringComparer.OrdinalIgnoreCase);
    int active;
    long bytesUploaded;

    internal Action<WpnUploadStatus>? Status { get; set; } = status;
    /// <summary>Raised when an upload starts or ends, so the free slot count can be advertised.</summary>
    internal event Action? Changed;
    internal long ByteLimit { get; set; }
    readonly TransferPace pace = new();
    internal int ActiveCount { get { lock (gate) return active; } }
    internal int Slots { get { lock (gate) return slots; } }
    internal int Free { get { lock (gate) return Math.Max(0, slots - active); } }
    internal long BytesUploaded => Interlocked.Read(ref bytesUploaded);
    internal IReadOnlyCollection<WpnShare> Files { get { lock (gate) return files.Values.ToArray(); } }

    internal void SetSlots(int count)
    {
        // At least one slot is kept, and a raised count can admit queued requests at once through
        // Grant.
        lock (gate) slots = Math.Max(1, count);
        Grant();
    }

    internal void Add(IEnumerable<WpnShare> shares, bool replace)
    {
        lock (gate)
        {
            // With replace the old shares are dropped. Otherwise they are kept, and a new share
            // whose path matches an old one in any case overwrites it.
            var next = replace ? new Dictionary<string, WpnShare>(StringComparer.OrdinalIgnoreCase) : new Dictionary<string, WpnShare>(files, StringComparer.OrdinalIgnoreCase);
            foreach (var share in shares) next[share.Path] = share;
            files = next;
        }
    }

    /// <summary>From now on only these paths are served; anything else is refused.</summary>
    internal int Restrict(IEnumerable<string> paths)
    {
        var allowed = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        lock (gate)
        {
            // Only narrows the set: paths not already shared are not added. Returns how many
            // shares remain.
            files = files.Values.Where(share => allowed.Contains(share.Path)).ToDictionary(share => share.Path, StringComparer.OrdinalIgnoreCase);
            return files.Count;
        }
    }

    /// <summary>Answers one Get frame on the link: Refused, Queued positions, then Data and the bytes.</summary>
    internal async Task ServeAsync(WpnLink link, BinaryReader get)
    {
        _ = get.ReadString();
        string path = get.ReadString();
        uint offset = get.ReadUInt32(), count = get.ReadUInt32();
        var requester = get.ReadRecipient();
        WpnShare? share;
        lock (gate) files.TryGetValue(path, out share);
        // An offset equal to the size is accepted and leads to a Data frame announcing zero bytes.
        if (share is null || offset > share.Size)
        {
            await link.TrySendAsync(WpnWire.Refused, writer => { writer.Write("The file is not shared."); writer.Write(true); });
            return;
        }
        var id = Guid.NewGuid();
        string name = System.IO.Path.GetFileName(share.Path);
        // A count of 0 means to the end of the file. For a 1000-byte share at offset 200, count 0
        // gives 800, count 500 gives 500 and count 900 is cut to 800.
        uint length = count == 0 ? share.Size - offset : Math.Min(count, share.Size - offset);
        void Report(ulong bytes, string message, bool running, bool complete) =>
            Status?.Invoke(new WpnUploadStatus(id, name, requester.Name, share.Size, bytes, message, running, complete, link.Dispose, requester));
        var turn = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (gate)
        {
            // A free slot is taken at once only when nobody is queued, so a new request cannot
            // overtake waiting ones; otherwise it joins the end of the queue.
            if (active < slots && waiting.Count == 0) { active++; turn.TrySetResult(true); }
            else waiting.Add(turn);
        }
        try
        {
            // Until Grant completes the turn, the requester is told its 1-based queue position
            // again each time the one-second delay ends first.
            while (!turn.Task.IsCompleted)
            {
                int position;
                lock (gate) position = waiting.IndexOf(turn) + 1;
                Report(offset, $"Queued · position {position}", false, false);
                await link.SendAsync(WpnWire.Queued, writer => writer.Write((ushort)position));
                await Task.WhenAny(turn.Task, Task.Delay(1000));
            }
        }
        catch (IOException)
        {
            // A failed Queued send lands here. A turn no longer in the queue was already given a
            // slot by Grant, so that slot is handed back instead.
            lock (gate) if (!waiting.Remove(turn)) active--;
            Grant();
            Report(offset, "Cancelled", false, false);
            return;
        }
        ulong sent = offset;
        Changed?.Invoke();
        try
        {
            using var stream = new FileStream(share.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            stream.Position = offset;
            // The Data frame carries only the length; the file bytes follow raw on the link's
            // stream, not as frames.
            await link.SendAsync(WpnWire.Data, writer => writer.Write(length));
            Report(sent, "Uploading", true, false);
            var buffer = new byte[16384];
            var clock = Stopwatch.StartNew();
            long reported = 0;
            for (uint left = length; left > 0;)
            {
                int read = await stream.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, left));
                // Without this, a file that shrank after hashing would keep reading zero bytes and
                // never finish.
                if (read == 0) throw new EndOfStreamException("The shared file became shorter.");
                await link.Stream.WriteAsync(buffer, 0, read, link.Closed);
                left -= (uint)read;
                sent += (ulong)read;
                Interlocked.Add(ref bytesUploaded, read);
                await pace.WaitAsync(ByteLimit, read);
                if (clock.ElapsedMilliseconds - reported > 250) { reported = clock.ElapsedMilliseconds; Report(sent, "Uploading", true, false); }
            }
            Report(sent, "Upload complete", false, true);
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException or OperationCanceledException or UnauthorizedAccessException or System.Net.Sockets.SocketException)
        {
            Report(sent, "Upload stopped", false, false);
        }
        finally
        {
            // Runs however the transfer ends, giving back the slot held since the turn was
            // granted.
            lock (gate) active--;
            Grant();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Hands free slots to queued requests in arrival order, counting each as active before its
    /// waiter resumes.
    /// </summary>
    void Grant()
    {
        lock (gate)
        {
            while (active < slots && waiting.Count > 0)
            {
                active++;
                waiting[0].TrySetResult(true);
                waiting.RemoveAt(0);
            }
        }
    }

}

/// <summary>
/// One limit in bytes per second (0 = none) shared by all the transfers in one direction: each chunk
/// books the time it takes at the limit, after the chunks booked before it, and waits for its turn.
/// </summary>
internal sealed class TransferPace
{
    long free;

    /// <summary>
    /// free is the timestamp when the chunks booked so far are done; taking the later of free and
    /// now keeps idle time from being saved up as a burst. At a limit of 100000 bytes per second a
    /// 16384-byte chunk books 163.84 ms, and with nothing booked before it the wait is truncated to
    /// 163 ms. A limit of 0 or less never waits, and a single wait is capped at 5 seconds.
    /// </summary>
    internal Task WaitAsync(long limit, int bytes)
    {
        if (limit <= 0) return Task.CompletedTask;
        long now = Stopwatch.GetTimestamp(), until;
        lock (this) until = free = Math.Max(free, now) + bytes * Stopwatch.Frequency / limit;
        long due = (until - now) * 1000 / Stopwatch.Frequency;
        return due > 0 ? Task.Delay((int)Math.Min(due, 5000)) : Task.CompletedTask;
    }
}
