using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace WinMX.Core;

/// <summary>A room's endpoint, with the room name the address gives before its suffix.</summary>
public sealed class RoomEndpoint(IPAddress address, int port, string displayName) : IPEndPoint(address, port)
{
    public string DisplayName { get; } = displayName;
}

/// <summary>
/// Room addresses are "Name_XXXXXXXXXXXX": 8 hex digits of the IPv4 address, most significant byte
/// first, then 4 hex digits of the port. The hosted room's copied address "wpn://[address]:port/name"
/// is read as the same room.
/// </summary>
public static class RoomAddress
{
    static readonly Regex Copied = new(@"\Awpn://\[([^\]]+)\]:([0-9]+)/(.+)\z", RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>The endpoint a room address names. Throws FormatException for anything else.</summary>
    public static RoomEndpoint Endpoint(string roomAddress)
    {
        var (name, address, port) = Split(roomAddress);
        return new(ToAddress(address), port, name);
    }

    /// <summary>The other readings of the same suffix (the address bytes in the opposite order).</summary>
    public static IReadOnlyCollection<IPEndPoint> AlternateEndpoints(string roomAddress)
    {
        var (name, address, port) = Split(roomAddress);
        uint swapped = (address >> 24) | ((address >> 8) & 0xFF00) | ((address << 8) & 0xFF0000) | (address << 24);
        return swapped == address ? [] : [new RoomEndpoint(ToAddress(swapped), port, name)];
    }

    /// <summary>True when the text is a room address with a known address and port, such as a redirect target.</summary>
    public static bool IsPublicRoom(string text)
    {
        try { var (name, address, port) = Split(text.Trim()); return name.Length > 0 && address != 0 && port != 0; }
        catch (FormatException) { return false; }
    }

    /// <summary>The address of a room with this name at an IPv4 endpoint.</summary>
    public static string For(string name, IPAddress address, int port) =>
        name + "_" + ToNumber(address).ToString("X8") + ((ushort)port).ToString("X4");

    /// <summary>An IPv4 address as a number, most significant byte first.</summary>
    public static uint ToNumber(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        byte[] bytes = address.GetAddressBytes();
        if (bytes.Length != 4) throw new FormatException("Room addresses carry IPv4 addresses only.");
        return (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
    }

    public static IPAddress ToAddress(uint number) =>
        new([(byte)(number >> 24), (byte)(number >> 16), (byte)(number >> 8), (byte)number]);

    static (string Name, uint Address, int Port) Split(string roomAddress)
    {
        if (Copied.Match(roomAddress ?? "") is { Success: true } copied && ushort.TryParse(copied.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var copiedPort))
            return (copied.Groups[3].Value, ToNumber(IPAddress.Parse(copied.Groups[1].Value)), copiedPort);
        int separator = roomAddress?.LastIndexOf('_') ?? -1;
        string suffix = separator < 0 ? "" : roomAddress![(separator + 1)..];
        if (suffix.Length != 12 || !suffix.All(Uri.IsHexDigit))
            throw new FormatException("A room address ends in _ and 12 hexadecimal digits, for example Lobby_7F0000011A2B.");
        return (roomAddress![..separator],
            uint.Parse(suffix[..8], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            int.Parse(suffix[8..], NumberStyles.HexNumber, CultureInfo.InvariantCulture));
    }
}
