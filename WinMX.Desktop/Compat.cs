// Members the code calls that neither net48, Mono's Windows Forms nor Polyfill has,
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

static class TextBoxCompat
{
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, Label> Placeholders = new();

    extension(TextBox box)
    {
        /// <summary>
        /// Grey text shown while the box is empty and unfocused. Mono's TextBox has no cue banner, so
        /// a label inside the box shows it.
        /// </summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var label) ? label.Text : "";
            set
            {
                if (!Placeholders.TryGetValue(box, out var label))
                {
                    label = new Label { Dock = DockStyle.Fill, ForeColor = SystemColors.GrayText, BackColor = box.BackColor, Cursor = Cursors.IBeam };
                    void Update() => label.Visible = box.TextLength == 0 && !box.Focused;
                    label.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => Update();
                    box.GotFocus += (_, _) => Update();
                    box.LostFocus += (_, _) => Update();
                    box.BackColorChanged += (_, _) => label.BackColor = box.BackColor;
                    box.Controls.Add(label);
                    Placeholders.Add(box, label);
                }
                label.Text = value;
            }
        }
    }
}
