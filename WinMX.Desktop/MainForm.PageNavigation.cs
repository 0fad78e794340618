/*
 * Switches between the main pages and keeps the strip of room buttons in step with the open tabs.
 * UpdateChatState runs on every tab change and selection change. It disposes the buttons of closed
 * pages, adds one for the channel list and for each room page (a page with a string Tag),
 * remembers the last chat page, and shows or hides the strip. The transfer meter tick also
 * refreshes the rate graphs, exits once transfers finish when asked to, and restarts the download
 * pump.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.Json;
using WinMX.Core;

namespace WinMX.Desktop;

internal sealed partial class MainForm
{
    void ShowChat(object? sender, EventArgs e)
    {
        // From a room page, or when the remembered page has been closed, this goes to the channel
        // list. From any other page it returns to the last chat page.
        if (AcceptChatWarning())
            tabs.SelectedPage = tabs.SelectedPage?.Tag is string || !tabs.Controls.Contains(lastChatPage) ? channels : lastChatPage;
    }

    void UpdateChatState()
    {
        // The keys are copied with ToArray because removing entries while enumerating the
        // dictionary would throw.
        foreach (MainPage closed in roomSelectors.Keys.Where(page => !tabs.Controls.Contains(page)).ToArray())
        {
            roomSelectors[closed].Dispose();
            roomSelectors.Remove(closed);
        }
        foreach (MainPage page in tabs.Controls)
        {
            // Only the channel list and room pages, whose Tag is a string, get a button.
            if (page != channels && page.Tag is not string)
                continue;
            if (roomSelectors.ContainsKey(page))
                continue;
            string text = page == channels ? "List Channels" : page.Text;
            // AutoCheck is off, so a button's checked state changes only through the loop at the
            // end of this method.
            var selector = new CheckBox
            {
                Appearance = Appearance.Button,
                AutoCheck = false,
                AutoEllipsis = true,
                Text = text,
                Width = Math.Clamp(TextRenderer.MeasureText(text, Font).Width + 42, 94, 230),
                Height = 30,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                Margin = new Padding(2),
                AccessibleName = text
            };
            selector.Image = NavigationIcons.Create(page == channels ? '\uE8FD' : '\uE8BD');
            selector.ImageAlign = ContentAlignment.MiddleLeft;
            selector.TextImageRelation = TextImageRelation.ImageBeforeText;
            // The icon created for this button is disposed along with it.
            selector.Disposed += (_, _) => selector.Image?.Dispose();
            selector.Click += async (_, _) =>
            {
                if (page == channels && !AcceptChatWarning())
                    return;
                // Clicking the channel list while it is already shown starts a fresh channel
                // listing instead of just selecting the page.
                if (tabs.SelectedPage == channels && page == channels)
                    await StartChannelsAsync();
                else
                    tabs.SelectedPage = page;
            };
            roomTips.SetToolTip(selector, page.ToolTipText.Length == 0 ? text : page.ToolTipText);
            roomSelectors.Add(page, selector);
            roomStrip.Controls.Add(selector);
        }
        MainPage? selected = tabs.SelectedPage;
        bool chatSelected = selected == channels || selected?.Tag is string;
        // Remembered so ShowChat can return here later.
        if (chatSelected && selected != null)
            lastChatPage = selected;
        chat.BackColor = chatSelected ? SystemColors.Window : SystemColors.Control;
        chat.UseVisualStyleBackColor = !chatSelected;
        roomStrip.Visible = chatSelected;
        foreach (var (page, selector) in roomSelectors)
            selector.Checked = page == selected;
    }

    void RoomTabsChanged(object? sender, ControlEventArgs e) => UpdateChatState();

    void SelectedTabChanged(object? sender, EventArgs e) => UpdateChatState();

    void ShowLibrary(object? sender, EventArgs e) => tabs.SelectedPage = libraryPage;

    void ShowSearch() => tabs.SelectedPage = searchPage;

    Task SearchForSharedFileAsync(string path)
    {
        tabs.SelectedPage = searchPage;
        return search.SearchForFileAsync(path);
    }

    void DisposeDiagnosticIndicators(object? sender, EventArgs e)
    {
        diagnosticHeartbeat.Dispose();
        diagnosticsPathTip.Dispose();
    }

    void EnableDiagnosticsChanged(object? sender, EventArgs e)
    {
        diagnosticHeartbeat.Enabled = enableDiagnostics.Checked;
        if (diagnostics.SetEnabled(enableDiagnostics.Checked))
            return;
        // If the log cannot be opened, the checkbox is unchecked again and a warning is shown.
        enableDiagnostics.Checked = false;
        MessageBox.Show(this, "Could not open the diagnostic log.", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    void CenterNetworkContent(object? sender, EventArgs e) =>
        networkContent.Left = Math.Max(0, (networkPage.ClientSize.Width - networkContent.Width) / 2);

    void ShowOverview()
    {
        connectionDiagnostics.Hide();
        networkPage.Show();
        tabs.SelectedPage = home;
    }

    void ConnectionDiagnosticsClosed(object? sender, EventArgs e) => ShowOverview();

    void ShowConnectionDiagnostics(object? sender, EventArgs e)
    {
        networkPage.Hide();
        connectionDiagnostics.Show();
    }

    void TransferMeterTick(object? sender, EventArgs e)
    {
        webChatHost.Update(!closing && (primary != null || network != null));
        transfers.RefreshRates();
        downloadGraph.Sample(transfers.Activity(false).Rate, preferences.BandwidthAverageSeconds);
        uploadGraph.Sample(transfers.Activity(true).Rate, preferences.BandwidthAverageSeconds);
        UpdateTransferTitle();
        // Exit waits until there is no hosted room, no active or queued download activity and no
        // uploads. The flag is cleared first so that ExitFromTray runs only once.
        if (exitWhenTransfersStop && hostedRoom == null && activeDownloads.Count == 0 && transfers.Activity(false).Count == 0 &&
            (network?.ActiveUploadCount ?? primary?.ActiveUploadCount ?? transfers.Activity(true).Count) == 0)
        {
            exitWhenTransfersStop = false;
            ExitFromTray();
            return;
        }
        // The pump restarts on a tick only when it is idle, a live connection exists and a queued
        // download is ready now.
        if (!pumpingDownloads && (network is { IsClosed: false } || primary is { IsClosed: false }) && downloadQueue.HasReady(DateTimeOffset.UtcNow))
            PumpDownloadsAsync();
    }

    void DisposeTransferMeter(object? sender, EventArgs e) => transferMeter.Dispose();

    void DisposeAppIcon(object? sender, EventArgs e) => appIcon.Dispose();
}
