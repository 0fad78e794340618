using System.Net;
using System.Net.Sockets;

namespace WinMX.Core;

/// <summary>
/// The client side of a chat room: connects to the room's endpoint, joins with a login, line speed,
/// file count, optional WPN identity and the password that signs in to the room, then delivers each
/// room packet as a RoomMessage on the caller's synchronisation context until the room closes or the
/// token is cancelled.
/// </summary>
public sealed class RoomSession(WinMxChatCipher cipher, string? clientVersion)
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
    private RoomWire? wire;

    /// <summary>Composer text as it will be sent: line breaks and tabs become spaces, other control characters go.</summary>
    public static string PrepareChatText(string text) =>
        new(text.Replace("\r\n", " ").Select(c => c is '\r' or '\n' or '\t' ? ' ' : c).Where(c => !char.IsControl(c)).ToArray());

    /// <summary>
    /// Runs one room connection. Throws IOException "Unable to reach …" when the endpoint does not
    /// answer, IOException with the room's own notice (for example "… has already entered …") when the
    /// room refuses the join, and FormatException when the room closes without answering the join
    /// framing at all. Returns when cancelled.
    /// </summary>
    public async Task RunAsync(IPEndPoint endpoint, string room, string login, Action<RoomMessage> onMessage,
        CancellationToken token, ConnectionType speed, Action<string>? progress, WpnRecipient? identity = null,
        uint fileCount = 0, bool singleByteVersion = false, string? password = null)
    {
        var name = BareName(room);
        using var client = new TcpClient(endpoint.AddressFamily);
        using var closeOnCancel = token.Register(client.Close);
        try
        {
            progress?.Invoke("Connecting to the room");
            var connect = client.ConnectAsync(endpoint.Address, endpoint.Port);
            if (await Task.WhenAny(connect, Task.Delay(ConnectTimeout, token)) != connect)
            {
                if (token.IsCancellationRequested) return;
                throw new IOException($"Unable to reach {name} at {endpoint.Address}:{endpoint.Port}.");
            }
            try { await connect; }
            catch (Exception e) when (e is SocketException or ObjectDisposedException && !token.IsCancellationRequested)
            {
                throw new IOException($"Unable to reach {name} at {endpoint.Address}:{endpoint.Port}.", e);
            }
            var stream = client.GetStream();
            var hello = cipher.Hello(out var clientNonce);
            await stream.WriteAsync(hello, 0, hello.Length, token);
            var roomNonce = await RoomWire.ReadPlainAsync(stream, WinMxChatCipher.NonceLength, token)
                ?? throw new FormatException("The room closed the connection without answering the join.");
            cipher.Start(clientNonce, roomNonce, room: false);
            var connection = new RoomWire(stream, cipher);
            var join = new PacketWriter();
            if (singleByteVersion) join.Byte(1); else join.Byte(0xff).UInt16(1);
            join.Text(login).OptionalText(clientVersion).Byte((int)speed).UInt32(fileCount);
            if (identity is null) join.Byte(0);
            else join.Byte(1).Text(identity.Name).UInt32(identity.PrimaryAddress).UInt16(identity.PrimaryPort);
            await connection.WriteAsync(RoomWire.Join, join.OptionalText(password).Text(name).ToArray(), token);
            progress?.Invoke("Waiting for the room to accept the join");

            bool replied = false, accepted = false;
            string? refusal = null;
            while (await connection.ReadAsync(token) is { } packet)
            {
                var (type, payload) = packet;
                var item = RoomMessage.FromPayload(type, payload);
                // Names stay in their wire form; the text after a speaker's name is shown as UI text.
                item = item with { Text = item.Speaker is { } speaker && item.Text.StartsWith(speaker, StringComparison.Ordinal)
                    ? speaker + LegacyRoomText.Display(item.Text[speaker.Length..]) : LegacyRoomText.Display(item.Text) };
                replied = true;
                if (type == 102) { accepted = true; wire = connection; }
                else if (!accepted && type is 210 or 211) refusal = item.Text;
                onMessage(item);
            }
            if (token.IsCancellationRequested) return;
            if (accepted) throw new IOException("The room closed the connection.");
            if (!replied) throw new FormatException("The room closed the connection without answering the join.");
            throw new IOException(refusal ?? "The room refused the join.");
        }
        catch (Exception e) when (token.IsCancellationRequested && e is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
        {
        }
        catch (InvalidDataException e) { throw new IOException("The room sent a malformed message.", e); }
        finally { wire = null; }
    }

    /// <summary>Sends a chat line or a room command. ArgumentException: an empty or overlong line.</summary>
    public Task SendTextAsync(string text, CancellationToken token) => SendAsync(RoomWire.Chat, text, ChatColours.ToWire(text), token);

    /// <summary>Sends a packet of the given kind (1 is a chat line) carrying the wire form of the text.</summary>
    public Task SendAsync(int kind, string text, byte[] wire, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("Type a message first.");
        return Joined.WriteAsync(kind, wire, token);
    }

    public Task SendTypingAsync(bool typing, CancellationToken token) =>
        Joined.WriteAsync(RoomWire.Typing, [(byte)(typing ? 1 : 0)], token);

    /// <summary>Changes this member's name, identity, speed and file count in the joined room.</summary>
    public Task RenameAsync(WpnRecipient identity, ConnectionType speed, CancellationToken token, uint fileCount) =>
        Joined.WriteAsync(RoomWire.Rename, new PacketWriter().Text(identity.Name).Byte((int)speed).UInt32(fileCount)
            .UInt32(identity.PrimaryAddress).UInt16(identity.PrimaryPort).ToArray(), token);

    private RoomWire Joined => wire ?? throw new InvalidOperationException("The room is not joined.");

    /// <summary>A room name without its address suffix.</summary>
    private static string BareName(string room)
    {
        try { return RoomAddress.Endpoint(room).DisplayName; }
        catch (FormatException) { return room; }
    }
}
