using System.Globalization;
using System.Net;
using System.Text.Json.Serialization;

namespace WinMX.Core;

/// <summary>A WPN user: the login name and, when known, the address and port of the user's Primary (0 = unknown).</summary>
public sealed record WpnRecipient(string Name, uint PrimaryAddress = 0, ushort PrimaryPort = 0)
{
    /// <summary>Where the user is reached, "a.b.c.d:port"; empty while unknown.</summary>
    [JsonIgnore]
    public string Handle => PrimaryAddress == 0 || PrimaryPort == 0 ? ""
        : RoomAddress.ToAddress(PrimaryAddress) + ":" + PrimaryPort.ToString(CultureInfo.InvariantCulture);

    [JsonIgnore]
    public bool IsComplete => !string.IsNullOrWhiteSpace(Name) && PrimaryAddress != 0 && PrimaryPort != 0;

    /// <summary>Reads "name" or "name@a.b.c.d:port"; null for empty or malformed text.</summary>
    public static WpnRecipient? Parse(string text)
    {
        text = text?.Trim() ?? "";
        int at = text.LastIndexOf('@');
        if (at < 0) return text.Length == 0 || text.Any(char.IsWhiteSpace) ? null : new WpnRecipient(text);
        int colon = text.LastIndexOf(':');
        if (at == 0 || colon < at
            || !IPAddress.TryParse(text[(at + 1)..colon], out var address) || address.GetAddressBytes().Length != 4
            || !ushort.TryParse(text[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out ushort port))
            return null;
        return new WpnRecipient(text[..at], RoomAddress.ToNumber(address), port);
    }
}

/// <summary>
/// A reply from a user: Type 5002 profile, 5003 unreachable, 7100 browse entry, 7110 browse finished,
/// 7120 browse failed, or a search hit. For files, Text is the shared path and Number the size in bytes.
/// FileHash is 32 hex digits; all zeros when unknown.
/// </summary>
public sealed record WpnLookup(WpnRecipient Recipient, int Type, string Text, uint Number, string FileHash);

/// <summary>A room listing: Name is the room address, Limit the user limit (0 = none).</summary>
public sealed record WpnChannel(string Name, uint Users, uint Limit, string Topic);

/// <summary>One search hit. Status reads "Available", "N free" or "N of M available".</summary>
public sealed record WpnSearchResult(uint SearchId, WpnLookup File, string Status);

/// <summary>The file type asked for in a search.</summary>
public enum WpnSearchMode { Any, Mp3, Video }

public sealed record WpnPrivateMessage(WpnRecipient Sender, WpnRecipient Recipient, string Text, DateTimeOffset Received);

/// <summary>Progress of one upload.</summary>
public sealed record WpnUploadStatus(Guid Id, string File, string User, ulong Size, ulong Bytes, string Message,
    bool Active, bool Complete, Action? Cancel = null, WpnRecipient? Recipient = null);

/// <summary>A failure reported by the WPN protocol layer.</summary>
public class WpnException : Exception
{
    public WpnException(string message) : base(message) { }
    public WpnException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>The line speed a user advertises. Inbound marks a visitor that comes in through the web gateway.</summary>
public enum ConnectionType
{
    Unknown, Modem14_4, Modem28_8, Modem33_6, Modem56K, ISDN64OrSatellite, ISDN128, Cable, DSL, T1, T3, Inbound
}

public static class ConnectionTypes
{
    public static string DisplayName(ConnectionType speed) => speed switch
    {
        ConnectionType.Modem14_4 => "14.4K",
        ConnectionType.Modem28_8 => "28.8K",
        ConnectionType.Modem33_6 => "33.6K",
        ConnectionType.Modem56K => "56K",
        ConnectionType.ISDN64OrSatellite => "ISDN-64K",
        ConnectionType.ISDN128 => "ISDN-128K",
        ConnectionType.Cable => "Cable",
        ConnectionType.DSL => "DSL",
        ConnectionType.T1 => "T1",
        ConnectionType.T3 => "T3+",
        ConnectionType.Inbound => "Web",
        _ => "Unknown",
    };
}

/// <summary>Room ranks, lowest first; Operator and Co are admins, Co is the top rank.</summary>
public enum RoomRank { None, Voice, Operator, Co }

/// <summary>The default caps of the transfer engine, in bytes per second.</summary>
public partial class IncomingTransferScheduler
{
    public const int DefaultMaximumBytesPerSecond = 1_048_576;
}

public partial class OutgoingTransferScheduler
{
    public const int DefaultMaximumBytesPerSecond = 262_144;
}
