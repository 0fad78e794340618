using ElleTix.MediaDetails;
using WinMX.Core;

namespace WinMX.Desktop;

/// <summary>
/// A room's read-only transcript: coloured lines, a backscroll limit, and names in notices that
/// map back to the participant they name.
/// </summary>
internal sealed class ChatTranscript : RichTextBox
{
    /// <summary>The "Automatic" backscroll keeps this many lines.</summary>
    private const int AutomaticLimit = 5000;
    private readonly List<int> lineLengths = [];
    private readonly List<(int Start, int Length, Participant User)> names = [];
    private int backscrollLimit;

    public void ResetConversation()
    {
        Clear();
        lineLengths.Clear();
        names.Clear();
    }

    public void AppendLine(IEnumerable<ChatColourRun> runs) => Append(runs, null, 0, 0);

    /// <summary>Appends a line whose characters [nameStart, nameStart + nameLength) name <paramref name="user"/>.</summary>
    public void AppendNotice(IEnumerable<ChatColourRun> runs, Participant user, int nameStart, int nameLength) =>
        Append(runs, user, nameStart, nameLength);

    public Participant? ParticipantAt(int charIndex) =>
        names.FindLast(name => charIndex >= name.Start && charIndex < name.Start + name.Length).User;

    /// <summary>Keeps the newest <paramref name="lines"/> lines; 0 is automatic.</summary>
    public void SetBackscrollLimit(int lines)
    {
        backscrollLimit = lines;
        TrimBackscroll();
    }

    private void Append(IEnumerable<ChatColourRun> runs, Participant? user, int nameStart, int nameLength)
    {
        var start = TextLength;
        // Every line but the first starts with its line break, so the text never ends in one.
        if (start > 0) AppendRun("\n", ForeColor);
        var lineStart = TextLength;
        // A timestamp prefix takes the colour of the text it introduces.
        foreach (var run in ChatTimestamps.ColourPrefix(runs))
            AppendRun(run.Text, run.Rgb is { } colour ? Color.FromArgb(unchecked((int)(0xff000000u | colour))) : ForeColor, run.Rgb == 0);
        if (user is not null && nameLength > 0) names.Add((lineStart + nameStart, nameLength, user));
        lineLengths.Add(TextLength - start);
        TrimBackscroll();
        Select(TextLength, 0);
        ScrollToCaret();
    }

    private void AppendRun(string text, Color colour, bool boxed = false)
    {
        Select(TextLength, 0);
        SelectionColor = colour;
        // Black text gets a white box, as in the member list, because the transcript is black.
        SelectionBackColor = boxed ? Color.White : BackColor;
        SelectedText = text;
    }

    private void TrimBackscroll()
    {
        var limit = backscrollLimit == 0 ? AutomaticLimit : backscrollLimit;
        if (lineLengths.Count <= limit) return;
        // Each line's length counts the break before it. The break before the new first line goes
        // too, so the text never starts with one.
        var dropped = lineLengths.Count - limit;
        var removed = Math.Min(TextLength, lineLengths.Take(dropped).Sum() + 1);
        lineLengths.RemoveRange(0, dropped);
        lineLengths[0]--;
        var readOnly = ReadOnly;
        ReadOnly = false;
        Select(0, removed);
        SelectedText = "";
        ReadOnly = readOnly;
        names.RemoveAll(name => name.Start < removed);
        for (var i = 0; i < names.Count; i++) names[i] = names[i] with { Start = names[i].Start - removed };
    }
}
