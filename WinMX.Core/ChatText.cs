using System.Text;
using System.Text.RegularExpressions;

namespace WinMX.Core;

/// <summary>A piece of chat text in one colour. Rgb is 0xRRGGBB; null means the context's default colour.</summary>
public sealed record ChatColourRun(string Text, uint? Rgb = null);

/// <summary>WinMX chat colour codes, written "#c&lt;code&gt;#" inside the text; "#c0#" returns to the starting colour.</summary>
public static class ChatColours
{
    static readonly uint[] Palette =
    [
        0x000000, 0x000080, 0x00FF00, 0xFF0000, 0x800000, 0x800080, 0xFF8000, 0xFFFF00,
        0x008080, 0x00FFFF, 0x0000FF, 0xFF00FF, 0x808080, 0xC0C0C0, 0xFFFFFF, 0x008000,
    ];
    static readonly Regex Code = new("#[cC]([0-9]{1,2})#", RegexOptions.CultureInvariant);

    /// <summary>The codes offered for insertion, 1 to 16.</summary>
    public static IReadOnlyList<int> PaletteCodes { get; } = [.. Enumerable.Range(1, Palette.Length)];

    /// <summary>The colour of a palette code, or null for 0 and unknown codes.</summary>
    public static uint? RgbForCode(int code) => code >= 1 && code <= Palette.Length ? Palette[code - 1] : null;

    /// <summary>
    /// Splits text at its colour codes. The runs' texts joined give the text without its codes; unknown
    /// codes stay as text. Never throws on arbitrary text.
    /// </summary>
    public static IEnumerable<ChatColourRun> Parse(string text, uint? initial = null)
    {
        var runs = new List<ChatColourRun>();
        uint? colour = initial;
        var pending = new StringBuilder();
        int start = 0;
        foreach (Match match in Code.Matches(text ?? ""))
        {
            int code = int.Parse(match.Groups[1].Value);
            if (code != 0 && RgbForCode(code) is null) continue;
            pending.Append(text, start, match.Index - start);
            if (pending.Length > 0) runs.Add(new(pending.ToString(), colour));
            pending.Clear();
            colour = code == 0 ? initial : RgbForCode(code);
            start = match.Index + match.Length;
        }
        if (text is not null) pending.Append(text, start, text.Length - start);
        if (pending.Length > 0) runs.Add(new(pending.ToString(), colour));
        return runs;
    }

    /// <summary>The bytes a room line carries: the legacy encoding of the text, colour codes kept as written.</summary>
    public static byte[] ToWire(string text) => LegacyRoomText.ToBytes(LegacyRoomText.Encode(text));
}

/// <summary>
/// The legacy room text form: each char of the wire string holds one byte (0-255). New text is sent as
/// UTF-8 bytes; received bytes that are not UTF-8 are shown as Latin-1, as older clients send them.
/// </summary>
public static class LegacyRoomText
{
    static readonly Encoding Utf8 = new UTF8Encoding(false, true);

    /// <summary>UI text to wire text.</summary>
    public static string Encode(string text) => FromBytes(Encoding.UTF8.GetBytes(text ?? ""));

    /// <summary>Wire text to UI text. Text that is already beyond the byte range is returned as it is.</summary>
    public static string Display(string wire)
    {
        if (string.IsNullOrEmpty(wire) || wire.Any(c => c > 0xFF)) return wire ?? "";
        try { return Utf8.GetString(ToBytes(wire)); }
        catch (DecoderFallbackException) { return wire; }
    }

    /// <summary>True when text is non-empty, has no control characters, and takes at most maxBytes on the wire.</summary>
    public static bool CanEncode(string text, int maxBytes)
    {
        if (string.IsNullOrEmpty(text) || text.Any(char.IsControl)) return false;
        try { return Utf8.GetByteCount(text) <= maxBytes; }
        catch (EncoderFallbackException) { return false; }
    }

    internal static byte[] ToBytes(string wire) => [.. wire.Select(c => (byte)c)];
    internal static string FromBytes(byte[] bytes) => new([.. bytes.Select(b => (char)b)]);
}

/// <summary>
/// Logins are a screen name plus a 9-character id suffix, "_" and 8 digits. A login made from a name alone
/// always gets the same suffix.
/// </summary>
public static class ChatUsername
{
    const int SuffixDigits = 8;
    static readonly Regex Login = new(@"\A(.*)_([0-9]{8})\z", RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>The login for a screen name, keeping the suffix of an earlier login when one is given.</summary>
    public static string ForLogin(string screenName, string? existingLogin = null)
    {
        string name = screenName ?? "";
        if (existingLogin is not null && Login.Match(existingLogin) is { Success: true } previous)
            return name + "_" + previous.Groups[2].Value;
        uint hash = 2166136261;
        foreach (byte b in Encoding.UTF8.GetBytes(name)) hash = (hash ^ b) * 16777619;
        return name + "_" + (hash % 100_000_000).ToString("D" + SuffixDigits);
    }

    /// <summary>The login without its id suffix; other text is returned unchanged.</summary>
    public static string ScreenName(string login) =>
        Login.Match(login ?? "") is { Success: true } match ? match.Groups[1].Value : login ?? "";

    /// <summary>The screen name as typed, without colour codes, suffix or outer spaces; "" if none.</summary>
    public static string EnteredScreenName(string screenName) =>
        ScreenName(string.Concat(ChatColours.Parse(screenName ?? "").Select(run => run.Text)).Trim()).Trim();

    /// <summary>True when a (legacy-encoded) name can be sent: non-empty, byte-range characters, no spaces or controls.</summary>
    public static bool IsWireName(string name) =>
        !string.IsNullOrEmpty(name) && name.All(c => c > ' ' && c <= 0xFF && c != 0x7F);
}

/// <summary>Named only by a using alias in MainForm.ConnectPrimary.cs; no member of it is called.</summary>
public static class Formatting
{
}
