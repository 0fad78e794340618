/*
 * Shows a one-line header holding a fixed slogan, a fetched announcement rendered in a WebBrowser,
 * or an update link. On load and then every five minutes, RefreshAsync downloads a small HTML feed
 * and Render rebuilds it as a restricted page. The browser is shown only when that page has
 * content; otherwise the plain label stays visible. ShowUpdateAvailable switches to a panel with
 * the slogan and update link and stops further refreshes. FitText and MinimumTextWidth share the
 * fonts so the host can size the bar and the text shrinks before it clips.
 */
namespace WinMX.Desktop;

using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using SyleVio.Updates;

// Shows one fixed WinMX announcement until a newer installer is reported.
internal sealed class AnnouncementBar : UserControl
{
    private const string DefaultAnnouncement = "WinMX, the best way to share your media!";
    /// <summary>
    /// Caps the downloaded body at 16 KiB; the read loop throws once it passes this, and the catch
    /// in RefreshAsync turns that into no change.
    /// </summary>
    private const int MaxBytes = 16 * 1024;
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        // Only host this already-checked URL; never follow a redirect that
        // could change the origin of a remote payload.
        AllowAutoRedirect = false,
    }) { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Strips the doctype, comments and whole script, style, head, iframe, object and template
    /// blocks before tokenizing. An unclosed block or comment runs to the end of input and is
    /// removed too. The 200 ms timeout throws rather than hanging, and inside RefreshAsync that is
    /// swallowed by its catch.
    /// </summary>
    private static readonly Regex RemovedBlocks = new(
        @"<!doctype\b[^>]*>|<!--.*?(?:-->|\z)|<(script|style|head|iframe|object|template)\b[^>]*>.*?(?:</\1\s*>|\z)",
        RegexOptions.IgnoreCase | RegexOptions.Singleline, TimeSpan.FromMilliseconds(200));
    /// <summary>
    /// Splits markup into tag tokens, runs of text and lone '&lt;' characters, so every character
    /// lands in some token.
    /// </summary>
    private static readonly Regex Tokens = new(
        @"<(?<close>/)?(?<tag>[a-z][a-z0-9]*)(?<attrs>[^<>]*)>|[^<]+|<",
        RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);
    /// <summary>
    /// Finds the first quoted style attribute; the (?:^|\s) prefix keeps names such as data-style
    /// from matching.
    /// </summary>
    private static readonly Regex Style = new(
        "(?:^|\\s)style\\s*=\\s*(?:\"(?<value>[^\"]*)\"|'(?<value>[^']*)')",
        RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);
    /// <summary>
    /// Accepts #rgb, #rrggbb or a single word of 3 to 20 letters, so values with parentheses,
    /// spaces or punctuation are rejected.
    /// </summary>
    private static readonly Regex ColorPattern = new(
        @"\A(?:#[0-9a-f]{3}(?:[0-9a-f]{3})?|[a-z]{3,20})\z",
        RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);
    private static readonly Uri Feed = new(
        "https://www.sylevio.com/message-bar/ElleTixV1.0_Preview13.html");
    private readonly WebBrowser browser;
    private readonly Panel noticePanel;
    private readonly Label defaultBanner;
    private readonly System.Windows.Forms.Timer refresh;
    private readonly CancellationTokenSource stopped;
    private readonly LinkLabel updateLink;
    private readonly Font bannerFont;
    private readonly Font compactFont;
    private readonly Font compactUpdateFont;
    private readonly Label sloganLabel;
    private readonly Font updateFont;
    /// <summary>
    /// Path passed to StartupUpdate.OpenDownload when the link is clicked; it stays empty until
    /// ShowUpdateAvailable sets it.
    /// </summary>
    private string download = "";
    private bool updateAvailable;
    /// <summary>
    /// Set while RefreshAsync runs, so a timer tick that arrives during the OnLoad fetch does not
    /// start a second request.
    /// </summary>
    private bool fetching;

    // Raised when the width the text needs may have changed.
    internal event EventHandler? ContentWidthChanged;

    /// <summary>
    /// Width needed to show both the slogan and the update link in full-size fonts, with 12 and 14
    /// px of padding. Before an update is known it measures the generic translated text, so hosts
    /// can reserve room in advance.
    /// </summary>
    internal int MinimumTextWidth
    {
        get
        {
            var announcementWidth = TextRenderer.MeasureText(defaultBanner.Text, bannerFont).Width + 12;
            var text = updateAvailable ? updateLink.Text : UiLanguage.T("Update available.");
            var updateWidth = TextRenderer.MeasureText(text, updateFont).Width + 14;
            return announcementWidth + updateWidth;
        }
    }

    // Keeps browser chrome hidden so the header still looks native.
    public AnnouncementBar()
    {
        browser = new WebBrowser
        {
            Dock = DockStyle.Fill, IsWebBrowserContextMenuEnabled = false,
            WebBrowserShortcutsEnabled = false, AllowWebBrowserDrop = false,
            ScrollBarsEnabled = false, ScriptErrorsSuppressed = true, TabStop = false,
        };
        defaultBanner = new()
        {
            Dock = DockStyle.Fill, Padding = new(5, 0, 5, 0), TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.Black, BackColor = Color.FromArgb(238, 238, 238), AutoEllipsis = true,
        };
        // 300,000 ms, so the feed is fetched again every five minutes.
        refresh = new() { Interval = 300_000 };
        stopped = new();
        noticePanel = new()
        {
            Dock = DockStyle.Fill, BackColor = Color.FromArgb(238, 238, 238),
            Visible = false,
        };
        updateLink = new()
        {
            Dock = DockStyle.Fill, LinkColor = Color.Black, ActiveLinkColor = Color.FromArgb(48, 48, 48),
            VisitedLinkColor = Color.Black, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
            Padding = new(0, 0, 5, 0),
        };
        Height = 30;
        Controls.Add(browser);
        BackColor = Color.FromArgb(238, 238, 238);
        bannerFont = new Font(Font.FontFamily, 12);
        compactFont = new Font(Font.FontFamily, 11);
        compactUpdateFont = new Font(Font.FontFamily, 11, FontStyle.Bold);
        defaultBanner.Font = bannerFont;
        updateFont = new Font(Font.FontFamily, 12, FontStyle.Bold);
        updateLink.Font = updateFont;
        updateLink.LinkClicked += (_, _) => StartupUpdate.OpenDownload(download);
        sloganLabel = new()
        {
            Dock = DockStyle.Left,
            AutoEllipsis = true,
            Padding = new(5, 0, 12, 0),
            Font = bannerFont,
            TextAlign = ContentAlignment.MiddleLeft,
            Text = UiLanguage.T(DefaultAnnouncement),
            ForeColor = Color.Black,
            BackColor = Color.FromArgb(238, 238, 238),
        };
        noticePanel.Controls.Add(updateLink);
        noticePanel.Controls.Add(sloganLabel);
        defaultBanner.Text = DefaultAnnouncement;
        Controls.Add(defaultBanner);
        Controls.Add(noticePanel);
        browser.Visible = false;
        // Cancels any navigation other than about:blank, so links in the rendered markup cannot
        // take the control elsewhere. NewWindow is cancelled for the same reason.
        browser.Navigating += (_, args) => args.Cancel = args.Url?.AbsoluteUri != "about:blank";
        browser.NewWindow += (_, args) => args.Cancel = true;
        SizeChanged += (_, _) => FitText();
        refresh.Tick += async (_, _) => await RefreshAsync();
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (DesignMode) return;
        // Replaces the untranslated constant set in the constructor with the translated text, then
        // tells the host its needed width may have changed.
        sloganLabel.Text = defaultBanner.Text = UiLanguage.T(DefaultAnnouncement);
        ContentWidthChanged?.Invoke(this, EventArgs.Empty);
        refresh.Start();
        // The timer starts first; a tick during this await returns at once because fetching is
        // set.
        await RefreshAsync();
    }

    internal void ShowUpdateAvailable(string version, string downloadPath)
    {
        updateAvailable = true;
        // Once an update is shown, RefreshAsync returns early as well, so the feed no longer
        // replaces the notice.
        refresh.Stop();
        download = downloadPath;
        // For version 2.1 and an English translation, this yields "Update available · 2.1".
        updateLink.Text = UiLanguage.T("Update available.").TrimEnd('.') + " · " + version;
        defaultBanner.Visible = false;
        browser.Visible = false;
        noticePanel.Show();
        noticePanel.BringToFront();
        ContentWidthChanged?.Invoke(this, EventArgs.Empty);
        FitText();
    }

    // In compact mode the text shrinks before clipping: the full
    // announcement still leads, and the update keeps a proportional width.
    private void FitText()
    {
        // Compact mode uses 11 pt fonts instead of 12 pt. Without an update, the check only
        // compares against the banner text plus 12 px.
        var compact = updateAvailable
            ? Width < MinimumTextWidth
            : Width < TextRenderer.MeasureText(
                defaultBanner.Text, bannerFont).Width + 12;
        defaultBanner.Font = sloganLabel.Font = compact ? compactFont : bannerFont;
        updateLink.Font = compact ? compactUpdateFont : updateFont;
        if (!updateAvailable) return;
        var updateWidth = TextRenderer.MeasureText(updateLink.Text, updateLink.Font).Width + 8;
        var contentWidth = TextRenderer.MeasureText(
            sloganLabel.Text, sloganLabel.Font).Width + 20;
        // The slogan gets its text width plus 20 px, but never more than the space left after the
        // link, floored at zero. For example, Width 500, link 180 and slogan text 350 give a 320
        // px slogan ending in an ellipsis while the link stays whole.
        sloganLabel.Width = Math.Min(contentWidth, Math.Max(0, Width - updateWidth));
    }

    // Fetches the fixed feed and renders its markup.
    private async Task RefreshAsync()
    {
        // fetching is cleared after the catch, so a failed request still lets the next tick try
        // again.
        if (fetching || updateAvailable) return;
        fetching = true;
        try
        {
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
                stopped.Token);
            using var request = new HttpRequestMessage(HttpMethod.Get, Feed);
            // Keep one seven-year-old request shape; some hosts return no
            // body when headers or date formatting deviate from it.
            request.Headers.TryAddWithoutValidation(
                "User-Agent",
                "MozillaXMLHTTP/1.2.11 (compatible; MSIE 7.0; Windows NT 5.1)");
            request.Headers.TryAddWithoutValidation(
                "IF-MODIFIED-SINCE", "Tue, 21 Nov 2000 01:00:00 GMT");
            request.Headers.TryAddWithoutValidation(
                "Connection", "close");
            // ResponseHeadersRead lets the body be read in chunks below, so the size cap applies
            // before everything is buffered.
            using var response = await Http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellation.Token);
            // 304 counts as success. Its body is normally empty, which leads to the default banner
            // below.
            if (response.StatusCode != HttpStatusCode.OK &&
                response.StatusCode != HttpStatusCode.NotModified)
                throw new WebException();
            using var body = await response.Content.ReadAsStreamAsync(cancellation.Token);
            var data = new List<byte>();
            var buffer = new byte[1024];
            int count;
            while ((count = await body.ReadAsync(buffer, cancellation.Token)) > 0)
            {
                data.AddRange(buffer.Take(count));
                // The check runs after each chunk is added, so up to 1023 bytes past MaxBytes can
                // be held before it throws.
                if (data.Count > MaxBytes) throw new WebException();
            }
            var value = Encoding.UTF8.GetString(data.ToArray()).Trim();
            // Empty keeps the compiled banner visible; notification-style markup
            // is never shown here. Use no synthetic cache-busting URL.
            var markup = value.StartsWith("<") ? value : "";
            // Render still runs on empty markup and produces an empty page, so the browser content
            // and its visibility stay in step.
            var rendered = Render(markup);
            // Assigning only when the text differs avoids reloading the browser on every tick
            // while the feed is unchanged.
            if (browser.DocumentText != rendered) browser.DocumentText = rendered;
            browser.Visible = markup.Length > 0;
            defaultBanner.Visible = !browser.Visible;
        }
        catch
        {
            // The default banner already explains the app; startup and cached
            // state are not changed by a temporarily unreachable web host.
        }
        fetching = false;
    }

    // Converts a tiny message-bar font subset; unknown tags lose markup only.
    internal static string Render(string markup)
    {
        // Builds an inline page in which only b, i, u, strong, em, span, p and div survive as
        // tags, with p and div rewritten to span. br becomes a space, and all text is re-encoded.
        // Each opened tag gets a style attribute filtered by ReadStyle.
        var output = new StringBuilder();
        var tags = new Stack<string>();
        var background = "";
        foreach (Match token in Tokens.Matches(
            RemovedBlocks.Replace(markup, "")))
        {
            if (!token.Groups["tag"].Success)
            {
                // Decoding then re-encoding keeps entities as written, and turns a lone '<' into
                // &lt;.
                output.Append(WebUtility.HtmlEncode(
                    WebUtility.HtmlDecode(token.Value)));
                continue;
            }
            var name = token.Groups["tag"].Value.ToLowerInvariant();
            var close = token.Groups["close"].Success;
            if (name == "body" && !close)
                background = ReadStyle(token.Groups["attrs"].Value);
            // p, div and br add a space when text already precedes them, so separate blocks do not
            // run together on the single nowrap line.
            if ((name is "p" or "div" or "br") && output.Length > 0)
                output.Append(' ');
            if (name == "br") continue;
            if (!(name is "b" or "i" or "p" or "span" or "strong" or "em" or "u" or "div"))
                continue;
            if (close)
            {
                // A closing tag is written only if it matches the most recently opened tag; others
                // are dropped. For example, "<b>x<i>y</b>" keeps b and i open, drops "</b>", and
                // the final loop emits "</i></b>".
                if (tags.TryPeek(out var top) && top == name)
                {
                    tags.Pop();
                    output.Append(name is "p" or "div" ? "</span>" : $"</{name}>");
                }
                continue;
            }
            tags.Push(name);
            // Keep each visual paragraph on one line, without changing the
            // source text. The runtime applies font-size and alignment styles.
            var outputName = name is "p" or "div" ? "span" : name;
            var style = ReadStyle(token.Groups["attrs"].Value);
            output.Append($"<{outputName} unselectable=\"on\" style=\"{style}\">");
        }
        while (tags.TryPop(out var tag)) output.Append(tag is "p" or "div" ? "</span>" : $"</{tag}>");
        // The body's filtered style is appended after the fixed margin, font and nowrap
        // declarations inside the same style attribute.
        return "<!doctype html><html><head><meta http-equiv=\"X-UA-Compatible\" " +
            "content=\"IE=edge\"><style>body{background:#eee!important;" +
            "color:#000!important}body *{background:transparent!important;" +
            "color:#000!important}</style></head><body unselectable=\"on\" style=\"margin:0;" +
            "padding:0 8px;font: 16px/28px " +
            "'Segoe UI',sans-serif;color:black;background:#eee;white-space:nowrap;overflow:hidden;" +
            "-ms-user-select:none;" + background + "\">" + output +
            "</body></html>";
    }

    // Keeps only safe text style declarations from a markup token's attributes.
    private static string ReadStyle(string attributes)
    {
        // Only the first style attribute is read. Without one, values is empty and the result is
        // an empty string.
        var values = Style.Match(attributes).Groups["value"].Value;
        var output = new StringBuilder();
        foreach (var part in values.Split(
            ';', StringSplitOptions.RemoveEmptyEntries))
        {
            var split = part.IndexOf(':');
            if (split < 0) continue;
            var name = part[..split].Trim().ToLowerInvariant();
            var value = part[(split + 1)..].Trim().ToLowerInvariant();
            // For example, "color: Red; font-size:20px; font-weight:BOLD" becomes
            // "color:red;font-weight:bold;".
            var ok = name switch
            {
                "color" or "background-color" => ColorPattern.IsMatch(value),
                "font-style" => value is "normal" or "italic",
                "font-weight" => value is "normal" or "bold",
                _ => false,
            };
            if (ok) output.Append(name).Append(':').Append(value).Append(';');
        }
        return output.ToString();
    }

    protected override void Dispose(bool disposing)
    {
        // stopped doubles as a run-once guard, so a second Dispose call skips this block.
        // Cancelling it aborts any in-flight request through the linked token.
        if (disposing && !stopped.IsCancellationRequested)
        {
            refresh.Dispose();
            stopped.Cancel();
            stopped.Dispose();
            updateFont.Dispose();
            bannerFont.Dispose();
            compactFont.Dispose();
            compactUpdateFont.Dispose();
        }
        base.Dispose(disposing);
    }
}
