/*
 * Drives MainForm as the program builds it, on the shared UI thread: reloaded downloads, live
 * settings, the hotlist, the tray menu, a hosted room during a Primary reconnect, the About box
 * and the update link. Tests reach controls by walking the control tree with All and Find, answer
 * modal dialogs with a timer that waits for a window of a given title, and use reflection to reach
 * Mono's menu registry and MainForm's private fields and methods. KeepingPreferences keeps the
 * preferences file's text and writes it back or deletes it afterwards, and WithShownForm also
 * turns off auto-connect, TCP and UDP.
 */
using System.Reflection;
using System.Windows.Forms;
using WinMX.Core;
using WinMX.Desktop;

namespace WinMX.Tests;

/// <summary>
/// The jobs MainForm joins, through the form as the program builds it. The form reads and writes the
/// user's saved state, so they share DesktopTests' collection and put back what they change.
/// </summary>
[Collection("Preferences file")]
public class MainFormTests
{
    // The user's data folders are the run's own, as DesktopTests sets them.
    static MainFormTests() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(DesktopTests).TypeHandle);

    /// <summary>
    /// Returns the first control of type T, depth first, root included, or null.
    /// </summary>
    static T Find<T>(Control root) where T : Control =>
        root as T ?? root.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(found => found is not null)!;

    /// <summary>
    /// The fourth column of every transfer row is its state text.
    /// </summary>
    static IEnumerable<string> DownloadStates(TransfersView transfers) =>
        transfers.Controls.Cast<Control>().SelectMany(All).OfType<ListView>()
            .SelectMany(list => list.Items.Cast<ListViewItem>()).Select(item => item.SubItems[3].Text);

    /// <summary>
    /// Yields root, then every descendant with each child before its own children.
    /// </summary>
    internal static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(All).Prepend(root);

    /// <summary>The form is built on the window thread the other window tests use.</summary>
    internal static T WithForm<T>(Func<MainForm, T> use)
    {
        // UiThread.Run takes an action, so the result leaves through this variable; the form is
        // disposed before it is returned.
        T result = default!;
        UiThread.Run(() =>
        {
            using var form = new MainForm();
            result = use(form);
        });
        return result;
    }

    /// <summary>The form shown as the program shows it, connecting nowhere and probing no port; the saved preferences are put back after.</summary>
    static void WithShownForm(Action<MainForm> use) => KeepingPreferences(() =>
    {
        (ClientPreferences.Load() with { AutoConnect = false, TcpEnabled = false, UdpEnabled = false }).Save();
        WithForm(form => { form.Show(); use(form); return 0; });
    });

    static void KeepingPreferences(Action body)
    {
        // The file is portable or per user, so the one actually in use is kept.
        string path = ClientPreferences.Portable ? ClientPreferences.AdjacentPath : ClientPreferences.UserPath;
        string? saved = File.Exists(path) ? File.ReadAllText(path) : null;
        try { body(); }
        finally
        {
            // A file that did not exist before is deleted so the test leaves none behind.
            if (saved is null) File.Delete(path);
            else File.WriteAllText(path, saved);
        }
    }

    /// <summary>
    /// Takes the first button with that text anywhere under root.
    /// </summary>
    internal static void Click(Control root, string text) => All(root).OfType<Button>().First(button => button.Text == text).PerformClick();

    /// <summary>
    /// Takes the one menu item with that text.
    /// </summary>
    static void Click(ToolStrip menu, string text) => menu.Items.Cast<ToolStripItem>().Single(item => item.Text == text).PerformClick();

    /// <summary>
    /// The last menu made with this item. Menus that open from the tray icon or from a button hang on no
    /// control a test can reach, but Mono's ToolStripManager lists every menu made.
    /// </summary>
    static ContextMenuStrip MenuWith(string item) =>
        ((List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!)
        .Select(menu => menu.Target).OfType<ContextMenuStrip>().Last(menu => menu.Items.Cast<ToolStripItem>().Any(entry => entry.Text == item));

    /// <summary>Answers the dialog with this title once it is open, from within its modal loop, as the user would.</summary>
    internal static void Answer(string title, Action<Form> answer)
    {
        // Polls every 20 ms; the timer runs inside the dialog's modal loop, so the caller starts
        // it before the action that opens the dialog.
        var timer = new System.Windows.Forms.Timer { Interval = 20 };
        timer.Tick += (_, _) =>
        {
            // Nothing happens until a visible form with that exact title is open.
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == title && form.Visible) is not { } dialog) return;
            // Disposed before answering, so a later tick cannot answer the same dialog twice.
            timer.Dispose();
            answer(dialog);
        };
        timer.Start();
    }

    [Fact]
    public void IncompleteDownloadsReloadedAtStart()
    {
        // The default directory is under the run's own data folder; the finally removes both
        // entries.
        var history = new DownloadHistory(DownloadHistory.DefaultDirectory);
        var source = new WpnLookup(new WpnRecipient("peer_0A0B0C0D0E0F", 0x0100007F, 6699), 7100, @"Music\song.mp3", 4096, "");
        var waiting = new IncompleteDownload(Guid.NewGuid(), Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp3"), [source]);
        // The extra time marks this download as saved while queued.
        var queued = new IncompleteDownload(Guid.NewGuid(), Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp3"), [source], DateTimeOffset.UtcNow);
        history.Save(waiting);
        history.Save(queued);
        try
        {
            var states = WithForm(form =>
            {
                // Loaded as at startup, after the form is built.
                form.LoadIncompleteDownloads();
                var transfers = Find<TransfersView>(form);
                Assert.True(transfers.Contains(waiting.Id) && transfers.Contains(queued.Id));
                return DownloadStates(transfers).ToArray();
            });
            // The one saved as queued goes back into the queue; the other waits for Retry.
            Assert.Contains("Incomplete · select Retry", states);
            Assert.Contains("Queued · waiting for a network connection", states);
        }
        finally
        {
            history.Remove(waiting.Id);
            history.Remove(queued.Id);
        }
    }

    /// <summary>
    /// KeepingPreferences puts back the flipped setting afterwards.
    /// </summary>
    [Fact]
    public void SettingsAppliedWithoutRestart() => KeepingPreferences(() =>
    {
        var (before, after) = WithForm(form =>
        {
            var transfers = Find<TransfersView>(form);
            bool expanded = transfers.ExpandNewDownloads;
            (ClientPreferences.Load() with { ExpandDownloads = !expanded }).Save();
            // The task is not awaited, yet the view shows the change right after the call.
            _ = form.ApplyReviewedSettingsAsync();
            return (expanded, transfers.ExpandNewDownloads);
        });
        Assert.NotEqual(before, after);
    });

    [Fact]
    public void HotlistAddsAUserKeepsItsLastAddressAndRemovesIt()
    {
        var history = new DownloadHistory(DownloadHistory.DefaultDirectory);
        // bob has an address, so a download from him is a source that carries one.
        var bob = new WpnRecipient("Bob_12345678", 0x0100007F, 6699);
        var download = new IncompleteDownload(Guid.NewGuid(), Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp3"), [new(bob, 7100, @"Music\song.mp3", 4096, "")]);
        history.Save(download);
        try
        {
            WithShownForm(form =>
            {
                Click(form, "Hotlist");
                var hotlist = Find<HotlistView>(form);
                var users = All(hotlist).OfType<ListView>().Single();
                (string, string)[] Rows() => [.. users.Items.Cast<ListViewItem>().Select(item => (item.Text, item.SubItems[1].Text))];
                // The dialog is modal, so its answer is set up before the menu item opens it.
                Answer("Add User", dialog => { All(dialog).OfType<TextBox>().Single().Text = "Bob"; Click(dialog, "Add"); });
                // This menu hangs on no reachable control, so MenuWith finds it in Mono's list of
                // menus.
                Click(MenuWith("Add User…"), "Add User…");
                // Added by name alone, the contact has no address yet.
                Assert.Equal([("Bob", "Saved name")], Rows());
                // Added again from a download's source, the contact keeps that source's address.
                Click(form, "Transfers");
                // The row of the saved download's source, found by its state text.
                var source = All(Find<TransfersView>(form)).OfType<ListView>().SelectMany(list => list.Items.Cast<ListViewItem>()).Single(item => item.SubItems[3].Text == "Saved source");
                source.Selected = true;
                Click(source.ListView.ContextMenuStrip, "Add to Hotlist");
                Assert.Equal([("Bob", "Last address saved")], Rows());
                // The saved route is bob with his address.
                Assert.Equal([bob], ClientPreferences.Load().HotlistRoutes);
                users.Items[0].Selected = true;
                Answer("Confirm Remove", box => Click(box, "Yes"));
                Click(hotlist, "Remove");
                Assert.Empty(Rows());
                // Removal clears both the saved names and the saved routes.
                Assert.True(ClientPreferences.Load() is { Hotlist.Length: 0, HotlistRoutes.Length: 0 });
            });
        }
        finally { history.Remove(download.Id); }
    }

    [Fact]
    public void TrayMenuHidesShowsAndExitsOnceTransfersStop() => WithShownForm(form =>
    {
        // The tray menu is reached through MenuWith, since the tray icon is no control.
        var tray = MenuWith("Exit When Transfers Stop");
        Click(tray, "Hide");
        Assert.False(form.Visible);
        Click(tray, "Show");
        Assert.True(form.Visible);
        // Nothing is transferring, so only a tick is needed before the form closes itself.
        Click(tray, "Exit When Transfers Stop");
        // With nothing transferring, the transfer meter's next tick closes the program.
        for (var until = DateTime.UtcNow.AddSeconds(10); !form.IsDisposed && DateTime.UtcNow < until; Thread.Sleep(10)) Application.DoEvents();
        Assert.True(form.IsDisposed);
    });

    [Fact]
    public void HostedRoomTakesJoinsWhileThePrimaryReconnects() => KeepingPreferences(() =>
    {
        // Port zeros leave the cache's TCP and UDP ports to the system; the preferences read them
        // back.
        using var cache = new PeerCache.PeerCacheServer(0, 0);
        // One free port serves both incoming TCP and UDP.
        int port = WpnFilesTests.FreePort();
        (ClientPreferences.Load() with { PreferPrimaryConnection = true, AutoConnect = true, TcpEnabled = true, UdpEnabled = true, UpnpEnabled = false,
            IncomingTcpPort = port, IncomingUdpPort = port, PublicRelayPort = 0, PeerCacheHost = "127.0.0.1",
            PeerCacheSecondaryTcpPort = cache.TcpPort, PeerCachePrimaryUdpPort = cache.UdpPort }).Save();
        WithForm(form =>
        {
            // Reads a private MainForm field by name through reflection.
            T Field<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
            // Pumps for up to 20 seconds, then the assert reports a condition still false rather
            // than throwing a timeout.
            void Pump(Func<bool> done)
            {
                for (var until = DateTime.UtcNow.AddSeconds(20); !done() && DateTime.UtcNow < until; Thread.Sleep(5)) Application.DoEvents();
                Assert.True(done());
            }
            form.Show();
            // Waits for the form to become a Primary.
            Pump(() => Field<WpnPrimaryConnection?>("primary") is not null);
            // The hosting prompt is answered No before the call below opens it.
            Answer("Host room", box => Click(box, "No"));
            // HostRoomAsync is private and its task is not awaited; the pump below waits for its
            // effect.
            typeof(MainForm).GetMethod("HostRoomAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, ["Lounge"]);
            // Waits until the hosted room lists one user.
            Pump(() => Field<HostedRoom?>("hostedRoom") is { } hosted && hosted.Listing(System.Net.IPAddress.Loopback).Users == 1);
            // The peer cache stops answering: the Primary loses its upstream and waits to reconnect.
            typeof(WpnPrimaryConnection).GetMethod("End", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(Field<WpnPrimaryConnection>("primary"), [new IOException("The peer cache stopped answering.")]);
            // The form has dropped its Primary connection, which the guest join below must not
            // depend on.
            Pump(() => Field<WpnPrimaryConnection?>("primary") is null);
            using var guest = new RoomView(Field<HostedRoom>("hostedRoom").LocalJoinAddress, "Guest", ConnectionType.Cable, () => null, () => false, () => Task.FromResult(0u), _ => { });
            bool joined = false;
            _ = guest.ConnectAsync(() => joined = true);
            // Stops on either a join or a failure status, and the assert then shows which one it
            // was.
            Pump(() => joined || guest.ConnectionStatus.StartsWith("Unable"));
            Assert.Equal("Joined room.", guest.ConnectionStatus);
            // The exit confirmation is answered Yes before ExitFromTray opens it.
            Answer("Exit ElleTix?", box => Click(box, "Yes"));
            typeof(MainForm).GetMethod("ExitFromTray", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, []);
            return 0;
        });
    });

    [Fact]
    public void HelpShowsAboutTheProgramUntilClosed() => WithShownForm(form =>
    {
        string[] lines = [];
        // The About box's label texts are read from within its modal loop before it is closed.
        Answer("About ElleTix", about => { lines = [.. All(about).OfType<Label>().Select(label => label.Text)]; Click(about, "Close"); });
        Click(form, "Help");
        Assert.Equal([MainForm.AppTitle, "Developed by Lumen Works, part of the WinMX community.",
            "Visit a community help channel on the WinMX Peer Network for help with ElleTix."], lines);
        // No About window is left open after Close.
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), open => open.Text == "About ElleTix");
    });
}

public class UpdateNoticeTests
{
    [Fact]
    public void UpdateNoticeLinkOpensTheReportedDownload()
    {
        // A fresh folder keeps this run's installer and marker file apart.
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "winmx-update-" + Guid.NewGuid().ToString("N"))).FullName;
        string installer = Path.Combine(folder, "setup.sh"), opened = Path.Combine(folder, "opened");
        // The installer only creates the marker file, so its existence proves the link ran it.
        File.WriteAllText(installer, "#!/bin/sh\ntouch '" + opened + "'\n");
        // The script must be executable to run.
        System.Diagnostics.Process.Start("chmod", "+x \"" + installer + "\"")!.WaitForExit();
        var link = MainFormTests.WithForm(form =>
        {
            form.ShowUpdateAvailable("2.1", installer);
            var found = MainFormTests.All(form).OfType<LinkLabel>().Single(label => label.Text.StartsWith("Update available"));
            // Calls the protected OnLinkClicked on the first link, as a click would.
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(found, [new LinkLabelLinkClickedEventArgs(found.Links[0])]);
            return found.Text;
        });
        Assert.Equal("Update available · 2.1", link);
        // The installer runs in a process of its own, so the marker is polled for up to ten
        // seconds.
        for (int wait = 0; wait < 100 && !File.Exists(opened); wait++) Thread.Sleep(100);
        Assert.True(File.Exists(opened));
    }
}
