/*
 * Starts the counter app in one of two modes. Given exactly "--apply-update" and a job argument,
 * it runs the update installer with no window and exits with 0 on success or 1 on one of the
 * caught error types. Otherwise it reads the startup flags and loads the saved counter session
 * from the data directory. It then builds the WPF window, whose replay and screen monitors share
 * that session and one EngineFiles instance. If the saved session cannot be read, a message box is
 * shown and startup ends with exit code 1.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace DalviLia.ChestCounter;

/// <summary>
/// Keeps both Japanese and English text so Title and Detail can pick one through LocalText.Pick
/// each time they are called.
/// </summary>
internal sealed record MonitorStatus(
    string JapaneseTitle, string EnglishTitle, string JapaneseDetail = "",
    string EnglishDetail = "", bool NeedsAttention = false)
{
    public string Title(string language) => LocalText.Pick(language, JapaneseTitle, EnglishTitle);
    public string Detail(string language) => LocalText.Pick(language, JapaneseDetail, EnglishDetail);
}

internal sealed record ReplayHistorySummary(
    int Matches, long Opened, long Destroyed, long TeammateOpened, int AlreadyCounted,
    int CoveredByBackup, int Excluded, int Unavailable, int MissingCodec);

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // The list pattern matches only when these are the only two arguments, so update mode
        // never combines with the other flags.
        if (args is ["--apply-update", var job])
        {
            // The update helper opens no window; a failure is left in result.json for the next start.
            try
            {
                AppUpdateInstaller.ApplyAsync(job, Environment.ProcessPath!).GetAwaiter().GetResult();
                return 0;
            }
            catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException
                or JsonException or System.ComponentModel.Win32Exception)
            {
                return 1;
            }
        }
        var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dataDirectory = Path.Combine(localData, "DalviLia", "ChestCounter");
        bool minimized = false, desktopCounter = false, skipUpdateOnce = false;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                // The next argument is used as the path and made absolute; if "--data-dir" is the
                // last argument, the when clause fails and the flag is ignored. Unknown arguments
                // are skipped, and a later duplicate flag overrides an earlier one.
                case "--data-dir" when i + 1 < args.Length: dataDirectory = Path.GetFullPath(args[++i]); break;
                case "--start-minimized": minimized = true; break;
                case "--show-desktop": desktopCounter = true; break;
                case "--skip-update-once": skipUpdateOnce = true; break;
            }
        }
        CounterSession session;
        try
        {
            // The second path is always under local application data, whatever "--data-dir" says.
            session = new CounterSession(dataDirectory, Path.Combine(localData, "FortniteGame", "Saved", "Demos"));
        }
        catch (Exception error) when (error is InvalidDataException or JsonException)
        {
            // The state file is left as it is, so the totals in it can still be recovered.
            MessageBox.Show(
                LocalText.Pick(LocalText.DefaultLanguage, "集計データを読み取れません。", "The saved counts could not be read.") +
                "\n" + dataDirectory + "\n\n" + error.Message,
                "DalviLia 宝箱カウンター", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
        var engine = new EngineFiles(dataDirectory);
        var application = new Application();
        // Automatic updates are turned off only when "--skip-update-once" was passed.
        var window = new MainWindow(session, new ReplayMonitor(session, new ReplayAnalyzer(engine)),
            new ScreenMonitor(session, engine), allowAutomaticUpdates: !skipUpdateOnce);
        // The minimized state is set before Show, and the desktop counter is restored only after
        // the window has been shown.
        if (minimized) window.WindowState = WindowState.Minimized;
        window.Show();
        if (desktopCounter) window.RestoreDesktopCounter();
        // The value returned by Run becomes the process exit code.
        return application.Run(window);
    }
}
