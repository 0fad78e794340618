/*
 * Exercises a room hosted by PrimaryRoom, using real RoomSession clients on loopback. Each client
 * runs on the thread pool and pushes its messages into a blocking queue, which the tests drain
 * with bounded waits. Every test instance gets a fresh host and its own bans file. Dispose cancels
 * every joined client before disposing the host and deleting that file. Join starts a session
 * without waiting, Joined also waits for a type 102 message, and RefusalText waits for a session
 * to end and returns the IOException message that ended it. The last two tests call LanRooms
 * members directly.
 */
#pragma warning disable xUnit1031, xUnit1051 // short blocking waits, each bounded in time
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using WinMX.Core;

namespace WinMX.Tests;

/// <summary>Chat rooms on loopback: RoomSession clients against a HostedRoom on a Primary.</summary>
public sealed class RoomTests : IDisposable
{
    /// <summary>
    /// The same name is given to PrimaryRoom as the room's owner, and the tests expect a session
    /// that logs in with it to get RoomRank.Co.
    /// </summary>
    const string Owner = "Owner_00000001";
    /// <summary>
    /// The Guid gives each test instance its own bans file. OperatorsKickBanAndRedirect reads it
    /// back after /ban, and Dispose deletes it.
    /// </summary>
    readonly string bans = Path.Combine(Path.GetTempPath(), "room-bans-" + Guid.NewGuid().ToString("N") + ".txt");
    readonly PrimaryRoom host;
    readonly HostedRoom room;
    /// <summary>
    /// Join records every client here so Dispose can cancel sessions that a test left running.
    /// </summary>
    readonly List<Client> clients = [];

    public RoomTests()
    {
        host = new PrimaryRoom("Lobby", Owner, bans);
        room = host.Room;
    }

    /// <summary>
    /// The flag sets both the cipher mode and whether RoomSession gets "test" or null as its second
    /// argument.
    /// </summary>
    sealed class Client(bool encrypt)
    {
        /// <summary>
        /// The session adds messages here from its own thread. WaitFor takes them out, so each
        /// message can be matched only once.
        /// </summary>
        public readonly BlockingCollection<RoomMessage> Messages = [];
        public readonly RoomSession Session = new(new WinMxChatCipher(encrypt), encrypt ? "test" : null);
        /// <summary>
        /// The 20-second token ends the session even if neither the test nor Dispose cancels it.
        /// </summary>
        public readonly CancellationTokenSource Stop = new(TimeSpan.FromSeconds(20));
        public Task Run = Task.CompletedTask;

        /// <summary>The first message that matches, waiting at most five seconds.</summary>
        public RoomMessage WaitFor(Func<RoomMessage, bool> match)
        {
            // The five seconds cover the whole search, not each message. A message that never
            // comes makes Take throw OperationCanceledException, so the test fails instead of
            // hanging.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            while (true)
            {
                var message = Messages.Take(timeout.Token);
                // Messages that do not match are dropped. A later WaitFor for one of them will not
                // find it, so tests must wait in arrival order.
                if (match(message)) return message;
            }
        }
    }

    Client Join(string login, string? password = null, IPEndPoint? at = null, bool encrypt = true)
    {
        var client = new Client(encrypt);
        // RunAsync runs on the thread pool, so the test thread only waits on the queue. With no
        // endpoint given, the client connects to the room's LocalJoinAddress.
        client.Run = Task.Run(() => client.Session.RunAsync(at ?? RoomAddress.Endpoint(room.LocalJoinAddress), "Lobby", login,
            client.Messages.Add, client.Stop.Token, ConnectionType.Cable, null, null, 3, false, password));
        clients.Add(client);
        return client;
    }

    Client Joined(string login, string? password = null, bool encrypt = true)
    {
        var client = Join(login, password, encrypt: encrypt);
        // This returns only after a type 102 message arrives, within WaitFor's five seconds.
        client.WaitFor(message => message.Type == 102);
        return client;
    }

    static string RefusalText(Client client)
    {
        // Waiting on the IAsyncResult handle gives a bounded wait that does not throw. Task.Wait
        // would rethrow the session's failure wrapped in an AggregateException.
        Assert.True(((IAsyncResult)client.Run).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5)), "the session did not end");
        // The test fails if the session ended without a fault or with another exception type. The
        // tests match on the message text.
        return Assert.IsType<IOException>(client.Run.Exception?.InnerException).Message;
    }

    [Fact]
    public void GuestsChatActRenameAndSeeEachOther()
    {
        var owner = Joined(Owner);
        var guest = Joined("Guest_00000002", encrypt: false); // plain, as the web bridge joins
        // The owner login is ranked Co, and the owner also receives a type 118 entry for itself.
        Assert.Equal(RoomRank.Co, owner.WaitFor(m => m.Type == 118 && m.User!.Name == Owner).User!.Rank);
        owner.WaitFor(m => m.Type == 210 && m.Text == "Guest_00000002 (Cable 3 files) has entered");
        Assert.Equal(Owner, guest.WaitFor(m => m.Type == 111).User!.Name);
        Assert.StartsWith("ElleTix Chat Server - ", guest.WaitFor(m => m.Type == 39173).Text);

        guest.Session.SendTextAsync("hello room", CancellationToken.None).Wait();
        var line = owner.WaitFor(m => m.Type == 201);
        Assert.Equal(("Guest_00000002", "Guest_00000002: hello room"), (line.Speaker, line.Text));
        guest.Session.SendTextAsync("/me waves", CancellationToken.None).Wait();
        // The login Guest_00000002 appears in the type 203 text as just "Guest".
        Assert.Equal("Guest waves", owner.WaitFor(m => m.Type == 203).Text);

        // The rename carries a new recipient and a file count of 7. The owner's type 114 message
        // holds the old name in PreviousUser and the new name and count in User.
        guest.Session.RenameAsync(new WpnRecipient("Renamed_00000002", 0x0100007f, 6699), ConnectionType.DSL, CancellationToken.None, 7).Wait();
        var rename = owner.WaitFor(m => m.Type == 114);
        Assert.Equal(("Guest_00000002", "Renamed_00000002", 7u), (rename.PreviousUser!.Name, rename.User!.Name, rename.User.Files));

        owner.Session.RenameAsync(new WpnRecipient("OwnerX_00000001", 0x0100007f, 6699), ConnectionType.Cable, CancellationToken.None, 0).Wait();
        // The owner keeps rank Co after renaming to a name other than Owner.
        Assert.Equal(RoomRank.Co, owner.WaitFor(m => m.Type == 114 && m.User!.Name == "OwnerX_00000001").User!.Rank);
        owner.Session.SendTextAsync("/topic Fresh topic", CancellationToken.None).Wait();
        Assert.Equal("Fresh topic", guest.WaitFor(m => m.Type == 300).Text);
        // The topic is both sent to guests as type 300 and stored in the room profile.
        Assert.Equal("Fresh topic", room.ReadProfile().Topic);

        // Cancelling ends the guest's session, and the owner sees its departure under the new
        // name.
        guest.Stop.Cancel();
        Assert.Equal("Renamed_00000002", owner.WaitFor(m => m.Type == 115).User!.Name);
        Assert.Equal("Renamed_00000002 has left the room.", owner.WaitFor(m => m.Type == 210).Text);
    }

    [Fact]
    public void TakenNameAndUnreachableRoomAreReported()
    {
        Joined("Guest_00000002");
        // A second session with a login already in the room is refused.
        Assert.Contains("already entered", RefusalText(Join("Guest_00000002")));
        // FreePort returns a port that had no listener when probed, so connecting to it fails.
        var closed = new IPEndPoint(IPAddress.Loopback, WpnFilesTests.FreePort());
        Assert.Contains("Unable to reach", RefusalText(Join("Other_00000003", at: closed)));
    }

    [Fact]
    public void LimitGuardsTheDoorAndThePasswordSignsIn()
    {
        var owner = Joined(Owner);
        // With the owner inside, a limit of 1 turns the next join away. The limit is raised back
        // to 5 so later joins succeed.
        room.ParticipantLimit = 1;
        Assert.Equal("This room is full.", RefusalText(Join("Guest_00000002")));
        room.ParticipantLimit = 5;

        owner.Session.SendTextAsync("/setpassword secret", CancellationToken.None).Wait();
        owner.WaitFor(m => m.Type == 211 && m.Text == "Room password set.");
        // A wrong password still admits the guest, because Joined returns, but without rank. The
        // later /login with the right password makes the guest an Operator.
        var guest = Joined("Guest_00000002", "guess");
        Assert.Equal("Wrong room password.", guest.WaitFor(m => m.Type == 211).Text);
        Assert.Equal(RoomRank.None, owner.WaitFor(m => m.Type == 118).User!.Rank);
        guest.Session.SendTextAsync("/login secret", CancellationToken.None).Wait();
        Assert.Equal(RoomRank.Operator, owner.WaitFor(m => m.Type == 114).User!.Rank);

        var (_, _, verifier) = room.ReadProfile();
        // Passing back the verifier from ReadProfile keeps the password while clearing the topic
        // and setting the welcome text. The welcome text arrives before the sign-in notice.
        room.RestoreProfile("", "Welcome!", verifier);
        var third = Joined("Third_00000003", "secret");
        Assert.Equal("Welcome!", third.WaitFor(m => m.Type == 211).Text);
        Assert.Equal("You are signed in as a room operator.", third.WaitFor(m => m.Type == 211).Text);
        Assert.Equal(RoomRank.Operator, owner.WaitFor(m => m.Type == 118 && m.User!.Name == "Third_00000003").User!.Rank);
    }

    [Fact]
    public void OperatorsKickBanAndRedirect()
    {
        var owner = Joined(Owner);
        var kicked = Joined("Kicked_00000002");
        owner.Session.SendTextAsync("/kick Kicked_00000002", CancellationToken.None).Wait();
        Assert.Contains("closed", RefusalText(kicked));

        var banned = Joined("Banned_00000003");
        owner.Session.SendTextAsync("/ban Banned_00000003", CancellationToken.None).Wait();
        // Only the end of the banned session is awaited here. Its message is not checked.
        RefusalText(banned);
        Assert.Equal("You are banned from this room.", RefusalText(Join("Banned_00000003")));
        // The ban is written to the bans file given to the host.
        Assert.Contains("Banned_00000003", File.ReadAllText(bans));
        // "/unban Banned" gives only part of the login, and after it the same login can join
        // again.
        owner.Session.SendTextAsync("/unban Banned", CancellationToken.None).Wait();
        var moved = Joined("Banned_00000003");

        // The name is quoted, and the target room arrives as the text of a type 400 message.
        owner.Session.SendTextAsync("/redirectuser \"Banned_00000003\" Elsewhere_CB007107170B", CancellationToken.None).Wait();
        Assert.Equal("Elsewhere_CB007107170B", moved.WaitFor(m => m.Type == 400).Text);

        var guest = Joined("Guest_00000004");
        guest.Session.SendTextAsync("/kick " + Owner, CancellationToken.None).Wait();
        // A guest without rank gets a type 211 refusal instead of kicking the owner.
        Assert.Equal("/kick is not available to you in this room.", guest.WaitFor(m => m.Type == 211).Text);
    }

    [Fact]
    public void PrimaryHostsTheRoomOnItsPortAndListsIt()
    {
        // This test builds its own cache, Primary and room, allowing remote joins with a limit of
        // 5, instead of using the shared host.
        using var cache = new PeerCache.PeerCacheServer(0, 0);
        using var primary = WpnPrimaryConnection.ConnectAsync("127.0.0.1", 0, 0, _ => { }, default, cache.UdpPort, _ => { }, cache.TcpPort, 2).Result;
        using var hosted = primary.CreateHostedRoom("Den", Owner, true, bans, _ => { }, 5, "v1.0 test");
        primary.SetHostedRoom(hosted);
        primary.SetListedRoom(hosted);
        // The join uses a wpn address built from the room's BindAddress in brackets and its Port.
        Assert.Equal(RoomRank.Co, Join(Owner, at: RoomAddress.Endpoint($"wpn://[{hosted.BindAddress}]:{hosted.Port}/Den")).WaitFor(m => m.Type == 118).User!.Rank);
        // The listed channel holds the loopback address, 1, the limit 5 and an empty topic.
        // Listing null clears it.
        Assert.Equal(new WpnChannel(hosted.AddressFor(IPAddress.Loopback), 1, 5, ""), primary.ListedChannel);
        primary.SetListedRoom(null);
        Assert.Null(primary.ListedChannel);
    }

    [Fact]
    public void LanDiscoveryFindsRoomsOnThisMachine()
    {
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The discovery endpoint is set to a loopback port that was just bound and released. This
        // changes static LanRooms state for the whole process.
        LanRooms.DiscoveryEndpoint = (IPEndPoint)udp.Client.LocalEndPoint;
        udp.Close();
        LanRooms.DiscoveryTime = TimeSpan.FromSeconds(0.5);
        room.ListOnLan(() => null, () => true);
        var entry = Assert.Single(LanRooms.DiscoverAsync(CancellationToken.None).Result);
        // Exactly one room is found, with ExactName "Lobby" and a Room.Name equal to the room's
        // LocalJoinAddress.
        Assert.Equal(("Lobby", room.LocalJoinAddress), (entry.ExactName, entry.Room.Name));
    }

    [Fact]
    public void PublicAddressRules()
    {
        // These cover the private, link-local, shared, broadcast and unique-local ranges, and all
        // of them must count as not public.
        foreach (var text in new[] { "10.1.2.3", "172.20.0.1", "192.168.1.1", "169.254.1.1", "100.64.0.1", "255.255.255.255", "fd00::1" })
            Assert.False(LanRooms.IsPublicAddress(IPAddress.Parse(text)), text);
        Assert.True(LanRooms.IsPublicAddress(IPAddress.Parse("203.0.113.7")));
        Assert.False(LanRooms.IsDefaultGateway(IPAddress.Loopback));
        Assert.False(LanRooms.IsPublicListing(new WpnChannel("Home_C0A80101170B", 1, 0, "")));
        Assert.False(LanRooms.IsPublicListing(new WpnChannel("No address", 1, 0, "")));
    }

    public void Dispose()
    {
        // Clients are cancelled before the host is disposed, and the bans file is deleted last.
        foreach (var client in clients) client.Stop.Cancel();
        host.Dispose();
        File.Delete(bans);
    }
}
