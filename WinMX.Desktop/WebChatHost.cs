/*
 * Bridges web visitors into WinMX chat rooms by long-polling an HTTPS relay for batches of jobs,
 * answering each one and posting the results back. Update starts one background worker at a time,
 * only while online and when a key file exists. RunAsync signs every GET and POST with an HMAC of
 * that key, refreshes the public channel list in the background, and hands each job to
 * ProcessAsync. ProcessAsync lists rooms, opens a Visitor per join, and forwards messages and
 * queued room events on polls. Each Visitor owns one room connection and buffers its events under
 * a lock until the next poll.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using WinMX.Core;

namespace WinMX.Desktop;

/// <summary>
/// fetchChannels supplies raw room listings, log receives one line when a worker fails, and a
/// supplied httpClient replaces the shared static client.
/// </summary>
internal sealed class WebChatHost(Func<CancellationToken, Task<IReadOnlyList<WpnChannel>>> fetchChannels, Action<string> log, HttpClient? httpClient = null) : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Redirects are not followed, so a 3xx reaches the worker as its own response; the 5 s timeout
    /// bounds each poll and each post.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Fixed rooms returned by the "rooms" action and searched first on "join"; Id is what a
    /// visitor sends, Address is what RoomAddress.Endpoint resolves.
    /// </summary>
    private static readonly WebRoom[] Presets =
    [
        new("briratec", "SyleVio", "SyleVio_27778351684B"), new("en", "MXPie English Help Channel", "MXPie English Help Channel_BEBE3C441A2E"),
        new("nl", "MXPie Netherlands", "MXPie Het Nederlandse hulp kanaal_725795552BE2"), new("winmx", "WinMX Help Room", "WinMX Help Room_725795554133"),
        new("winmxworld", "WinMxWorld", "WinMxWorld.Com_BABA1354BABE")
    ];
    private CancellationTokenSource? stop;
    private Task? worker;
    /// <summary>
    /// Earliest Environment.TickCount64 at which Update may start a worker; each start moves it
    /// 5000 ms ahead, so a worker that keeps failing is restarted at most every five seconds.
    /// </summary>
    private long nextStart;

    private sealed record WebRoom(string Id, string Name, string Address, uint Users = 0, string Topic = "");
    private sealed record ChatRequest(string Action, string? Room, string? Name, string? Id, string[]? Messages);
    private sealed record Job(string Id, string Body);
    private sealed record Batch(Job[] Jobs);
    private sealed record Result(string Id, int Status, object? Body);
    private sealed record ChatEvent(string Kind, string Text);

    public void Update(bool online)
    {
        // Going offline cancels the worker, and through its linked tokens every visitor
        // connection.
        if (!online) { Dispose(); return; }
        // Returns while a worker is still running or during the 5 s back-off.
        if (worker is { IsCompleted: false } || Environment.TickCount64 < nextStart) return;
        // A worker that ended on an error left its visitors' room connections open: cancelling ends them.
        stop?.Cancel();
        stop?.Dispose();
        stop = null;
        nextStart = Environment.TickCount64 + 5000;
        string keyPath = Environment.GetEnvironmentVariable("ELLETIX_WEB_CHAT_KEY_FILE") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WinMX Community", "web-chat", "bridge.key");
        // nextStart is already advanced, so a missing key file is checked again no sooner than 5 s
        // later.
        if (!File.Exists(keyPath)) return;
        // The relay must be absolute https with no user info or fragment, otherwise no worker
        // starts.
        if (!Uri.TryCreate(Environment.GetEnvironmentVariable("ELLETIX_WEB_CHAT_RELAY") ?? "https://sylevio.com/webchat/gateway-bridge.php",
            UriKind.Absolute, out Uri? endpoint) || endpoint.Scheme != Uri.UriSchemeHttps || endpoint.UserInfo.Length != 0 || endpoint.Fragment.Length != 0) return;
        // Each worker gets its own source captured by the lambda, so cancelling it reaches that
        // worker even after stop is replaced.
        CancellationTokenSource lifetime = new();
        stop = lifetime;
        worker = Task.Run(() => RunAsync(endpoint, keyPath, lifetime));
    }

    public void Dispose()
    {
        CancellationTokenSource? lifetime = stop;
        stop = null;
        if (lifetime is null || worker is null) return;
        lifetime.Cancel();
        // The source is disposed only after the worker finishes, because the worker and its
        // visitors still read its token while unwinding.
        _ = worker.ContinueWith(_ => lifetime.Dispose(), TaskScheduler.Default);
    }

    private async Task RunAsync(Uri relay, string keyPath, CancellationTokenSource lifetime)
    {
        CancellationToken token = lifetime.Token;
        // The key file holds base64 text; the decoded bytes sign every request and are zeroed in
        // finally.
        byte[] secret = Convert.FromBase64String((await File.ReadAllTextAsync(keyPath, token)).Trim());
        try
        {
            WebRoom[] channels = [];
            DateTimeOffset fetched = DateTimeOffset.MinValue;
            // The first channel fetch runs alongside polling; channels stay empty until it
            // completes.
            Task<(WebRoom[] Channels, DateTimeOffset Fetched)>? refresh = GetChannelsAsync(token);
            Dictionary<string, Visitor> sessions = [];
            // Sessions idle for more than 25 s are dropped, on passes without jobs too. ToArray
            // lets entries be removed while iterating.
            void DropIdle(DateTimeOffset now)
            {
                foreach (KeyValuePair<string, Visitor> pair in sessions.Where(pair => now - pair.Value.Seen > TimeSpan.FromSeconds(25)).ToArray()) { sessions.Remove(pair.Key); pair.Value.Dispose(); }
            }
            while (!token.IsCancellationRequested)
            {
                // A fresh 24-byte nonce (48 hex characters) per pass signs both this pass's GET
                // and its POST.
                string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                string signedPath = $"{relay.AbsolutePath}?token={nonce}&timestamp={timestamp}&limit=3";
                using HMACSHA256 signer = new(secret);
                // Signed text is method, path with query, timestamp and nonce joined by newlines,
                // matching the query actually sent.
                byte[] mac = signer.ComputeHash(Encoding.UTF8.GetBytes($"GET\n{signedPath}\n{timestamp}\n{nonce}"));
                using HttpRequestMessage request = new(HttpMethod.Get, new Uri(relay, signedPath));
                request.Headers.TryAddWithoutValidation("X-Bridge-Signature", Convert.ToHexString(mac).ToLowerInvariant());
                using HttpResponseMessage response = await (httpClient ?? Http).SendAsync(request, token);
                // A 204 or 425 carries no jobs: idle sessions still expire, and a random 3 to 4.5
                // s wait precedes the next poll.
                if (response.StatusCode == HttpStatusCode.NoContent || (int)response.StatusCode == 425) { response.Dispose(); DropIdle(DateTimeOffset.UtcNow); await Task.Delay(Random.Shared.Next(3000, 4500), token); continue; }
                // A null body becomes an empty batch, so an empty results array is still posted.
                Batch batch = await response.Content.ReadFromJsonAsync<Batch>(Json, token) ?? new([]);
                response.Dispose();
                if (refresh?.IsCompleted == true)
                {
                    // A failed fetch clears channels but leaves fetched unchanged; with fetched
                    // still MinValue, the 90 s check below starts a new fetch on the same pass.
                    try { (channels, fetched) = await refresh; } catch (Exception ex) when (ex is WpnException or OperationCanceledException) { channels = []; }
                    refresh.Dispose();
                    refresh = null;
                }
                // After a successful fetch, the next one starts no sooner than 90 s later.
                if (refresh is null && DateTimeOffset.UtcNow - fetched >= TimeSpan.FromSeconds(90)) refresh = GetChannelsAsync(token);
                DateTimeOffset now = DateTimeOffset.UtcNow;
                Result[] results = new Result[batch.Jobs.Length];
                // Up to three attempts over the whole batch; an HttpRequestException on the first
                // two waits 300 then 600 ms (300 << i) and restarts from job 0, and a third
                // failure ends the worker through the outer catch.
                for (int i = 0; i < 3; i++)
                {
                    DropIdle(now);
                    try
                    {
                        // refresh is not null tells the client a fetch is still pending.
                        for (int j = 0; j < batch.Jobs.Length; j++) results[j] = await ProcessAsync(batch.Jobs[j], channels, fetched, refresh is not null, sessions, token);
                        break;
                    }
                    catch (HttpRequestException) when (i < 2) { await Task.Delay(300 << i, token); }
                }
                // The post is retried the same way; EnsureSuccessStatusCode turns a non-success
                // reply into the HttpRequestException that is retried.
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        // Serialized without the Web options, so the Result fields keep their
                        // declared names inside the results array.
                        byte[] body = JsonSerializer.SerializeToUtf8Bytes(new { results });
                        using HttpRequestMessage post = new(HttpMethod.Post, relay) { Content = new ByteArrayContent(body) };
                        post.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                        post.Headers.TryAddWithoutValidation("X-Bridge-Nonce", nonce);
                        // The POST signature covers the path, the lowercase hex SHA-256 of these
                        // exact body bytes and this pass's nonce, so the body must not change
                        // after hashing.
                        post.Headers.TryAddWithoutValidation("X-Bridge-Signature", Convert.ToHexString(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes($"POST\n{relay.AbsolutePath}\n{Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant()}\n{nonce}"))).ToLowerInvariant());
                        using HttpResponseMessage reply = await (httpClient ?? Http).SendAsync(post, token);
                        reply.EnsureSuccessStatusCode();
                        break;
                    }
                    catch (HttpRequestException) when (i < 2) { await Task.Delay(300 << i, token); }
                }
            }
            // Runs when the loop sees cancellation between awaits; when an exception skips it, the
            // visitors still end because their sources are linked to the cancelled token.
            refresh?.Dispose();
            foreach (Visitor visitor in sessions.Values) visitor.Dispose();
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { log($"Web chat unavailable: {ex.Message}"); }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }

    private async Task<(WebRoom[] Channels, DateTimeOffset Fetched)> GetChannelsAsync(CancellationToken token)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // A listing fetch is cut off after 22 s even while the worker keeps running.
        timeout.CancelAfter(TimeSpan.FromSeconds(22));
        // Keeps public listings, one per name ignoring case, at most the 350 with most users; Id
        // and Address keep the full name, and the shown name is the text before the last '_', so
        // "Room_ABC" shows as "Room". Topics lose colour codes and are clipped to 140 characters.
        return (
            [.. (await fetchChannels(timeout.Token)).Where(LanRooms.IsPublicListing).DistinctBy(room => room.Name, StringComparer.OrdinalIgnoreCase).OrderByDescending(room => room.Users).Take(350).Select(room => new WebRoom(room.Name, Plain(room.Name[..room.Name.LastIndexOf('_')]), room.Name, room.Users, Clip(Plain(room.Topic), 140)))],
            DateTimeOffset.UtcNow);
    }

    private static async Task<Result> ProcessAsync(Job job, WebRoom[] channels, DateTimeOffset fetched, bool refreshing, Dictionary<string, Visitor> sessions, CancellationToken token)
    {
        ChatRequest? request;
        // Bodies over 8192 characters and malformed JSON both end as a 400; the Web options match
        // property names case-insensitively.
        try { request = job.Body is { Length: <= 8192 } ? JsonSerializer.Deserialize<ChatRequest>(job.Body, Json) : null; }
        catch (JsonException) { request = null; }
        if (request is null) return new(job.Id, 400, new { error = "Invalid chat request." });
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Channels fetched more than 5 minutes ago are reported stale and cannot be joined;
        // presets always can.
        bool channelsStale = now - fetched > TimeSpan.FromMinutes(5);
        switch (request.Action)
        {
            case "rooms":
                return new(job.Id, 200, new { rooms = Presets });
            case "channels":
                // stale is only raised when there is a list to be stale.
                return new(job.Id, 200, new { channels, fetchedAt = fetched, stale = channels.Length > 0 && channelsStale, pending = refreshing, enabled = true });
            case "join":
                // Presets are searched first, so a fetched channel with the same Id as a preset is
                // never chosen.
                WebRoom? room = Presets.FirstOrDefault(value => value.Id == request.Room) ?? (channelsStale ? null : channels.FirstOrDefault(value => value.Id == request.Room));
                // Screen names are 1 to 24 ASCII letters, digits or underscores.
                if (room is null || request.Name is null || !Regex.IsMatch(request.Name, @"\A[A-Za-z0-9_]{1,24}\z")) return new(job.Id, 400, new { error = "Choose an available room and enter a valid screen name." });
                IPEndPoint endpoint = RoomAddress.Endpoint(room.Address);
                if (!LanRooms.IsPublicAddress(endpoint.Address) || LanRooms.IsDefaultGateway(endpoint.Address)) return new(job.Id, 400, new { error = "This room is unavailable." });
                // At most three visitors share the gateway; a fourth join gets 429 until one
                // leaves or idles out for 25 s.
                if (sessions.Count >= 3) return new(job.Id, 429, new { error = "The gateway is busy. Try again shortly." });
                // 32 random bytes give a 64-character hex session id, returned to the web client
                // for later polls.
                string id = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                sessions.Add(id, new(endpoint, room.Address, request.Name, token));
                return new(job.Id, 200, new { id });
            case "poll" or "leave":
                Visitor? session;
                if (request.Id is null || !sessions.TryGetValue(request.Id, out session)) return new(job.Id, 410, new { error = "This chat session ended. Join again." });
                if (request.Action == "leave") { sessions.Remove(request.Id); session.Dispose(); return new(job.Id, 200, new { }); }
                // Seen is refreshed before the messages are checked, so a rejected poll still
                // keeps the session alive.
                session.Seen = now;
                string[] messages = request.Messages ?? [];
                // The whole poll is rejected and nothing is sent if there are more than eight
                // lines, or any line is null, empty after trimming, longer than 230 characters
                // after trimming, starts with '/' or holds a control character.
                if (messages.Length > 8 || messages.Any(message => message is null || message.Trim().Length is > 230 or 0 || message.TrimStart().StartsWith('/') || message.Any(char.IsControl)))
                    return new(job.Id, 400, new { error = "Enter up to eight chat messages. Room commands are disabled on this page." });
                // A room that has dropped the visitor, or not yet accepted the join, takes no lines; the
                // poll then reports that state instead of the failure ending the bridge for every visitor.
                try { await session.SendAsync(messages, token); }
                catch (Exception e) when (e is IOException or InvalidOperationException or System.Net.Sockets.SocketException) { }
                return new(job.Id, 200, session.Poll());
            default:
                return new(job.Id, 400, new { error = "Unknown chat action." });
        }
    }

    private static string Clip(string text, int limit) => text[..Math.Min(text.Length, limit)];
    /// <summary>
    /// Keeps only the text of each parsed run, dropping colour codes.
    /// </summary>
    private static string Plain(string text) => string.Concat(ChatColours.Parse(text).Select(run => run.Text));

    /// <summary>
    /// One room connection per joined visitor; the connection starts in the constructor and runs
    /// until the room ends it or Dispose cancels it.
    /// </summary>
    private sealed class Visitor : IDisposable
    {
        private readonly CancellationTokenSource stop;
        private readonly Task connection;
        private readonly RoomSession room = new(new WinMxChatCipher(false), null);
        private readonly Queue<ChatEvent> events = [];
        private string topic = "";
        private bool joined;
        private bool closed;
        /// <summary>
        /// Starts at creation, giving a new session 25 s to make its first poll.
        /// </summary>
        public DateTimeOffset Seen { get; set; } = DateTimeOffset.UtcNow;
        public Visitor(IPEndPoint endpoint, string address, string name, CancellationToken token)
        {
            stop = CancellationTokenSource.CreateLinkedTokenSource(token);
            connection = ConnectAsync(endpoint, address, ChatUsername.ForLogin(name, null));
        }
        private async Task ConnectAsync(IPEndPoint endpoint, string address, string name)
        {
            // Receive is called for each room message while this runs, on the connection's own
            // task.
            try { await room.RunAsync(endpoint, address, name, Receive, stop.Token, ConnectionType.Inbound, null); }
            catch (Exception e) when (e is IOException or System.Net.Sockets.SocketException or InvalidDataException or InvalidOperationException or OperationCanceledException or ArgumentException)
            {
                // Locked because Receive and this handler run on the connection task while Poll
                // runs on the worker; once Dispose has cancelled, no error is queued.
                lock (events)
                    if (!stop.IsCancellationRequested)
                        Add("error", joined ? "The WinMX room ended the connection." : "The gateway could not join this WinMX room. Try again shortly.");
            }
            finally
                { lock (events) closed = true; }
        }
        private void Receive(RoomMessage message)
        {
            lock (events)
            {
                switch (message.Type)
                {
                    case 102:
                        joined = true;
                        Add("joined", "");
                        break;
                    case 201 or 203 or 210 or 211 or 301:
                        Add("text", Plain(message.Text));
                        break;
                    case 300:
                        // The topic is kept for every later poll and also shown once as a text
                        // line.
                        topic = Plain(message.Text);
                        Add("text", topic);
                        break;
                }
            }
        }
        private void Add(string kind, string text)
        {
            // Callers hold the lock; the queue is capped at 96 events by dropping the oldest.
            if (events.Count == 96) events.Dequeue();
            events.Enqueue(new(kind, Clip(text, 400)));
        }
        public async Task SendAsync(string[] messages, CancellationToken token)
        {
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token, stop.Token);
            foreach (string message in messages)
            {
                // Lines are sent one at a time in order, with colour codes stripped before
                // ChatColours.ToWire.
                string text = Plain(message);
                await room.SendAsync(1, text, ChatColours.ToWire(text), linked.Token);
            }
        }
        public object Poll()
        {
            lock (events)
            {
                // Polling drains the queue, so each event is returned exactly once.
                ChatEvent[] result = [.. events];
                events.Clear();
                return new { events = result, closed, topic };
            }
        }
        public void Dispose()
        {
            stop.Cancel();
            // The source is disposed only after the connection task ends, since that task still
            // observes its token.
            _ = connection.ContinueWith(_ => stop.Dispose(), TaskScheduler.Default);
        }
    }
}
