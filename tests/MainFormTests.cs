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
    static T Find<T>(Control root) where T : Control =>
        root as T ?? root.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(found => found is not null)!;

    static IEnumerable<string> DownloadStates(TransfersView transfers) =>
        transfers.Controls.Cast<Control>().SelectMany(All).OfType<ListView>()
            .SelectMany(list => list.Items.Cast<ListViewItem>()).Select(item => item.SubItems[3].Text);

    internal static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(All).Prepend(root);

    /// <summary>
    /// The form is built on the window thread the other window tests use, with the user's data folder
    /// pointed at the run's own, as DesktopTests does.
    /// </summary>
    internal static T WithForm<T>(Func<MainForm, T> use)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(DesktopTests).TypeHandle);
        T result = default!;
        UiThread.Run(() =>
        {
            using var form = new MainForm();
            result = use(form);
        });
        return result;
    }

    [Fact]
    public void IncompleteDownloadsReloadedAtStart()
    {
        var history = new DownloadHistory(DownloadHistory.DefaultDirectory);
        var source = new WpnLookup(new WpnRecipient("peer_0A0B0C0D0E0F", 0x0100007F, 6699), 7100, @"Music\song.mp3", 4096, "");
        var waiting = new IncompleteDownload(Guid.NewGuid(), Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp3"), [source]);
        var queued = new IncompleteDownload(Guid.NewGuid(), Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp3"), [source], DateTimeOffset.UtcNow);
        history.Save(waiting);
        history.Save(queued);
        try
        {
            var states = WithForm(form =>
            {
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

    [Fact]
    public void SettingsAppliedWithoutRestart()
    {
        string path = ClientPreferences.Portable ? ClientPreferences.AdjacentPath : ClientPreferences.UserPath;
        string? saved = File.Exists(path) ? File.ReadAllText(path) : null;
        try
        {
            var (before, after) = WithForm(form =>
            {
                var transfers = Find<TransfersView>(form);
                bool expanded = transfers.ExpandNewDownloads;
                (ClientPreferences.Load() with { ExpandDownloads = !expanded }).Save();
                _ = form.ApplyReviewedSettingsAsync();
                return (expanded, transfers.ExpandNewDownloads);
            });
            Assert.NotEqual(before, after);
        }
        finally
        {
            if (saved is null) File.Delete(path);
            else File.WriteAllText(path, saved);
        }
    }
}

public class UpdateNoticeTests
{
    [Fact]
    public void UpdateNoticeLinkOpensTheReportedDownload()
    {
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "winmx-update-" + Guid.NewGuid().ToString("N"))).FullName;
        string installer = Path.Combine(folder, "setup.sh"), opened = Path.Combine(folder, "opened");
        File.WriteAllText(installer, "#!/bin/sh\ntouch '" + opened + "'\n");
        System.Diagnostics.Process.Start("chmod", "+x \"" + installer + "\"")!.WaitForExit();
        var link = MainFormTests.WithForm(form =>
        {
            form.ShowUpdateAvailable("2.1", installer);
            var found = MainFormTests.All(form).OfType<LinkLabel>().Single(label => label.Text.StartsWith("Update available"));
            typeof(LinkLabel).GetMethod("OnLinkClicked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(found, [new LinkLabelLinkClickedEventArgs(found.Links[0])]);
            return found.Text;
        });
        Assert.Equal("Update available · 2.1", link);
        for (int wait = 0; wait < 100 && !File.Exists(opened); wait++) Thread.Sleep(100);
        Assert.True(File.Exists(opened));
    }
}
