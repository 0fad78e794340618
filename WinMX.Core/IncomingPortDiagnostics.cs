/*
 * Probes this machine's own TCP and UDP listeners over loopback and reports whether each one
 * answered a ping. The TCP check uses the WPN link protocol and expects a Pong packet. The UDP
 * check sends the text PING and expects a reply that starts with PONG.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WinMX.Core;

/// <summary>Checks that this machine's own incoming listeners answer, by probing them over loopback.</summary>
public static class IncomingPortDiagnostics
{
    /// <summary>True when a WPN listener on this TCP port answers a ping.</summary>
    public static async Task<bool> CheckTcpAsync(ushort port, CancellationToken token)
    {
        // Port 0 names no listener, so there is nothing to probe.
        if (port == 0) return false;
        try
        {
            using var link = await WpnLink.ConnectAsync(new IPEndPoint(IPAddress.Loopback, port), token, 3000);
            await link.SendAsync(WpnWire.Ping);
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The reply gets its own three-second limit, linked to the caller's token.
            wait.CancelAfter(3000);
            return (await link.ReceiveAsync(wait.Token)).Type == WpnWire.Pong;
        }
        catch (Exception error) when (error is IOException or SocketException or TimeoutException or InvalidDataException or OperationCanceledException && !token.IsCancellationRequested)
        {
            // Failures and timeouts count as no answer; the filter lets a cancellation by the
            // caller escape instead.
            return false;
        }
    }

    /// <summary>True when the Primary's UDP socket on this port answers a ping datagram.</summary>
    public static async Task<bool> CheckUdpAsync(ushort port, CancellationToken token)
    {
        if (port == 0) return false;
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        stop.CancelAfter(3000);
        // Closing the client when time runs out or the caller cancels ends the pending receive,
        // which then throws one of the caught exceptions.
        using (stop.Token.Register(udp.Close))
        {
            try
            {
                var ping = Encoding.ASCII.GetBytes("PING\n");
                await udp.SendAsync(ping, ping.Length, new IPEndPoint(IPAddress.Loopback, port));
                var reply = await udp.ReceiveAsync();
                return Encoding.ASCII.GetString(reply.Buffer).StartsWith("PONG", StringComparison.Ordinal);
            }
            catch (Exception error) when (error is SocketException or ObjectDisposedException or NullReferenceException)
            {
                // A close caused by the caller's token becomes OperationCanceledException; a close
                // caused by the timeout reports false.
                token.ThrowIfCancellationRequested();
                return false;
            }
        }
    }
}
