/*
 * Defines the WPN frame layout and type codes, builds and parses frames, reads and writes the
 * records carried in frame bodies, and wraps a TCP connection as a WpnLink. Frame and Parse work
 * on whole byte arrays, ReadAsync pulls one frame off a stream, and the BinaryWriter and
 * BinaryReader extensions handle each record's fields in matching order. WpnLink sends whole
 * frames one at a time through a gate and receives through ReadAsync. A failed send or receive
 * disposes the link, which cancels its Closed token and closes the socket.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WinMX.Core;

/// <summary>
/// The frame every WPN TCP link carries: a 2-byte type, a 4-byte body length, then the body,
/// little-endian, strings as BinaryWriter writes them (UTF-8 with a 7-bit length prefix).
/// </summary>
internal static class WpnWire
{
    /// <summary>
    /// 4 &lt;&lt; 20 is 4 MiB (4,194,304 bytes), the largest body ReadAsync accepts.
    /// </summary>
    internal const int MaxFrame = 4 << 20;

    // Opening frames: the first frame on a TCP connection says what the connection is.
    internal const ushort Ping = 1, Pong = 2, SecondaryLogin = 10, PeerHello = 11, DirectoryQuery = 12, Get = 13, RelayConnect = 14, RelayAccept = 15;
    // Login and identity.
    internal const ushort LoginAccepted = 20, LoginRefused = 21, Rename = 22, Identity = 23;
    // Messages routed between users through their Primaries.
    internal const ushort Routed = 30;
    /// <summary>
    /// Unlike the ushort frame types around them, these are one-byte codes.
    /// </summary>
    internal const byte PrivateText = 1, PrivateResult = 2, LookupRequest = 3, LookupAnswer = 4;
    // Search, sharing and the room directory.
    internal const ushort Search = 40, SearchHit = 41, StopSearch = 42, Publish = 43, UploadState = 44,
        Channels = 45, Channel = 46, ChannelsEnd = 47, UserQuery = 48, UserAnswer = 49, RelayRequest = 50;
    // Transfers.
    internal const ushort Queued = 60, Refused = 61, Data = 62, Redirect = 63;

    /// <summary>
    /// Writes the type and a zero placeholder for the length, then the body, and patches the
    /// length, which excludes the 6-byte header, once the body size is known. With no body a frame
    /// is just the 6 header bytes with length 0.
    /// </summary>
    internal static byte[] Frame(ushort type, Action<BinaryWriter>? body)
    {
        using var buffer = new MemoryStream();
        // Disposing the writer flushes it before the bytes are taken.
        using (var writer = new BinaryWriter(buffer, Encoding.UTF8, true))
        {
            writer.Write(type);
            writer.Write(0);
            body?.Invoke(writer);
        }
        var bytes = buffer.ToArray();
        BitConverter.GetBytes(bytes.Length - 6).CopyTo(bytes, 2);
        return bytes;
    }

    /// <summary>
    /// Reads the body as everything after the 6-byte header of a whole frame such as Frame builds.
    /// </summary>
    internal static (ushort Type, BinaryReader Body) Parse(byte[] frame) =>
        (BitConverter.ToUInt16(frame, 0), new BinaryReader(new MemoryStream(frame, 6, frame.Length - 6), Encoding.UTF8));

    internal static async Task<(ushort Type, BinaryReader Body)> ReadAsync(Stream stream, CancellationToken token)
    {
        var head = await ReadExactlyAsync(stream, 6, token);
        int length = BitConverter.ToInt32(head, 2);
        // A length with its top bit set reads as negative and is refused along with the oversized
        // ones, before any buffer is allocated for it.
        if (length is < 0 or > MaxFrame) throw new InvalidDataException("The WPN peer sent an oversized frame.");
        var body = await ReadExactlyAsync(stream, length, token);
        return (BitConverter.ToUInt16(head, 0), new BinaryReader(new MemoryStream(body), Encoding.UTF8));
    }

    /// <summary>
    /// Stream.ReadAsync may return fewer bytes than asked, so this loops until count bytes arrive;
    /// a read of 0 means the peer closed the connection mid-frame.
    /// </summary>
    internal static async Task<byte[]> ReadExactlyAsync(Stream stream, int count, CancellationToken token)
    {
        var buffer = new byte[count];
        for (int read = 0; read < count;)
        {
            int got = await stream.ReadAsync(buffer, read, count - read, token);
            if (got == 0) throw new EndOfStreamException("The WPN connection was closed.");
            read += got;
        }
        return buffer;
    }

    /// <summary>
    /// Field order must match ReadRecipient: name, address as uint, port as ushort.
    /// </summary>
    internal static void Write(this BinaryWriter writer, WpnRecipient recipient)
    {
        writer.Write(recipient.Name);
        writer.Write(recipient.PrimaryAddress);
        writer.Write(recipient.PrimaryPort);
    }

    internal static WpnRecipient ReadRecipient(this BinaryReader reader) =>
        new(reader.ReadString(), reader.ReadUInt32(), reader.ReadUInt16());

    internal static void Write(this BinaryWriter writer, WpnLookup lookup)
    {
        writer.Write(lookup.Recipient);
        writer.Write(lookup.Type);
        writer.Write(lookup.Text);
        writer.Write(lookup.Number);
        // A null file hash is written as an empty string, which Lookup turns into
        // WpnFileHash.Unknown when read back.
        writer.Write(lookup.FileHash ?? "");
    }

    internal static WpnLookup ReadLookup(this BinaryReader reader) =>
        Lookup(reader.ReadRecipient(), reader.ReadInt32(), reader.ReadString(), reader.ReadUInt32(), reader.ReadString());

    internal static WpnLookup Lookup(WpnRecipient recipient, int type, string text, uint number = 0, string hash = "") =>
        new(recipient, type, text, number, hash.Length == 0 ? WpnFileHash.Unknown : hash);

    /// <summary>An IPv4 address as the number a recipient carries: the first octet is the highest byte.</summary>
    internal static uint Pack(IPAddress address)
    {
        // Anything but IPv4 packs to 0. The bytes 1, 2, 3, 4 pack to 0x01020304, and Unpack turns
        // that back into the same four bytes.
        if (address.AddressFamily != AddressFamily.InterNetwork) return 0;
        var bytes = address.GetAddressBytes();
        return (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
    }

    internal static IPAddress Unpack(uint address) =>
        new([(byte)(address >> 24), (byte)(address >> 16), (byte)(address >> 8), (byte)address]);

    internal static IPEndPoint PrimaryOf(WpnRecipient recipient) => new(Unpack(recipient.PrimaryAddress), recipient.PrimaryPort);

    internal static IOException Closed() => new("The WPN connection was closed.");

    /// <summary>
    /// A listener no other socket may share. Outside Windows it also takes SO_REUSEADDR alone (Mono's
    /// ReuseAddress adds SO_REUSEPORT, which would let a second listener in), so that a restart binds
    /// again while the last run's connections wait out TIME_WAIT.
    /// </summary>
    internal static TcpListener Listener(int port)
    {
        var listener = new TcpListener(IPAddress.Any, port) { ExclusiveAddressUse = true };
        int on = 1;
        if (Environment.OSVersion.Platform == PlatformID.Unix) setsockopt(listener.Server.Handle, 1, 2, ref on, sizeof(int));
        return listener;
    }

    [System.Runtime.InteropServices.DllImport("libc")]
    static extern int setsockopt(IntPtr socket, int level, int name, ref int value, int length);

    internal static void Write(this BinaryWriter writer, WpnChannel channel)
    {
        writer.Write(channel.Name);
        writer.Write(channel.Users);
        writer.Write(channel.Limit);
        writer.Write(channel.Topic ?? "");
    }

    internal static WpnChannel ReadChannel(this BinaryReader reader) => new(reader.ReadString(), reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadString());

    /// <summary>An IOException a download source ends with; the flags answer IsDownloadRetryLimit and IsDownloadSourceRejected.</summary>
    internal static IOException TransferFailure(string message, bool rejected, Exception? inner = null)
    {
        // Every failure is marked as reaching the retry limit; only rejected ones also carry the
        // source-rejected mark.
        var error = new IOException(message, inner);
        error.Data["WpnRetryLimit"] = true;
        if (rejected) error.Data["WpnSourceRejected"] = true;
        return error;
    }
}

/// <summary>One TCP connection carrying WPN frames; sends from several tasks are serialised.</summary>
internal sealed class WpnLink : IDisposable
{
    readonly TcpClient client;
    /// <summary>
    /// Lets one send write its frame at a time, so frames from different tasks never interleave on
    /// the stream.
    /// </summary>
    readonly SemaphoreSlim writing = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose; its token is what Closed hands out, so work tied to it stops when the
    /// link closes.
    /// </summary>
    readonly CancellationTokenSource closed = new();

    internal WpnLink(TcpClient client)
    {
        this.client = client;
        // NoDelay sends small frames at once instead of holding them back to merge with later
        // data.
        client.NoDelay = true;
        Stream = client.GetStream();
        Remote = (IPEndPoint)client.Client.RemoteEndPoint;
        Local = (IPEndPoint)client.Client.LocalEndPoint;
    }

    internal NetworkStream Stream { get; }
    internal IPEndPoint Remote { get; }
    internal IPEndPoint Local { get; }
    internal CancellationToken Closed => closed.Token;
    internal bool IsClosed => closed.IsCancellationRequested;

    internal static async Task<WpnLink> ConnectAsync(IPEndPoint endpoint, CancellationToken token, int timeoutMs = 10000)
    {
        var client = new TcpClient(endpoint.AddressFamily);
        // The timeout is linked to the caller's token, and either one cancelling closes the
        // client, which aborts the connect. If that happened, a cancelled caller token surfaces as
        // OperationCanceledException and otherwise as a TimeoutException. Any other failure closes
        // the client and is rethrown unchanged.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(timeoutMs);
        using (timeout.Token.Register(client.Close))
        {
            try { await client.ConnectAsync(endpoint.Address, endpoint.Port); }
            catch (Exception error) when (timeout.IsCancellationRequested && error is ObjectDisposedException or SocketException or NullReferenceException)
            {
                client.Close();
                token.ThrowIfCancellationRequested();
                throw new TimeoutException($"No answer from {endpoint}.");
            }
            catch { client.Close(); throw; }
        }
        return new WpnLink(client);
    }

    internal Task SendAsync(ushort type, Action<BinaryWriter>? body = null) => SendFrameAsync(WpnWire.Frame(type, body));

    internal async Task SendFrameAsync(byte[] frame)
    {
        await writing.WaitAsync();
        try
        {
            // A link that is already closed fails here without touching the stream.
            if (IsClosed) throw WpnWire.Closed();
            await Stream.WriteAsync(frame, 0, frame.Length);
        }
        catch (Exception error) when (error is ObjectDisposedException or SocketException or IOException)
        {
            // A failed write may have left part of a frame on the stream, so the link is closed
            // and the error is reported as IOException.
            Dispose();
            throw new IOException("The WPN connection was closed.", error);
        }
        finally { writing.Release(); }
    }

    /// <summary>Sends and ignores a closed connection; used where the other side may have gone.</summary>
    internal async Task TrySendAsync(ushort type, Action<BinaryWriter>? body = null)
    {
        // Only IOException is swallowed; SendAsync turns write failures into that type.
        try { await SendAsync(type, body); }
        catch (IOException) { }
    }

    internal async Task<(ushort Type, BinaryReader Body)> ReceiveAsync(CancellationToken token = default)
    {
        // Cancelling either the caller's token or Closed closes the client, which breaks off a
        // read waiting for data.
        using var both = CancellationTokenSource.CreateLinkedTokenSource(token, closed.Token);
        using (both.Token.Register(client.Close))
        {
            try { return await WpnWire.ReadAsync(Stream, both.Token); }
            catch (Exception error) when (error is ObjectDisposedException or SocketException or IOException or NullReferenceException)
            {
                Dispose();
                // When the caller cancelled, OperationCanceledException wins; otherwise the error
                // is passed on as an IOException, wrapped if it was not one already.
                token.ThrowIfCancellationRequested();
                throw error as IOException ?? new IOException("The WPN connection was closed.", error);
            }
        }
    }

    public void Dispose()
    {
        // Checking the token first makes every Dispose after the first do nothing.
        if (closed.IsCancellationRequested) return;
        try { closed.Cancel(); } catch (ObjectDisposedException) { }
        client.Close();
    }
}
