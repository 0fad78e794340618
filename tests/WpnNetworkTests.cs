/*
 * Tests that start one peer cache server, register Primaries with it and connect Secondaries
 * through it, then check joining, renaming, slot limits, message and lookup routing between
 * Primaries, channel lists, port conflicts, address blocking and the loss of a Primary. The cache
 * and the open list are shared by every helper. Each connection the helpers create is kept until
 * Dispose. Within and Next turn events and calls into awaited tasks that fail after a timeout.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using PeerCache;
using WinMX.Core;

namespace WinMX.Tests;

/// <summary>Primaries and Secondaries of this program meeting through the peer cache stand-in, all on loopback.</summary>
public sealed class WpnNetworkTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own cache server. Tests reach it only through its TcpPort and
    /// UdpPort properties.
    /// </summary>
    readonly PeerCacheServer cache = new(0, 0);
    /// <summary>
    /// Every Primary and Secondary made by the helpers goes here. A Primary that a test disposes
    /// early stays in the list and is disposed again here.
    /// </summary>
    readonly List<IDisposable> open = [];
    internal int CacheTcpPort => cache.TcpPort;

    public void Dispose()
    {
        foreach (var item in open) item.Dispose();
        cache.Dispose();
    }

    internal async Task<WpnPrimaryConnection> PrimaryAsync(string name, int slots = 2, ushort tcpPort = 0)
    {
        // Registers with the cache over both its UDP and TCP ports. slots caps how many
        // Secondaries it accepts, as the slot-limit test shows with slots set to 1.
        var primary = await WpnPrimaryConnection.ConnectAsync("127.0.0.1", tcpPort, 0, _ => { }, default, cache.UdpPort, _ => { }, cache.TcpPort, slots);
        open.Add(primary);
        // The identity is set right after connecting, so tests can address this Primary by the
        // login made from name.
        primary.UpdateLocalIdentity(primary.CreateIdentity(ChatUsername.ForLogin(name)), ConnectionType.Cable);
        return primary;
    }

    internal async Task<WpnSession> SecondaryAsync(string name, ushort uploadPort = 0, int uploadSlots = 1, Action<WpnUploadStatus>? uploads = null)
    {
        // The last argument is true only when an upload port is given.
        var session = await WpnSession.ConnectAsync("127.0.0.1", cache.TcpPort, name, ConnectionType.DSL, _ => { }, default, _ => { },
            uploadPort, uploads, uploadSlots, uploadPort != 0);
        open.Add(session);
        return session;
    }

    /// <summary>
    /// Returns the task's result if it finishes first, otherwise throws TimeoutException. With the
    /// default of 10 seconds the race is against a 10000 ms delay. The losing task is not
    /// cancelled.
    /// </summary>
    static async Task<T> Within<T>(Task<T> task, int seconds = 10) =>
        await Task.WhenAny(task, Task.Delay(seconds * 1000)) == task ? await task : throw new TimeoutException("No answer in time.");

    static async Task Within(Task task, int seconds = 10)
    {
        if (await Task.WhenAny(task, Task.Delay(seconds * 1000)) != task) throw new TimeoutException("No answer in time.");
        // Awaiting again rethrows the task's own exception, which the lost-Primary test relies on
        // to see an IOException.
        await task;
    }

    /// <summary>
    /// The first value passed to the callback completes the task, and later values are dropped by
    /// TrySetResult. The handler stays subscribed. Running continuations asynchronously keeps the
    /// awaiting test off the thread that raised the event.
    /// </summary>
    static Task<T> Next<T>(Action<Action<T>> subscribe)
    {
        var next = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(value => next.TrySetResult(value));
        return next.Task;
    }

    [Fact(Timeout = 30000)]
    public async Task SecondaryJoinsThroughTheCacheAndRenames()
    {
        var primary = await PrimaryAsync("hub");
        // Exactly one entry is listed after one Primary has registered.
        Assert.Single(await PeerCacheClient.FetchAsync("127.0.0.1", cache.TcpPort, default));
        Assert.Equal(IPAddress.Loopback, primary.ObservedAddress);
        var alice = await SecondaryAsync("alice");
        Assert.Equal(primary.IncomingTcpPort, alice.Identity.PrimaryPort);
        Assert.Equal(1, primary.IncomingSecondaryCount);
        // A second user who chose the same screen name gets a login of their own, and both stay.
        var twin = await SecondaryAsync("alice");
        Assert.NotEqual(alice.Identity.Name, twin.Identity.Name);
        Assert.Equal(2, primary.IncomingSecondaryCount);
        // The waiter is subscribed before RenameAsync so the IdentityChanged event cannot be
        // missed.
        var renamed = Next<WpnRecipient>(handler => alice.IdentityChanged += (_, identity) => handler(identity));
        await alice.RenameAsync("alicia", ConnectionType.Cable);
        Assert.StartsWith("alicia_", (await Within(renamed)).Name);
        Assert.Equal(ChatUsername.ForLogin("alicia", ChatUsername.ForLogin("alice")), alice.Identity.Name);
    }

    [Fact(Timeout = 30000)]
    public async Task SlotLimitSendsTheNextSecondaryToAnotherPrimary_AndMessagesCrossBothWays()
    {
        var first = await PrimaryAsync("one", slots: 1);
        int limited = 0;
        first.IncomingConnectionsLimited += () => limited++;
        var alice = await SecondaryAsync("alice");
        var second = await PrimaryAsync("two", slots: 1);
        var bob = await SecondaryAsync("bob");
        Assert.Equal(second.IncomingTcpPort, bob.Identity.PrimaryPort);
        // Both Primaries are at their single slot, so a third Secondary fails with an IOException.
        await Assert.ThrowsAnyAsync<IOException>(() => SecondaryAsync("carol"));
        // The delay gives the full Primary time to raise IncomingConnectionsLimited before the
        // count is checked.
        await Task.Delay(200);
        Assert.Equal(1, first.IncomingSecondaryCount);
        Assert.True(limited > 0, "the full Primary did not report the refused Secondary");

        var toBob = Next<WpnPrivateMessage>(handler => bob.PrivateMessage += handler);
        Assert.True(await alice.SendPrivateAsync(bob.Identity, "hello bob"));
        var received = await Within(toBob);
        Assert.Equal(("hello bob", alice.Identity), (received.Text, received.Sender));

        var toPrimary = Next<WpnPrivateMessage>(handler => first.PrivateMessage += handler);
        Assert.True(await bob.SendPrivateAsync(first.CreateIdentity(ChatUsername.ForLogin("one")), "hello hub"));
        Assert.Equal(bob.Identity, (await Within(toPrimary)).Sender);
        var toAlice = Next<WpnPrivateMessage>(handler => alice.PrivateMessage += handler);
        Assert.True(await second.SendPrivateAsync(second.CreateIdentity(ChatUsername.ForLogin("two")), alice.Identity, "from two"));
        Assert.Equal("from two", (await Within(toAlice)).Text);

        // Once alice is ignored, the send still reports success, but bob's handler must not run
        // within 300 ms.
        var ignored = new WpnIgnoredUsers();
        ignored.Set([alice.Identity.Name]);
        bob.SetIgnoredUsers(ignored);
        bool dropped = true;
        bob.PrivateMessage += _ => dropped = false;
        Assert.True(await alice.SendPrivateAsync(bob.Identity, "ignored"));
        await Task.Delay(300);
        Assert.True(dropped);
        // A name that no Primary knows makes the send report false.
        Assert.False(await alice.SendPrivateAsync(bob.Identity with { Name = "nobody_00000000" }, "lost"));
    }

    [Fact(Timeout = 30000)]
    public async Task WhoisBrowseAndChannelListsCrossPrimaries()
    {
        var first = await PrimaryAsync("one", slots: 1);
        var alice = await SecondaryAsync("alice");
        var second = await PrimaryAsync("two", slots: 1);
        var bob = await SecondaryAsync("bob");
        var replies = new List<WpnLookup>();
        var finished = new TaskCompletionSource<bool>();
        // The handler completes the wait after four replies, one for each request below.
        alice.LookupReply += reply => { lock (replies) replies.Add(reply); if (replies.Count == 4) finished.TrySetResult(true); };
        await alice.RequestLookupAsync(bob.Identity, false);
        await alice.RequestLookupAsync(bob.Identity with { Name = "nobody_00000000" }, false);
        await alice.RequestLookupAsync(bob.Identity, true);
        await alice.RequestLookupAsync(bob.Identity with { PrimaryPort = 1 }, true);
        await Within(finished.Task);
        Assert.Contains(replies, reply => reply.Type == 5002 && reply.Text.Contains(bob.Identity.Name));
        Assert.Contains(replies, reply => reply.Type == 5003 && reply.Recipient.Name == "nobody_00000000");
        Assert.Contains(replies, reply => reply.Type == 7110 && reply.Recipient == bob.Identity);
        Assert.Contains(replies, reply => reply.Type == 7120);
        Assert.Equal(alice.Identity, (await bob.GetUserCompleteAsync("alice")).Recipient);
        Assert.Null((await bob.GetUserCompleteAsync("zed")).Recipient);

        // The channel is listed on the second Primary while alice sits on the first, so the list
        // must cross Primaries.
        second.ListedChannel = new WpnChannel("Lobby_7F0000011F90", 3, 40, "welcome");
        Assert.Contains((await alice.FetchChannelsAsync(default, null)), channel => channel.Name == "Lobby_7F0000011F90");
        Assert.Contains(await WpnChannelBrowser.FetchViaCacheAsync("127.0.0.1", cache.TcpPort, default), channel => channel.Topic == "welcome");
    }

    [Fact(Timeout = 30000)]
    public async Task PortConflictBlockedAddressAndLostPrimary()
    {
        var primary = await PrimaryAsync("one");
        // Binding the port a running Primary holds surfaces as an IOException wrapping a
        // SocketException with AddressAlreadyInUse.
        var conflict = await Assert.ThrowsAsync<IOException>(() => PrimaryAsync("two", tcpPort: primary.IncomingTcpPort));
        Assert.Equal(SocketError.AddressAlreadyInUse, Assert.IsType<SocketException>(conflict.InnerException).SocketErrorCode);
        Assert.True(await IncomingPortDiagnostics.CheckTcpAsync(primary.IncomingTcpPort, default));
        Assert.True(await IncomingPortDiagnostics.CheckUdpAsync(primary.IncomingUdpPort, default));

        // Blocking loopback refuses every local Secondary. Clearing the list lets alice join
        // afterwards.
        primary.SetBlockedAddresses([IPAddress.Loopback]);
        await Assert.ThrowsAnyAsync<Exception>(() => SecondaryAsync("blocked"));
        primary.SetBlockedAddresses([]);
        var alice = await SecondaryAsync("alice");
        // Disposing the Primary must make alice's ListenAsync fail with an IOException within 10
        // seconds and leave the session closed.
        primary.Dispose();
        await Assert.ThrowsAnyAsync<IOException>(() => Within(alice.ListenAsync()));
        Assert.True(alice.IsClosed);
        // After disposal the Primary's incoming port no longer answers the TCP check.
        Assert.False(await IncomingPortDiagnostics.CheckTcpAsync(primary.IncomingTcpPort, default));
        // A restart binds the same port again while the closed links wait out TIME_WAIT.
        var again = await PrimaryAsync("three", tcpPort: primary.IncomingTcpPort);
        Assert.Equal(again.IncomingTcpPort, (await SecondaryAsync("alice")).Identity.PrimaryPort);
    }
}
