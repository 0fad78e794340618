using System.Text.Json;
using WinMX.Core;

// In the Desktop namespace, where its users look for it; kept in Core so Core's settings helpers can use it.
namespace WinMX.Desktop;

/// <summary>
/// The saved preferences, one JSON file: beside the program when a preferences file is there (portable),
/// else in the user's local application data.
/// </summary>
public sealed record ClientPreferences
{
    const long MaximumFileBytes = 1 << 20;

    public static string AdjacentPath => Path.Combine(AppContext.BaseDirectory, "preferences.json");
    public static string UserPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WinMX Community", "preferences.json");
    public static bool Portable => File.Exists(AdjacentPath);
    static string FilePath => Portable ? AdjacentPath : UserPath;

    // Connection
    public ConnectionType Speed { get; init; }
    public bool PreferPrimaryConnection { get; init; }
    public bool AutoConnect { get; init; } = true;
    public bool TcpEnabled { get; init; } = true;
    public bool UdpEnabled { get; init; } = true;
    public int? IncomingTcpPort { get; init; }
    public int? IncomingUdpPort { get; init; }
    public bool UpnpEnabled { get; init; } = true;
    public int PublicRelayPort { get; init; } = 9865;
    public string[] BlockedAddresses { get; init; } = [];
    public string PeerCacheHost { get; init; } = "";
    public int PeerCacheSecondaryTcpPort { get; init; }
    public int PeerCachePrimaryUdpPort { get; init; }

    // Rooms
    public bool FetchChannels { get; init; } = true;
    public bool FilterChannelTopics { get; init; }
    public bool JoinRoomsOnStartup { get; init; }
    public string[]? StartupRoomAddresses { get; init; } = [];
    /// <summary>Room address to its DPAPI-protected password (see StartupRoomLogin).</summary>
    public IReadOnlyDictionary<string, string> StartupRoomPasswords { get; init; } = new Dictionary<string, string>();
    public string StartupRoomGreeting { get; init; } = "";
    public IReadOnlyDictionary<string, string> StartupRoomGreetings { get; init; } = new Dictionary<string, string>();
    public int HostedRoomLimit { get; init; } = 4;

    // Transfers; byte limits are bytes per second, 0 = no cap.
    public string IncomingFolder { get; init; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "WinMX Community", "Incoming");
    public long DownloadByteLimit { get; init; }
    public long UploadByteLimit { get; init; }
    public bool AllowSecondaryUploads { get; init; }
    public int UploadSlots { get; init; } = 2;
    public int PrimaryDownloadSlots { get; init; } = 3;
    public int IncomingSecondarySlots { get; init; }
    public int BandwidthAverageSeconds { get; init; } = 4;
    /// <summary>-1 backs off automatically, 0 never looks again, more is a fixed delay in minutes.</summary>
    public int AutoFindSourcesMinutes { get; init; } = -1;
    /// <summary>-1 waits at any queue position, 0 never waits, more is the highest position accepted.</summary>
    public int AutoEnterQueueLimit { get; init; } = -1;

    // Contacts
    public string[]? Hotlist { get; init; }
    public WpnRecipient[]? HotlistRoutes { get; init; }
    public bool HotlistConfirmRemove { get; init; } = true;
    public bool HotlistBrowseOnDoubleClick { get; init; }
    public string[]? IgnoredUsers { get; init; }

    // Look and behaviour
    public bool ExpandSearchResults { get; init; } = true;
    public bool ExpandDownloads { get; init; } = true;
    public bool SwitchToTransfers { get; init; } = true;
    public bool PrivateMessageSound { get; init; }
    public bool DiagnosticLogging { get; set; }
    /// <summary>List colours as ARGB; null = built-in.</summary>
    public int? ListBackground { get; init; }
    public int? ListForeground { get; init; }
    public string? TextFont { get; init; }
    public double TextFontSize { get; init; } = 9;
    /// <summary>"auto" or a language code such as "fr".</summary>
    public string Language { get; init; } = "auto";

    /// <summary>The greeting for a startup room, or the older single greeting.</summary>
    public string StartupGreetingFor(string address) =>
        StartupRoomGreetings?.FirstOrDefault(entry => entry.Key.Equals(address, StringComparison.OrdinalIgnoreCase)).Value
        ?? StartupRoomGreeting ?? "";

    /// <summary>The saved preferences; defaults when there are none or the file is unreadable or damaged.</summary>
    public static ClientPreferences Load()
    {
        try
        {
            var file = new FileInfo(FilePath);
            if (file.Exists && file.Length <= MaximumFileBytes)
                return JsonSerializer.Deserialize<ClientPreferences>(File.ReadAllText(file.FullName)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { }
        return new();
    }

    public void Save() => WriteJson(FilePath, this);

    /// <summary>Writes a value as JSON through a temporary file, so a failed write leaves the old file whole.</summary>
    public static void WriteJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, path, true);
        }
        finally { try { File.Delete(temporary); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }
}
