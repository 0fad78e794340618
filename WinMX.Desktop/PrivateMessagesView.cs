using System.ComponentModel;
using System.Media;
using System.Net.Sockets;
using WinMX.Core;

namespace WinMX.Desktop;

/// <summary>
/// Private messages: the people written with, the selected conversation and the composer. It sends
/// through the Secondary session, or in Primary mode through the send function MainForm gives it.
/// </summary>
internal sealed class PrivateMessagesView : UserControl
{
    private sealed record Line(DateTimeOffset Time, string From, string Text);

    private sealed class Conversation(WpnRecipient recipient)
    {
        public WpnRecipient Recipient { get; set; } = recipient;
        public List<Line> Lines { get; } = [];
        public override string ToString() => Recipient.Name;
    }

    private readonly ListBox people = new() { Dock = DockStyle.Left, Width = 150, IntegralHeight = false, AccessibleName = "Conversations" };
    private readonly TextBox history = new()
    {
        Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
        AccessibleName = "Conversation", BackColor = SystemColors.Window,
    };
    private readonly TextBox composer = new() { Dock = DockStyle.Fill, Multiline = true, AccessibleName = "Message" };
    private readonly Panel conversationArea = new() { Dock = DockStyle.Fill };
    private readonly Panel entry = new() { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(0, 3, 0, 0) };
    private readonly Label status = new() { AutoSize = true, Margin = new Padding(6, 8, 3, 3) };
    private readonly Button send = new() { Text = "Send", AutoSize = true };
    private readonly Button reply = new() { Text = "Reply", AutoSize = true };
    private readonly Button whois = new() { Text = "Whois", AutoSize = true };
    private readonly Button browse = new() { Text = "Browse", AutoSize = true };
    private readonly Button ignore = new() { Text = "Ignore", AutoSize = true };
    private readonly Button close = new() { Text = "Close", AutoSize = true };
    private WpnSession? session;
    private WpnRecipient? primaryIdentity;
    private Func<WpnRecipient, string, Task<bool>>? primarySend;
    private bool sending;
    private bool chat;

    public event Action? MessageSent;
    public event Action? CloseRequested;
    public event Action<WpnRecipient>? ReplyRequested;
    public event Action<WpnRecipient, bool>? LookupRequested;
    public event Action<string>? IgnoreRequested;
    public event Action? ConversationSelected;
    /// <summary>A message was sent to this user.</summary>
    public event Action<WpnRecipient>? Contacted;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool PlayIncomingSound { get; set; }

    public WpnRecipient? SelectedRecipient => (people.SelectedItem as Conversation)?.Recipient;

    public PrivateMessagesView()
    {
        Dock = DockStyle.Fill;
        Padding = new Padding(6);
        conversationArea.Controls.Add(history);
        conversationArea.Controls.Add(new Splitter { Dock = DockStyle.Left, Width = 4 });
        conversationArea.Controls.Add(people);
        entry.Controls.Add(composer);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = false };
        buttons.Controls.AddRange([send, reply, whois, browse, ignore, close, status]);
        Controls.Add(conversationArea);
        Controls.Add(entry);
        Controls.Add(buttons);
        people.SelectedIndexChanged += (_, _) => { ShowConversation(); ConversationSelected?.Invoke(); };
        send.Click += async (_, _) => await SendAsync();
        composer.KeyDown += async (_, args) =>
        {
            // Enter sends and Shift+Enter starts a new line.
            if (args.KeyCode != Keys.Enter || args.Shift) return;
            args.SuppressKeyPress = true;
            await SendAsync();
        };
        reply.Click += (_, _) => { if (SelectedRecipient is { } user) ReplyRequested?.Invoke(user); };
        whois.Click += (_, _) => { if (SelectedRecipient is { } user) LookupRequested?.Invoke(user, false); };
        browse.Click += (_, _) => { if (SelectedRecipient is { } user) LookupRequested?.Invoke(user, true); };
        ignore.Click += (_, _) => { if (SelectedRecipient is { } user) IgnoreRequested?.Invoke(user.Name); };
        close.Click += (_, _) => CloseRequested?.Invoke();
        AddressMode(false, false);
    }

    /// <summary>Sends through this Secondary session from now on; null while there is none.</summary>
    public void SetSession(WpnSession? session)
    {
        this.session = session;
        primaryIdentity = null;
        primarySend = null;
    }

    /// <summary>Sends as <paramref name="identity"/> through the Primary's send function from now on.</summary>
    public void SetPrimarySession(WpnRecipient identity, Func<WpnRecipient, string, Task<bool>> send)
    {
        session = null;
        primaryIdentity = identity;
        primarySend = send;
    }

    public void Receive(WpnPrivateMessage message)
    {
        var conversation = Find(message.Sender);
        // The sender's latest address is kept, so a reply goes where the message came from.
        conversation.Recipient = message.Sender;
        conversation.Lines.Add(new(message.Received, message.Sender.Name, message.Text));
        if (PlayIncomingSound) SystemSounds.Exclamation.Play();
        // An open conversation is not switched away from; a hidden window shows the newest message.
        if (!Visible || people.SelectedItem is null) people.SelectedItem = conversation;
        else if (people.SelectedItem == conversation) ShowConversation();
    }

    /// <summary>Shows the conversation with <paramref name="user"/>: to write to them, to read, or to chat.</summary>
    public void AddressTo(WpnRecipient user, bool readOnly, bool chat)
    {
        var conversation = Find(user);
        // A saved contact may come without an address; the one last seen is kept then.
        if (user.IsComplete || !conversation.Recipient.IsComplete) conversation.Recipient = user;
        AddressMode(readOnly, chat);
        if (people.SelectedItem == conversation) ShowConversation();
        else people.SelectedItem = conversation;
        status.Text = "";
    }

    public void FocusComposer() => composer.Focus();

    /// <summary>Shows what the network answered for a message sent to <paramref name="target"/>.</summary>
    public void Delivery(WpnRecipient target, string result)
    {
        if (people.SelectedItem is Conversation { } conversation && conversation.Recipient.Name.Equals(target.Name, StringComparison.OrdinalIgnoreCase))
            status.Text = result;
    }

    private Conversation Find(WpnRecipient user)
    {
        // Conversations are kept by name, so a contact with and without an address is one conversation.
        var conversation = people.Items.OfType<Conversation>()
            .FirstOrDefault(item => item.Recipient.Name.Equals(user.Name, StringComparison.OrdinalIgnoreCase));
        if (conversation is null) people.Items.Add(conversation = new(user));
        return conversation;
    }

    private void AddressMode(bool readOnly, bool chat)
    {
        this.chat = chat;
        // Writing shows only the composer; reading only the conversation; a chat shows both.
        conversationArea.Visible = readOnly || chat;
        entry.Visible = !readOnly;
        entry.Dock = readOnly || chat ? DockStyle.Bottom : DockStyle.Fill;
        send.Visible = !readOnly;
        reply.Visible = readOnly;
    }

    private void ShowConversation()
    {
        history.Text = people.SelectedItem is Conversation conversation
            ? string.Join(Environment.NewLine, conversation.Lines.Select(line => $"[{line.Time.ToLocalTime():HH:mm}] {line.From}: {line.Text}"))
            : "";
        history.SelectionStart = history.TextLength;
        history.ScrollToCaret();
    }

    private async Task SendAsync()
    {
        var text = composer.Text.Trim();
        if (sending || text.Length == 0 || people.SelectedItem is not Conversation conversation) return;
        var recipient = conversation.Recipient;
        sending = true;
        send.Enabled = false;
        status.Text = "Sending…";
        try
        {
            var from = session?.Identity ?? primaryIdentity;
            var delivered = session is { IsClosed: false } active ? await active.SendPrivateAsync(recipient, text)
                : primarySend is { } sendPrimary ? await sendPrimary(recipient, text)
                : throw new InvalidOperationException("Connect to the WinMX Peer Network to send private messages.");
            if (!delivered)
            {
                status.Text = "The message could not be delivered.";
                return;
            }
            conversation.Lines.Add(new(DateTimeOffset.Now, from?.Name ?? "You", text));
            if (people.SelectedItem == conversation) ShowConversation();
            composer.Clear();
            status.Text = "Sent.";
            Contacted?.Invoke(recipient);
            // A chat stays open for the next line; a single message closes the window.
            if (!chat) MessageSent?.Invoke();
        }
        catch (Exception error) when (error is IOException or SocketException or TimeoutException
            or InvalidOperationException or ArgumentException or WpnException)
        {
            status.Text = error.Message;
        }
        finally
        {
            sending = false;
            send.Enabled = true;
        }
    }
}
