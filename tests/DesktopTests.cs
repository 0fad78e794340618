/*
 * Tests desktop views against a live in-process network from WpnNetworkTests, and the settings
 * dialog against the preferences file. The static constructor points the XDG data, config and
 * music locations at a fresh temporary folder, so saved preferences and the music folder stay out
 * of the user's own. Asynchronous tests run through OnWindowThread, which installs a queueing
 * synchronization context on the UI thread and pumps both Windows Forms messages and that queue
 * until the test's task ends. KeepContext puts that context back after control creation replaces
 * it, and Until polls a condition for about ten seconds.
 */
using WinMX.Core;
using WinMX.Desktop;

namespace WinMX.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, so this class and MainFormTests take turns
/// with the one preferences file.
/// </summary>
[Collection("Preferences file")]
public class DesktopTests
{
    // Preferences, the legacy port file and the music folder, where Add Folder starts, go to a folder of this run's own.
    static DesktopTests()
    {
        string run = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "winmx-tests-" + Guid.NewGuid().ToString("N"))).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", run);
        // user-dirs.dirs names a Music folder inside the run folder;
        // Environment.SpecialFolder.MyMusic later resolves to it.
        File.WriteAllText(Path.Combine(run, "user-dirs.dirs"), $"XDG_MUSIC_DIR=\"{Directory.CreateDirectory(Path.Combine(run, "Music")).FullName}\"\n");
        // The config home is the same folder, which is where user-dirs.dirs is looked up.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", run);
    }

    /// <summary>
    /// Depth first: returns root when it is a T that matches, else the first match among its
    /// children in order, and null, despite the !, when nothing matches.
    /// </summary>
    static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        root is T found && match(found) ? found : root.Controls.Cast<Control>().Select(child => Find(child, match)).FirstOrDefault(hit => hit is not null)!;

    static SettingsForm ShowSettings()
    {
        // Preferences are loaded fresh each call, so a reopened form shows what the last OK saved.
        var form = new SettingsForm(ClientPreferences.Load(), false, false, new Panel(), false, false);
        form.Show();
        return form;
    }

    /// <summary>
    /// Runs the body on the test's thread as on the program's window thread: continuations and
    /// the sessions' events queue here and run between Windows Forms messages.
    /// </summary>
    sealed class WindowThreadContext : SynchronizationContext
    {
        /// <summary>
        /// A thread-safe queue, so sessions can post from pool threads while the UI thread drains
        /// it.
        /// </summary>
        readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback, object?)> queue = new();

        public override void Post(SendOrPostCallback callback, object? state) => queue.Add((callback, state));

        /// <summary>
        /// Each round runs one DoEvents pass, reinstalls this context, then runs queued callbacks,
        /// waiting up to 5 ms for each, until the queue stays empty that long; rounds repeat until
        /// the task completes.
        /// </summary>
        internal void RunUntil(Task task)
        {
            while (!task.IsCompleted)
            {
                Application.DoEvents();
                // DoEvents and the controls it touches can leave another context on the thread, so
                // this one is reinstalled before queued continuations run.
                SetSynchronizationContext(this);
                while (queue.TryTake(out var item, 5)) item.Item1(item.Item2);
            }
            // GetResult rethrows the body's exception unwrapped, so a failed assertion fails the
            // test with its own message.
            task.GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// The context of the test now running, which KeepContext reinstalls; being static, it serves
    /// one test at a time.
    /// </summary>
    static WindowThreadContext? running;

    /// <summary>
    /// Making a control puts Mono's own context on the thread, which posts to the first thread that
    /// made one; awaits after that must see this test's context again.
    /// </summary>
    static void KeepContext() => SynchronizationContext.SetSynchronizationContext(running);

    /// <summary>
    /// The body's task is run to its end inside the UiThread.Run callback, so the task handed back
    /// is already complete.
    /// </summary>
    static Task OnWindowThread(Func<Task> body)
    {
        UiThread.Run(() =>
        {
            // The previous context is put back in the finally, whether or not the body throws.
            var previous = SynchronizationContext.Current;
            var context = running = new WindowThreadContext();
            SynchronizationContext.SetSynchronizationContext(context);
            try { context.RunUntil(body()); }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks up to 100 times, 100 ms apart, about ten seconds in all, reinstalling the context
    /// before each await so the continuation posts back to this test's queue; the last assert fails
    /// on a condition still false.
    /// </summary>
    static async Task Until(Func<bool> condition)
    {
        for (int wait = 0; wait < 100 && !condition(); wait++)
        {
            KeepContext();
            await Task.Delay(100);
        }
        Assert.True(condition());
    }

    /// <summary>A hub, alice sharing "Night Song.mp3", and bob, whose window is being tested.</summary>
    static async Task<(WpnNetworkTests Network, WpnSession Alice, WpnSession Bob)> NetworkAsync()
    {
        var network = new WpnNetworkTests();
        await network.PrimaryAsync("hub");
        var alice = await network.SecondaryAsync("alice");
        // The GUID keeps this run's file apart from others while its name still matches the search
        // "night song".
        string song = Path.Combine(Path.GetTempPath(), "Night Song " + Guid.NewGuid().ToString("N") + ".mp3");
        // The 1000 zero bytes match the size given when the file is published.
        File.WriteAllBytes(song, new byte[1000]);
        await alice.PublishSharedFilesAsync([new SharedFile(song, 1000)]);
        // bob connects only after alice has published the song.
        return (network, alice, await network.SecondaryAsync("bob"));
    }

    [Fact(Timeout = 30000)]
    public Task SearchStartsShowsResultsAndStops() => OnWindowThread(async () =>
    {
        var (network, _, bob) = await NetworkAsync();
        using var _ = network;
        using var form = new Form();
        var view = new SearchView(() => bob, () => null, _ => Task.CompletedTask, (_, _) => Task.CompletedTask, _ => { }, _ => { }, _ => { }, _ => false,
            _ => { }, (_, _) => Task.FromResult(""), (_, _, _, _) => { }, () => new ClientPreferences(), (_, _) => { });
        form.Controls.Add(view);
        form.Show();
        // Making the view's controls replaced the context, so it is put back before the first
        // await.
        KeepContext();
        var query = Find<TextBox>(view, box => box.AccessibleName == "Artist, title, or filename");
        Button start = Find<Button>(view, button => button.Text == "Search"), stop = Find<Button>(view, button => button.Text == "Stop");
        var status = Find<Label>(view, label => label.Dock == DockStyle.Bottom);
        // One character is refused with a status message and starts no search.
        query.Text = "n";
        start.PerformClick();
        Assert.Equal("Enter at least two characters.", status.Text);
        query.Text = "night song";
        start.PerformClick();
        var results = Find<ListView>(view, _ => true);
        await Until(() => results.Items.Count == 1);
        // While searching, the status counts one file from one source, the song alice shares.
        Assert.StartsWith("Searching… 1 files · 1 sources", status.Text);
        Assert.True(stop.Enabled);
        stop.PerformClick();
        // Stop disables itself once the search has ended, and the counts stay without the
        // "Searching…" part.
        await Until(() => !stop.Enabled);
        Assert.Equal("1 files · 1 sources", status.Text);
    });

    [Fact(Timeout = 30000)]
    public Task IgnoredUserLiveLookupShowsTheProfile() => OnWindowThread(async () =>
    {
        var (network, alice, bob) = await NetworkAsync();
        using var _ = network;
        // A static hook: every lookup window reads its session through this delegate, here bob's.
        WpnIgnoredUsersLiveLookup.CurrentSession = () => bob;
        using var window = new WpnIgnoredUsersLiveLookup(alice.Identity);
        window.Show();
        KeepContext();
        int quote = window.Text.IndexOf('\'') + 1;
        // The title holds the name just past its first single quote and ending 9 characters before
        // the title's end.
        Assert.Equal(alice.Identity.Name, window.Text.Substring(quote, window.Text.Length - quote - 9));
        await Until(() => Find<Label>(window, label => label.AccessibleName == "Lookup status").Text.StartsWith("Reachable"));
    });

    [Fact(Timeout = 30000)]
    public Task ConnectionDiagnosticsCheckTheCacheThePortsAndTheRouter() => OnWindowThread(async () =>
    {
        var network = new WpnNetworkTests();
        using var _ = network;
        var primary = await network.PrimaryAsync("hub");
        var saved = ClientPreferences.Load();
        (saved with { PeerCacheHost = "127.0.0.1", PeerCacheSecondaryTcpPort = network.CacheTcpPort, PeerCachePrimaryUdpPort = 1 }).Save();
        try
        {
            using var form = new Form();
            // The status delegate reports the primary's own ports, and ClientPreferences.Load is
            // passed as a method, so each run reads the preferences as saved at that moment.
            var view = new ConnectionDiagnosticsView(() => new("Primary", "hub", "Cable", 0, 0, primary.IncomingTcpPort, primary.IncomingUdpPort, null, null, primary.ConnectedFor), ClientPreferences.Load);
            form.Controls.Add(view);
            form.Show();
            KeepContext();
            var run = Find<Button>(view, button => button.Text == "Run checks");
            run.PerformClick();
            // Run checks is disabled while checks run, so its return marks the end of the run.
            await Until(() => run.Enabled);
            string report = Find<TextBox>(view, box => box.AccessibleName == "Connection diagnostic results").Text;
            Assert.Contains($"Peer cache 127.0.0.1:{network.CacheTcpPort} replied over TCP with 1 peer entries.", report);
            Assert.Contains($"TCP local test  Port {primary.IncomingTcpPort} · Passed", report);
            Assert.Contains($"UDP local test  Port {primary.IncomingUdpPort} · Passed", report);
            // Without COM the router reads as one with no mapping table.
            Assert.Contains("Router TCP  router did not expose a mapping table", report);
            // A view closed while a silent cache keeps the check waiting ends that run quietly.
            var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            silent.Start();
            (saved with { PeerCacheHost = "127.0.0.1", PeerCacheSecondaryTcpPort = ((System.Net.IPEndPoint)silent.LocalEndpoint).Port }).Save();
            KeepContext();
            run.PerformClick();
            // The view is disposed one second into the run while the check still waits on the
            // silent listener, and the half-second after lets the abandoned run finish on this
            // context before the listener stops.
            await Task.Delay(1000);
            view.Dispose();
            KeepContext();
            await Task.Delay(500);
            silent.Stop();
        }
        finally { saved.Save(); }
    });

    [Fact(Timeout = 30000)]
    public Task SharedFilesPublishAnAddedFolderButNotItsPrivateFile() => OnWindowThread(async () =>
    {
        var network = new WpnNetworkTests();
        using var _ = network;
        await network.PrimaryAsync("hub");
        var bob = await network.SecondaryAsync("bob");
        // MyMusic is the Music folder named in user-dirs.dirs by the static constructor.
        string music = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), song = Path.Combine(music, "song.mp3"), clip = Path.Combine(music, "clip.avi");
        File.WriteAllBytes(song, new byte[1000]);
        File.WriteAllBytes(clip, new byte[2000]);
        using var form = new Form();
        // As MainForm does, a Secondary withdraws a file by connecting again, and the new session publishes what is shared.
        SharedLibraryView? view = null;
        // The last delegate disposes the old session, connects a new bob and queues publication;
        // view is declared first so the callback can refer to it.
        view = new SharedLibraryView(() => bob, _ => Task.FromResult(""), _ => { }, () => false, () => [], async old =>
        {
            old.Dispose();
            bob = await network.SecondaryAsync("bob");
            view!.QueuePublication();
        });
        form.Controls.Add(view);
        form.Show();
        KeepContext();
        var add = Find<Button>(view, button => button.Text == "Add Folder");
        // Add Folder is enabled only after the view is ready, so the click waits for it.
        await Until(() => add.Enabled);
        // The dialogs are modal and the click returns only after they close, so both answers are
        // set up before it.
        MainFormTests.Answer("Browse For Folder", picker => MainFormTests.Click(picker, "OK"));
        int typesHeight = 0;
        MainFormTests.Answer("Add Library Folder", options =>
        {
            // The file types take the room the labels above them leave.
            typesHeight = MainFormTests.All(options).OfType<DataGridView>().Single().Height;
            MainFormTests.Click(options, "OK");
        });
        add.PerformClick();
        // The folder's two files, the song and the clip, are both published.
        await Until(() => bob.GetPublishedLocalFiles().Length == 2);
        Assert.True(typesHeight > 250, $"file types {typesHeight} px high");
        var files = Find<ListView>(view, _ => true);
        // Opens the list's context menu so its items reflect the current selection, clicks the
        // named item and closes the menu.
        void Choose(string item)
        {
            files.ContextMenuStrip!.Show(files, Point.Empty);
            files.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(entry => entry.Text == item).PerformClick();
            files.ContextMenuStrip.Close();
        }
        files.Items[0].Selected = true;
        // Expanding the folder row lists its files, so the clip's row can be selected by path.
        Choose("Expand");
        files.Items.Cast<ListViewItem>().Single(row => row.Tag is SharedFile { Path: var path } && path == clip).Selected = true;
        Choose("Make File Private");
        // Only the song stays published once the clip is private.
        await Until(() => bob.GetPublishedLocalFiles().SequenceEqual([song]));
        // A type unshared for every folder is withdrawn from a folder with its own share list too.
        var settings = view.CreateLibrarySettingsPage();
        form.Controls.Add(settings);
        MainFormTests.Answer("Shared File Types", types =>
        {
            // The third column of the first type row is cleared for every folder.
            MainFormTests.All(types).OfType<DataGridView>().Single().Rows[0].Cells[2].Value = false;
            MainFormTests.Click(types, "OK");
        });
        MainFormTests.Click(settings, "New folder defaults…");
        // Both files are withdrawn once that type is unshared for every folder.
        await Until(() => bob.GetPublishedLocalFiles().Length == 0);
    });

    [Fact]
    public void TransfersShowTimeLeftBeyondADay() => UiThread.Run(() =>
    {
        using var view = new TransfersView();
        var id = Guid.NewGuid();
        // 100,000,000 bytes with none sent yet.
        view.ShowTransfer(id, true, "big.iso", "bob", 100_000_000, 0, "Uploading", true);
        // More than a second passes before the next report, so a rate can be measured.
        Thread.Sleep(1100);
        // After 1000 bytes in about 1.1 s, roughly 900 bytes a second, the other 99,999,000 bytes
        // need about 110,000 s, some 30 hours.
        view.ShowTransfer(id, true, "big.iso", "bob", 100_000_000, 1000, "Uploading", true);
        string left = MainFormTests.All(view).OfType<ListView>().SelectMany(list => list.Items.Cast<ListViewItem>()).Single(item => item.Text == "big.iso").SubItems[5].Text;
        // The hours before the first colon go past 24 instead of rolling over into days.
        Assert.True(int.Parse(left.Split(':')[0]) >= 24, left);
    });

    [Fact]
    public void HostedRoomProfileIsSavedAndRestoredWithItsPassword()
    {
        // The random suffix keeps this preset's name apart from other runs'.
        string name = "Preset" + Guid.NewGuid().ToString("N").Substring(0, 8), bans = Path.GetTempFileName();
        using var room = new HostedRoom(name, "Host_0000001", System.Net.IPAddress.Loopback, 40123, true, bans, _ => { }, 7, "test");
        // The verifier is the 32 bytes 1 to 32.
        room.RestoreProfile("Topic", "Welcome", Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
        HostedRoomPreset.Save(name, room, true, false, error => Assert.Fail(error));
        var preset = HostedRoomPreset.Load(name)!;
        // The flags come from Save's arguments, and the port and limit from the room.
        Assert.Equal((true, false, 40123, 7), (preset.AllowRemote, preset.Listed, preset.Port, preset.ParticipantLimit));
        // A second room on another port with limit 4, so what matches after Restore comes from the
        // preset.
        using var again = new HostedRoom(name, "Host_0000001", System.Net.IPAddress.Loopback, 40124, true, bans, _ => { }, 4, "test");
        preset.Restore(again);
        // Profiles match on topic, welcome and every verifier byte.
        Assert.Equal(room.ReadProfile(), again.ReadProfile(), (a, b) => a.Topic == b.Topic && a.Welcome == b.Welcome && a.Verifier!.SequenceEqual(b.Verifier!));
    }

    static void Ok(Form form) => Find<Button>(form, button => button.Text == "OK").PerformClick();

    [Fact]
    public Task SettingsSavedWithOkAreThereAfterARestart() => OnWindowThread(() =>
    {
        using (var form = ShowSettings())
        {
            // The relay port is set to 9877 and checked after saving.
            Find<NumericUpDown>(form, box => box.AccessibleName == "Public upload relay TCP port").Value = 9877;
            // A startup room row with its name, password "secret" and a third value.
            Find<DataGridView>(form, grid => grid.AccessibleName == "Rooms to join on startup").Rows.Add("Lobby_7F000001C350", "secret", "hello");
            Ok(form);
            Assert.Equal(DialogResult.OK, form.DialogResult);
        }
        var saved = ClientPreferences.Load();
        Assert.Equal(9877, saved.PublicRelayPort);
        // The password is saved protected rather than as typed.
        Assert.NotEqual("secret", saved.StartupRoomPasswords["Lobby_7F000001C350"]);
        // Reopened, the grid holds the password as typed, so a second save protects it only once.
        using var again = ShowSettings();
        // The grid shows the password as typed again.
        Assert.Equal("secret", Find<DataGridView>(again, grid => grid.AccessibleName == "Rooms to join on startup").Rows[0].Cells[1].Value);
        return Task.CompletedTask;
    });

    [Fact]
    public Task SettingsRefuseInvalidEntriesAndSaveNothing() => OnWindowThread(() =>
    {
        using var form = ShowSettings();
        // The preferences are captured as JSON to prove later that nothing was written.
        string before = System.Text.Json.JsonSerializer.Serialize(ClientPreferences.Load());
        var relay = Find<NumericUpDown>(form, box => box.AccessibleName == "Public upload relay TCP port");
        // Using the TCP search port for the relay makes the two ports collide.
        relay.Value = Find<NumericUpDown>(form, box => box.AccessibleName == "TCP search port").Value;
        Ok(form);
        Assert.NotNull(Find<Label>(form, label => label.Text.StartsWith("Choose a different TCP port for the public relay")));
        // Zero clears the port collision, so the next refusal comes from the rooms alone.
        relay.Value = 0;
        var rooms = Find<DataGridView>(form, grid => grid.AccessibleName == "Rooms to join on startup");
        rooms.Rows.Add("Lobby_7F000001C351", "", "");
        // This name differs from the row above only in case.
        rooms.Rows.Add("LOBBY_7F000001C351", "", "");
        Ok(form);
        Assert.NotNull(Find<Label>(form, label => label.Text == "List each startup room once."));
        // The dialog stays open and nothing is saved.
        Assert.NotEqual(DialogResult.OK, form.DialogResult);
        Assert.Equal(before, System.Text.Json.JsonSerializer.Serialize(ClientPreferences.Load()));
        return Task.CompletedTask;
    });
}
