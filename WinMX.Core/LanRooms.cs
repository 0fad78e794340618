using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace WinMX.Core;

/// <summary>
/// Rooms hosted nearby, and the address rules that keep public listings and web visitors off private
/// networks. Discovery sends one query to the discovery address and collects the hosted rooms'
/// answers (HostedRoom.ListOnLan). That address is this machine (127.0.0.1) unless the environment
/// variable ELLETIX_LAN_ROOMS names another, such as the LAN's broadcast address ("address[:port]").
/// </summary>
public static class LanRooms
{
    private const int DefaultPort = 14011;
    private static readonly byte[] Query = "WMXR?"u8.ToArray(), Reply = "WMXR!"u8.ToArray();

    /// <summary>A discovered room: its listing at the address it answered from, and its exact name.</summary>
    public sealed record Entry(WpnChannel Room, string ExactName);

    internal static IPEndPoint DiscoveryEndpoint { get; set; } = Configured(Environment.GetEnvironmentVariable("ELLETIX_LAN_ROOMS"));

    internal static TimeSpan DiscoveryTime { get; set; } = TimeSpan.FromSeconds(1.5);

    private static IPEndPoint Configured(string? setting)
    {
        var parts = setting?.Trim().Split(':') ?? [];
        return new(parts.Length > 0 && IPAddress.TryParse(parts[0], out var address) ? address : IPAddress.Loopback,
            parts.Length > 1 && int.TryParse(parts[1], out var port) && port is > 0 and < 65536 ? port : DefaultPort);
    }

    public static async Task<IReadOnlyList<Entry>> DiscoverAsync(CancellationToken token)
    {
        var rooms = new List<Entry>();
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
        using var closeOnCancel = token.Register(socket.Close);
        try
        {
            await socket.SendAsync(Query, Query.Length, DiscoveryEndpoint);
            var until = Task.Delay(DiscoveryTime, token);
            while (true)
            {
                var receive = socket.ReceiveAsync();
                if (await Task.WhenAny(receive, until) != receive) break;
                var answer = await receive;
                try
                {
                    var reader = new PacketReader(answer.Buffer);
                    if (!answer.Buffer.Take(Reply.Length).SequenceEqual(Reply)) continue;
                    for (var i = 0; i < Reply.Length; i++) reader.Byte();
                    var name = reader.Text();
                    var room = new WpnChannel(RoomAddress.For(name, answer.RemoteEndPoint.Address, reader.UInt16()), reader.UInt32(), reader.UInt32(), reader.Text());
                    if (rooms.All(entry => entry.Room.Name != room.Name)) rooms.Add(new(room, name));
                }
                catch (InvalidDataException) { }
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
        token.ThrowIfCancellationRequested();
        return rooms;
    }

    internal static bool IsQuery(byte[] datagram) => datagram.SequenceEqual(Query);

    internal static byte[] Answer(string name, int port, uint users, uint limit, string topic, string? publicAddress) =>
        new PacketWriter().Bytes(Reply).Text(name).UInt16(port).UInt32(users).UInt32(limit).Text(topic).OptionalText(publicAddress).ToArray();

    /// <summary>A listing whose address is a room on the public Internet.</summary>
    public static bool IsPublicListing(WpnChannel room)
    {
        try { var endpoint = RoomAddress.Endpoint(room.Name); return endpoint.Port != 0 && IsPublicAddress(endpoint.Address); }
        catch (FormatException) { return false; }
    }

    /// <summary>False for unspecified, loopback, private, shared, link-local, multicast and broadcast addresses.</summary>
    public static bool IsPublicAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return !IPAddress.IsLoopback(address) && !address.Equals(IPAddress.IPv6Any) && !address.IsIPv6LinkLocal
                && !address.IsIPv6SiteLocal && !address.IsIPv6Multicast && (address.GetAddressBytes()[0] & 0xfe) != 0xfc;
        var b = address.GetAddressBytes();
        return b[0] is not (0 or 10 or 127) && b[0] < 224
            && !(b[0] == 100 && b[1] is >= 64 and < 128)
            && !(b[0] == 169 && b[1] == 254)
            && !(b[0] == 172 && b[1] is >= 16 and < 32)
            && !(b[0] == 192 && b[1] == 168);
    }

    /// <summary>Whether the address is a default gateway of one of this machine's interfaces.</summary>
    public static bool IsDefaultGateway(IPAddress address)
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(adapter => adapter.GetIPProperties().GatewayAddresses)
                .Any(gateway => gateway.Address.Equals(address));
        }
        catch (Exception e) when (e is NetworkInformationException or NotImplementedException or NotSupportedException) { return false; }
    }
}
