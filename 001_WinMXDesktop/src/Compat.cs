// Members the first commit calls that neither net48, Mono's Windows Forms nor Polyfill has,
// as C# 14 extension members: the real thing where the platform can, else the nearest equivalent.
using System.Text.RegularExpressions;

namespace WinMX.Desktop;

static class Compat
{
    extension(RegexOptions)
    {
        /// <summary>No non-backtracking engine on net48: the ordinary engine matches the same text.</summary>
        public static RegexOptions NonBacktracking => RegexOptions.None;
    }

    extension(System.Security.Cryptography.HMACSHA256)
    {
        /// <summary>The HMAC-SHA256 of the data under the key, as .NET's one-shot form gives it.</summary>
        public static byte[] HashData(byte[] key, byte[] source)
        {
            using System.Security.Cryptography.HMACSHA256 mac = new(key);
            return mac.ComputeHash(source);
        }
    }

    extension(Path)
    {
        /// <summary>A rooted path that no current drive or folder completes: "/x" on Unix, "C:\x" or "\\server\x" on Windows.</summary>
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
            ? path.StartsWith("/", StringComparison.Ordinal)
            : path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/'
              || path.Length >= 2 && path[0] is '\\' or '/' && path[1] is '\\' or '/';
    }
}

/// <summary>Raised by Windows Forms on .NET when a form moves to a screen with another DPI; Mono has neither.</summary>
internal sealed class DpiChangedEventArgs(int deviceDpiOld, int deviceDpiNew) : EventArgs
{
    public int DeviceDpiOld { get; } = deviceDpiOld;
    public int DeviceDpiNew { get; } = deviceDpiNew;
}

static class EnvironmentCompat
{
    extension(Environment)
    {
        /// <summary>Milliseconds since an arbitrary fixed start, from the high-resolution clock.</summary>
        public static long TickCount64 => (long)(System.Diagnostics.Stopwatch.GetTimestamp() * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
    }
}
