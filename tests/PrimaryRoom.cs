using WinMX.Core;

namespace WinMX.Tests;

/// <summary>A room hosted on the port of a Primary of its own, as the program hosts it, with a peer cache stand-in.</summary>
sealed class PrimaryRoom : IDisposable
{
    // Both start on the thread pool: a window test's thread waits for them here, so it could run none of their continuations.
    readonly PeerCache.PeerCacheServer cache = Task.Run(() => new PeerCache.PeerCacheServer(0, 0)).Result;
    internal readonly WpnPrimaryConnection Primary;
    internal readonly HostedRoom Room;

    internal PrimaryRoom(string name, string owner, string bans, bool allowRemote = false)
    {
        Primary = Task.Run(() => WpnPrimaryConnection.ConnectAsync("127.0.0.1", 0, 0, _ => { }, default, cache.UdpPort, _ => { }, cache.TcpPort, 2)).Result;
        Room = Primary.CreateHostedRoom(name, owner, allowRemote, bans, _ => { }, 10, "v1.0 test");
        Primary.SetHostedRoom(Room);
    }

    public void Dispose()
    {
        Room.Dispose();
        Primary.Dispose();
        cache.Dispose();
    }
}
