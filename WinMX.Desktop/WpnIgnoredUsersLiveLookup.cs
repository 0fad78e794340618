using System.Net.Sockets;
using WinMX.Core;

namespace WinMX.Desktop;

/// <summary>
/// The Whois window of a user on the ignore list, opened from Ignored Users. Once shown, it asks
/// the network for the user's profile and asks again every 30 seconds while it is open,
/// so it tells whether the user can be reached now. Tag holds the user.
/// </summary>
internal sealed class WpnIgnoredUsersLiveLookup : InsetDialog
{
    /// <summary>The Secondary session lookups go through; the main window points it at its own.</summary>
    internal static Func<WpnSession?> CurrentSession { get; set; } = () => null;

    private readonly WpnRecipient recipient;
    private readonly TextBox profile = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, AccessibleName = "Whois profile" };
    private readonly Label state = new() { Dock = DockStyle.Bottom, Height = 24, Padding = new Padding(4, 5, 4, 0), AccessibleName = "Lookup status" };
    private readonly System.Windows.Forms.Timer repeat = new() { Interval = 30_000 };
    private WpnSession? session;
    private Font? profileFont;

    internal WpnIgnoredUsersLiveLookup(WpnRecipient recipient) : base('\uE77B')
    {
        this.recipient = recipient;
        Tag = recipient;
        // The Ignored Users window reads the name back from between the quote and the last nine
        // characters.
        Text = $"Ignored user '{recipient.Name}' · Whois";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 260);
        MinimumSize = new Size(360, 200);
        var close = new Button { Text = "Close", AutoSize = true };
        close.Click += (_, _) => Close();
        CancelButton = close;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.Add(close);
        Controls.Add(profile);
        Controls.Add(state);
        Controls.Add(buttons);
        repeat.Tick += async (_, _) => await LookUpAsync();
        Shown += async (_, _) =>
        {
            repeat.Start();
            await LookUpAsync();
        };
        FormClosed += (_, _) =>
        {
            repeat.Dispose();
            if (session is not null) session.LookupReply -= OnReply;
            profileFont?.Dispose();
        };
    }

    internal void SetAppearance(bool nativeControls, Color text, Color listForeground, Color background, Color listBackground, string? fontName, float fontSize)
    {
        if (fontName is not null)
        {
            profileFont?.Dispose();
            profile.Font = profileFont = new Font(fontName, fontSize);
        }
        if (nativeControls) return;
        profile.BackColor = listBackground.IsEmpty ? background : listBackground;
        profile.ForeColor = listForeground.IsEmpty ? text : listForeground;
    }

    private async Task LookUpAsync()
    {
        var current = CurrentSession();
        if (current is null || current.IsClosed)
        {
            state.Text = "Connect to the WinMX Peer Network to look up this user.";
            return;
        }
        if (current != session)
        {
            if (session is not null) session.LookupReply -= OnReply;
            session = current;
            session.LookupReply += OnReply;
        }
        state.Text = "Asking the network…";
        try { await current.RequestLookupAsync(recipient, false); }
        catch (Exception exception) when (exception is IOException or SocketException or ObjectDisposedException or OperationCanceledException or WpnException)
        {
            if (!IsDisposed) state.Text = exception.Message;
        }
    }

    /// <summary>Only profile replies (5002) and unreachable replies (5003) from this user count.</summary>
    private void OnReply(WpnLookup reply)
    {
        if (IsDisposed || reply.Type is not (5002 or 5003) || !reply.Recipient.Name.Equals(recipient.Name, StringComparison.OrdinalIgnoreCase))
            return;
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => OnReply(reply)));
            return;
        }
        if (reply.Type == 5002)
            profile.Text = string.IsNullOrWhiteSpace(reply.Text) ? "The user returned an empty profile." : reply.Text;
        state.Text = reply.Type == 5002 ? $"Reachable · answered at {DateTime.Now:t}" : $"The user could not be reached · asked at {DateTime.Now:t}";
    }
}
