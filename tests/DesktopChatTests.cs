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
}
