using WinMX.Core;

namespace WinMX.Desktop;
// The Hotlist grid's row.
internal sealed record HotlistRow(string Name, WpnRecipient? Recipient, bool Saved, bool HasMessage,
    WpnRecipient? LastAddress = null);
