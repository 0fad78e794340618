/*
 * Starts the client: applies the saved interface language before the main window is built, then
 * runs that window and checks for updates.
 */
using SyleVio.Updates;
using WinMX.Core;

namespace WinMX.Desktop;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        UiLanguage.Initialize(ClientPreferences.Load().Language);
        var form = new MainForm();
        form.EnableMusicPluginBridge();
        // Runs when the window is first shown; a newer version is reported through the form's
        // announcement bar.
        form.Shown += async delegate { await StartupUpdate.CheckAsync(MainForm.AppTitle, form.ShowUpdateAvailable); };
        Application.Run(form);
    }
}
