/*
 * Runs this client as a WPN Primary. Construction binds the TCP listener and the UDP socket.
 * ConnectAsync then starts the datagram reader and registers with the peer cache, which gives the
 * observed public address and other Primaries; only after that does it start accepting
 * connections, linking peers and re-registering every 30 seconds. Each accepted connection is
 * sorted by its first frame into a Secondary session, a peer link, a directory answer or a
 * download request. Peers are keyed by listening endpoint and Secondaries by login name, and
 * replies find their waiting handler by Guid in the pending maps. Cancelling life shuts down
 * everything; cancelling upstream drops only the cache and the peers.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WinMX.Core;

/// <summary>
/// This client as a WPN Primary: registers with the peer cache over UDP, links to the other
/// Primaries it names, accepts Secondaries on its TCP port up to the slot limit, and relays their
/// searches, lookups and private messages. It also serves its own host library.
/// </summary>
public sealed partial class WpnPrimaryConnection : IDisposable
{
    /// <summary>
    /// Caps the open peer links that LinkPeersAsync builds. Peers that connect in with PeerHello
    /// are taken without this check.
    /// </summary>
    const int MaxPeerLinks = 6;
    readonly TcpListener listener;
    readonly UdpClient udp;
    readonly IPEndPoint cache;
    readonly string cacheHost;
    readonly int cacheTcpPort;
    readonly Action<string> log, trace;
    /// <summary>
    /// Captured when the object is built, so Raise posts events to that context when there is one.
    /// </summary>
    readonly SynchronizationContext? context = SynchronizationContext.Current;
    /// <summary>
    /// Dispose cancels life, which ends everything. StopAfterUpstreamLoss cancels only upstream,
    /// which stops registration and peer linking while the listener and the Secondaries stay up.
    /// </summary>
    readonly CancellationTokenSource life = new();
    readonly CancellationTokenSource upstream = new();
    /// <summary>
    /// Dispose completes it, End faults it and ListenAsync's token cancels it. Continuations run
    /// asynchronously so awaiting code never runs inside Dispose or End.
    /// </summary>
    readonly TaskCompletionSource<bool> ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly long started = Stopwatch.GetTimestamp();
    /// <summary>
    /// A random secret for this instance. A Secondary that presents it from a loopback address is
    /// local: it is exempt from the slot limit and kept out of search matches, user lookups and the
    /// incoming count.
    /// </summary>
    readonly string localKey = Guid.NewGuid().ToString("N");
    readonly ConcurrentDictionary<IPEndPoint, WpnLink> peers = new();
    /// <summary>
    /// Keyed by login name ignoring case. RunSecondaryAsync keeps each name held by one entry, so a
    /// routed frame finds exactly one Secondary.
    /// </summary>
    readonly ConcurrentDictionary<string, Attached> secondaries = new(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<Guid, Action<WpnLookup, string>> searches = new();
    /// <summary>
    /// Every search id this Primary has handled. A flooded search that arrives again through
    /// another peer is neither answered nor forwarded twice.
    /// </summary>
    readonly ConcurrentDictionary<Guid, byte> seenSearches = new();
    /// <summary>
    /// Stopwatch timestamps of handled searches, pruned when SearchesPerMinute is read.
    /// </summary>
    readonly ConcurrentQueue<long> searchTimes = new();
    readonly ConcurrentDictionary<Guid, Action<WpnChannel?>> channelQueries = new();
    readonly ConcurrentDictionary<Guid, Action<WpnRecipient?>> userQueries = new();
    readonly ConcurrentDictionary<Guid, TaskCompletionSource<string>> privateSends = new();
    readonly ConcurrentDictionary<Guid, TaskCompletionSource<WpnLink>> relays = new();
    readonly WpnUploads library = new(null, 1);
    /// <summary>
    /// Only ever replaced as a whole set, so the accept loop reads either the old list or the new
    /// one.
    /// </summary>
    volatile HashSet<IPAddress> blocked = [];
    volatile WpnIgnoredUsers? ignored;
    WpnRecipient? identity;
    ConnectionType speed;
    int secondarySlots;
    int localSessions;
    long bytesDownloaded;
    TcpListener? relay;

    /// <summary>
    /// What the Primary keeps for one attached Secondary. Files is swapped as a whole array on each
    /// Publish. Free and Slots start at 1 of 1 and are updated by UploadState frames. Searches maps
    /// each network search Guid to the Secondary's own search number, so hits and StopSearch can be
    /// matched.
    /// </summary>
    sealed class Attached(WpnLink link, WpnRecipient recipient, ushort uploadPort, bool local)
    {
        internal WpnLink Link { get; } = link;
        internal WpnRecipient Recipient { get; set; } = recipient;
        internal ushort UploadPort { get; } = uploadPort;
        internal bool Local { get; } = local;
        internal volatile WpnShare[] Files = [];
        internal int Free = 1, Slots = 1;
        internal readonly ConcurrentDictionary<Guid, uint> Searches = new();
    }

    /// <summary>
    /// Binds both sockets or neither. If the listener fails, udp is still null and the message
    /// names the TCP port. If the UDP bind fails, the listener is stopped and the message names the
    /// UDP port.
    /// </summary>
    WpnPrimaryConnection(string cacheHost, IPEndPoint cache, int cacheTcpPort, ushort tcpPort, ushort udpPort, Action<string> log, Action<string> trace, int slots)
    {
        this.cacheHost = cacheHost;
        this.cache = cache;
        this.cacheTcpPort = cacheTcpPort;
        this.log = log;
        this.trace = trace;
        secondarySlots = slots;
        listener = WpnWire.Listener(tcpPort);
        try
        {
            listener.Start();
            udp = new UdpClient(AddressFamily.InterNetwork) { ExclusiveAddressUse = true };
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, udpPort));
        }
        catch (SocketException error)
        {
            listener.Stop();
            udp?.Close();
            throw new IOException($"Incoming port {(udp is null ? "TCP " + tcpPort : "UDP " + udpPort)} is unavailable: {error.Message}", error);
        }
        // Read back from the bound sockets, so a requested port of 0 reports the port the system
        // chose.
        IncomingTcpPort = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
        IncomingUdpPort = (ushort)((IPEndPoint)udp.Client.LocalEndPoint).Port;
    }

    public static async Task<WpnPrimaryConnection> ConnectAsync(string cacheHost, ushort incomingTcpPort, ushort incomingUdpPort,
        Action<string> log, CancellationToken token, int cachePrimaryUdpPort, Action<string> trace, int cacheSecondaryTcpPort, int incomingSecondarySlots)
    {
        var cache = new IPEndPoint(await PeerCacheClient.ResolveAsync(cacheHost), cachePrimaryUdpPort);
        var connection = new WpnPrimaryConnection(cacheHost, cache, cacheSecondaryTcpPort, incomingTcpPort, incomingUdpPort, log, trace, incomingSecondarySlots);
        try
        {
            // Started before registering, because this loop is what reads datagrams from the cache
            // and hands them to PeerCacheClient.Deliver.
            _ = Task.Run(connection.ReceiveDatagramsAsync);
            var (observed, primaries) = await PeerCacheClient.RegisterAsync(connection.udp, cache, connection.IncomingTcpPort, connection.IncomingUdpPort, token);
            connection.ObservedAddress = observed;
            // The bound address when the socket is tied to one; otherwise, the address of the
            // interface that routes towards the cache.
            connection.LocalAddress = ((IPEndPoint)connection.udp.Client.LocalEndPoint).Address is var bound && !bound.Equals(IPAddress.Any) ? bound : LocalAddressTowards(cache.Address);
            log($"Peer cache registered this Primary at {observed}:{connection.IncomingTcpPort}; {primaries.Count} other Primaries known.");
            // Started only after ObservedAddress is set, since self-detection and the identities
            // given to Secondaries depend on it.
            _ = Task.Run(() => connection.AcceptAsync(connection.listener, connection.DispatchAsync));
            _ = Task.Run(() => connection.LinkPeersAsync(primaries));
            _ = Task.Run(connection.RegisterPeriodicallyAsync);
            return connection;
        }
        catch
        {
            // Dispose also ends the datagram loop and sends the cache an UNREGISTER for this port.
            connection.Dispose();
            throw;
        }
    }

    static IPAddress? LocalAddressTowards(IPAddress remote)
    {
        // Connecting a UDP socket sends nothing. It only makes the system pick a route, whose
        // local address is then read.
        using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        probe.Connect(remote, 9);
        return ((IPEndPoint)probe.LocalEndPoint).Address;
    }

    /// <summary>
    /// IPAddress.Any until the cache reports the address. RefreshListing lists no room while it is
    /// Any.
    /// </summary>
    public IPAddress ObservedAddress { get; private set; } = IPAddress.Any;
    public IPAddress? LocalAddress { get; private set; }
    public ushort IncomingTcpPort { get; }
    public ushort IncomingUdpPort { get; }
    public ushort PublicRelayPort { get; private set; }
    /// <summary>When a connection or datagram from a public Internet address last arrived; null: none this session.</summary>
    public DateTimeOffset? LastPublicTcpTraffic { get; private set; }
    public DateTimeOffset? LastPublicUdpTraffic { get; private set; }
    public bool IsClosed => life.IsCancellationRequested || ended.Task.IsCompleted;
    public TimeSpan ConnectedFor => Stopwatch.GetElapsedTime(started);
    public int PrimaryPeerCount => peers.Values.Count(link => !link.IsClosed);
    public int IncomingSecondaryCount => secondaries.Values.Count(entry => !entry.Local);
    public int SearchesPerMinute
    {
        get
        {
            // A timestamp one minute back, since Frequency ticks make one second. Older entries
            // are dropped from the front, so the count covers searches in the minute before the
            // read.
            long horizon = Stopwatch.GetTimestamp() - Stopwatch.Frequency * 60;
            while (searchTimes.TryPeek(out var time) && time < horizon) searchTimes.TryDequeue(out _);
            return searchTimes.Count;
        }
    }
    public uint PublishedFileCount => (uint)library.Files.Count;
    public int ActiveUploadCount => library.ActiveCount;
    public long BytesUploaded => library.BytesUploaded;
    public long BytesDownloaded => Interlocked.Read(ref bytesDownloaded);

    /// <summary>The room this Primary lists in the directory; set by SetListedRoom.</summary>
    internal WpnChannel? ListedChannel { get; set; }

    public event Action? IncomingConnectionsLimited;
    public event Action? ListingReplySent;
    public event Action<WpnPrivateMessage>? PrivateMessage;

    void Raise(Action action)
    {
        // Without a captured context, the handler runs on the calling thread, typically a socket
        // task.
        if (context is null) action();
        else context.Post(_ => action(), null);
    }

    public WpnRecipient CreateIdentity(string loginName) => new(loginName, WpnWire.Pack(ObservedAddress), IncomingTcpPort);

    public void UpdateLocalIdentity(WpnRecipient identity, ConnectionType? speed = null)
    {
        this.identity = identity;
        if (speed is { } value) this.speed = value;
    }

    public void SetIgnoredUsers(WpnIgnoredUsers users) => ignored = users;

    public void SetBlockedAddresses(IEnumerable<IPAddress> addresses)
    {
        blocked = [.. addresses];
        // Attached Secondaries from a newly blocked address are cut off at once, and
        // RunSecondaryAsync's finally removes them when its read ends. Peer links are left alone,
        // and later connections from these addresses are refused in AcceptAsync.
        foreach (var entry in secondaries.Values.Where(entry => blocked.Contains(entry.Link.Remote.Address))) entry.Link.Dispose();
    }

    public void SetUploadSlots(int slots) => library.SetSlots(slots);

    /// <summary>Bytes per second for the uploads from the hosted library and its sharing session together; 0 is no limit.</summary>
    public void SetUploadByteLimit(long limit) => library.ByteLimit = limit;

    public async Task ListenAsync(WpnRecipient identity, CancellationToken token)
    {
        // The identity given here applies only when none is set yet. The call then waits until the
        // connection ends, fails or the token is cancelled.
        this.identity ??= identity;
        using (token.Register(() => ended.TrySetCanceled()))
            await ended.Task;
    }

    /// <summary>Drops the peer cache and the other Primaries but keeps the listener for the hosted room.</summary>
    public void StopAfterUpstreamLoss()
    {
        // Cancelling upstream ends the registration loop. It also makes PeerAsync refuse new links
        // and DispatchAsync drop incoming PeerHello connections.
        upstream.Cancel();
        foreach (var link in peers.Values) link.Dispose();
        peers.Clear();
    }

    public void Dispose()
    {
        // Runs once, because the life flag is checked and set first.
        if (life.IsCancellationRequested) return;
        life.Cancel();
        upstream.Cancel();
        try
        {
            // Sent before the UDP socket closes. A send failure is ignored and the shutdown goes
            // on.
            var bye = Encoding.ASCII.GetBytes($"UNREGISTER {IncomingTcpPort}\n");
            udp.Send(bye, bye.Length, cache);
        }
        catch (Exception error) when (error is SocketException or ObjectDisposedException) { }
        listener.Stop();
        relay?.Stop();
        udp.Close();
        foreach (var link in peers.Values) link.Dispose();
        foreach (var entry in secondaries.Values) entry.Link.Dispose();
        ended.TrySetResult(true);
    }

    void End(Exception error)
    {
        // A failure after Dispose is not reported. Otherwise it is logged and faults ended, which
        // ListenAsync then throws; End itself closes no socket.
        if (life.IsCancellationRequested) return;
        log("Primary: " + error.Message);
        ended.TrySetException(error);
    }

    async Task ReceiveDatagramsAsync()
    {
        while (!life.IsCancellationRequested)
        {
            UdpReceiveResult datagram;
            // ObjectDisposedException means Dispose closed the socket. Other socket errors skip
            // one datagram and reading continues.
            try { datagram = await udp.ReceiveAsync(); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            if (LanRooms.IsPublicAddress(datagram.RemoteEndPoint.Address)) LastPublicUdpTraffic = DateTimeOffset.Now;
            var text = Encoding.ASCII.GetString(datagram.Buffer);
            // PING is answered for any sender. Other text is passed on only when it comes from the
            // cache endpoint, and everything else is dropped.
            if (text.StartsWith("PING", StringComparison.Ordinal))
            {
                var pong = Encoding.ASCII.GetBytes("PONG\n");
                try { await udp.SendAsync(pong, pong.Length, datagram.RemoteEndPoint); }
                catch (Exception error) when (error is SocketException or ObjectDisposedException) { }
            }
            else if (datagram.RemoteEndPoint.Equals(cache)) PeerCacheClient.Deliver(udp, text);
        }
    }

    async Task RegisterPeriodicallyAsync()
    {
        // Counts failures in a row. A success resets the count, so only three failed rounds in
        // succession end the Primary.
        int failures = 0;
        while (!upstream.IsCancellationRequested)
        {
            try
            {
                // The wait comes first because ConnectAsync has just registered.
                await Task.Delay(TimeSpan.FromSeconds(30), upstream.Token);
                var (observed, primaries) = await PeerCacheClient.RegisterAsync(udp, cache, IncomingTcpPort, IncomingUdpPort, upstream.Token);
                ObservedAddress = observed;
                failures = 0;
                // Each answer may name new Primaries, so linking is retried every round.
                await LinkPeersAsync(primaries);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception error) when (error is TimeoutException or SocketException or IOException or ObjectDisposedException)
            {
                trace("Primary: peer cache registration failed: " + error.Message);
                if (++failures >= 3) { End(new IOException("The peer cache stopped answering.", error)); return; }
            }
        }
    }

    async Task LinkPeersAsync(IEnumerable<IPEndPoint> primaries)
    {
        foreach (var endpoint in primaries)
        {
            // The cap is checked again before each peer, since links opened in this loop or by
            // incoming peers raise the count.
            if (PrimaryPeerCount >= MaxPeerLinks || upstream.IsCancellationRequested) return;
            // Skips this Primary's own endpoint and peers that are already open; a closed entry is
            // connected again.
            if (IsSelf(endpoint) || peers.TryGetValue(endpoint, out var known) && !known.IsClosed) continue;
            try { await PeerAsync(endpoint); }
            catch (Exception error) when (error is IOException or SocketException or TimeoutException or OperationCanceledException)
            {
                trace($"Primary: could not link to {endpoint}: {error.Message}");
            }
        }
    }

    /// <summary>
    /// Matches only on the Primary's TCP port, at the observed public address, a loopback address
    /// or the local interface address.
    /// </summary>
    bool IsSelf(IPEndPoint endpoint) => endpoint.Port == IncomingTcpPort &&
        (endpoint.Address.Equals(ObservedAddress) || IPAddress.IsLoopback(endpoint.Address) || endpoint.Address.Equals(LocalAddress));

    /// <summary>
    /// A recipient with no known port counts as being on this Primary, so RouteAsync looks for it
    /// among the local users.
    /// </summary>
    bool IsSelf(WpnRecipient recipient) => recipient.PrimaryPort == 0 || IsSelf(WpnWire.PrimaryOf(recipient));

    /// <summary>The link to another Primary, opened when there is none.</summary>
    async Task<WpnLink> PeerAsync(IPEndPoint endpoint)
    {
        // An open link is reused, and a closed entry is replaced by a new connection.
        if (peers.TryGetValue(endpoint, out var link) && !link.IsClosed) return link;
        if (upstream.IsCancellationRequested) throw new IOException("This Primary has no upstream connection.");
        link = await WpnLink.ConnectAsync(endpoint, life.Token, 5000);
        // The hello carries this Primary's listening port. The other side uses it to key this link
        // by the endpoint the cache publishes.
        await link.SendAsync(WpnWire.PeerHello, writer => writer.Write(IncomingTcpPort));
        peers[endpoint] = link;
        // The read loop runs on its own task, so the caller can use the link at once.
        _ = Task.Run(() => RunPeerAsync(link, endpoint));
        trace($"Primary: linked to Primary {endpoint}.");
        return link;
    }

    /// <summary>
    /// A frame for this Primary itself is parsed and handled as if a peer had sent it, with no link
    /// to reply on.
    /// </summary>
    Task SendToPrimaryAsync(IPEndPoint endpoint, byte[] frame) =>
        IsSelf(endpoint) ? HandlePeerFrameAsync(null, WpnWire.Parse(frame)) : SendFrameToPeerAsync(endpoint, frame);

    async Task SendFrameToPeerAsync(IPEndPoint endpoint, byte[] frame) => await (await PeerAsync(endpoint)).SendFrameAsync(frame);

    async Task RunPeerAsync(WpnLink link, IPEndPoint endpoint)
    {
        try
        {
            while (!link.IsClosed) await HandlePeerFrameAsync(link, await link.ReceiveAsync(life.Token));
        }
        catch (Exception error) when (error is IOException or InvalidDataException or OperationCanceledException or EndOfStreamException) { }
        finally
        {
            link.Dispose();
            // Removes the entry only while it still maps to this link, so a newer link opened for
            // the same endpoint survives.
            RemoveIf(peers, endpoint, link);
        }
    }

    async Task HandlePeerFrameAsync(WpnLink? link, (ushort Type, BinaryReader Body) frame)
    {
        // A null link means the frame came from this Primary. The Channels and UserQuery cases
        // need a link to answer on, so they are skipped then.
        var body = frame.Body;
        switch (frame.Type)
        {
            case WpnWire.Routed:
                await RouteAsync(body);
                break;
            case WpnWire.Search:
                {
                    var id = new Guid(body.ReadBytes(16));
                    var origin = new IPEndPoint(WpnWire.Unpack(body.ReadUInt32()), body.ReadUInt16());
                    string text = body.ReadString();
                    var mode = (WpnSearchMode)body.ReadInt32();
                    // The hops left, as written by the forwarding Primary; RunSearchAsync forwards
                    // with one less.
                    int hops = body.ReadByte();
                    await RunSearchAsync(id, origin, text, mode, hops, null);
                    break;
                }
            case WpnWire.SearchHit:
                {
                    var id = new Guid(body.ReadBytes(16));
                    var file = body.ReadLookup();
                    string status = body.ReadString();
                    // A hit for a search that has ended finds no handler and is dropped.
                    if (searches.TryGetValue(id, out var handler)) handler(file, status);
                    break;
                }
            case WpnWire.Channels when link is not null:
                {
                    var id = new Guid(body.ReadBytes(16));
                    if (ListedChannel is { } listed)
                    {
                        await link.TrySendAsync(WpnWire.Channel, writer => { writer.Write(id.ToByteArray()); writer.Write(listed); });
                        Raise(() => ListingReplySent?.Invoke());
                    }
                    // The end marker is sent even when no room is listed, because the asker counts
                    // one end per peer to know it is done.
                    await link.TrySendAsync(WpnWire.ChannelsEnd, writer => writer.Write(id.ToByteArray()));
                    break;
                }
            case WpnWire.Channel or WpnWire.ChannelsEnd:
                {
                    var id = new Guid(body.ReadBytes(16));
                    // ChannelsEnd reaches the handler as null, which FetchChannelsAsync counts as
                    // one peer finished.
                    var channel = frame.Type == WpnWire.Channel ? body.ReadChannel() : null;
                    if (channelQueries.TryGetValue(id, out var handler)) handler(channel);
                    break;
                }
            case WpnWire.UserQuery when link is not null:
                {
                    var id = new Guid(body.ReadBytes(16));
                    // Peers answer from their own users only, so a user query travels one hop.
                    var found = FindLocalUser(body.ReadString());
                    await link.TrySendAsync(WpnWire.UserAnswer, writer =>
                    {
                        writer.Write(id.ToByteArray());
                        writer.Write(found is not null);
                        if (found is not null) writer.Write(found);
                    });
                    break;
                }
            case WpnWire.UserAnswer:
                {
                    var id = new Guid(body.ReadBytes(16));
                    var found = body.ReadBoolean() ? body.ReadRecipient() : null;
                    if (userQueries.TryGetValue(id, out var handler)) handler(found);
                    break;
                }
        }
    }

    async Task AcceptAsync(TcpListener socket, Func<WpnLink, Task> dispatch)
    {
        // Serves both the main listener and the relay listener. Public-traffic tracking and the
        // room handoff apply only to the main one; blocked addresses are refused on both.
        while (!life.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await socket.AcceptTcpClientAsync(); }
            catch (Exception error) when (error is ObjectDisposedException or SocketException or InvalidOperationException)
            {
                if (life.IsCancellationRequested) return;
                continue;
            }
            if (socket == listener && LanRooms.IsPublicAddress(((IPEndPoint)client.Client.RemoteEndPoint).Address)) LastPublicTcpTraffic = DateTimeOffset.Now;
            if (blocked.Contains(((IPEndPoint)client.Client.RemoteEndPoint).Address))
            {
                trace("Primary: refused a connection from a blocked address.");
                client.Close();
                continue;
            }
            // Each connection is handled on its own task, so a slow opening does not hold up
            // accepting. The link is disposed when dispatch returns or fails.
            _ = Task.Run(async () =>
            {
                // The first bytes are only peeked, so a room that takes the socket reads the
                // handshake itself. That socket is then never wrapped in a link or disposed here.
                if (socket == listener && ServeRoomConnection is { } room && room(await PeekAsync(client.Client), client.Client)) return;
                var link = new WpnLink(client);
                try { await dispatch(link); }
                catch (Exception error) when (error is IOException or InvalidDataException or OperationCanceledException or ObjectDisposedException or SocketException or TimeoutException) { }
                finally { link.Dispose(); }
            });
        }
    }

    /// <summary>
    /// Set by SetHostedRoom: given the first bytes of a connection to the Primary's TCP port (still
    /// unread on the socket), takes the socket over when it opens a chat-room session and says so.
    /// </summary>
    internal Func<byte[], Socket, bool>? ServeRoomConnection { get; set; }

    /// <summary>Up to 16 bytes the peer sent first, left unread; waits at most a second for them.</summary>
    static async Task<byte[]> PeekAsync(Socket socket)
    {
        // Polls every 20 ms, up to 50 times (about one second), until 16 bytes are waiting. A peer
        // that sends 6 bytes and waits yields a 6-byte array after about a second; one that sends
        // nothing yields an empty array.
        for (int wait = 0; wait < 50 && socket.Available < 16; wait++) await Task.Delay(20);
        var first = new byte[Math.Min(16, socket.Available)];
        if (first.Length > 0) socket.Receive(first, SocketFlags.Peek);
        return first;
    }

    async Task DispatchAsync(WpnLink link)
    {
        using var opening = CancellationTokenSource.CreateLinkedTokenSource(life.Token);
        // The opening frame must arrive within 15 seconds. A frame of any other listed type ends
        // the connection without an answer.
        opening.CancelAfter(TimeSpan.FromSeconds(15));
        var (type, body) = await link.ReceiveAsync(opening.Token);
        switch (type)
        {
            case WpnWire.Ping:
                await link.SendAsync(WpnWire.Pong);
                break;
            case WpnWire.SecondaryLogin:
                await RunSecondaryAsync(link, body);
                break;
            case WpnWire.PeerHello:
                {
                    // The peer is keyed by its address and its advertised listening port, not the
                    // connection's source port, so the key matches the endpoints the cache hands
                    // out.
                    var endpoint = new IPEndPoint(link.Remote.Address, body.ReadUInt16());
                    if (upstream.IsCancellationRequested) return;
                    peers[endpoint] = link;
                    await RunPeerAsync(link, endpoint);
                    break;
                }
            case WpnWire.DirectoryQuery:
                {
                    // The reply uses Guid.Empty in the id field, which WpnChannelBrowser skips
                    // when reading.
                    foreach (var channel in await FetchChannelsAsync(life.Token, null))
                        await link.SendAsync(WpnWire.Channel, writer => { writer.Write(Guid.Empty.ToByteArray()); writer.Write(channel); });
                    await link.SendAsync(WpnWire.ChannelsEnd, writer => writer.Write(Guid.Empty.ToByteArray()));
                    // ListingReplySent is raised only when this Primary's own room was part of the
                    // answer.
                    if (ListedChannel is not null) Raise(() => ListingReplySent?.Invoke());
                    break;
                }
            case WpnWire.Get:
                await AnswerGetAsync(link, body);
                break;
        }
    }

    /// <summary>A download request: served from the host library, or sent on to the Secondary that owns the file.</summary>
    async Task AnswerGetAsync(WpnLink link, BinaryReader body)
    {
        string owner = body.ReadString();
        // Rewound after reading the owner, so library.ServeAsync reads the whole request, owner
        // included.
        body.BaseStream.Position = 0;
        // A request for an unknown owner, or for a Secondary whose upload port is this Primary's
        // own TCP port, is served from the host library.
        if (!secondaries.TryGetValue(owner, out var entry) || entry.UploadPort == IncomingTcpPort)
        {
            await library.ServeAsync(link, body);
            return;
        }
        // Otherwise the downloader is redirected. It goes to the Secondary's own address and
        // upload port when there is one, or else to this Primary's public relay at the address the
        // downloader reached, with the last flag true. With neither, the request is refused.
        if (entry.UploadPort != 0)
            await link.SendAsync(WpnWire.Redirect, writer => { writer.Write(WpnWire.Pack(entry.Link.Remote.Address)); writer.Write(entry.UploadPort); writer.Write(false); });
        else if (PublicRelayPort != 0)
            await link.SendAsync(WpnWire.Redirect, writer => { writer.Write(WpnWire.Pack(link.Local.Address)); writer.Write(PublicRelayPort); writer.Write(true); });
        else
            await link.SendAsync(WpnWire.Refused, writer => { writer.Write("The user cannot accept transfer connections."); writer.Write(false); });
    }

    async Task RunSecondaryAsync(WpnLink link, BinaryReader login)
    {
        string name = login.ReadString();
        var secondarySpeed = login.ReadInt32();
        ushort uploadPort = login.ReadUInt16();
        // A Secondary is local only when it presents the secret key and also connects from
        // loopback.
        bool local = login.ReadString() == localKey && IPAddress.IsLoopback(link.Remote.Address);
        if (!local && IncomingSecondaryCount >= secondarySlots)
        {
            await link.TrySendAsync(WpnWire.LoginRefused, writer => writer.Write("The Primary has no free Secondary slots."));
            trace($"Primary: refused a Secondary from {link.Remote.Address}; all {secondarySlots} slots are in use.");
            Raise(() => IncomingConnectionsLimited?.Invoke());
            return;
        }
        // Logins are unique here: one that the Primary's own user or another Secondary holds (its
        // own sharing connection, or two users who chose one screen name) gets the next suffix, so
        // routed frames reach the right one.
        Attached entry;
        while (true)
        {
            entry = new Attached(link, new WpnRecipient(name, WpnWire.Pack(ObservedAddress), IncomingTcpPort), uploadPort, local);
            // The Primary's own login is never given to a Secondary. TryAdd makes the claim atomic
            // against a Secondary logging in at the same time.
            if (identity?.Name.Equals(name, StringComparison.OrdinalIgnoreCase) != true && secondaries.TryAdd(name, entry)) break;
            // Worked example: a name whose last eight characters are 00000041 is retried ending in
            // 00000042, and the count wraps at 100,000,000. Other names go through
            // ChatUsername.ForLogin instead.
            name = uint.TryParse(name.Substring(Math.Max(0, name.Length - 8)), out var suffix)
                ? name.Substring(0, name.Length - 8) + ((suffix + 1) % 100_000_000).ToString("D8") : ChatUsername.ForLogin(name);
        }
        try
        {
            // The accepted recipient tells the Secondary the name it actually got and the Primary
            // address where it is reached.
            await link.SendAsync(WpnWire.LoginAccepted, writer => writer.Write(entry.Recipient));
            while (!link.IsClosed)
            {
                var (type, body) = await link.ReceiveAsync(life.Token);
                switch (type)
                {
                    case WpnWire.Ping:
                        await link.SendAsync(WpnWire.Pong);
                        break;
                    case WpnWire.Rename:
                        {
                            string wire = body.ReadString(), renamed = body.ReadString();
                            _ = body.ReadInt32();
                            // A new name held by another Secondary is refused: the current name is
                            // kept and its screen name goes back in the Identity reply.
                            if (secondaries.TryGetValue(renamed, out var other) && other != entry)
                            {
                                renamed = entry.Recipient.Name;
                                wire = ChatUsername.ScreenName(renamed);
                            }
                            // Re-keys the entry. The old key is removed only if it still points
                            // here, and the entry is then stored under the new name.
                            RemoveIf(secondaries, entry.Recipient.Name, entry);
                            entry.Recipient = entry.Recipient with { Name = renamed };
                            secondaries[renamed] = entry;
                            await link.SendAsync(WpnWire.Identity, writer => { writer.Write(wire); writer.Write(entry.Recipient); });
                            break;
                        }
                    case WpnWire.Routed:
                        // Any sender the Secondary wrote is replaced by the recipient this Primary
                        // assigned it.
                        await RouteAsync(body, entry.Recipient);
                        break;
                    case WpnWire.Search:
                        {
                            uint searchId = body.ReadUInt32();
                            string text = body.ReadString();
                            var mode = (WpnSearchMode)body.ReadInt32();
                            // The Secondary's 32-bit search number is mapped to a fresh network
                            // Guid. Hits come back under the Guid and are sent on to the Secondary
                            // with its own number.
                            var id = Guid.NewGuid();
                            entry.Searches[id] = searchId;
                            searches[id] = (file, status) => _ = link.TrySendAsync(WpnWire.SearchHit, writer => { writer.Write(searchId); writer.Write(file); writer.Write(status); });
                            // Starts with two hops, so the search reaches the peers and their
                            // peers.
                            await RunSearchAsync(id, new IPEndPoint(ObservedAddress, IncomingTcpPort), text, mode, 2, entry);
                            break;
                        }
                    case WpnWire.StopSearch:
                        {
                            uint searchId = body.ReadUInt32();
                            // Every Guid under that search number is dropped, so later hits find
                            // no handler.
                            foreach (var search in entry.Searches.Where(search => search.Value == searchId).ToArray())
                            {
                                entry.Searches.TryRemove(search.Key, out _);
                                searches.TryRemove(search.Key, out _);
                            }
                            break;
                        }
                    case WpnWire.Publish:
                        {
                            bool replace = body.ReadBoolean();
                            var added = Enumerable.Range(0, body.ReadInt32()).Select(_ => WpnShare.Read(body));
                            // With replace, the list starts empty; otherwise the new shares are
                            // appended. The reply gives the total now held.
                            entry.Files = [.. (replace ? [] : entry.Files).Concat(added)];
                            await link.SendAsync(WpnWire.Publish, writer => writer.Write(entry.Files.Length));
                            break;
                        }
                    case WpnWire.UploadState:
                        // These feed the status text of this Secondary's search hits.
                        entry.Free = body.ReadInt32();
                        entry.Slots = body.ReadInt32();
                        break;
                    case WpnWire.Channels:
                        // Not awaited, so the read loop keeps serving frames while peers are
                        // asked, which can take up to 4 seconds.
                        _ = SendChannelsAsync(link, body.ReadBytes(16));
                        break;
                    case WpnWire.UserQuery:
                        _ = AnswerUserAsync(link, body.ReadBytes(16), body.ReadString());
                        break;
                }
            }
        }
        finally
        {
            // The name is freed only while it still maps to this entry. The Secondary's searches
            // lose their handlers, so late hits are dropped.
            RemoveIf(secondaries, entry.Recipient.Name, entry);
            foreach (var search in entry.Searches.Keys) searches.TryRemove(search, out _);
        }
    }

    /// <summary>Answers a Secondary's room directory request without holding up its other frames.</summary>
    async Task SendChannelsAsync(WpnLink link, byte[] id)
    {
        try
        {
            // Echoes the Secondary's 16-byte id on every frame. A closed link or a shutdown simply
            // cuts the reply short.
            foreach (var channel in await FetchChannelsAsync(life.Token, null))
                await link.SendAsync(WpnWire.Channel, writer => { writer.Write(id); writer.Write(channel); });
            await link.SendAsync(WpnWire.ChannelsEnd, writer => writer.Write(id));
        }
        catch (Exception error) when (error is IOException or OperationCanceledException) { }
    }

    async Task AnswerUserAsync(WpnLink link, byte[] id, string partial)
    {
        // Local users are checked first, and peers are asked only when none matches.
        var found = await ResolveUserAsync(partial);
        await link.TrySendAsync(WpnWire.UserAnswer, writer =>
        {
            writer.Write(id);
            writer.Write(found is not null);
            if (found is not null) writer.Write(found);
        });
    }

    /// <summary>
    /// Sends a routed frame on towards its recipient: to one of our Secondaries, to this Primary's
    /// own user, or to the recipient's Primary. What cannot be delivered is answered as undeliverable.
    /// </summary>
    async Task RouteAsync(BinaryReader body, WpnRecipient? sender = null)
    {
        // Reads the layout that Envelope writes: kind, id, sender, recipient, then the rest of the
        // body, which is copied untouched.
        byte kind = body.ReadByte();
        var id = new Guid(body.ReadBytes(16));
        var from = body.ReadRecipient();
        var to = body.ReadRecipient();
        var rest = body.ReadBytes((int)(body.BaseStream.Length - body.BaseStream.Position));
        if (sender is not null) from = sender;
        var frame = Envelope(kind, id, from, to, writer => writer.Write(rest));
        try
        {
            // A recipient on this Primary is looked for first among the attached Secondaries, then
            // as this Primary's own user. Anyone else is reached through a link to their Primary,
            // opened on demand.
            if (IsSelf(to))
            {
                if (secondaries.TryGetValue(to.Name, out var entry)) await entry.Link.SendFrameAsync(frame);
                else if (identity is { } self && self.Name.Equals(to.Name, StringComparison.OrdinalIgnoreCase))
                    await HandleOwnAsync(kind, id, from, new BinaryReader(new MemoryStream(rest)));
                else throw new IOException("No such user at this Primary.");
            }
            else await SendFrameToPeerAsync(WpnWire.PrimaryOf(to), frame);
        }
        catch (Exception error) when (error is IOException or SocketException or TimeoutException or OperationCanceledException)
        {
            // Only private texts and lookups are answered on failure. Their answers, PrivateResult
            // and LookupAnswer, are dropped when undeliverable, so failures never bounce back and
            // forth. A lookup whose first body byte is nonzero was a browse and gets 7120; any
            // other lookup gets 5003.
            if (kind == WpnWire.PrivateText)
                await RouteAnswerAsync(WpnWire.PrivateResult, id, to, from, writer => writer.Write("FAILED"));
            else if (kind == WpnWire.LookupRequest)
            {
                bool browse = rest.Length > 0 && rest[0] != 0;
                await RouteAnswerAsync(WpnWire.LookupAnswer, id, to, from, writer => writer.Write(WpnWire.Lookup(to, browse ? 7120 : 5003, "")));
            }
        }
    }

    /// <summary>
    /// Atomically removes the key only while it still maps to this exact value, through the
    /// dictionary's collection interface.
    /// </summary>
    static void RemoveIf<TKey, TValue>(ConcurrentDictionary<TKey, TValue> map, TKey key, TValue value) =>
        ((ICollection<KeyValuePair<TKey, TValue>>)map).Remove(new KeyValuePair<TKey, TValue>(key, value));

    internal static byte[] Envelope(byte kind, Guid id, WpnRecipient from, WpnRecipient to, Action<BinaryWriter> body) =>
        WpnWire.Frame(WpnWire.Routed, writer =>
        {
            writer.Write(kind);
            writer.Write(id.ToByteArray());
            writer.Write(from);
            writer.Write(to);
            body(writer);
        });

    /// <summary>Routes an answer; an answer that cannot be delivered is dropped.</summary>
    Task RouteAnswerAsync(byte kind, Guid id, WpnRecipient from, WpnRecipient to, Action<BinaryWriter> body)
    {
        // The frame is built and parsed back so RouteAsync reads it like one that arrived, with
        // from as the sender.
        return RouteAsync(WpnWire.Parse(Envelope(kind, id, from, to, body)).Body, from);
    }

    /// <summary>Routed frames addressed to this Primary's own user.</summary>
    async Task HandleOwnAsync(byte kind, Guid id, WpnRecipient from, BinaryReader body)
    {
        // RouteAsync calls this only after matching identity, so identity is set here.
        var self = identity!;
        switch (kind)
        {
            case WpnWire.PrivateText:
                {
                    string text = body.ReadString();
                    // A message from an ignored user is not shown, but the sender is still told
                    // SENT.
                    if (ignored?.Contains(from.Name) != true)
                    {
                        var message = new WpnPrivateMessage(from, self, text, DateTimeOffset.Now);
                        Raise(() => PrivateMessage?.Invoke(message));
                    }
                    await RouteAnswerAsync(WpnWire.PrivateResult, id, self, from, writer => writer.Write("SENT"));
                    break;
                }
            case WpnWire.PrivateResult:
                // Completes the waiting SendPrivateAsync, if that call has not already timed out.
                if (privateSends.TryGetValue(id, out var pending)) pending.TrySetResult(body.ReadString());
                break;
            case WpnWire.LookupRequest:
                bool browse = body.ReadBoolean();
                await WpnSession.AnswerLookupAsync(browse, self, library.Files, () => WpnSession.Profile(self, speed, PublishedFileCount, "Primary"),
                    write => RouteAnswerAsync(WpnWire.LookupAnswer, id, self, from, write));
                // Only a browse counts as a listing reply.
                if (browse) Raise(() => ListingReplySent?.Invoke());
                break;
        }
    }

    /// <summary>Sends a private message from this Primary's user; true once the recipient's side confirms it.</summary>
    public async Task<bool> SendPrivateAsync(WpnRecipient from, WpnRecipient to, string text)
    {
        // The waiter is registered before routing, because a reply for this Primary's own user can
        // arrive during RouteAsync.
        var id = Guid.NewGuid();
        var result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        privateSends[id] = result;
        try
        {
            await RouteAsync(WpnWire.Parse(Envelope(WpnWire.PrivateText, id, from, to, writer => writer.Write(text))).Body);
            // True only when SENT arrives within 15 seconds. FAILED, which a routing failure
            // produces, or no answer at all gives false.
            return await Task.WhenAny(result.Task, Task.Delay(15000)) == result.Task && result.Task.Result == "SENT";
        }
        finally { privateSends.TryRemove(id, out _); }
    }

    async Task RunSearchAsync(Guid id, IPEndPoint origin, string text, WpnSearchMode mode, int hops, Attached? requester)
    {
        // A search seen before stops here, before it is counted, answered or forwarded again.
        if (!seenSearches.TryAdd(id, 0)) return;
        searchTimes.Enqueue(Stopwatch.GetTimestamp());
        foreach (var (owner, share, status) in Matches(text, mode))
        {
            var file = WpnWire.Lookup(owner, 0, share.Path, share.Size, share.Hash);
            var hit = WpnWire.Frame(WpnWire.SearchHit, writer => { writer.Write(id.ToByteArray()); writer.Write(file); writer.Write(status); });
            // Hits go to the originating Primary. The first failed send ends this search,
            // forwarding included.
            try { await SendToPrimaryAsync(origin, hit); }
            catch (Exception error) when (error is IOException or SocketException or TimeoutException or OperationCanceledException) { return; }
        }
        // Worked through: a search started with 2 hops is forwarded with 1, and those peers
        // forward it with 0. The Primaries that receive 0 answer but forward no further.
        if (hops <= 0) return;
        var flood = WpnWire.Frame(WpnWire.Search, writer =>
        {
            writer.Write(id.ToByteArray());
            writer.Write(WpnWire.Pack(origin.Address));
            writer.Write((ushort)origin.Port);
            writer.Write(text);
            writer.Write((int)mode);
            writer.Write((byte)(hops - 1));
        });
        foreach (var link in peers.Values)
        {
            // Sent to every peer entry, even one that has just closed; a failed send only skips
            // that peer.
            try { await link.SendFrameAsync(flood); }
            catch (IOException) { }
        }
    }

    IEnumerable<(WpnRecipient Owner, WpnShare File, string Status)> Matches(string text, WpnSearchMode mode)
    {
        // Terms are lower-cased and split on spaces and tabs; blank text matches nothing.
        var terms = text.ToLowerInvariant().Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (terms.Length == 0) yield break;
        bool Match(WpnShare share)
        {
            // Backslashes become slashes so Windows paths give the bare file name. Every term must
            // appear in that name: live mix matches mix (live).mp3 as far as the name test goes.
            string name = Path.GetFileName(share.Path.Replace('\\', '/')).ToLowerInvariant();
            return terms.All(name.Contains) && WpnSession.MatchesMode(name, mode);
        }
        // Local Secondaries are skipped. The host library is included only once an identity is
        // set.
        foreach (var entry in secondaries.Values.Where(entry => !entry.Local))
            foreach (var share in entry.Files.Where(Match))
                yield return (entry.Recipient, share, $"{entry.Free} of {entry.Slots} available");
        if (identity is { } self)
            foreach (var share in library.Files.Where(Match))
                yield return (self, share, $"{library.Free} of {library.Slots} available");
    }

    /// <summary>Searches the network from this Primary; runs until cancelled or a minute has passed.</summary>
    public async Task SearchAsync(uint searchId, string text, WpnSearchMode mode, Action<WpnSearchResult> onResult, CancellationToken token)
    {
        if (text.Trim().Length < 2) throw new ArgumentException("Search terms need at least 2 characters.", nameof(text));
        if (IsClosed) throw new ObjectDisposedException(nameof(WpnPrimaryConnection));
        var id = Guid.NewGuid();
        // Hits are raised on the captured context, wrapped with the caller's search number.
        searches[id] = (file, status) => Raise(() => onResult(new WpnSearchResult(searchId, file, status)));
        try
        {
            await RunSearchAsync(id, new IPEndPoint(ObservedAddress, IncomingTcpPort), text, mode, 2, null);
            // The handler stays registered for a minute. Cancelling the token ends the wait early
            // by throwing.
            await Task.Delay(TimeSpan.FromMinutes(1), token);
        }
        finally { searches.TryRemove(id, out _); }
    }

    public async Task<IReadOnlyList<WpnChannel>> FetchChannelsAsync(CancellationToken token, IProgress<WpnChannel>? progress)
    {
        var found = new List<WpnChannel>();
        void Add(WpnChannel channel)
        {
            // Channels are deduplicated by name, ignoring case, under a lock because answers
            // arrive from several link tasks. Progress is reported outside the lock, and only for
            // new names.
            lock (found)
            {
                if (found.Any(known => known.Name.Equals(channel.Name, StringComparison.OrdinalIgnoreCase))) return;
                found.Add(channel);
            }
            progress?.Report(channel);
        }
        // This Primary's own listed room comes first.
        if (ListedChannel is { } listed) Add(listed);
        var links = peers.Values.Where(link => !link.IsClosed).ToArray();
        if (links.Length == 0) return found;
        var id = Guid.NewGuid();
        // Counts peers not yet finished; a ChannelsEnd or a failed send each takes one off. With
        // three peers and one failed send, the list is complete after two ChannelsEnd frames, or
        // after 4 seconds.
        int open = links.Length;
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        channelQueries[id] = channel =>
        {
            if (channel is not null) Add(channel);
            else if (Interlocked.Decrement(ref open) == 0) done.TrySetResult(true);
        };
        try
        {
            foreach (var link in links)
                if (!await TrySendAsync(link, WpnWire.Channels, writer => writer.Write(id.ToByteArray())) && Interlocked.Decrement(ref open) == 0) done.TrySetResult(true);
            await Task.WhenAny(done.Task, Task.Delay(4000, token));
            // Cancellation throws, while a timeout returns what has arrived.
            token.ThrowIfCancellationRequested();
        }
        finally { channelQueries.TryRemove(id, out _); }
        lock (found) return [.. found];
    }

    static async Task<bool> TrySendAsync(WpnLink link, ushort type, Action<BinaryWriter> body)
    {
        // Only IOException counts as a failed send; other errors propagate.
        try { await link.SendAsync(type, body); return true; }
        catch (IOException) { return false; }
    }

    /// <summary>The separate room directory lookup: another Primary found through the peer cache answers.</summary>
    public Task<IReadOnlyList<WpnChannel>> FetchDirectoryFallbackAsync(CancellationToken token, IProgress<WpnChannel>? progress) =>
        WpnChannelBrowser.FetchViaCacheAsync(cacheHost, cacheTcpPort, token, progress, endpoint => IsSelf(endpoint));

    WpnRecipient? FindLocalUser(string partial)
    {
        bool Fits(string name) => name.StartsWith(partial, StringComparison.OrdinalIgnoreCase);
        // Candidates are the non-local Secondaries, then this Primary's own user if set.
        var exact = secondaries.Values.Where(entry => !entry.Local).Select(entry => entry.Recipient).Append(identity).OfType<WpnRecipient>();
        // An exact match wins over a prefix, so asking for bo picks a user named bo over one named
        // bob.
        return exact.FirstOrDefault(recipient => recipient.Name.Equals(partial, StringComparison.OrdinalIgnoreCase))
            ?? exact.FirstOrDefault(recipient => Fits(recipient.Name));
    }

    async Task<WpnRecipient?> ResolveUserAsync(string partial)
    {
        if (FindLocalUser(partial) is { } local) return local;
        var links = peers.Values.Where(link => !link.IsClosed).ToArray();
        if (links.Length == 0) return null;
        var id = Guid.NewGuid();
        int open = links.Length;
        var answer = new TaskCompletionSource<WpnRecipient?>(TaskCreationOptions.RunContinuationsAsynchronously);
        userQueries[id] = found =>
        {
            // The first user found answers at once. Null answers only count down, so the result is
            // null when every peer says no.
            if (found is not null || Interlocked.Decrement(ref open) == 0) answer.TrySetResult(found);
        };
        try
        {
            foreach (var link in links) await TrySendAsync(link, WpnWire.UserQuery, writer => { writer.Write(id.ToByteArray()); writer.Write(partial); });
            // No answer within 4 seconds gives null.
            return await Task.WhenAny(answer.Task, Task.Delay(4000)) == answer.Task ? answer.Task.Result : null;
        }
        finally { userQueries.TryRemove(id, out _); }
    }

    public Task<WpnSession> OpenLocalSecondaryAsync(ConnectionType speed, CancellationToken token)
    {
        // Each local session gets a distinct name: the user's name (or Primary), then ~ and a
        // counter, such as Primary~1.
        string name = $"{identity?.Name ?? "Primary"}~{Interlocked.Increment(ref localSessions)}";
        // Connects over loopback with the secret key so this Primary treats the session as local.
        // The session's downloaded bytes are added to BytesDownloaded.
        return WpnSession.LoginAsync(new IPEndPoint(IPAddress.Loopback, IncomingTcpPort), name, speed, localKey, null, null, 1, token,
            received => Interlocked.Add(ref bytesDownloaded, received));
    }

    public async Task<WpnSession> OpenSharingSecondaryAsync(string cacheHost, int cachePort, string screenName, ConnectionType speed, CancellationToken token)
    {
        // A separate Secondary session through the cache that serves this Primary's host library
        // and is given IsSelf. It is disposed if publishing fails.
        var session = await WpnSession.ConnectAsync(cacheHost, cachePort, screenName, speed, trace, token, trace, 0, null, library.Slots, true,
            library, IncomingTcpPort, IsSelf);
        try
        {
            await session.PublishSharesAsync(library.Files, true);
            return session;
        }
        catch
        {
            session.Dispose();
            throw;
        }
    }

    public async Task<(int Published, int Skipped)> PublishHostLibraryAsync(IReadOnlyList<SharedFile> files, WpnRecipient identity, ConnectionType speed,
        int uploadSlots, long uploadByteLimit, Action<WpnUploadStatus> uploadStatus, Action<string> log)
    {
        // Settings are applied before hashing, which can take a while.
        UpdateLocalIdentity(identity, speed);
        library.SetSlots(uploadSlots);
        library.ByteLimit = uploadByteLimit;
        library.Status = uploadStatus;
        var (shares, skipped) = await WpnShare.HashAsync(files);
        library.Add(shares, true);
        log($"Primary library: {shares.Count} files published, {skipped} skipped.");
        return (shares.Count, skipped);
    }

    public void RestrictHostLibrary(IReadOnlyList<SharedFile> files) => library.Restrict(files.Select(file => file.Path));

    /// <summary>
    /// Opens the public transfer relay: a Secondary that cannot take incoming connections connects out
    /// to it, and the relay joins that connection to the downloader's.
    /// </summary>
    public void EnablePublicTransferRelay(ushort port)
    {
        // Only one relay per Primary, on a port other than the main TCP port. Port 0 gets a
        // system-chosen port, which is read back into PublicRelayPort.
        if (relay is not null) throw new InvalidOperationException("The transfer relay is already running.");
        if (port == IncomingTcpPort) throw new InvalidOperationException("The relay port must differ from the Primary's TCP port.");
        var socket = WpnWire.Listener(port);
        socket.Start();
        relay = socket;
        PublicRelayPort = (ushort)((IPEndPoint)socket.LocalEndpoint).Port;
        // Uses the same accept loop, so blocked addresses are refused here too.
        _ = Task.Run(() => AcceptAsync(socket, RelayAsync));
    }

    async Task RelayAsync(WpnLink link)
    {
        // Both ends open with a frame whose body starts with the transfer's 16-byte id.
        var (type, body) = await link.ReceiveAsync(life.Token);
        var id = new Guid(body.ReadBytes(16));
        if (type == WpnWire.RelayAccept)
        {
            // An uploader answering a RelayRequest hands its link to the waiting downloader task.
            // This task then waits until that link closes, so the accept loop does not dispose it
            // mid-transfer; ContinueWith swallows the cancellation that ends the wait.
            if (relays.TryGetValue(id, out var waiting) && waiting.TrySetResult(link)) await Task.Delay(Timeout.Infinite, link.Closed).ContinueWith(_ => { });
            return;
        }
        // A downloader names the owner. An unknown owner or any other frame type just closes the
        // connection.
        if (type != WpnWire.RelayConnect || !secondaries.TryGetValue(body.ReadString(), out var owner)) return;
        var accepted = new TaskCompletionSource<WpnLink>(TaskCreationOptions.RunContinuationsAsynchronously);
        relays[id] = accepted;
        try
        {
            // The owner is asked over its login link to connect back to the relay port with the
            // same id.
            await owner.Link.SendAsync(WpnWire.RelayRequest, writer => { writer.Write(id.ToByteArray()); writer.Write(PublicRelayPort); });
            // Waits 15 seconds for the uploader; a shutdown throws out of the wait.
            if (await Task.WhenAny(accepted.Task, Task.Delay(15000, life.Token)) != accepted.Task) return;
            using var uploader = accepted.Task.Result;
            trace("Primary: relaying a transfer.");
            // Copies both ways until either direction ends or its link closes. The using then
            // disposes the uploader link, and the accept loop disposes the downloader link.
            await Task.WhenAny(link.Stream.CopyToAsync(uploader.Stream, 16384, link.Closed), uploader.Stream.CopyToAsync(link.Stream, 16384, uploader.Closed));
        }
        finally { relays.TryRemove(id, out _); }
    }
}
