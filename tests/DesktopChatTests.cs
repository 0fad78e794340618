/*
 * Exercises the desktop chat controls on the shared UI thread: private messages, the channel
 * browser, the chat transcript, and room views joined to a PrimaryRoom hosted in the same process.
 * Each test builds controls, reaches their children by text or accessible name through Controls,
 * and pumps the Windows Forms message loop until the asynchronous work it started has finished.
 * Join and Pump carry that waiting: Join starts a connect and waits for its callback, and Pump
 * polls a condition between DoEvents passes with a 30-second limit.
 */
using System.Net;
using WinMX.Core;
using WinMX.Desktop;

namespace WinMX.Tests;

public class DesktopChatTests
{
    [Fact]
    public void PrivateMessageIsReadAndAnsweredThroughThePrimary() => UiThread.Run(() =>
    {
        // bob carries an address; the contact later named through AddressTo is the same name in
        // lower case with none.
        var bob = new WpnRecipient("Bob123_45678", 0x7F000001, 6699);
        var sent = new List<(WpnRecipient, string)>();
        var contacted = new List<WpnRecipient>();
        var hidden = 0;
        using var window = new Form();
        var view = new PrivateMessagesView();
        window.Controls.Add(view);
        // The send delegate records each recipient and text and reports success, so the test sees
        // exactly what the view hands to the Primary session.
        view.SetPrimarySession(new WpnRecipient("Me000_00001", 0x7F000001, 6700), (to, text) => { sent.Add((to, text)); return Task.FromResult(true); });
        view.Contacted += contacted.Add;
        // hidden counts MessageSent raises.
        view.MessageSent += () => hidden++;
        // Receiving a message selects its sender's conversation, as the next assert checks.
        view.Receive(new WpnPrivateMessage(bob, new WpnRecipient("Me000_00001"), "hello there", DateTimeOffset.Now));
        Assert.Equal(bob, view.SelectedRecipient);
        window.Show();
        // A hotlist contact without an address writes to the conversation that has one.
        view.AddressTo(new WpnRecipient("bob123_45678"), readOnly: false, chat: false);
        Assert.Equal(bob, view.SelectedRecipient);
        // Controls walks the whole tree, so the message box is found by accessible name however
        // deeply the view nests it.
        Controls(view).OfType<TextBox>().Single(box => box.AccessibleName == "Message").Text = "hi Bob";
        Controls(view).OfType<Button>().Single(button => button.Text == "Send").PerformClick();
        // The message goes to bob with his address, though AddressTo named only the lower-case
        // name without one.
        Assert.Equal([(bob, "hi Bob")], sent);
        Assert.Equal([bob], contacted);
        // MessageSent was raised once for the one send.
        Assert.Equal(1, hidden);
        Assert.Contains("hi Bob", Controls(view).OfType<TextBox>().Single(box => box.AccessibleName == "Conversation").Text);
    });

    [Fact]
    public void ChannelListStreamsRoomsAndResolvesTypedNames() => UiThread.Run(() =>
    {
        // Only the part of each name before the underscore is shown, as the list assert below
        // checks; the last constructor argument is the text the topic filter searches.
        var lobby = new WpnChannel("Lobby_7F0000011A0B", 3, 0, "#c3#welcome");
        var busy = new WpnChannel("Busy Room_7F0000011A0C", 40, 0, "music");
        // The fetch reports lobby as progress, yields, then returns a final list that repeats
        // lobby and adds a copy whose name differs only by case.
        var browser = new ChannelBrowserForm(async (token, progress) =>
        {
            progress.Report(lobby);
            await Task.Yield();
            return [lobby, busy, lobby with { Name = "LOBBY_7F0000011A0B" }];
        });
        var joined = new List<string>();
        browser.RoomSelected += joined.Add;
        // Controls post to the Windows Forms message loop, which the test pumps.
        var fetch = browser.FetchAsync();
        while (!fetch.IsCompleted) Application.DoEvents();
        var list = Controls(browser).OfType<ListView>().Single();
        // Each room appears once despite the repeat and the case-only copy, and Busy Room comes
        // first although lobby arrived first through progress.
        Assert.Equal(["Busy Room", "Lobby"], list.Items.Cast<ListViewItem>().Select(item => item.Text));
        // A bare typed name resolves, ignoring case, to the listed room's full suffixed name.
        Assert.Equal(lobby.Name, browser.LocalJoinAddress("lobby"));
        // A full suffixed name that was never listed passes through unchanged.
        Assert.Equal("Elsewhere_7F0000011A0D", browser.LocalJoinAddress("Elsewhere_7F0000011A0D"));
        // An address with host, port and room resolves to the same suffixed name as the form
        // above.
        Assert.Equal("Elsewhere_7F0000011A0D", browser.LocalJoinAddress("wpn://[127.0.0.1]:6669/Elsewhere"));
        // Only the last argument is given; afterwards the hosted room resolves from its bare name,
        // though the fetch never returned it.
        browser.SetHostedListing(null, null, null, "Mine_7F0000011A0E");
        Assert.Equal("Mine_7F0000011A0E", browser.LocalJoinAddress("Mine"));
        var filter = Controls(browser).OfType<TextBox>().Single();
        // Neither fetched room's name contains "music", so with topics not searched no fetched
        // room is left; the hosted group is kept out of the check.
        filter.Text = "music";
        Assert.Empty(list.Items.Cast<ListViewItem>().Where(item => item.Group?.Header != "Hosted by you"));
        // Searching topics brings back Busy Room, whose topic is "music".
        browser.FilterTopics = true;
        Assert.Equal(["Busy Room"], list.Items.Cast<ListViewItem>().Where(item => item.Group?.Header != "Hosted by you").Select(item => item.Text));
    });

    [Fact]
    public void TranscriptKeepsNamesClickableAcrossTheBackscrollLimit() => UiThread.Run(() =>
    {
        using var transcript = new ChatTranscript();
        var bob = new Participant("Bob123_45678", ConnectionType.Cable, 5);
        // The notice is two runs, "[12:00] " of 8 characters and then the text, so the span
        // starting at 8 with length 3 is the "Bob" of "Bob has entered".
        transcript.AppendNotice([new("[12:00] ", 0xc0c0c0), new("Bob has entered", 0x00ff00)], bob, 8, 3);
        // Offset 9 falls inside that span of offsets 8 to 10.
        Assert.Same(bob, transcript.ParticipantAt(9));
        // Offset 12 lies past the span's end at 11.
        Assert.Null(transcript.ParticipantAt(12));
        transcript.SetBackscrollLimit(100);
        for (var line = 1; line <= 100; line++) transcript.AppendLine([new($"line {line}")]);
        transcript.AppendNotice([new("Bob has left the room.")], bob, 0, 3);
        Assert.StartsWith("line 2\n", transcript.Text);
        // Exactly 100 pieces after splitting means no trailing newline is kept.
        Assert.Equal(100, transcript.Text.Split('\n').Length);
        var last = transcript.Text.LastIndexOf("Bob", StringComparison.Ordinal);
        // The leaving notice's link, set at 0 to 3 of its own line, has moved with that line to
        // where the text now places it.
        Assert.Same(bob, transcript.ParticipantAt(last + 1));
        Assert.Null(transcript.ParticipantAt(0));
    });

    [Fact]
    public void MusicPluginLineAppearsInAJoinedRoom() => UiThread.Run(() =>
    {
        using var host = Hosted("Music");
        using var window = new Form();
        var view = new RoomView(host.Room.LocalJoinAddress, "Listener", ConnectionType.Cable, () => null, () => false, () => Task.FromResult(0u), _ => { });
        window.Controls.Add(view);
        window.Show();
        // Join returns only after the view reports it has joined, so the plugin sees a room to
        // list.
        Join(view);
        // The handler does what MainForm's does: list the room, or announce on the UI thread.
        var pipe = "ElleTix.MusicPlugin.Test." + Guid.NewGuid().ToString("N");
        // A request without a room asks for the list and is answered with this view's one room;
        // one with a room is an announcement, invoked on the view's thread because it touches the
        // control, and its Task<bool> result is awaited for the reply.
        using var bridge = new MusicPluginBridge(async (request, _) => request.Room is null
            ? new([new(view.MusicRoomId, view.MusicRoomName, view.MusicRoomAddress)], false)
            : new(null, await (Task<bool>)view.Invoke(new Func<Task<bool>>(() => view.SendMusicAnnouncementAsync(request)))), pipe);
        // The plugin client runs on the thread pool so the UI thread stays free to pump the
        // messages the bridge's Invoke waits on.
        var plugin = Task.Run(async () =>
        {
            using var client = new MusicPlugin.BridgeClient(pipe);
            await client.ConnectAsync(3000);
            // The double spaces around the dash come out as single ones, as the transcript check
            // shows.
            return await client.AnnounceAsync((await client.ListRoomsAsync()).Single().Id, "Artist  -  Title");
        });
        var transcript = Controls(view).OfType<ChatTranscript>().Single();
        // Waits for both the client's reply and the line reaching the transcript, which may arrive
        // in either order.
        Pump(() => plugin.IsCompleted && transcript.Text.Contains("Artist - Title"));
        Assert.True(plugin.Result);
        // The announced line carries no "Now playing" text.
        Assert.DoesNotContain("Now playing", transcript.Text);
        view.Dispose();
    });

    [Fact]
    public void RejoiningAJoinedRoomKeepsItsOneSession() => UiThread.Run(() =>
    {
        using var host = Hosted("Lobby");
        var view = new RoomView(host.Room.LocalJoinAddress, "Listener", ConnectionType.Cable, () => null, () => false, () => Task.FromResult(0u), _ => { });
        Join(view);
        // Rejoining a room that is already joined keeps the existing session and status.
        var again = view.RejoinAsync();
        Pump(() => again.IsCompleted);
        Assert.Equal("Joined room.", view.ConnectionStatus);
        // Closing the tab still ends the one session, so the user leaves the room.
        view.Dispose();
        // Disposing the view is enough for the hosted room's listing to fall to zero users.
        Pump(() => host.Room.Listing(IPAddress.Loopback).Users == 0);
    });

    [Fact]
    public void PartingWithTheTabKeptShowsTheRoomWasLeft() => UiThread.Run(() =>
    {
        using var host = Hosted("Lobby");
        using var view = new RoomView(host.Room.LocalJoinAddress, "Listener", ConnectionType.Cable, () => null, () => false, () => Task.FromResult(0u), _ => { });
        Join(view);
        // A notice after the join, such as another user entering, is no admission notice.
        using var other = new RoomView(host.Room.LocalJoinAddress, "Other", ConnectionType.Cable, () => null, () => false, () => Task.FromResult(0u), _ => { });
        Join(other);
        // Waits for that later notice to reach the first view before parting.
        Pump(() => Controls(view).OfType<ChatTranscript>().Single().Text.Contains("Other"));
        // The parting commands live on the Commands button's context menu.
        var commands = Controls(view).OfType<Button>().Single(button => button.Text == "Commands").ContextMenuStrip!.Items.Cast<ToolStripItem>();
        ((ToolStripMenuItem)commands.Single(item => item.Text == "Keep tab open when leaving")).Checked = true;
        commands.Single(item => item.Text == "Part channel").PerformClick();
        // Parting passes through "Disconnecting…" before settling, so the pump waits for the
        // status to leave it.
        Pump(() => view.ConnectionStatus != "Disconnecting…");
        Assert.Equal("Disconnected.", view.ConnectionStatus);
    });

    [Fact]
    public void UnreachableRoomReportsWhyTheJoinFailed() => UiThread.Run(() =>
    {
        // The port comes from WpnFilesTests.FreePort and this test starts nothing listening on it,
        // so the connect cannot reach the room.
        var address = RoomAddress.For("Gone", IPAddress.Loopback, WpnFilesTests.FreePort());
        using var view = new RoomView(address, "Listener", ConnectionType.Cable, () => null, () => false, () => Task.FromResult(0u), _ => { });
        var join = view.ConnectAsync();
        Pump(() => join.IsCompleted);
        Assert.True(view.JoinEndpointUnreachable);
        // The status names the room and the address it tried.
        Assert.StartsWith("Unable to reach Gone at 127.0.0.1:", view.ConnectionStatus);
    });

    /// <summary>A room hosted on a Primary, with a ban list of its own.</summary>
    private static PrimaryRoom Hosted(string name) =>
        new(name, "Host_0000001", Path.Combine(Path.GetTempPath(), name + "-bans-" + Guid.NewGuid().ToString("N")));

    /// <summary>
    /// Starts the connect without awaiting it and pumps until the view calls back; the callback
    /// only sets a flag that Pump polls.
    /// </summary>
    private static void Join(RoomView view)
    {
        var joined = false;
        _ = view.ConnectAsync(() => joined = true);
        Pump(() => joined);
    }

    /// <summary>
    /// Polls done between DoEvents passes, sleeping 5 ms each round, and throws TimeoutException
    /// after 30 seconds so a stalled join fails instead of hanging the run.
    /// </summary>
    private static void Pump(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!done())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    /// <summary>
    /// Yields every descendant, each child before its own children, but not parent itself.
    /// </summary>
    private static IEnumerable<Control> Controls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => Controls(child).Prepend(child));
}
