using System.Security.Cryptography;
using System.Text;
using WinMX.Core;

namespace WinMX.Desktop;

internal sealed partial class RoomView
{
    /// <summary>The room's address, the key of its tab.</summary>
    internal string RoomName => roomAddress;

    /// <summary>The room shown in this view, by its name without the address suffix.</summary>
    internal (string Room, string Address) NameAndAddress =>
        (roomAddress.LastIndexOf('_') is var separator and > 0 ? roomAddress[..separator] : roomAddress, roomAddress);

    /// <summary>The same id for the same address on every join, so the music plugin can keep addressing a room.</summary>
    private static Guid RoomIdentity(string roomAddress)
    {
        using var md5 = MD5.Create();
        return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(roomAddress)));
    }

    /// <summary>
    /// While the join that accepted <paramref name="view"/> lasts, announces the shared file count
    /// to the room whenever it changes: at once, then once a minute.
    /// </summary>
    internal async void StartMaintenanceLoop(RoomView view)
    {
        if (view.connection is not { } joined) return;
        try
        {
            while (!view.closing && view.connection == joined && !joined.IsCancellationRequested)
            {
                var count = await view.getSharedFileCount();
                if (count != view.announcedFileCount && view.getNetworkIdentity() is { } identity
                    && !view.closing && view.connection == joined)
                    await view.ApplyIdentityAsync(view.screenName, identity, count);
                await Task.Delay(TimeSpan.FromMinutes(1), joined.Token);
            }
        }
        catch (Exception error) when (error is OperationCanceledException or ObjectDisposedException or IOException or InvalidOperationException) { }
    }
}
