using System.Globalization;
using WinMX.Desktop;

namespace WinMX.Core;

/// <summary>Where the WPN peer cache is: App/peer-cache.txt beside the program, overridden by the preferences.</summary>
public sealed record PeerCacheSettings(string Host, int SecondaryTcpPort, int PrimaryUdpPort)
{
    public static string FilePath => Path.Combine(AppContext.BaseDirectory, "App", "peer-cache.txt");

    /// <summary>Throws IOException (InvalidDataException for a bad file) when neither source names a cache.</summary>
    public static PeerCacheSettings Load()
    {
        var preferences = ClientPreferences.Load();
        if (preferences is { PeerCacheHost.Length: > 0, PeerCacheSecondaryTcpPort: > 0 and <= 65535, PeerCachePrimaryUdpPort: > 0 and <= 65535 })
            return new(preferences.PeerCacheHost, preferences.PeerCacheSecondaryTcpPort, preferences.PeerCachePrimaryUdpPort);
        var shipped = Parse(File.ReadAllLines(FilePath));
        return new(preferences.PeerCacheHost is { Length: > 0 } host ? host : shipped.Host,
            preferences.PeerCacheSecondaryTcpPort is > 0 and <= 65535 ? preferences.PeerCacheSecondaryTcpPort : shipped.SecondaryTcpPort,
            preferences.PeerCachePrimaryUdpPort is > 0 and <= 65535 ? preferences.PeerCachePrimaryUdpPort : shipped.PrimaryUdpPort);
    }

    /// <summary>The first line that is neither blank nor a # comment: "host secondary-tcp-port primary-udp-port".</summary>
    internal static PeerCacheSettings Parse(IEnumerable<string> lines)
    {
        string line = lines.Select(text => text.Trim()).FirstOrDefault(text => text.Length > 0 && !text.StartsWith("#")) ?? "";
        if (line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries) is [var host, var tcp, var udp]
            && int.TryParse(tcp, NumberStyles.None, CultureInfo.InvariantCulture, out int tcpPort) && tcpPort is > 0 and <= 65535
            && int.TryParse(udp, NumberStyles.None, CultureInfo.InvariantCulture, out int udpPort) && udpPort is > 0 and <= 65535)
            return new(host, tcpPort, udpPort);
        throw new InvalidDataException("App/peer-cache.txt must hold one line: host, secondary TCP port and primary UDP port.");
    }
}
