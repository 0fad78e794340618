using System.Net;
using System.Net.Sockets;

namespace WinMX.Core;

/// <summary>
/// The room this Primary hosts: it shares the Primary's TCP port, and connections that open with the
/// chat-room handshake are handed to it; the listed room is answered in directory lookups.
/// </summary>
public sealed partial class WpnPrimaryConnection
{
    private HostedRoom? listedRoom;

    /// <summary>A room on this Primary's TCP port; a room that is not remote takes only this computer's connections.</summary>
    public HostedRoom CreateHostedRoom(string name, string owner, bool allowRemote, string banListPath, Action<string> log,
        int participantLimit, string clientVersion) =>
        new(name, owner, allowRemote ? LocalAddress ?? IPAddress.Any : IPAddress.Loopback, IncomingTcpPort, allowRemote,
            banListPath, log, participantLimit, clientVersion);

    /// <summary>Attaches the room to the Primary's listener, or detaches it with null.</summary>
    public void SetHostedRoom(HostedRoom? room) => ServeRoomConnection = room is null ? null : (first, socket) =>
    {
        if (!HostedRoom.IsRoomConnection(first, first.Length)) return false;
        room.Serve(socket);
        return true;
    };

    /// <summary>Lists the room in the directory at the observed address, or unlists it with null.</summary>
    public void SetListedRoom(HostedRoom? room)
    {
        if (listedRoom is not null) listedRoom.ListingChanged -= RefreshListing;
        listedRoom = room;
        if (room is not null) room.ListingChanged += RefreshListing;
        RefreshListing();
    }

    private void RefreshListing() =>
        ListedChannel = listedRoom is { } room && !ObservedAddress.Equals(IPAddress.Any) ? room.Listing(ObservedAddress) : null;
}
