using WinMX.Core;
using WinMX.Desktop;

namespace WinMX.Tests;

[Collection("Preferences file")]
public class DesktopTests
{
    // Preferences and the legacy port file go to a folder of this run's own.
    static DesktopTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "winmx-tests-" + Guid.NewGuid().ToString("N"))).FullName);

    static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        root is T found && match(found) ? found : root.Controls.Cast<Control>().Select(child => Find(child, match)).FirstOrDefault(hit => hit is not null)!;

    static SettingsForm ShowSettings()
    {
        var form = new SettingsForm(ClientPreferences.Load(), false, false, new Panel(), false, false);
        form.Show();
        return form;
    }

    /// <summary>One thread with a Windows Forms message loop for every window of these tests, as the program's window thread.</summary>
    static readonly Lazy<SynchronizationContext> WindowThread = new(() =>
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            ready.SetResult(SynchronizationContext.Current!);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    });

    static Task OnWindowThread(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        WindowThread.Value.Post(async _ =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception failure) { done.SetException(failure); }
        }, null);
        return done.Task;
    }

    static async Task Until(Func<bool> condition)
    {
        for (int wait = 0; wait < 100 && !condition(); wait++) await Task.Delay(100);
        Assert.True(condition());
    }

    /// <summary>A hub, alice sharing "Night Song.mp3", and bob, whose window is being tested.</summary>
    static async Task<(WpnNetworkTests Network, WpnSession Alice, WpnSession Bob)> NetworkAsync()
    {
        var network = new WpnNetworkTests();
        await network.PrimaryAsync("hub");
        var alice = await network.SecondaryAsync("alice");
        string song = Path.Combine(Path.GetTempPath(), "Night Song " + Guid.NewGuid().ToString("N") + ".mp3");
        File.WriteAllBytes(song, new byte[1000]);
        await alice.PublishSharedFilesAsync([new SharedFile(song, 1000)]);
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
        var query = Find<TextBox>(view, box => box.AccessibleName == "Artist, title, or filename");
        Button start = Find<Button>(view, button => button.Text == "Search"), stop = Find<Button>(view, button => button.Text == "Stop");
        var status = Find<Label>(view, label => label.Dock == DockStyle.Bottom);
        query.Text = "n";
        start.PerformClick();
        Assert.Equal("Enter at least two characters.", status.Text);
        query.Text = "night song";
        start.PerformClick();
        var results = Find<ListView>(view, _ => true);
        await Until(() => results.Items.Count == 1);
        Assert.StartsWith("Searching… 1 files · 1 sources", status.Text);
        Assert.True(stop.Enabled);
        stop.PerformClick();
        await Until(() => !stop.Enabled);
        Assert.Equal("1 files · 1 sources", status.Text);
    });

    [Fact(Timeout = 30000)]
    public Task IgnoredUserLiveLookupShowsTheProfile() => OnWindowThread(async () =>
    {
        var (network, alice, bob) = await NetworkAsync();
        using var _ = network;
        WpnIgnoredUsersLiveLookup.CurrentSession = () => bob;
        using var window = new WpnIgnoredUsersLiveLookup(alice.Identity);
        int quote = window.Text.IndexOf('\'') + 1;
        Assert.Equal(alice.Identity.Name, window.Text.Substring(quote, window.Text.Length - quote - 9));
        await Until(() => Find<Label>(window, label => label.AccessibleName == "Lookup status").Text.StartsWith("Reachable"));
    });

    static void Ok(Form form) => Find<Button>(form, button => button.Text == "OK").PerformClick();

    [Fact]
    public Task SettingsSavedWithOkAreThereAfterARestart() => OnWindowThread(() =>
    {
        using (var form = ShowSettings())
        {
            Find<NumericUpDown>(form, box => box.AccessibleName == "Public upload relay TCP port").Value = 9877;
            Find<DataGridView>(form, grid => grid.AccessibleName == "Rooms to join on startup").Rows.Add("Lobby_7F000001C350", "secret", "hello");
            Ok(form);
            Assert.Equal(DialogResult.OK, form.DialogResult);
        }
        var saved = ClientPreferences.Load();
        Assert.Equal(9877, saved.PublicRelayPort);
        Assert.NotEqual("secret", saved.StartupRoomPasswords["Lobby_7F000001C350"]);
        // Reopened, the grid holds the password as typed, so a second save protects it only once.
        using var again = ShowSettings();
        Assert.Equal("secret", Find<DataGridView>(again, grid => grid.AccessibleName == "Rooms to join on startup").Rows[0].Cells[1].Value);
        return Task.CompletedTask;
    });

    [Fact]
    public Task SettingsRefuseInvalidEntriesAndSaveNothing() => OnWindowThread(() =>
    {
        using var form = ShowSettings();
        string before = System.Text.Json.JsonSerializer.Serialize(ClientPreferences.Load());
        var relay = Find<NumericUpDown>(form, box => box.AccessibleName == "Public upload relay TCP port");
        relay.Value = Find<NumericUpDown>(form, box => box.AccessibleName == "TCP search port").Value;
        Ok(form);
        Assert.NotNull(Find<Label>(form, label => label.Text.StartsWith("Choose a different TCP port for the public relay")));
        relay.Value = 0;
        var rooms = Find<DataGridView>(form, grid => grid.AccessibleName == "Rooms to join on startup");
        rooms.Rows.Add("Lobby_7F000001C351", "", "");
        rooms.Rows.Add("LOBBY_7F000001C351", "", "");
        Ok(form);
        Assert.NotNull(Find<Label>(form, label => label.Text == "List each startup room once."));
        Assert.NotEqual(DialogResult.OK, form.DialogResult);
        Assert.Equal(before, System.Text.Json.JsonSerializer.Serialize(ClientPreferences.Load()));
        return Task.CompletedTask;
    });
    [Fact]
    public void PageHostShowsOnePageAndReportsChanges()
    {
        using var host = new MainPageHost();
        MainPage home = new("Network"), room = new("Room") { Tag = "Room_7F000001C350" };
        int changes = 0;
        host.PageChanged += (_, _) => changes++;
        host.Controls.Add(home);
        host.Controls.Add(room);
        Assert.Same(home, host.SelectedPage);
        host.SelectedPage = room;
        Assert.True(room.Visible);
        Assert.False(home.Visible);
        host.Controls.Remove(room);
        Assert.Null(host.SelectedPage);
        Assert.Equal(3, changes);
    }

    [Fact]
    public void GlyphIconsHaveTheirSizes()
    {
        using var image = NavigationIcons.Create('\uE715');
        using var icon = NavigationIcons.CreateWindowIcon('\uE721');
        Assert.Equal(new Size(16, 16), image.Size);
        Assert.Equal(new Size(32, 32), icon.Size);
    }
}
