/*
 * Resolves the incoming TCP and UDP ports. A port set in ClientPreferences wins, a small legacy
 * text file supplies any port not set there, and fixed defaults apply when that file is unusable.
 */
namespace WinMX.Desktop;

using System.IO;

/// <summary>
/// Loads the incoming P2P ports, falling back to the legacy ports file.
/// </summary>
internal static class IncomingPortSettings
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WinMX Community", "incoming-ports.txt");

    internal static (int Tcp, int Udp) Load()
    {
        ClientPreferences preferences = ClientPreferences.Load();
        (int tcp, int udp) = LoadLegacy();
        return (preferences.IncomingTcpPort ?? tcp, preferences.IncomingUdpPort ?? udp);
    }

    internal static (int Tcp, int Udp) LoadLegacy()
    {
        try
        {
            // The file must exist, be at most 32 bytes and hold exactly two lines, each an integer
            // from 1 to 65535. For example, "7000" and "7001" give (7000, 7001).
            if (new FileInfo(FilePath) is { Exists: true, Length: <= 32 }
                && File.ReadAllLines(FilePath) is [{ } tcp, { } udp]
                && int.TryParse(tcp, out int tcpPort)
                && tcpPort is >= 1 and <= 65535
                && int.TryParse(udp, out int udpPort)
                && udpPort is >= 1 and <= 65535)
                return (tcpPort, udpPort);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // Also reached on a read failure, which is swallowed.
        return (6699, 6257);
    }
}
