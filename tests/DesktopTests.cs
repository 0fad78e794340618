using WinMX.Desktop;

namespace WinMX.Tests;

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

    static void Ok(Form form) => Find<Button>(form, button => button.Text == "OK").PerformClick();

    [Fact]
    public void SettingsSavedWithOkAreThereAfterARestart()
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
    }

    [Fact]
    public void SettingsRefuseInvalidEntriesAndSaveNothing()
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
    }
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
