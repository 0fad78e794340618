using System.IO;
using System.Net.Sockets;

namespace WinMX.Core;

/// <summary>A Primary's private message sent through its network-wide sharing session, with direct delivery as the fallback.</summary>
public static class PrimaryMessageDelivery
{
    public static async Task<bool> SendAsync(WpnSession sharing, WpnRecipient to, string text, Func<Task<bool>> directFallback, Action<string> log)
    {
        try
        {
            if (await sharing.SendPrivateAsync(to, text)) return true;
            log("Private message: the sharing session could not deliver it. Sending directly.");
        }
        catch (Exception error) when (error is IOException or SocketException or ObjectDisposedException)
        {
            log("Private message: the sharing session failed (" + error.Message + "). Sending directly.");
        }
        return await directFallback();
    }
}
