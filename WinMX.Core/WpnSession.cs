/*
 * Keeps one logged-in connection to a Primary and turns its frames into awaitable calls and
 * events. LoginAsync sends the login and waits for acceptance; the constructor then starts
 * ReceiveAsync, which reads every frame. Each frame either completes a pending call or raises an
 * event through the SynchronizationContext captured at construction. Pending calls are found by
 * Guid in privateSends, userQueries or channelQueries, by search id in internalSearches, or by
 * order in the publishing queue. Calls register their waiter before sending and wait under their
 * own timeout. When the link ends, ReceiveAsync disposes the session and fails any pending rename
 * or publish.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace WinMX.Core;

/// <summary>
/// A Secondary's session with one Primary: identity, private messages, lookups, searches, the room
/// directory and sharing. Transfers are in WpnSession.Transfers.cs.
/// </summary>
public sealed partial class WpnSession : IDisposable
{
    readonly WpnLink link;
    readonly SynchronizationContext? context;
    readonly long connectedAt = Stopwatch.GetTimestamp();
    readonly Task listening;
    readonly WpnUploads uploads;
    readonly TcpListener? uploadListener;
    readonly Action<long>? downloaded;
    /// <summary>
    /// Holds recipients seen in search hits, user answers and routed frames, keyed by name ignoring
    /// case. GetKnownPeer reads it.
    /// </summary>
    readonly ConcurrentDictionary<string, WpnRecipient> known = new(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<Guid, TaskCompletionSource<string>> privateSends = new();
    readonly ConcurrentDictionary<Guid, Action<WpnChannel?>> channelQueries = new();
    readonly ConcurrentDictionary<Guid, TaskCompletionSource<WpnRecipient?>> userQueries = new();
    /// <summary>
    /// Lists search ids whose hits go to a collector instead of the SearchResult event.
    /// </summary>
    readonly ConcurrentDictionary<uint, Action<WpnSearchResult>> internalSearches = new();
    /// <summary>
    /// Only one rename waits at a time, and a new RenameAsync replaces it.
    /// </summary>
    TaskCompletionSource<bool>? renaming;
    /// <summary>
    /// Publish confirmations carry no id, so they are matched to waiters in the order the frames
    /// were sent.
    /// </summary>
    readonly ConcurrentQueue<TaskCompletionSource<bool>> publishing = new();
    volatile WpnIgnoredUsers? ignored;
    /// <summary>
    /// The array is replaced as a whole, never changed in place, so readers see either the old list
    /// or the new one.
    /// </summary>
    volatile string[] published = [];
    ConnectionType speed;
    /// <summary>
    /// This value is read and written with Interlocked because ReceiveDataAsync reads it from
    /// transfer threads.
    /// </summary>
    long downloadLimit;
    readonly TransferPace downloadPace = new();

    WpnSession(WpnLink link, WpnRecipient identity, ConnectionType speed, WpnUploads uploads, TcpListener? uploadListener, ushort uploadPort, Action<long>? downloaded)
    {
        this.link = link;
        this.uploads = uploads;
        this.uploadListener = uploadListener;
        this.downloaded = downloaded;
        this.speed = speed;
        Identity = identity;
        IncomingUploadPort = uploadPort;
        // Events are posted to the context current at construction. Without one, handlers run on
        // the receive loop.
        context = SynchronizationContext.Current;
        // The receive loop starts here, so frames arriving right after login are already handled.
        listening = Task.Run(ReceiveAsync);
        if (uploadListener is not null) _ = Task.Run(() => AcceptUploadsAsync(uploadListener));
        // Every change in the upload slots is reported to the Primary without awaiting.
        uploads.Changed += () => _ = SendUploadStateAsync();
    }

    public WpnRecipient Identity { get; private set; }
    public bool IsClosed => link.IsClosed;
    public TimeSpan ConnectedFor => Stopwatch.GetElapsedTime(connectedAt);
    public IPAddress? LocalAddress => link.Local.Address;
    public ushort IncomingUploadPort { get; }
    public int ActiveUploadCount => uploads.ActiveCount;

    public event Action<WpnPrivateMessage>? PrivateMessage;
    public event Action<WpnRecipient, string>? DeliveryNotice;
    public event Action<string, WpnRecipient>? IdentityChanged;
    public event Action<WpnLookup>? LookupReply;
    public event Action<WpnSearchResult>? SearchResult;

    void Raise(Action action)
    {
        if (context is null) action();
        else context.Post(_ => action(), null);
    }

    /// <summary>
    /// Asks the peer cache for Primaries and logs in to the first that accepts. With uploads allowed
    /// and a port above 0, other users' downloads are accepted on that TCP port.
    /// </summary>
    public static Task<WpnSession> ConnectAsync(string cacheHost, int cachePort, string screenName, ConnectionType speed, Action<string> status,
        CancellationToken token, Action<string> diagnostic, ushort incomingUploadPort, Action<WpnUploadStatus>? uploadStatus, int uploadSlots, bool allowUploads) =>
        ConnectAsync(cacheHost, cachePort, screenName, speed, status, token, diagnostic, incomingUploadPort, uploadStatus, uploadSlots, allowUploads, null, 0);

    internal static async Task<WpnSession> ConnectAsync(string cacheHost, int cachePort, string screenName, ConnectionType speed, Action<string> status,
        CancellationToken token, Action<string> diagnostic, ushort incomingUploadPort, Action<WpnUploadStatus>? uploadStatus, int uploadSlots, bool allowUploads,
        WpnUploads? servedBy, ushort servedOn, Func<IPEndPoint, bool>? avoid = null)
    {
        status("Asking the peer cache for Primaries…");
        var primaries = await PeerCacheClient.FetchAsync(cacheHost, cachePort, token);
        diagnostic($"Peer cache {cacheHost}:{cachePort} named {primaries.Count} Primaries.");
        // An empty list fails before any port is opened.
        if (primaries.Count == 0) throw new IOException("The peer cache knows no Primary yet.");
        TcpListener? listener = null;
        // The upload listener opens only when uploads are allowed, no shared WpnUploads is passed
        // in, and the port is above 0. A bind failure becomes an IOException naming the port.
        if (allowUploads && servedBy is null && incomingUploadPort > 0)
        {
            listener = WpnWire.Listener(incomingUploadPort);
            try { listener.Start(); }
            catch (SocketException error) { throw new IOException($"Incoming TCP port {incomingUploadPort} is unavailable: {error.Message}", error); }
        }
        // This is the port told to the Primary: servedOn for a shared upload server, otherwise the
        // listener's bound port, or 0 when there is none.
        ushort port = servedBy is not null ? servedOn : listener is null ? (ushort)0 : (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
        Exception? last = null;
        // OrderBy is stable, so Primaries flagged by avoid keep their cache order but are tried
        // last.
        foreach (var primary in primaries.OrderBy(primary => avoid?.Invoke(primary) == true))
        {
            status($"Connecting to Primary {primary}…");
            try
            {
                // A new WpnUploads is made only when none is shared. The login key is empty.
                return await LoginAsync(primary, ChatUsername.ForLogin(screenName), speed, "", servedBy ?? new WpnUploads(uploadStatus, uploadSlots), listener, uploadSlots, token, null, port);
            }
            catch (Exception error) when (error is IOException or SocketException or TimeoutException && !token.IsCancellationRequested)
            {
                // Transport failures are remembered and the next Primary is tried. After
                // cancellation they fall through to the next catch instead.
                diagnostic($"Primary {primary} did not accept the connection: {error.Message}");
                last = error;
            }
            catch
            {
                // Any other failure ends the whole attempt, so the listener is stopped before
                // rethrowing.
                listener?.Stop();
                throw;
            }
        }
        listener?.Stop();
        // last is always set here: the list is nonempty, and each pass either returns, throws or
        // records an error.
        throw last!;
    }

    internal static async Task<WpnSession> LoginAsync(IPEndPoint primary, string login, ConnectionType speed, string key, WpnUploads? uploads,
        TcpListener? listener, int uploadSlots, CancellationToken token, Action<long>? downloaded, ushort uploadPort = 0)
    {
        var link = await WpnLink.ConnectAsync(primary, token);
        try
        {
            await link.SendAsync(WpnWire.SecondaryLogin, writer =>
            {
                writer.Write(login);
                writer.Write((int)speed);
                writer.Write(uploadPort);
                writer.Write(key);
            });
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The reply must arrive within 15 seconds. The linked source lets the timeout be told
            // apart from the caller's own cancellation.
            wait.CancelAfter(TimeSpan.FromSeconds(15));
            var (type, body) = await link.ReceiveAsync(wait.Token);
            // A refusal becomes an IOException carrying the Primary's text, which ConnectAsync
            // treats as a reason to try the next Primary.
            if (type == WpnWire.LoginRefused) throw new IOException(body.ReadString());
            if (type != WpnWire.LoginAccepted) throw new InvalidDataException("The Primary sent an unexpected login reply.");
            // With uploads null, a fresh upload server without a status callback is used.
            var session = new WpnSession(link, body.ReadRecipient(), speed, uploads ?? new WpnUploads(null, uploadSlots), listener, uploadPort, downloaded);
            // The free and total slot counts are sent once right after login; later changes go out
            // through the Changed handler.
            await session.SendUploadStateAsync();
            return session;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Only the 15-second timeout lands here, because the filter excludes the caller's
            // cancellation.
            link.Dispose();
            throw new TimeoutException("The Primary did not answer the login.");
        }
        catch
        {
            // The link is disposed on every failure because no session owns it yet.
            link.Dispose();
            throw;
        }
    }

    /// <summary>The receive loop; it completes or throws when the session ends.</summary>
    public Task ListenAsync() => listening;

    public void Dispose()
    {
        // Disposing the link ends the receive loop, and stopping the listener ends the accept
        // loop.
        link.Dispose();
        uploadListener?.Stop();
    }

    async Task ReceiveAsync()
    {
        try
        {
            while (true)
            {
                var (type, body) = await link.ReceiveAsync();
                // Frame types not listed below are ignored.
                switch (type)
                {
                    case WpnWire.Identity:
                        {
                            // The Primary sends the identity after a rename. The string read first
                            // goes to subscribers together with the new identity, and the waiting
                            // RenameAsync is completed.
                            string wire = body.ReadString();
                            Identity = body.ReadRecipient();
                            // The value is copied to a local so the posted handler sees this
                            // identity even if a later frame changes Identity first.
                            var identity = Identity;
                            renaming?.TrySetResult(true);
                            Raise(() => IdentityChanged?.Invoke(wire, identity));
                            break;
                        }
                    case WpnWire.Routed:
                        await HandleRoutedAsync(body);
                        break;
                    case WpnWire.SearchHit:
                        {
                            var result = new WpnSearchResult(body.ReadUInt32(), body.ReadLookup(), body.ReadString());
                            // Every hit's owner is remembered so it can be found later by name.
                            known[result.File.Recipient.Name] = result.File.Recipient;
                            if (internalSearches.TryGetValue(result.SearchId, out var collect)) collect(result);
                            else Raise(() => SearchResult?.Invoke(result));
                            break;
                        }
                    case WpnWire.Channel or WpnWire.ChannelsEnd:
                        {
                            var id = new Guid(body.ReadBytes(16));
                            // ChannelsEnd passes null, which the waiting FetchChannelsAsync takes
                            // as the end of the list.
                            var channel = type == WpnWire.Channel ? body.ReadChannel() : null;
                            if (channelQueries.TryGetValue(id, out var handler)) handler(channel);
                            break;
                        }
                    case WpnWire.UserAnswer:
                        {
                            var id = new Guid(body.ReadBytes(16));
                            var found = body.ReadBoolean() ? body.ReadRecipient() : null;
                            if (userQueries.TryGetValue(id, out var pending)) pending.TrySetResult(found);
                            break;
                        }
                    case WpnWire.Publish:
                        // Each confirmation completes the oldest waiting publish.
                        if (publishing.TryDequeue(out var published)) published.TrySetResult(true);
                        break;
                    case WpnWire.RelayRequest:
                        // The relay is served without awaiting, so a slow relay does not hold up
                        // the receive loop.
                        _ = ServeThroughRelayAsync(new Guid(body.ReadBytes(16)), body.ReadUInt16());
                        break;
                }
            }
        }
        catch (IOException) when (link.IsClosed)
        {
            // An IOException after the link closed is replaced by a plain one; other errors
            // propagate unchanged.
            throw new IOException("The Primary connection ended.");
        }
        finally
        {
            // Pending private sends, user queries and room lists are not failed here; their own
            // timeouts end them.
            Dispose();
            renaming?.TrySetException(WpnWire.Closed());
            while (publishing.TryDequeue(out var pending)) pending.TrySetException(WpnWire.Closed());
        }
    }

    /// <summary>Asks the Primary for a new name; IdentityChanged follows its confirmation.</summary>
    public async Task RenameAsync(string screenName, ConnectionType speed)
    {
        // RunContinuationsAsynchronously keeps the caller's continuation off the receive loop that
        // completes it.
        var confirmed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        renaming = confirmed;
        this.speed = speed;
        await link.SendAsync(WpnWire.Rename, writer =>
        {
            writer.Write(screenName);
            writer.Write(ChatUsername.ForLogin(screenName, Identity.Name));
            writer.Write((int)speed);
        });
        // The wait lasts 10 seconds. Awaiting the task again rethrows the error set if the session
        // closed during the wait.
        if (await Task.WhenAny(confirmed.Task, Task.Delay(10000)) != confirmed.Task)
            throw new TimeoutException("The Primary did not confirm the new name.");
        await confirmed.Task;
    }

    public void SetIgnoredUsers(WpnIgnoredUsers users) => ignored = users;

    public WpnRecipient? GetKnownPeer(string name) => known.TryGetValue(name, out var recipient) ? recipient : null;

    /// <summary>Asks the network to complete a user name; Recipient is null when nobody matches.</summary>
    public async Task<WpnUserCompletion> GetUserCompleteAsync(string partialName)
    {
        var id = Guid.NewGuid();
        var answer = new TaskCompletionSource<WpnRecipient?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before sending so a fast answer finds it, and the finally
        // always removes it.
        userQueries[id] = answer;
        try
        {
            await link.SendAsync(WpnWire.UserQuery, writer => { writer.Write(id.ToByteArray()); writer.Write(partialName.Trim()); });
            // After 8 seconds without an answer, the completion is empty rather than an error.
            var found = await Task.WhenAny(answer.Task, Task.Delay(8000)) == answer.Task ? answer.Task.Result : null;
            if (found is not null) known[found.Name] = found;
            return new WpnUserCompletion(found);
        }
        finally { userQueries.TryRemove(id, out _); }
    }

    /// <summary>A user's answer to a whois or browse, from a Secondary or a Primary's own user: one 7100 entry a shared file then 7110, or the 5002 profile.</summary>
    internal static async Task AnswerLookupAsync(bool browse, WpnRecipient self, IEnumerable<WpnShare> shares, Func<string> profile, Func<Action<BinaryWriter>, Task> answer)
    {
        if (!browse)
        {
            // A whois gets one entry holding the profile text.
            string text = profile();
            await answer(writer => writer.Write(WpnWire.Lookup(self, 5002, text)));
            return;
        }
        // A browse gets one entry per share, then a closing 7110 entry that is sent even when
        // there are no shares.
        foreach (var share in shares)
            await answer(writer => writer.Write(WpnWire.Lookup(self, 7100, share.Path, share.Size, share.Hash)));
        await answer(writer => writer.Write(WpnWire.Lookup(self, 7110, "")));
    }

    /// <summary>
    /// For 12,345 files the last line reads "Shared files: 12,345", with the current culture's
    /// group separator.
    /// </summary>
    internal static string Profile(WpnRecipient identity, ConnectionType speed, uint files, string mode) =>
        $"Username: {identity.Name}\r\nConnection: {mode} ({ConnectionTypes.DisplayName(speed)})\r\nShared files: {files:N0}";

    /// <summary>Sends a private message through the Primary; true once the recipient's side confirms it.</summary>
    public async Task<bool> SendPrivateAsync(WpnRecipient to, string text)
    {
        var id = Guid.NewGuid();
        var result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        privateSends[id] = result;
        try
        {
            await link.SendFrameAsync(WpnPrimaryConnection.Envelope(WpnWire.PrivateText, id, Identity, to, writer => writer.Write(text)));
            // Any reply text is passed to DeliveryNotice. With no reply in 15 seconds the text is
            // "TIMEOUT", and only "SENT" counts as delivered.
            string outcome = await Task.WhenAny(result.Task, Task.Delay(15000)) == result.Task ? result.Task.Result : "TIMEOUT";
            Raise(() => DeliveryNotice?.Invoke(to, outcome));
            return outcome == "SENT";
        }
        finally { privateSends.TryRemove(id, out _); }
    }

    /// <summary>A whois (browse false) or file list (browse true) request; answers arrive as LookupReply.</summary>
    public Task RequestLookupAsync(WpnRecipient recipient, bool browse) =>
        link.SendFrameAsync(WpnPrimaryConnection.Envelope(WpnWire.LookupRequest, Guid.NewGuid(), Identity, recipient, writer => writer.Write(browse)));

    async Task HandleRoutedAsync(BinaryReader body)
    {
        byte kind = body.ReadByte();
        var id = new Guid(body.ReadBytes(16));
        var from = body.ReadRecipient();
        // The addressee is read only to reach the fields after it.
        _ = body.ReadRecipient();
        // Senders with a PrimaryPort of 0 are not stored as known peers.
        if (from.PrimaryPort != 0) known[from.Name] = from;
        switch (kind)
        {
            case WpnWire.PrivateText:
                {
                    string text = body.ReadString();
                    // Messages from ignored users raise no event but still get a SENT reply.
                    if (ignored?.Contains(from.Name) != true)
                    {
                        var message = new WpnPrivateMessage(from, Identity, text, DateTimeOffset.Now);
                        Raise(() => PrivateMessage?.Invoke(message));
                    }
                    await Answer(WpnWire.PrivateResult, writer => writer.Write("SENT"));
                    break;
                }
            case WpnWire.PrivateResult:
                if (privateSends.TryGetValue(id, out var pending)) pending.TrySetResult(body.ReadString());
                break;
            case WpnWire.LookupRequest:
                // Only published paths that the upload server still lists are offered, compared
                // exactly and case-sensitively. The profile counts every published path.
                await AnswerLookupAsync(body.ReadBoolean(), Identity, published.Select(path => uploads.Files.FirstOrDefault(file => file.Path == path)).OfType<WpnShare>(),
                    () => Profile(Identity, speed, (uint)published.Length, "Secondary"), write => Answer(WpnWire.LookupAnswer, write));
                break;
            case WpnWire.LookupAnswer:
                {
                    var reply = body.ReadLookup();
                    Raise(() => LookupReply?.Invoke(reply));
                    break;
                }
        }

        // Replies reuse the request's id and go back to its sender, so the asker's
        // SendPrivateAsync finds its waiter.
        Task Answer(byte answer, Action<BinaryWriter> write) =>
            link.SendFrameAsync(WpnPrimaryConnection.Envelope(answer, id, Identity, from, write));
    }

    public async Task<IReadOnlyList<WpnChannel>> FetchChannelsAsync(CancellationToken token, IProgress<WpnChannel>? progress)
    {
        var id = Guid.NewGuid();
        var found = new List<WpnChannel>();
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler runs on the receive loop, and a null channel ends the list.
        channelQueries[id] = channel =>
        {
            if (channel is null) { done.TrySetResult(true); return; }
            // found is locked because the receive loop may still add a channel while the caller
            // copies the list.
            lock (found) found.Add(channel);
            progress?.Report(channel);
        };
        try
        {
            await link.SendAsync(WpnWire.Channels, writer => writer.Write(id.ToByteArray()));
            // Cancelling the token ends the delay early, so the check tells cancellation apart
            // from the 10-second timeout.
            if (await Task.WhenAny(done.Task, Task.Delay(10000, token)) != done.Task)
            {
                token.ThrowIfCancellationRequested();
                throw new TimeoutException("The Primary did not send the room list.");
            }
        }
        finally { channelQueries.TryRemove(id, out _); }
        lock (found) return [.. found];
    }

    /// <summary>Starts a network search; hits arrive as SearchResult with this id until StopSearchAsync.</summary>
    public Task StartSearchAsync(uint searchId, string text, WpnSearchMode mode) =>
        link.SendAsync(WpnWire.Search, writer =>
        {
            writer.Write(searchId);
            writer.Write(text);
            writer.Write((int)mode);
        });

    public Task StopSearchAsync(uint searchId) => link.SendAsync(WpnWire.StopSearch, writer => writer.Write(searchId));

    /// <summary>
    /// Mp3 matches by the .mp3 suffix and Video by one of ten extensions, both ignoring case; every
    /// other mode matches any name.
    /// </summary>
    internal static bool MatchesMode(string name, WpnSearchMode mode) => mode switch
    {
        WpnSearchMode.Mp3 => name.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase),
        WpnSearchMode.Video => new[] { ".avi", ".mpg", ".mpeg", ".mp4", ".mkv", ".wmv", ".mov", ".webm", ".m4v", ".flv" }.Contains(Path.GetExtension(name).ToLowerInvariant()),
        _ => true,
    };

    /// <summary>
    /// The array is replaced on each publish, never changed in place.
    /// </summary>
    public string[] GetPublishedLocalFiles() => published;

    public async Task PublishSharedFilesAsync(IReadOnlyList<SharedFile> files)
    {
        // This replaces the whole published list with these files.
        var (shares, _) = await WpnShare.HashAsync(files);
        await PublishSharesAsync(shares, true);
    }

    /// <summary>Publishes the files of this set that are not yet published; nothing is withdrawn.</summary>
    public async Task AppendSharedFilesAsync(IReadOnlyList<SharedFile> files)
    {
        var current = new HashSet<string>(published, StringComparer.OrdinalIgnoreCase);
        // Paths already published are skipped ignoring case, so only new files are hashed and
        // sent.
        var (shares, _) = await WpnShare.HashAsync(files.Where(file => !current.Contains(file.Path)));
        await PublishSharesAsync(shares, false);
    }

    /// <summary>Sends the list in frames of at most 2,000 files; the Primary confirms each.</summary>
    internal async Task PublishSharesAsync(IReadOnlyCollection<WpnShare> shares, bool replace)
    {
        // The upload server learns the shares before the first frame is sent to the Primary.
        uploads.Add(shares, replace);
        var list = shares.ToArray();
        // The start == 0 condition makes the loop run at least once, so replacing with an empty
        // list still sends one frame with count 0. For 4,500 shares the chunks hold 2,000, 2,000
        // and 500.
        for (int start = 0; start == 0 || start < list.Length; start += 2000)
        {
            var chunk = list.Skip(start).Take(2000).ToArray();
            // Only the first frame of a replacing publish carries true; later frames and all
            // append frames add to the list.
            bool first = replace && start == 0;
            var stored = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The waiter is queued before sending, so its in-order confirmation cannot arrive
            // first.
            publishing.Enqueue(stored);
            await link.SendAsync(WpnWire.Publish, writer =>
            {
                writer.Write(first);
                writer.Write(chunk.Length);
                foreach (var share in chunk) share.Write(writer);
            });
            if (await Task.WhenAny(stored.Task, Task.Delay(15000)) != stored.Task) throw new TimeoutException("The Primary did not confirm the shared files.");
        }
        // published changes only after every chunk is confirmed. A replace starts from empty, and
        // an append keeps the old paths.
        published = [.. (replace ? [] : published).Concat(list.Select(share => share.Path))];
    }

    /// <summary>From now on only these files are served to other users.</summary>
    public void RestrictUploadsTo(IReadOnlyList<SharedFile> files) => uploads.Restrict(files.Select(file => file.Path));

    public void SetUploadSlots(int slots)
    {
        uploads.SetSlots(slots);
        // The new slot count is also sent to the Primary, without awaiting.
        _ = SendUploadStateAsync();
    }

    public void SetTransferLimits(long download, long upload)
    {
        // Exchange pairs with the Interlocked.Read in ReceiveDataAsync.
        Interlocked.Exchange(ref downloadLimit, download);
        uploads.ByteLimit = upload;
    }

    async Task SendUploadStateAsync()
    {
        // An IOException from a closed link is swallowed because callers do not await this task.
        try { await link.SendAsync(WpnWire.UploadState, writer => { writer.Write(uploads.Free); writer.Write(uploads.Slots); }); }
        catch (IOException) { }
    }
}

/// <summary>The answer to GetUserCompleteAsync: the completed user, or null.</summary>
public sealed record WpnUserCompletion(WpnRecipient? Recipient);
