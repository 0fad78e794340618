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
}
