/*
 * Tests sharing between WpnSession instances on loopback. A WpnNetworkTests instance supplies the
 * hub and secondaries, and a per-instance temp folder holds shared and downloaded files. Shared
 * writes seeded random bytes, so the same seed and size give identical files. Files wraps paths as
 * SharedFile with their current length. SearchAsync searches under id 7 and collects results until
 * the expected count or about five seconds pass. Download fills any progress reporters a test does
 * not care about with shared no-op instances. Dispose disposes the network, then deletes the
 * folder recursively.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using WinMX.Core;

namespace WinMX.Tests;

/// <summary>Sharing, search, browse, downloads and uploads between instances on loopback.</summary>
public sealed class WpnFilesTests : IDisposable
{
    readonly WpnNetworkTests network = new();
    /// <summary>
    /// The folder is created when the field initializes, under a Guid name so parallel instances do
    /// not collide.
    /// </summary>
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wpn-files-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        network.Dispose();
        Directory.Delete(folder, true);
    }

    string Shared(string name, int size, int seed = 1)
    {
        var bytes = new byte[size];
        // Random with a fixed seed makes content repeatable. TwoSourcesAsync relies on this for
        // publishing one file from two sessions.
        new Random(seed).NextBytes(bytes);
        string path = Path.Combine(folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Length is read at call time, so a file rewritten later keeps the length given here.
    /// </summary>
    static SharedFile[] Files(params string[] paths) => [.. paths.Select(path => new SharedFile(path, new FileInfo(path).Length))];

    /// <summary>
    /// The operating system picks a free loopback port, which is released before being returned for
    /// a session or endpoint to use.
    /// </summary>
    internal static ushort FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    static async Task<List<WpnSearchResult>> SearchAsync(WpnSession session, string text, WpnSearchMode mode = WpnSearchMode.Any, int expected = 1)
    {
        var results = new List<WpnSearchResult>();
        // The list is locked because results may be added while this method reads it.
        session.SearchResult += result => { lock (results) results.Add(result); };
        await session.StartSearchAsync(7, text, mode);
        // Waits up to 50 × 100 ms for the expected number of results.
        for (int wait = 0; wait < 50 && results.Count < expected; wait++) await Task.Delay(100);
        // The extra 200 ms lets surplus results arrive, so a caller's Single can catch an
        // unexpected extra hit.
        await Task.Delay(200);
        await session.StopSearchAsync(7);
        lock (results) return [.. results];
    }

    /// <summary>
    /// These reporters have no handlers and stand in for progress the test ignores.
    /// </summary>
    static readonly Progress<uint> NoBytes = new();
    static readonly Progress<TimeSpan> NoDelay = new();
    static readonly Progress<ushort> NoQueue = new();

    Task Download(WpnSession session, WpnLookup file, string destination, IProgress<uint>? bytes = null, IProgress<ushort>? queue = null, int? queueLimit = null, CancellationToken token = default) =>
        session.DownloadAsync(file, destination, token, bytes ?? NoBytes, NoDelay, 0, queue ?? NoQueue, false, queueLimit);

    [Fact(Timeout = 30000)]
    public async Task PublishedFolderIsSearchedBrowsedAndDownloadedWhole()
    {
        await network.PrimaryAsync("hub");
        var alice = await network.SecondaryAsync("alice", FreePort());
        var bob = await network.SecondaryAsync("bob");
        string song = Shared("Night Song.mp3", 300_000), clip = Shared("night clip.avi", 5000, 2);
        await alice.PublishSharedFilesAsync(Files(song));
        // Appending the song again along with the clip leaves it published once. The published
        // list is song then clip.
        await alice.AppendSharedFilesAsync(Files(song, clip));
        Assert.Equal([song, clip], alice.GetPublishedLocalFiles());

        var hits = await SearchAsync(bob, "night", expected: 2);
        Assert.Equal(2, hits.Count);
        Assert.All(hits, hit => Assert.Equal("1 of 1 available", hit.Status));
        // The search ignores case, and Video mode keeps only the .avi file.
        Assert.Equal(clip, Assert.Single(await SearchAsync(bob, "NIGHT", WpnSearchMode.Video)).File.Text);

        var listing = new List<WpnLookup>();
        var done = new TaskCompletionSource<bool>();
        // Entries arrive as type 7100, and a type 7110 reply ends the wait.
        bob.LookupReply += reply => { listing.Add(reply); if (reply.Type == 7110) done.TrySetResult(true); };
        await bob.RequestLookupAsync(alice.Identity, true);
        // The wait gives up after five seconds without failing. The Single that follows then
        // reports anything missing.
        await Task.WhenAny(done.Task, Task.Delay(5000));
        var entry = Assert.Single(listing, reply => reply.Type == 7100 && reply.Text == song);
        // The browse entry equals the search hit's file record once its Type is set to 7100.
        Assert.Equal(hits.Single(hit => hit.File.Text == song).File with { Type = 7100 }, entry);

        string target = Path.Combine(folder, "got.mp3");
        await Download(bob, entry, target);
        Assert.Equal(File.ReadAllBytes(song), File.ReadAllBytes(target));
        // A completed download leaves no partial file behind.
        Assert.Null(WpnSession.GetPartialDownloadPath(entry, target));
    }

    [Fact(Timeout = 30000)]
    public async Task DownloadResumesFromThePartialFileAndRejectsAHashMismatch()
    {
        var hub = await network.PrimaryAsync("hub");
        var alice = await network.SecondaryAsync("alice", FreePort());
        var bob = await network.SecondaryAsync("bob");
        string song = Shared("resume.mp3", 200_000);
        await alice.PublishSharedFilesAsync(Files(song));
        var file = (await SearchAsync(bob, "resume")).Single().File;
        string target = Path.Combine(folder, "resumed.mp3");
        // A partial file holding the first 120,000 bytes makes GetPartialDownloadBytes report
        // 120,000.
        File.WriteAllBytes(target + ".incomplete", File.ReadAllBytes(song).Take(120_000).ToArray());
        Assert.Equal(120_000u, WpnSession.GetPartialDownloadBytes(file, target));
        uint first = 0;
        // SyncProgress records the first report in order. A first value above 120,000 shows the
        // download resumed rather than restarted.
        await Download(bob, file, target, new SyncProgress<uint>(bytes => { if (first == 0) first = bytes; }));
        Assert.InRange(first, 120_001u, 200_000u);
        Assert.Equal(File.ReadAllBytes(song), File.ReadAllBytes(target));

        // Zeroing the source makes its content disagree with the searched record. The download
        // throws and removes both the target and the .incomplete file.
        File.WriteAllBytes(song, new byte[200_000]);
        string spoiled = Path.Combine(folder, "spoiled.mp3");
        await Assert.ThrowsAsync<InvalidDataException>(() => Download(bob, file, spoiled));
        Assert.False(File.Exists(spoiled) || File.Exists(spoiled + ".incomplete"));
    }

    [Fact(Timeout = 30000)]
    public async Task CancellingADownloadWhileItReceivesEndsItAsCancelled()
    {
        await network.PrimaryAsync("hub");
        var alice = await network.SecondaryAsync("alice", FreePort());
        var bob = await network.SecondaryAsync("bob");
        await alice.PublishSharedFilesAsync(Files(Shared("cancel.mp3", 400_000)));
        // An upload limit of 100,000 stretches the 400,000-byte file to about four seconds, so the
        // cancel lands mid-transfer.
        alice.SetTransferLimits(0, 100_000);
        var file = (await SearchAsync(bob, "cancel")).Single().File;
        using var stop = new CancellationTokenSource();
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inside the progress
        // callback.
        var receiving = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var download = Download(bob, file, Path.Combine(folder, "cancelled.mp3"), new SyncProgress<uint>(_ => receiving.TrySetResult(true)), token: stop.Token);
        await receiving.Task;
        await Task.Delay(100);
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => download);
    }

    [Fact(Timeout = 30000)]
    public async Task UploadSlotsQueueAndRestrictionRefuses()
    {
        await network.PrimaryAsync("hub", slots: 3);
        var statuses = new List<WpnUploadStatus>();
        var alice = await network.SecondaryAsync("alice", FreePort(), 1, status => { lock (statuses) statuses.Add(status); });
        var bob = await network.SecondaryAsync("bob");
        var carol = await network.SecondaryAsync("carol");
        string big = Shared("slow.mp3", 400_000);
        await alice.PublishSharedFilesAsync(Files(big));
        // The 400,000-byte file at this upload limit keeps Bob's download running for about a
        // second while Carol asks.
        alice.SetTransferLimits(0, 400_000);
        var file = (await SearchAsync(bob, "slow")).Single().File;
        var running = Download(bob, file, Path.Combine(folder, "one.mp3"));
        await Task.Delay(300);
        Assert.Equal(1, alice.ActiveUploadCount);
        ushort place = 0;
        // With queueLimit 0, Carol gives up once queued at place 1. The error counts as a retry
        // limit, not a source rejection.
        var queued = await Assert.ThrowsAsync<IOException>(() => Download(carol, file, Path.Combine(folder, "two.mp3"), queue: new SyncProgress<ushort>(p => place = p), queueLimit: 0));
        Assert.Equal(1, place);
        Assert.True(WpnSession.IsDownloadRetryLimit(queued) && !WpnSession.IsDownloadSourceRejected(queued));
        // Without a limit, Carol waits in the queue and finishes after Bob's download.
        var waited = Download(carol, file, Path.Combine(folder, "three.mp3"));
        await running;
        await waited;
        // Upload status callbacks can come after the downloads return, so this polls for up to two
        // seconds.
        for (int wait = 0; wait < 20 && statuses.Count(status => status.Complete) < 2; wait++) await Task.Delay(100);
        lock (statuses) Assert.Equal(2, statuses.Count(status => status.Complete));

        // An empty list refuses every downloader, and Bob's error counts as a source rejection.
        alice.RestrictUploadsTo([]);
        var refused = await Assert.ThrowsAsync<IOException>(() => Download(bob, file, Path.Combine(folder, "private.mp3")));
        Assert.True(WpnSession.IsDownloadSourceRejected(refused));
    }

    [Fact(Timeout = 30000)]
    public async Task PublicRelayCarriesAFirewalledUpload_AndThePrimaryServesItsLibrary()
    {
        var hub = await network.PrimaryAsync("hub", slots: 3);
        // Alice gets port 0 instead of a free port. Bob's direct download then fails without
        // counting as a rejection, until the hub enables its relay.
        var alice = await network.SecondaryAsync("alice", 0);
        var bob = await network.SecondaryAsync("bob");
        string song = Shared("relay.mp3", 100_000);
        await alice.PublishSharedFilesAsync(Files(song));
        var file = (await SearchAsync(bob, "relay")).Single().File;
        var unreachable = await Assert.ThrowsAsync<IOException>(() => Download(bob, file, Path.Combine(folder, "none.mp3")));
        Assert.False(WpnSession.IsDownloadSourceRejected(unreachable));
        hub.EnablePublicTransferRelay(FreePort());
        string relayed = Path.Combine(folder, "relayed.mp3");
        await Download(bob, file, relayed);
        Assert.Equal(File.ReadAllBytes(song), File.ReadAllBytes(relayed));

        string hosted = Shared("hosted.mp3", 50_000, 3);
        var identity = hub.CreateIdentity(ChatUsername.ForLogin("hub"));
        // The hub publishes one file under its own identity, and the call returns (1, 0).
        Assert.Equal((1, 0), await hub.PublishHostLibraryAsync(Files(hosted), identity, ConnectionType.T1, 1, 0, _ => { }, _ => { }));
        using var local = await hub.OpenLocalSecondaryAsync(ConnectionType.T1, default);
        // A local secondary on the hub finds the hosted file under that identity.
        var hostedFile = (await SearchAsync(local, "hosted")).Single().File;
        Assert.Equal(identity, hostedFile.Recipient);
        await Download(bob, hostedFile, Path.Combine(folder, "from-hub.mp3"));
        Assert.Equal(File.ReadAllBytes(hosted), File.ReadAllBytes(Path.Combine(folder, "from-hub.mp3")));
        // The sharing connection asks for the hub user's own login and is given another; private
        // messages to the hub user still reach the Primary.
        hub.UpdateLocalIdentity(identity);
        using var sharing = await hub.OpenSharingSecondaryAsync("127.0.0.1", network.CacheTcpPort, "hub", ConnectionType.T1, default);
        Assert.Equal([hosted], sharing.GetPublishedLocalFiles());
        Assert.NotEqual(identity.Name, sharing.Identity.Name);
        var received = new TaskCompletionSource<WpnPrivateMessage>();
        hub.PrivateMessage += message => received.TrySetResult(message);
        Assert.True(await bob.SendPrivateAsync(identity, "hi hub"));
        Assert.Equal("hi hub", (await received.Task).Text);
        var listed = new TaskCompletionSource<WpnLookup>();
        bob.LookupReply += reply => { if (reply.Type is 7100 && reply.Recipient == identity) listed.TrySetResult(reply); };
        await bob.RequestLookupAsync(identity, true);
        Assert.Equal(hosted, (await listed.Task).Text);
        // Two hits come back, one from the hub library and one from the sharing connection. The
        // one from the sharing connection is downloaded.
        var shared = (await SearchAsync(bob, "hosted", expected: 2)).Single(hit => hit.File.Recipient == sharing.Identity).File;
        await Download(bob, shared, Path.Combine(folder, "from-sharing.mp3"));
        Assert.Equal(File.ReadAllBytes(hosted), File.ReadAllBytes(Path.Combine(folder, "from-sharing.mp3")));
        // Restricting the host library to an empty list leaves the hub publishing no files.
        hub.RestrictHostLibrary([]);
        Assert.Equal(0u, hub.PublishedFileCount);
    }

    /// <summary>Alice and Carol share one song; Bob finds both sources of it, Alice's first.</summary>
    async Task<(WpnSession Alice, WpnSession Carol, WpnSession Bob, string Song, WpnLookup[] Sources)> TwoSourcesAsync(string name)
    {
        await network.PrimaryAsync("hub", slots: 3);
        var alice = await network.SecondaryAsync("alice", FreePort());
        var carol = await network.SecondaryAsync("carol", FreePort());
        var bob = await network.SecondaryAsync("bob");
        string song = Shared(name + ".mp3", 600_000);
        await alice.PublishSharedFilesAsync(Files(song));
        await carol.PublishSharedFilesAsync(Files(song));
        // Sorting on "not Alice" puts Alice's source first, because false sorts before true.
        var sources = (await SearchAsync(bob, name, expected: 2)).Select(hit => hit.File).OrderBy(file => file.Recipient != alice.Identity).ToArray();
        return (alice, carol, bob, song, sources);
    }

    [Fact(Timeout = 30000)]
    public async Task TwoSourcesShareOneDownload()
    {
        var (_, _, bob, song, sources) = await TwoSourcesAsync("pair");
        Assert.Equal(2, sources.Length);
        // Both hits count as one download. Given a list that already holds the first source, the
        // alternate search finds one other.
        Assert.True(WpnSession.SameDownload(sources[0], sources[1]));
        Assert.Single(await bob.FindAlternateDownloadSourcesAsync(sources[0], [sources[0]], default));
        string target = Path.Combine(folder, "paired.mp3");
        // The download limit holds for both halves together: 600 KB at 400 KB/s take 1.5 s, not 0.75.
        bob.SetTransferLimits(400_000, 0);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // A non-null Second shows both sources carried part of the file. The 1,400 ms check allows
        // margin under the expected 1.5 s.
        var pair = await bob.TryDownloadDirectPairAsync(sources, target, default, NoBytes, true);
        Assert.True(clock.ElapsedMilliseconds >= 1400, $"{clock.ElapsedMilliseconds} ms");
        Assert.NotNull(pair?.Second);
        Assert.Equal(File.ReadAllBytes(song), File.ReadAllBytes(target));
    }

    [Fact(Timeout = 30000)]
    public async Task APairedHalfThatFailsStopsItsTwin_AndAStaleUpperHalfIsRemovedOnResume()
    {
        var (alice, carol, bob, song, sources) = await TwoSourcesAsync("twin");
        // Carol refuses every downloader and Alice is slowed, so the paired download fails and
        // returns null. Alice's partial is at most 200,000 bytes.
        carol.RestrictUploadsTo([]);
        alice.SetTransferLimits(0, 200_000);
        string target = Path.Combine(folder, "halves.mp3");
        Assert.Null(await bob.TryDownloadDirectPairAsync(sources, target, default, NoBytes, true));
        Assert.InRange(WpnSession.GetPartialDownloadBytes(sources[0], target), 0u, 200_000u);
        // A one-byte .incomplete.2 file stands for a stale upper half. A single-source resume
        // deletes it and still produces the whole song.
        File.WriteAllBytes(target + ".incomplete.2", [1]);
        await Download(bob, sources[0], target);
        Assert.False(File.Exists(target + ".incomplete.2"));
        Assert.Equal(File.ReadAllBytes(song), File.ReadAllBytes(target));
    }

    /// <summary>Reports on the calling thread, so the test sees every value in order.</summary>
    sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// Report calls the action inline, unlike Progress&lt;T&gt;, which posts each value through
        /// a captured context.
        /// </summary>
        public void Report(T value) => report(value);
    }
}
