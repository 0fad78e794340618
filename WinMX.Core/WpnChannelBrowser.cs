/*
 * Fetches the room directory without joining the network. The peer cache names Primaries, and each
 * one is tried in turn until one answers a directory query; that Primary's list is returned.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace WinMX.Core;

/// <summary>The room directory fetched without a session: a Primary named by the peer cache answers a directory query.</summary>
public static class WpnChannelBrowser
{
    public static Task<IReadOnlyList<WpnChannel>> FetchViaCacheAsync(string cacheHost, int cachePort, CancellationToken token) =>
        FetchViaCacheAsync(cacheHost, cachePort, token, null, _ => false);

    internal static async Task<IReadOnlyList<WpnChannel>> FetchViaCacheAsync(string cacheHost, int cachePort, CancellationToken token,
        IProgress<WpnChannel>? progress, Func<IPEndPoint, bool> skip)
    {
        Exception? last = null;
        foreach (var primary in (await PeerCacheClient.FetchAsync(cacheHost, cachePort, token)).Where(primary => !skip(primary)))
        {
            try
            {
                // The first Primary that answers ends the loop with its list, even an empty one.
                // Network errors and timeouts move on to the next Primary only while the caller's
                // token is uncancelled.
                using var link = await WpnLink.ConnectAsync(primary, token, 5000);
                await link.SendAsync(WpnWire.DirectoryQuery);
                var channels = new List<WpnChannel>();
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
                wait.CancelAfter(TimeSpan.FromSeconds(10));
                while (true)
                {
                    var (type, body) = await link.ReceiveAsync(wait.Token);
                    // Any frame other than Channel, normally the end marker, closes the list.
                    if (type != WpnWire.Channel) return channels;
                    body.ReadBytes(16);
                    var channel = body.ReadChannel();
                    channels.Add(channel);
                    progress?.Report(channel);
                }
            }
            catch (Exception error) when (error is IOException or SocketException or TimeoutException or OperationCanceledException && !token.IsCancellationRequested)
            {
                last = error;
            }
        }
        // With no Primary tried, last is null and a plain IOException is thrown.
        throw last as IOException ?? new IOException("No Primary answered the room directory query.", last);
    }
}
