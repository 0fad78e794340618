#pragma warning disable xUnit1031, xUnit1051 // short blocking waits, each bounded in time
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using WebChatRelay;
using WinMX.Core;
using WinMX.Desktop;

namespace WinMX.Tests;

/// <summary>The web chat bridge (WebChatHost) polled by the relay stand-in, with a visitor in a hosted room.</summary>
public sealed class WebChatTests
{
    // The bridge joins only rooms at public addresses. The room is hosted on a documentation address
    // (TEST-NET-2) that exists only in a network namespace of this test's own: outside it, the test
    // runs itself again inside one.
    const string InNamespace = "ELLETIX_TEST_WEB_CHAT_NAMESPACE";
    /// <summary>
    /// Inside the namespace this address is added to loopback, and room.AddressFor(Host) gives the
    /// address the bridge is told about.
    /// </summary>
    static readonly IPAddress Host = IPAddress.Parse("198.51.100.7");

    [Fact]
    public void VisitorJoinsHostedRoomChatsAndLeaves()
    {
        // The outer run only checks that the child run passed. Every other assertion runs in the
        // child.
        if (Environment.GetEnvironmentVariable(InNamespace) is null) { RunInOwnNetworkNamespace(nameof(VisitorJoinsHostedRoomChatsAndLeaves)); return; }
        // The same random 32-byte key reaches the bridge through the key file and the relay
        // through its constructor.
        byte[] key = new byte[32];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(key);
        string keyFile = Path.GetTempFileName();
        File.WriteAllText(keyFile, Convert.ToBase64String(key));
        Environment.SetEnvironmentVariable("ELLETIX_WEB_CHAT_KEY_FILE", keyFile);
        // No connection to this URL is made, because RelayHandler answers every request
        // in-process.
        Environment.SetEnvironmentVariable("ELLETIX_WEB_CHAT_RELAY", "https://localhost/webchat/gateway-bridge.php");
        using var host = new PrimaryRoom("Lobby", "Owner_0000001", Path.GetTempFileName(), allowRemote: true);
        var room = host.Room;
        room.RestoreProfile("Web topic", "", null);
        string address = room.AddressFor(Host);
        var relay = new Relay(key) { Hold = TimeSpan.FromSeconds(1) };
        var log = new ConcurrentQueue<string>();
        // The listing delegate offers one channel at the room's address with its topic. The log
        // queue collects the bridge's reports, which must stay empty.
        using var bridge = new WebChatHost(_ => Task.FromResult<IReadOnlyList<WpnChannel>>([new(address, 0, 10, "Web topic")]), log.Enqueue, new HttpClient(new RelayHandler(relay)));
        bridge.Update(true);

        var owner = new BlockingCollection<RoomMessage>();
        var ownerSession = new RoomSession(new WinMxChatCipher(), "test");
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The discarded session ends when the 30-second stop token fires.
        _ = Task.Run(() => ownerSession.RunAsync(RoomAddress.Endpoint(room.LocalJoinAddress), "Lobby", "Owner_0000001", owner.Add, stop.Token, ConnectionType.Cable, null));
        WaitFor(owner, m => m.Type == 102);

        // The rooms and channels jobs list what the bridge offers. A join to an unknown room gets
        // a 400 with the given text.
        var (rooms, channels, unknown) = (Ask(relay, new { action = "rooms" }), Ask(relay, new { action = "channels" }), Ask(relay, new { action = "join", room = "nowhere", name = "Visitor" }));
        Assert.Equal(200, rooms.Status);
        Assert.Contains(rooms.Body.GetProperty("rooms").EnumerateArray(), r => r.GetProperty("Id").GetString() == "en");
        Assert.Equal(address, Assert.Single(channels.Body.GetProperty("channels").EnumerateArray()).GetProperty("Address").GetString());
        Assert.Equal((400, "Choose an available room and enter a valid screen name."), (unknown.Status, unknown.Body.GetProperty("error").GetString()));

        var joined = Ask(relay, new { action = "join", room = address, name = "Visitor" });
        Assert.Equal(200, joined.Status);
        string id = joined.Body.GetProperty("id").GetString()!;
        // A page sends only once the room has accepted the visitor.
        Assert.Contains("joined:", PollUntil(relay, id, "joined:"));
        // A whitespace-only message and a slash command are refused with the same 400 error. The
        // plain line is accepted.
        var (sent, empty, command) = (Ask(relay, new { action = "poll", id, messages = new[] { "hello from the web" } }),
            Ask(relay, new { action = "poll", id, messages = new[] { " " } }), Ask(relay, new { action = "poll", id, messages = new[] { "/kick Owner" } }));
        Assert.Equal(200, sent.Status);
        // The speaker only has to start with "Visitor", because the room may give the visitor a
        // different full name.
        Assert.EndsWith("hello from the web", WaitFor(owner, m => m.Type == 201 && m.Speaker!.StartsWith("Visitor")).Text);
        foreach (var refused in new[] { empty, command })
            Assert.Equal((400, "Enter up to eight chat messages. Room commands are disabled on this page."), (refused.Status, refused.Body.GetProperty("error").GetString()));

        ownerSession.SendTextAsync("hi visitor", stop.Token).GetAwaiter().GetResult();
        // The owner's line reaches the visitor as a "text" event whose text starts with the
        // owner's name.
        Assert.Contains(PollUntil(relay, id, "hi visitor"), text => text.StartsWith("text:Owner") && text.EndsWith("hi visitor"));
        Assert.Equal("Web topic", Ask(relay, new { action = "poll", id }).Body.GetProperty("topic").GetString());

        Assert.Equal(200, Ask(relay, new { action = "leave", id }).Status);
        WaitFor(owner, m => m.Type == 115 && m.User!.Name.StartsWith("Visitor"));
        // After leave, polling the same id returns 410.
        Assert.Equal(410, Ask(relay, new { action = "poll", id }).Status);

        // A visitor whom the room drops learns it on the next poll, and a line sent after that does not end the bridge.
        string kicked = Ask(relay, new { action = "join", room = address, name = "Second" }).Body.GetProperty("id").GetString()!;
        PollUntil(relay, kicked, "joined:");
        ownerSession.SendTextAsync("/kick " + WaitFor(owner, m => m.User?.Name.StartsWith("Second") == true).User!.Name, stop.Token).GetAwaiter().GetResult();
        // The kicked visitor learns of it as an error event.
        Assert.Contains("error:The WinMX room ended the connection.", PollUntil(relay, kicked, "ended the connection."));
        // A send after that returns closed as true instead of failing.
        Assert.True(Ask(relay, new { action = "poll", id = kicked, messages = new[] { "still there?" } }).Body.GetProperty("closed").GetBoolean());
        // An empty log shows that none of these exchanges made the bridge report anything.
        Assert.Empty(log);
    }

    static (int Status, JsonElement Body) Ask(Relay relay, object request)
    {
        // Each job is serialized, then awaited for at most 15 seconds. The body is parsed as JSON
        // whatever the status.
        var reply = relay.AskAsync(JsonSerializer.Serialize(request));
        Assert.True(reply.Wait(TimeSpan.FromSeconds(15)), "the bridge did not answer the job");
        return (reply.Result.Status, JsonDocument.Parse(reply.Result.Body).RootElement);
    }

    /// <summary>The visitor's events as "kind:text", polled until one ends with the text (ten polls, 200 ms apart, at most).</summary>
    static List<string> PollUntil(Relay relay, string id, string end)
    {
        var events = new List<string>();
        // Events collect across polls, and polling stops early once any event ends with the wanted
        // text. For example, if "joined:" arrives on the third poll, three polls and two sleeps
        // happen.
        for (int i = 0; i < 10 && !events.Any(text => text.EndsWith(end)); i++)
        {
            // The first poll goes out at once, with no sleep before it.
            if (i > 0) Thread.Sleep(200);
            events.AddRange(Ask(relay, new { action = "poll", id }).Body.GetProperty("events").EnumerateArray().Select(e => e.GetProperty("Kind").GetString() + ":" + e.GetProperty("Text").GetString()));
        }
        return events;
    }

    static RoomMessage WaitFor(BlockingCollection<RoomMessage> messages, Func<RoomMessage, bool> match)
    {
        // The ten seconds cover the whole wait. Non-matching messages are dropped.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true) if (messages.Take(timeout.Token) is var message && match(message)) return message;
    }

    /// <summary>Runs this one test in a new network namespace whose loopback also carries the test host address.</summary>
    static void RunInOwnNetworkNamespace(string test)
    {
        // The shell brings loopback up, adds Host/32 to it, then execs mono on this assembly with
        // -method for the one test. $0 and $1 receive the quoted assembly path and test name.
        var start = new ProcessStartInfo("unshare", $"-n sh -c \"ip link set lo up && ip addr add {Host}/32 dev lo && exec mono \\\"$0\\\" -method \\\"$1\\\" -noColor\" "
            + $"\"{typeof(WebChatTests).Assembly.Location}\" \"{typeof(WebChatTests).FullName}.{test}\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // The variable makes the child run the test body instead of starting another namespace.
        start.EnvironmentVariables[InNamespace] = "1";
        using var process = Process.Start(start)!;
        // Both streams are read at once, so the child cannot block on a full pipe.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        // A child still running after 90 seconds is killed.
        if (!process.WaitForExit(90_000)) process.Kill();
        // The test passes only if the runner's summary shows one test with no errors or failures.
        // On failure, both outputs become the message.
        Assert.True(output.Wait(5000) && output.Result.Contains("Total: 1, Errors: 0, Failed: 0"), output.Result + errors.Result);
    }

    /// <summary>Hands the bridge's requests straight to the relay stand-in, in place of HTTPS on loopback.</summary>
    sealed class RelayHandler(Relay relay) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // A request without content is passed on as an empty body.
            byte[] body = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync();
            // The relay gets the method, path and query. Its header lookup returns the first value
            // or null.
            var (status, text) = await relay.HandleAsync(request.Method.Method, request.RequestUri!.PathAndQuery,
                name => request.Headers.TryGetValues(name, out var values) ? values.First() : null, body);
            return new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(text) };
        }
    }
}
