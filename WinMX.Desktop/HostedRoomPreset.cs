/*
 * Persists one hosted room's settings per profile name as JSON in a RoomProfiles folder beside the
 * preferences file, with the password verifier sealed by DPAPI for the current Windows user. Load
 * reads and validates a profile, Restore pushes its topic, welcome and verifier into a HostedRoom,
 * and Save reads them back from a room and writes them. Load and Save share one lock, so their
 * file reads and writes never overlap across any profile.
 */
using System.Text;
using System.Text.Json;
using WinMX.Core;

namespace WinMX.Desktop;
// Saves only host-state choices. Windows protects the password's one-way verifier with DPAPI.
internal sealed record HostedRoomPreset(
    bool AllowRemote,
    bool Listed,
    int Port,
    int ParticipantLimit,
    string Topic,
    string Welcome,
    string? ProtectedPasswordHash)
{
    private static readonly object FileGate = new();
    /// <summary>
    /// The file name is the SHA-256 hex of the upper-cased name, so names that differ only in case
    /// share one file, and any name yields a 64-character file name.
    /// </summary>
    private static string PathFor(string name) => Path.Combine(
        Path.GetDirectoryName(ClientPreferences.Portable ? ClientPreferences.AdjacentPath
            : ClientPreferences.UserPath)!,
        "RoomProfiles",
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(name.ToUpperInvariant()))) + ".json");

    internal static HostedRoomPreset? Load(string name)
    {
        lock (FileGate)
        {
            string file = PathFor(name);
            // A missing profile returns null rather than throwing.
            if (!File.Exists(file)) return null;
            try
            {
                var p = JsonSerializer.Deserialize<HostedRoomPreset>(File.ReadAllText(file));
                // Topic and Welcome are checked for null because the deserializer can leave them
                // null. Port must be 1 to 65535 and ParticipantLimit 1 to 600. Bad JSON and failed
                // checks both reach the caller as IOException.
                if (p is null || p.Topic is null || p.Welcome is null ||
                    p.Port is < 1 or > 65535 || p.ParticipantLimit is < 1 or > 600)
                    throw new JsonException("Invalid saved room settings.");
                return p;
            }
            catch (JsonException ex) { throw new IOException("The saved room profile could not be read.", ex); }
        }
    }

    internal void Restore(HostedRoom room)
    {
        byte[]? verifier = null;
        try
        {
            if (ProtectedPasswordHash is not null)
                verifier = System.Security.Cryptography.ProtectedData.Unprotect(
                    Convert.FromBase64String(ProtectedPasswordHash), null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
            // An unsealed verifier must be exactly 32 bytes. Bad base64 also raises
            // FormatException and lands in the same handler.
            if (verifier is not null && verifier.Length != 32)
                throw new FormatException("Invalid password verifier.");
            room.RestoreProfile(Topic, Welcome, verifier);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
            or FormatException)
        {
            // The room is disposed on these failures, so the caller must not reuse it. Other
            // exception types pass through without disposing.
            room.Dispose();
            throw new IOException("Windows could not unlock the saved room password.", ex);
        }
        finally
        {
            // The plaintext verifier is wiped on every exit path.
            if (verifier is not null)
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(verifier);
        }
    }

    internal static void Save(string name, HostedRoom room, bool allowRemote, bool listed,
        Action<string> report)
    {
        lock (FileGate)
        {
            try
            {
            var (topic, welcome, verifier) = room.ReadProfile();
            string? protectedVerifier = null;
            if (verifier is not null)
                try
                {
                    protectedVerifier = Convert.ToBase64String(
                        System.Security.Cryptography.ProtectedData.Protect(verifier,
                            optionalEntropy: null,
                            scope: System.Security.Cryptography.DataProtectionScope.CurrentUser));
                }
                finally
                {
                    // Wipes the array from ReadProfile even if Protect throws.
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(verifier);
                }
            ClientPreferences.WriteJson(PathFor(name), new HostedRoomPreset(allowRemote, listed,
                room.Port, room.ParticipantLimit, topic, welcome, protectedVerifier));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or System.Security.Cryptography.CryptographicException)
            {
                // These errors go to the callback instead of being thrown. Any other exception
                // type still propagates.
                report("Could not save the hosted room profile: " + ex.Message);
            }
        }
    }
}
