/*
 * Asks the peer cache for known Primaries and registers a Primary with it, parsing each reply into
 * the caller's observed address and the listed Primary endpoints. Secondaries send a TCP request
 * and read the reply to the end of the stream. Primaries send a UDP datagram; the socket's
 * existing reader passes the cache's line on through Deliver, which completes the registration
 * waiting in a table keyed by socket.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WinMX.Core;

/// <summary>
/// Talks to the WPN peer cache. Secondaries ask it over TCP for Primaries ("PRIMARIES"); Primaries
/// register over UDP ("REGISTER tcp-port udp-port"). Both replies are text lines: "OBSERVED address
/// port" (how the cache saw the caller), then one "PRIMARY address port" for each known Primary.
/// </summary>
public static class PeerCacheClient
{
    public static async Task<IReadOnlyList<IPEndPoint>> FetchAsync(string host, int port, CancellationToken token) =>
        (await QueryAsync(host, port, token)).Primaries;

    internal static async Task<(IPAddress Observed, IReadOnlyList<IPEndPoint> Primaries)> QueryAsync(string host, int port, CancellationToken token)
    {
        var endpoint = new IPEndPoint(await ResolveAsync(host), port);
        using var client = new TcpClient(AddressFamily.InterNetwork);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        // When the ten-second limit passes or the caller cancels, closing the client aborts the
        // pending connect or read.
        using (timeout.Token.Register(client.Close))
        {
            try
            {
                await client.ConnectAsync(endpoint.Address, endpoint.Port);
                var stream = client.GetStream();
                var request = Encoding.ASCII.GetBytes("PRIMARIES\n");
                await stream.WriteAsync(request, 0, request.Length);
                // Reads until the cache closes the connection, then parses the whole reply at
                // once.
                var reply = await new StreamReader(stream, Encoding.ASCII).ReadToEndAsync();
                return Parse(reply);
            }
            catch (Exception error) when (timeout.IsCancellationRequested && error is ObjectDisposedException or IOException or SocketException or NullReferenceException)
            {
                // A cancellation by the caller wins; otherwise the abort came from the ten-second
                // limit.
                token.ThrowIfCancellationRequested();
                throw new TimeoutException($"The peer cache {host}:{port} did not answer.");
            }
        }
    }

    /// <summary>Registers a Primary's ports with the cache over UDP and returns the cache's answer.</summary>
    internal static async Task<(IPAddress Observed, IReadOnlyList<IPEndPoint> Primaries)> RegisterAsync(UdpClient udp, IPEndPoint cache, ushort tcpPort, ushort udpPort, CancellationToken token)
    {
        var request = Encoding.ASCII.GetBytes($"REGISTER {tcpPort} {udpPort}\n");
        // The waiter is registered once, before the first send, so an answer to any of the three
        // attempts completes it.
        var reply = Expect(udp);
        for (int attempt = 0; attempt < 3; attempt++)
        {
            await udp.SendAsync(request, request.Length, cache);
            // Each attempt waits 1.5 seconds, so the call gives up after about 4.5 seconds; a
            // cancelled token ends the delay early and the next line throws.
            var answer = await Task.WhenAny(reply, Task.Delay(1500, token));
            token.ThrowIfCancellationRequested();
            if (answer == reply) return Parse(await reply);
        }
        throw new TimeoutException($"The peer cache {cache} did not answer the Primary registration.");
    }

    /// <summary>The Primary's UDP socket has one reader; registration waits for its next cache line.</summary>
    static Task<string> Expect(UdpClient udp)
    {
        // Continuations run asynchronously, so the awaiting registration does not resume on the
        // reader's thread inside Deliver.
        var pending = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (CacheReplies) CacheReplies[udp] = pending;
        return pending.Task;
    }

    static readonly Dictionary<UdpClient, TaskCompletionSource<string>> CacheReplies = [];

    /// <summary>Hands a datagram from the cache to the registration waiting on this socket.</summary>
    internal static void Deliver(UdpClient udp, string text)
    {
        TaskCompletionSource<string>? pending;
        lock (CacheReplies)
        {
            // A datagram with no registration waiting for it is dropped; removing the entry under
            // the lock lets only one datagram complete each waiter.
            if (!CacheReplies.TryGetValue(udp, out pending)) return;
            CacheReplies.Remove(udp);
        }
        pending.TrySetResult(text);
    }

    internal static async Task<IPAddress> ResolveAsync(string host)
    {
        // A literal address skips DNS; for a name, the first IPv4 address is used, and a name with
        // none throws HostNotFound.
        if (IPAddress.TryParse(host, out var address)) return address;
        var addresses = await Dns.GetHostAddressesAsync(host);
        return addresses.FirstOrDefault(entry => entry.AddressFamily == AddressFamily.InterNetwork)
            ?? throw new SocketException((int)SocketError.HostNotFound);
    }

    static (IPAddress Observed, IReadOnlyList<IPEndPoint> Primaries) Parse(string reply)
    {
        var observed = IPAddress.Any;
        var primaries = new List<IPEndPoint>();
        foreach (var line in reply.Split(['\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Trim().Split(' ');
            if (parts.Length != 3 || !IPAddress.TryParse(parts[1], out var address) || !ushort.TryParse(parts[2], out var port)) continue;
            if (parts[0] == "OBSERVED") observed = address;
            else if (parts[0] == "PRIMARY" && port != 0) primaries.Add(new IPEndPoint(address, port));
        }
        // Any reply that does not start with OBSERVED, including an empty one, throws here; if
        // OBSERVED appears more than once, the last one read is kept.
        if (!reply.StartsWith("OBSERVED", StringComparison.Ordinal)) throw new InvalidDataException("The peer cache sent an unexpected reply.");
        return (observed, primaries);
    }
}
