// Stand-in for the WPN peer cache, an outside server that cannot be had here. It runs on this
// machine only: Primaries register over UDP ("REGISTER tcp-port udp-port"), Secondaries ask over
// TCP ("PRIMARIES"), and every reply starts with "OBSERVED address port", the caller's address
// as the cache saw it, followed by one "PRIMARY address port" line for each registered Primary.
// Usage: mono PeerCache.exe [secondary-tcp-port [primary-udp-port]]   (defaults 7952 7953,
// as in WinMX.Desktop/App/peer-cache.txt).
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PeerCache;

public sealed class PeerCacheServer : IDisposable
{
    static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(2);
    readonly TcpListener listener;
    readonly UdpClient udp;
    readonly ConcurrentDictionary<IPEndPoint, DateTime> primaries = new();

    public PeerCacheServer(int tcpPort, int udpPort)
    {
        listener = new TcpListener(IPAddress.Loopback, tcpPort);
        listener.Start();
        udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
        TcpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        UdpPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        _ = AcceptAsync();
        _ = ReceiveAsync();
    }

    public int TcpPort { get; }
    public int UdpPort { get; }

    public static void Main(string[] args)
    {
        using var cache = new PeerCacheServer(args.Length > 0 ? int.Parse(args[0]) : 7952, args.Length > 1 ? int.Parse(args[1]) : 7953);
        Console.WriteLine($"Peer cache stand-in on 127.0.0.1: Secondaries TCP {cache.TcpPort}, Primaries UDP {cache.UdpPort}. Ctrl+C stops it.");
        using var stop = new ManualResetEvent(false);
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.WaitOne();
    }

    string Reply(IPEndPoint caller, IPEndPoint? self)
    {
        var text = new StringBuilder($"OBSERVED {caller.Address} {caller.Port}\n");
        foreach (var entry in primaries)
        {
            if (DateTime.UtcNow - entry.Value > Lifetime) primaries.TryRemove(entry.Key, out _);
            else if (!entry.Key.Equals(self)) text.Append($"PRIMARY {entry.Key.Address} {entry.Key.Port}\n");
        }
        return text.ToString();
    }

    async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception error) when (error is ObjectDisposedException or SocketException or InvalidOperationException) { return; }
            _ = AnswerAsync(client);
        }
    }

    async Task AnswerAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var line = await new StreamReader(stream, Encoding.ASCII).ReadLineAsync();
                if (line?.Trim() != "PRIMARIES") return;
                var reply = Encoding.ASCII.GetBytes(Reply((IPEndPoint)client.Client.RemoteEndPoint, null));
                await stream.WriteAsync(reply, 0, reply.Length);
            }
            catch (Exception error) when (error is IOException or SocketException or ObjectDisposedException) { }
        }
    }

    async Task ReceiveAsync()
    {
        while (true)
        {
            UdpReceiveResult datagram;
            try { datagram = await udp.ReceiveAsync(); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            var parts = Encoding.ASCII.GetString(datagram.Buffer).Trim().Split(' ');
            if (parts.Length < 2 || !ushort.TryParse(parts[1], out var tcpPort) || tcpPort == 0) continue;
            var primary = new IPEndPoint(datagram.RemoteEndPoint.Address, tcpPort);
            if (parts[0] == "UNREGISTER") { primaries.TryRemove(primary, out _); continue; }
            if (parts[0] != "REGISTER") continue;
            var reply = Encoding.ASCII.GetBytes(Reply(datagram.RemoteEndPoint, primary));
            primaries[primary] = DateTime.UtcNow;
            try { await udp.SendAsync(reply, reply.Length, datagram.RemoteEndPoint); }
            catch (Exception error) when (error is SocketException or ObjectDisposedException) { }
        }
    }

    public void Dispose()
    {
        listener.Stop();
        udp.Close();
    }
}
