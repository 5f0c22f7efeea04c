/*
 * Shows the session's chest total in a small draggable window with localized labels. The
 * constructor paints one snapshot; `FollowCounts` then loops: it reads a snapshot with its change
 * task, shows it, and awaits the task until the window closes. Closing cancels `_closed`, which
 * ends the wait, and `ShowCounts` skips repaints when nothing changed.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace DalviLia.ChestCounter;

public partial class DesktopCounterWindow
{
    /// <summary>
    /// `Lazy` decodes the image once and shares it across windows.
    /// </summary>
    private static readonly Lazy<BitmapImage> Chest = new(LoadChestImage);
    private readonly CounterSession _session;
    private readonly CancellationTokenSource _closed = new();
    private OverlayCounts? _displayed;

    internal DesktopCounterWindow(CounterSession session)
    {
        _session = session;
        InitializeComponent();
        ChestImage.Source = Chest.Value;
        // Start at a predictable corner; the user may drag it anywhere afterwards.
        var area = SystemParameters.WorkArea;
        // Places the window 16 pixels in from the work area's top-right corner, clamped so it
        // never starts left of the work area.
        Left = Math.Max(area.Left, area.Right - Width - 16);
        Top = area.Top + 16;
        ShowCounts(session.ReadOverlay().Snapshot);
    }

    private async void FollowCounts(object sender, RoutedEventArgs e)
    {
        try
        {
            while (!_closed.IsCancellationRequested)
            {
                var (counts, changed) = _session.ReadOverlay();
                ShowCounts(counts);
                // Wake only after CounterSession has already replaced the stored state.
                await changed.WaitAsync(_closed.Token);
            }
        }
        catch (OperationCanceledException) when (_closed.IsCancellationRequested) { }
    }

    private void ShowCounts(OverlayCounts counts)
    {
        // On the first call `_displayed` is null, so the language check below also triggers and
        // the labels get set.
        if (_displayed == counts) return;
        if (_displayed?.Language != counts.Language)
        {
            Title = LocalText.Pick(counts.Language, "宝箱の累計", "Total chests");
            Label.Text = LocalText.Pick(counts.Language, "宝箱", "CHESTS");
            // Describe the number for assistive technologies.
            AutomationProperties.SetHelpText(Count, Title);
            var close = LocalText.Pick(counts.Language, "デスクトップ表示を閉じる", "Hide desktop counter");
            CloseButton.ToolTip = close;
            AutomationProperties.SetName(CloseButton, close);
        }
        // Any language other than en formats as ja-JP. `N0` adds group separators, so 12345
        // becomes "12,345".
        var culture = System.Globalization.CultureInfo.GetCultureInfo(counts.Language == "en" ? "en-US" : "ja-JP");
        Count.Text = counts.Total.ToString("N0", culture);
        _displayed = counts;
    }

    private static BitmapImage LoadChestImage()
    {
        using var source = typeof(DesktopCounterWindow).Assembly.GetManifestResourceStream("Chest.png")!;
        var image = new BitmapImage();
        image.BeginInit();
        // `OnLoad` reads the whole stream during `EndInit`, so disposing the stream afterwards is
        // fine. `Freeze` lets the shared image be used from any thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = 128;
        image.StreamSource = source;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private void DragCounter(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void CloseCounter(object sender, RoutedEventArgs e) => Close();
    protected override void OnClosed(EventArgs e)
    {
        // Cancel runs before dispose so the pending wait in `FollowCounts` ends.
        _closed.Cancel();
        _closed.Dispose();
        base.OnClosed(e);
    }
}
