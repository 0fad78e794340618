using System.Security.Cryptography;
using System.Text;
using WinMX.Desktop;

namespace WinMX.Core;

/// <summary>Rooms joined at startup, with a password kept protected for the current user (DPAPI).</summary>
public static class StartupRoomLogin
{
    public const int MaximumRooms = 20;

    /// <summary>Throws FormatException with a message for the user when a startup room entry cannot be used.</summary>
    public static void Validate(string address, string password, string greeting)
    {
        try { RoomAddress.Endpoint(address); }
        catch (FormatException) { throw new FormatException($"\"{address}\" is not a room address. A room address ends in _ and 12 hexadecimal digits."); }
        if (password.Length > 64 || password.Any(char.IsControl))
            throw new FormatException("A startup room password has at most 64 characters and no control characters.");
        if (greeting.Length > 230 || greeting.Any(char.IsControl))
            throw new FormatException("A startup room message has at most 230 characters on one line.");
    }

    /// <summary>The password protected for the current user with the room address as entropy, in base64.</summary>
    public static string Protect(string address, string password) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), Entropy(address), DataProtectionScope.CurrentUser));

    /// <summary>The saved password of a startup room; null when there is none.</summary>
    public static string? Read(ClientPreferences preferences, string address)
    {
        string? stored = preferences.StartupRoomPasswords?.FirstOrDefault(entry => entry.Key.Equals(address, StringComparison.OrdinalIgnoreCase)).Value;
        if (string.IsNullOrEmpty(stored)) return null;
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy(address), DataProtectionScope.CurrentUser));
    }

    /// <summary>The preferences with the room added to the startup rooms; the same instance when it is already there.</summary>
    public static ClientPreferences AddRoom(ClientPreferences preferences, string address)
    {
        address = address.Trim();
        Validate(address, "", "");
        string[] rooms = preferences.StartupRoomAddresses ?? [];
        if (rooms.Contains(address, StringComparer.OrdinalIgnoreCase)) return preferences;
        if (rooms.Length >= MaximumRooms) throw new FormatException("Enter at most 20 startup rooms.");
        return preferences with { StartupRoomAddresses = [.. rooms, address] };
    }

    static byte[] Entropy(string address) => Encoding.UTF8.GetBytes(address.Trim().ToUpperInvariant());
}
