/*
 * Frames chat-room packets on a stream. Each packet is a four-byte header (type and payload
 * length) followed by the payload; the whole packet is sealed before it is written, and bytes are
 * opened as they are read. PacketWriter and PacketReader build and read payloads in the same way:
 * little-endian numbers and text with a 16-bit length prefix and one byte per character.
 */
using System.Net.Sockets;

namespace WinMX.Core;

/// <summary>
/// Packets of a chat-room connection, after the cipher handshake: type (16 bits), payload length
/// (16 bits), payload, all little-endian and ciphered. Text is in the legacy wire form (LegacyRoomText): one byte per character.
/// </summary>
internal sealed class RoomWire(Stream stream, WinMxChatCipher cipher)
{
    // Client to room; the room's replies use RoomMessage's types.
    internal const int Chat = 1, Join = 100, Rename = 105, Typing = 32320;
    /// <summary>
    /// Only one write at a time seals and sends, so packets reach the stream in the order they were
    /// sealed and never interleave.
    /// </summary>
    private readonly SemaphoreSlim writing = new(1, 1);

    internal Stream Stream => stream;

    internal async Task WriteAsync(int type, byte[] payload, CancellationToken token)
    {
        // The length must fit in 16 bits; for example, type 1 with a five-byte payload gives the
        // header 01 00 05 00.
        if (payload.Length > ushort.MaxValue) throw new ArgumentException("The room message is too long.");
        var packet = new byte[4 + payload.Length];
        packet[0] = (byte)type; packet[1] = (byte)(type >> 8);
        packet[2] = (byte)payload.Length; packet[3] = (byte)(payload.Length >> 8);
        Buffer.BlockCopy(payload, 0, packet, 4, payload.Length);
        await writing.WaitAsync(token).ConfigureAwait(false);
        try
        {
            cipher.Seal(packet, 0, packet.Length);
            await stream.WriteAsync(packet, 0, packet.Length, token).ConfigureAwait(false);
        }
        finally { writing.Release(); }
    }

    /// <summary>The next packet, or null when the other end closed the connection.</summary>
    internal async Task<(int Type, byte[] Payload)?> ReadAsync(CancellationToken token)
    {
        // The header is opened before its length is read; types are combined low byte first, so
        // header bytes 40 7E give 32320 (Typing).
        var header = await ReadExactAsync(4, token).ConfigureAwait(false);
        if (header is null) return null;
        var payload = await ReadExactAsync(header[2] | header[3] << 8, token).ConfigureAwait(false)
            ?? throw new IOException("The room connection ended inside a message.");
        return (header[0] | header[1] << 8, payload);
    }

    private async Task<byte[]?> ReadExactAsync(int count, CancellationToken token)
    {
        var buffer = new byte[count];
        for (var read = 0; read < count;)
        {
            var got = await stream.ReadAsync(buffer, read, count - read, token).ConfigureAwait(false);
            // An end before any byte is a clean close (null); an end after some bytes means a
            // broken packet.
            if (got == 0) return read == 0 ? null : throw new IOException("The room connection ended inside a message.");
            read += got;
        }
        // Opening waits until all count bytes have arrived, so the cipher sees the bytes in stream
        // order: header first, then payload.
        cipher.Open(buffer, 0, count);
        return buffer;
    }

    /// <summary>Reads exactly count plain bytes before the cipher starts; null if the stream ends first.</summary>
    internal static async Task<byte[]?> ReadPlainAsync(Stream stream, int count, CancellationToken token)
    {
        var buffer = new byte[count];
        for (var read = 0; read < count;)
        {
            var got = await stream.ReadAsync(buffer, read, count - read, token).ConfigureAwait(false);
            // Unlike ReadExactAsync, an end partway through also gives null.
            if (got == 0) return null;
            read += got;
        }
        return buffer;
    }

    internal static byte[] Text(string text)
    {
        var bytes = new byte[text.Length];
        for (var i = 0; i < text.Length; i++)
            bytes[i] = text[i] <= 0xff ? (byte)text[i] : throw new ArgumentException("Room messages cannot carry the character '" + text[i] + "'.");
        return bytes;
    }

    internal static string Text(byte[] bytes, int offset, int count)
    {
        var chars = new char[count];
        for (var i = 0; i < count; i++) chars[i] = (char)bytes[offset + i];
        return new string(chars);
    }

    internal static void Close(Socket socket)
    {
        // Shutdown can throw on a socket that is unconnected or already disposed; Close still
        // runs.
        try { socket.Shutdown(SocketShutdown.Both); } catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
        socket.Close();
    }
}

/// <summary>Builds a packet payload: bytes, 16/32-bit numbers and length-prefixed 8-bit text.</summary>
internal sealed class PacketWriter
{
    private readonly MemoryStream buffer = new();
    internal PacketWriter Byte(int value) { buffer.WriteByte((byte)value); return this; }
    internal PacketWriter UInt16(int value) => Byte(value).Byte(value >> 8);
    /// <summary>
    /// The low half comes first: 0x01020304 is written as 04 03 02 01.
    /// </summary>
    internal PacketWriter UInt32(uint value) => UInt16((int)(value & 0xffff)).UInt16((int)(value >> 16));
    internal PacketWriter Bytes(byte[] value) { buffer.Write(value, 0, value.Length); return this; }
    internal PacketWriter Text(string value) { var bytes = RoomWire.Text(value); return UInt16(bytes.Length).Bytes(bytes); }
    /// <summary>
    /// A flag byte: 0 for null, or 1 followed by the text.
    /// </summary>
    internal PacketWriter OptionalText(string? value) => value is null ? Byte(0) : Byte(1).Text(value);
    internal byte[] ToArray() => buffer.ToArray();
}

/// <summary>Reads what PacketWriter wrote; a short payload throws InvalidDataException.</summary>
internal sealed class PacketReader(byte[] payload)
{
    private int position;
    /// <summary>
    /// Reading past the end throws, so a truncated payload fails at its first missing field.
    /// </summary>
    internal int Byte() => position < payload.Length ? payload[position++] : throw new InvalidDataException("The room sent a short message.");
    internal int UInt16() => Byte() | Byte() << 8;
    internal uint UInt32() => (uint)UInt16() | (uint)UInt16() << 16;
    internal string Text()
    {
        var length = UInt16();
        // The declared length is checked against the bytes that remain before anything is read.
        if (position + length > payload.Length) throw new InvalidDataException("The room sent a short message.");
        var text = RoomWire.Text(payload, position, length);
        position += length;
        return text;
    }
    /// <summary>
    /// Any nonzero flag means text follows.
    /// </summary>
    internal string? OptionalText() => Byte() == 0 ? null : Text();
    /// <summary>
    /// Returns the unread bytes and moves the position to the end.
    /// </summary>
    internal byte[] Rest() { var rest = payload.Skip(position).ToArray(); position = payload.Length; return rest; }
}
