using WinMX.Core;
using WinMX.Desktop;

namespace WinMX.Tests;

public class DesktopChatTests
{
    [Fact]
    public async Task MusicPluginListsRoomsAndAnnouncesThroughTheBridge()
    {
        var room = new MusicPluginRoom(Guid.NewGuid(), "Lobby on WinMX Peer Network", "Lobby_7F0000011A0B");
        var announced = new List<MusicPluginRequest>();
        var pipe = "ElleTix.MusicPlugin.Test." + Guid.NewGuid().ToString("N");
        using var bridge = new MusicPluginBridge((request, _) =>
        {
            if (request.Room is null) return Task.FromResult(new MusicPluginResponse([room], false));
            announced.Add(request);
            return Task.FromResult(new MusicPluginResponse(null, request.Room == room.Id));
        }, pipe);
        using var plugin = new MusicPlugin.BridgeClient(pipe);
        await plugin.ConnectAsync(3000);
        var rooms = await plugin.ListRoomsAsync();
        Assert.Equal((room.Id, room.Name, room.Address), (rooms.Single().Id, rooms.Single().Name, rooms.Single().Address));
        Assert.True(await plugin.AnnounceAsync(rooms[0].Id, "Artist - Title"));
        Assert.False(await plugin.AnnounceAsync(Guid.NewGuid(), null, enable: true));
        Assert.Equal(new MusicPluginRequest(room.Id, false, "Artist - Title"), announced[0]);
    }

    [Fact]
    public void PrivateMessageIsReadAndAnsweredThroughThePrimary()
    {
        var bob = new WpnRecipient("Bob123_45678", 0x7F000001, 6699);
        var sent = new List<(WpnRecipient, string)>();
        var contacted = new List<WpnRecipient>();
        var hidden = 0;
        using var window = new Form();
        var view = new PrivateMessagesView();
        window.Controls.Add(view);
        view.SetPrimarySession(new WpnRecipient("Me000_00001", 0x7F000001, 6700), (to, text) => { sent.Add((to, text)); return Task.FromResult(true); });
        view.Contacted += contacted.Add;
        view.MessageSent += () => hidden++;
        view.Receive(new WpnPrivateMessage(bob, new WpnRecipient("Me000_00001"), "hello there", DateTimeOffset.Now));
        Assert.Equal(bob, view.SelectedRecipient);
        window.Show();
        // A hotlist contact without an address writes to the conversation that has one.
        view.AddressTo(new WpnRecipient("bob123_45678"), readOnly: false, chat: false);
        Assert.Equal(bob, view.SelectedRecipient);
        Controls(view).OfType<TextBox>().Single(box => box.AccessibleName == "Message").Text = "hi Bob";
        Controls(view).OfType<Button>().Single(button => button.Text == "Send").PerformClick();
        Assert.Equal([(bob, "hi Bob")], sent);
        Assert.Equal([bob], contacted);
        Assert.Equal(1, hidden);
        Assert.Contains("hi Bob", Controls(view).OfType<TextBox>().Single(box => box.AccessibleName == "Conversation").Text);
    }

    [Fact]
    public void ChannelListStreamsRoomsAndResolvesTypedNames()
    {
        var lobby = new WpnChannel("Lobby_7F0000011A0B", 3, 0, "#c3#welcome");
        var busy = new WpnChannel("Busy Room_7F0000011A0C", 40, 0, "music");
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
        Assert.Equal(["Busy Room", "Lobby"], list.Items.Cast<ListViewItem>().Select(item => item.Text));
        Assert.Equal(lobby.Name, browser.LocalJoinAddress("lobby"));
        Assert.Equal("Elsewhere_7F0000011A0D", browser.LocalJoinAddress("Elsewhere_7F0000011A0D"));
        browser.SetHostedListing(null, null, null, "Mine_7F0000011A0E");
        Assert.Equal("Mine_7F0000011A0E", browser.LocalJoinAddress("Mine"));
        var filter = Controls(browser).OfType<TextBox>().Single();
        filter.Text = "music";
        Assert.Empty(list.Items.Cast<ListViewItem>().Where(item => item.Group?.Header != "Hosted by you"));
        browser.FilterTopics = true;
        Assert.Equal(["Busy Room"], list.Items.Cast<ListViewItem>().Where(item => item.Group?.Header != "Hosted by you").Select(item => item.Text));
    }

    private static void Pump(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!done())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    private static IEnumerable<Control> Controls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => Controls(child).Prepend(child));
}
