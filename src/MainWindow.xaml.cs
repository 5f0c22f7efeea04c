/*
 * Code-behind for the main window: it connects a CounterSession to the controls and runs the
 * background work (replay monitor, local overlay server, optional screen capture, past-replay
 * counting, app updates) on tokens linked to one shutdown source. A 500 ms Background-priority
 * timer calls Refresh, which reads a fresh session snapshot and rewrites only the texts and states
 * that changed. Each settings handler writes through SaveSetting and, on failure, calls
 * SyncSelectors so the controls snap back to the stored values. Closing cancels the shared token
 * and holds the window open until every background task has finished.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;

namespace DalviLia.ChestCounter;


public partial class MainWindow : Window
{
    /// <summary>
    /// Only gates the startup check in OnLoaded; the retry in RefreshUpdateStatus and the manual
    /// button do not read it.
    /// </summary>
    private readonly bool _allowAutomaticUpdates;
    /// <summary>
    /// The running update attempt; while it is not completed, BeginUpdateCheck refuses to start
    /// another and the check button stays disabled.
    /// </summary>
    private Task? _updatesTask;
    private CancellationTokenSource? _updatesStop;
    /// <summary>
    /// Filled with ??= and kept across attempts, so an attempt deferred during play later resumes
    /// without checking or downloading again; both are cleared only when an attempt fails.
    /// </summary>
    private AppUpdateManifest? _pendingUpdate;
    private PreparedAppUpdate? _preparedUpdate;
    /// <summary>
    /// Earliest time RefreshUpdateStatus may retry a pending update, pushed 15 seconds ahead on
    /// each retry or deferral.
    /// </summary>
    private DateTimeOffset _nextUpdateAttempt;
    private readonly CounterSession _session;
    private readonly ReplayMonitor _monitor;
    private readonly ScreenMonitor _screen;
    private readonly LocalOverlayServer _overlay;
    /// <summary>
    /// Background tasks that OnClosing waits for before the window really closes.
    /// </summary>
    private Task? _watch;
    private Task? _capture;
    /// <summary>
    /// Non-null while capture runs; ChangeCaptureAsync sets it to null when stopping, and
    /// OnLanguageChanged uses a non-null value as the sign that capture must be restarted.
    /// </summary>
    private CancellationTokenSource? _captureStop;
    private Task? _web;
    private DesktopCounterWindow? _desktopCounter;
    /// <summary>
    /// Non-null exactly while a past-replay count runs; RefreshReplayHistory disables the
    /// conflicting buttons while it is set.
    /// </summary>
    private Task<ReplayHistorySummary>? _history;
    private ReplayHistorySummary? _historyResult;
    /// <summary>
    /// Latest (processed, total) report from the history count; a total of 0 means no count has
    /// been reported yet.
    /// </summary>
    private (int, int) _historyProgress;
    private bool _historyFailed;
    /// <summary>
    /// Until these times the matching copy button reads "Copied"; CopyOverlayUrl sets them 2
    /// seconds ahead.
    /// </summary>
    private DateTimeOffset _copiedUntil;
    private DateTimeOffset _tikTokCopiedUntil;
    /// <summary>
    /// True while SyncSelectors sets controls from code, so the change handlers ignore those events
    /// instead of saving them back.
    /// </summary>
    private bool _syncingSelectors;
    /// <summary>
    /// Blocks language, mode and pause changes while a capture stop or restart is still being
    /// awaited.
    /// </summary>
    private bool _changingCapture;
    private bool _screenPaused;
    /// <summary>
    /// Set once by OnClosing; after that, handlers start no new work and update messages about
    /// cancellation are suppressed.
    /// </summary>
    private bool _closing;

    /// <summary>
    /// Reads the small result file in the data folder's updates directory and replaces the update
    /// message only when its status is exactly "failed". Files over 4096 bytes are ignored, and
    /// read or JSON errors leave the default message. It runs before InitializeComponent, so it
    /// touches only the field.
    /// </summary>
    private void ReadUpdateResult()
    {
        try
        {
            var path = Path.Combine(_session.DataDirectory, "updates", "result.json");
            if (!File.Exists(path) || new FileInfo(path).Length > 4096) return;
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            if (document.RootElement.TryGetProperty("status", out var status)
                && string.Equals(status.GetString(), "failed", StringComparison.Ordinal))
                _updateMessage = new("前回の更新を適用できませんでした。配布ページから入れ替えられます。", "The last update could not be installed. You can download the app from the website.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException) { }
    }

    private void RefreshUpdateStatus()
    {
        // Nothing is done while the UpdateStatus element is null.
        if (UpdateStatus is null) return;
        SetText(UpdateStatus, $"v{AppUpdateClient.CurrentVersion.ToString(3)} · {_updateMessage.For(_language)}");
        // `!= false` is true both when no attempt exists and when the last one has completed.
        CheckUpdatesButton.IsEnabled = !_closing && _updatesTask?.IsCompleted != false;
        // A retry needs a pending update, auto-update still enabled, no attempt in progress, and
        // the wait time passed. For example, a deferral at t sets the next attempt to t+15 s; the
        // timer ticks about 30 times before the retry, which pushes the time 15 s further.
        if (_closing || _pendingUpdate is null
            || !_session.Read().AutoUpdateEnabled
            || _updatesTask?.IsCompleted == false
            || DateTimeOffset.UtcNow < _nextUpdateAttempt
        ) return;
        _nextUpdateAttempt = DateTimeOffset.UtcNow.AddSeconds(15);
        // If the game is still running, nothing starts and the next look is 15 s later; otherwise
        // RunUpdateAsync resumes with the cached manifest.
        if (!AppUpdateClient.FortniteIsRunning()) BeginUpdateCheck();
    }

    private void CheckForUpdates(object sender, RoutedEventArgs e) => BeginUpdateCheck();

    /// <summary>
    /// Unchecking cancels a running attempt; a failed save puts the checkbox back to the stored
    /// value.
    /// </summary>
    private void OnAutoUpdateChanged(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _syncingSelectors || _closing) return;
        var enabled = AutoUpdateBox.IsChecked == true;
        if (!SaveSetting(() => _session.SetAutoUpdateEnabled(enabled)))
        {
            SyncSelectors();
            return;
        }
        if (!enabled)
        {
            _updatesStop?.Cancel();
            return;
        }
        BeginUpdateCheck();
    }

    private void BeginUpdateCheck()
    {
        // The guard ensures the source disposed below belongs to a completed attempt.
        if (_closing || _updatesTask?.IsCompleted == false) return;
        _updatesStop?.Dispose();
        // Linked to the shutdown source, so closing the window also cancels the update.
        _updatesStop = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        _updatesTask = RunUpdateAsync(_updatesStop.Token);
    }

    private async Task RunUpdateAsync(CancellationToken token)
    {
        // Yield makes the method return an incomplete task right away; the rest continues on the
        // UI context, where the message and cache fields are written.
        await Task.Yield();
        try
        {
            using var client = new AppUpdateClient();
            _updateMessage = new("更新を確認しています…", "Checking for updates…");
            // Asks the server only when no manifest is cached from an earlier attempt.
            _pendingUpdate ??= await client.CheckAsync(token);
            if (_pendingUpdate is null)
            {
                _updateMessage = new("最新版です。", "You are up to date.");
                return;
            }
            // Checked both before the download and before installing, so a game started in between
            // still defers the install.
            if (DeferWhilePlaying()) return;
            _updateMessage = new($"v{_pendingUpdate.Version}をダウンロードしています…", $"Downloading v{_pendingUpdate.Version}…");
            _preparedUpdate ??= await client.DownloadAsync(_pendingUpdate, _session.DataDirectory, token);
            // A cancellation that arrives as the download finishes still stops before the
            // installer launches.
            token.ThrowIfCancellationRequested();
            if (DeferWhilePlaying()) return;
            _updateMessage = new("更新を適用して再起動します…", "Applying the update and restarting…");
            // Passes whether the window is minimized and whether the desktop counter is shown,
            // then closes; OnClosing waits on this task, which completes once this method returns.
            await AppUpdateInstaller.LaunchAsync(_preparedUpdate, _session.DataDirectory, WindowState == WindowState.Minimized, _desktopCounter?.IsVisible == true, token);
            Close();
        }
        catch (OperationCanceledException)
        {
            // A cancel caused by closing the window leaves the message unchanged.
            if (!_closing) _updateMessage = new("更新を中止しました。", "Update cancelled.");
        }
        catch (Exception error) when (error is HttpRequestException or IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException
            or FormatException or System.ComponentModel.Win32Exception or ArgumentException)
        {
            // Failure drops both caches, so the next attempt starts again from CheckAsync.
            _updateMessage = new("更新できませんでした。後で再確認するか、配布ページから入れ替えてください。", "Could not update. Try again later or download the app from the website.");
            _pendingUpdate = null;
            _preparedUpdate = null;
        }
    }

    /// <summary>
    /// Returns true and schedules a retry 15 s later when the game is running; callers only reach
    /// it after _pendingUpdate was set.
    /// </summary>
    private bool DeferWhilePlaying()
    {
        if (!AppUpdateClient.FortniteIsRunning()) return false;
        _updateMessage = new($"v{_pendingUpdate!.Version}があります。Fortnite終了後に更新します。", $"v{_pendingUpdate.Version} is available. The update will wait until Fortnite closes.");
        _nextUpdateAttempt = DateTimeOffset.UtcNow.AddSeconds(15);
        return true;
    }
    /// <summary>
    /// Default message shown next to the version unless ReadUpdateResult or an update attempt
    /// replaces it.
    /// </summary>
    private LocalText _updateMessage = new("更新は配布ページでも確認できます。", "Updates are also available on the download page.");
    /// <summary>
    /// Parent of every background token; cancelled and disposed in OnClosing.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Drives Refresh every 500 ms; started in OnLoaded and stopped first when closing.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _refreshTimer = new(System.Windows.Threading.DispatcherPriority.Background)
    {
        Interval = TimeSpan.FromMilliseconds(500)
    };
    private string _language = "ja";
    /// <summary>
    /// Culture used for every N0 count in the window; ApplyLanguage replaces it.
    /// </summary>
    private System.Globalization.CultureInfo _numberCulture = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// ApplyLanguage runs after InitializeComponent because it writes to named elements, and one
    /// Refresh fills the texts before the timer starts.
    /// </summary>
    internal MainWindow(CounterSession session, ReplayMonitor monitor, ScreenMonitor screen, bool allowAutomaticUpdates = true)
    {
        _session = session;
        _monitor = monitor;
        _screen = screen;
        _overlay = new(session);
        _allowAutomaticUpdates = allowAutomaticUpdates;
        ReadUpdateResult();
        InitializeComponent();
        ApplyLanguage(session.Read().UiLanguage);
        _refreshTimer.Tick += (_, _) => Refresh();
        Refresh();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The ??= guards keep a repeated Loaded event from starting a second monitor or server.
        _watch ??= Task.Run(() => _monitor.RunAsync(_shutdown.Token));
        _web ??= Task.Run(() => _overlay.RunAsync(_shutdown.Token));
        // Capture starts here only when the stored mode is screen mode and no capture task exists
        // yet.
        if (_session.Read().ScreenMode && _capture is null) StartScreen();
        _refreshTimer.Start();
        if (_allowAutomaticUpdates && _session.Read().AutoUpdateEnabled) BeginUpdateCheck();
    }

    /// <summary>
    /// Two-pass close. If every task has already finished, the close goes ahead. Otherwise this
    /// pass cancels the close, disables the window and waits without rethrowing. It then unhooks
    /// itself and asks for the close again, and that second close is not intercepted.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        // A close requested while the wait is still running is refused.
        if (_closing)
        {
            e.Cancel = true;
            return;
        }
        _closing = true;
        _refreshTimer.Stop();
        _desktopCounter?.Close();
        _shutdown.Cancel();
        var pending = Task.WhenAll(_watch ?? Task.CompletedTask, _capture ?? Task.CompletedTask,
                                   _web ?? Task.CompletedTask, _history ?? Task.CompletedTask,
                                   _updatesTask ?? Task.CompletedTask);
        if (pending.IsCompleted)
        {
            _captureStop?.Dispose();
            _shutdown.Dispose();
            return;
        }
        e.Cancel = true;
        IsEnabled = false;
        // SuppressThrowing lets faulted or cancelled tasks end the wait quietly, and the captured
        // context brings the cleanup back to the UI thread.
        await pending.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing | ConfigureAwaitOptions.ContinueOnCapturedContext);
        Closing -= OnClosing;
        _captureStop?.Dispose();
        _shutdown.Dispose();
        // Posted rather than called directly, so the second close runs after this handler has
        // returned.
        Dispatcher.BeginInvoke(Close);
    }

    private void Refresh()
    {
        RefreshUpdateStatus();
        // One snapshot serves every value below, so they all come from the same state.
        var value = _session.Read();
        SetText(TotalCount, value.ChestTotal.ToString("N0", _numberCulture));
        // Trailing separators are trimmed and case is ignored, so "C:\x\" and "c:\x" both count as
        // the default folder.
        SetText(ReplayDirectory, string.Equals(Path.TrimEndingDirectorySeparator(value.Scope.Directory), _session.DefaultReplayDirectory, StringComparison.OrdinalIgnoreCase)
            ? T("Fortniteの既定の保存先", "Default Fortnite folder")
            : T("指定したフォルダー", "Custom folder"));
        AutoDecoderButton.Visibility = value.ReplayDecoderFile is null ? Visibility.Collapsed : Visibility.Visible;
        // A faulted monitor task replaces the monitor's own status with a restart prompt.
        var monitor = _watch?.IsFaulted == true
            ? new("監視が止まりました", "Replay monitoring stopped", "アプリを開き直してください。", "Restart Chest Counter.", true)
            : _monitor.Status;
        SetText(StatusTitle, monitor.Title(_language));
        SetText(StatusDetail, monitor.Detail(_language));
        StatusDetail.Visibility = monitor.NeedsAttention ? Visibility.Visible : Visibility.Collapsed;
        StatusDot.Fill = (System.Windows.Media.Brush)FindResource(monitor.NeedsAttention ? "Warning" : "Success");
        SetText(ModeHint, value.ScreenMode
            ? T("開封はその場で反映。破壊は試合後に加算します。", "Openings update live. Broken chests count after the match.")
            : T("画面を取り込まず、試合後に集計します。", "No screen capture. Counts after the match."));
        ScreenStatusRow.Visibility = value.ScreenMode ? Visibility.Visible : Visibility.Collapsed;
        if (value.ScreenMode) RefreshScreenStatus();
        var overlayUrl = _overlay.Url ?? "";
        if (ObsUrl.Text != overlayUrl) ObsUrl.Text = overlayUrl;
        // Order of precedence: the overlay's own error, then a faulted server task, then an empty
        // URL (still starting), and only then the paste instructions.
        SetText(ObsInstructions, _overlay.Error(_language) ?? (_web?.IsFaulted == true
            ? T("OBS用URLを起動できませんでした。アプリを開き直してください。", "Could not start the OBS URL. Restart Chest Counter.")
            : overlayUrl.Length == 0
                ? T("ローカル表示を準備しています。", "Starting the local overlay.")
                : T("OBSのブラウザソースに貼り付け · 320 × 88 px", "Paste into an OBS Browser Source · 320 × 88 px")));
        SetButtonText(CopyButton, DateTimeOffset.UtcNow < _copiedUntil ? T("コピー済み", "Copied") : T("コピー", "Copy"));
        CopyButton.IsEnabled = overlayUrl.Length > 0;
        var tikTokUrl = _overlay.TikTokUrl ?? "";
        if (TikTokUrl.Text != tikTokUrl) TikTokUrl.Text = tikTokUrl;
        SetButtonText(CopyTikTokButton, DateTimeOffset.UtcNow < _tikTokCopiedUntil ? T("コピー済み", "Copied") : T("コピー", "Copy"));
        CopyTikTokButton.IsEnabled = tikTokUrl.Length > 0;
        RefreshReplayHistory();
    }

    private void RefreshReplayHistory()
    {
        // Every action that changes the counts or the replay scope is disabled while a history
        // count runs.
        ResetButton.IsEnabled = RestoreButton.IsEnabled = FolderButton.IsEnabled = ReplayHistoryButton.IsEnabled = _history is null;
        IncludeTeammatesBox.IsEnabled = DecoderFileButton.IsEnabled = AutoDecoderButton.IsEnabled = _history is null;
        var message = "";
        if (_history is not null)
        {
            var (progress, total) = _historyProgress;
            message = total == 0
                ? T("過去のリプレイを確認中…", "Looking for past replays…")
                : T($"確認中 {progress:N0} / {total:N0} 件", $"Checking {progress:N0} of {total:N0} replays…");
        }
        else if (_historyFailed)
        {
            message = T("リプレイ保存先を確認して、もう一度お試しください。", "Check the replay folder and try again.");
        }
        else if (_historyResult is { } result)
        {
            // Opened and Destroyed are not tested; with every listed count at zero, nothing was
            // found at all.
            if (result.Matches == 0 && result.AlreadyCounted == 0 && result.CoveredByBackup == 0 && result.Excluded == 0 && result.Unavailable == 0 && result.MissingCodec == 0)
                message = T("対象になる過去のリプレイがありません。", "No past replays found.");
            else
            {
                // Example: Matches 3, Opened 10, Destroyed 4, AlreadyCounted 2 gives "Added 14
                // chests from 3 replays (10 opened, 4 destroyed). Already counted 2."
                message = result.Matches == 0
                    ? T("追加はありません。", "No chests added.")
                    : T($"{result.Matches:N0}試合から{result.Opened + result.Destroyed:N0}箱を追加（開封 {result.Opened:N0}・破壊 {result.Destroyed:N0}）。", $"Added {result.Opened + result.Destroyed:N0} chests from {result.Matches:N0} replays ({result.Opened:N0} opened, {result.Destroyed:N0} destroyed).");
                if (result.TeammateOpened > 0) message += T($" うち味方の開封 {result.TeammateOpened:N0}箱。", $" Includes {result.TeammateOpened:N0} opened by teammates.");
                if (result.AlreadyCounted > 0) message += T($" 集計済み {result.AlreadyCounted:N0}件。", $" Already counted {result.AlreadyCounted:N0}.");
                if (result.CoveredByBackup > 0) message += T($" 復元した期間のリプレイ {result.CoveredByBackup:N0}件をスキップ。", $" Skipped {result.CoveredByBackup:N0} replays covered by the restore.");
                if (result.Excluded > 0) message += T($" バトルロイヤル以外 {result.Excluded:N0}件を除外。", $" Skipped {result.Excluded:N0} non-Battle Royale replays.");
                if (result.Unavailable > 0) message += T($" 集計できなかったリプレイ {result.Unavailable:N0}件。", $" Could not count {result.Unavailable:N0}.");
                if (result.MissingCodec > 0) message += T($" 解凍エンジンを取得できなかったリプレイ {result.MissingCodec:N0}件。接続を確認し、30秒ほど待ってから再集計してください。", $" Could not get the decoder for {result.MissingCodec:N0} replays. Check your connection and try again after 30 seconds.");
            }
        }
        SetText(ReplayHistoryStatus, message);
        // An empty message hides the line instead of leaving a blank row.
        ReplayHistoryStatus.Visibility = message.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
    private void RefreshScreenStatus()
    {
        // Pause takes precedence over a faulted capture task, and a faulted task over the
        // monitor's own status.
        var displayed = _screenPaused
            ? new MonitorStatus("一時停止中", "Paused", "試合後の破壊集計は続きます。", "Broken chests still count after the match.", false)
            : _capture?.IsFaulted == true
                ? new MonitorStatus("監視を停止しました", "HUD capture stopped", "一時停止してから再開してください。", "Pause and resume capture to try again.", true)
                : _screen.Status;
        SetButtonText(ToggleScreenButton, _screenPaused ? T("再開", "Resume") : T("一時停止", "Pause"));
        AutomationProperties.SetName(ToggleScreenButton, _screenPaused
            ? T("画面監視を再開", "Resume HUD capture")
            : T("画面監視を一時停止", "Pause HUD capture"));
        SetText(ScreenStatusTitle, displayed.Title(_language));
        SetText(ScreenStatusDetail, displayed.Detail(_language));
        ScreenStatusDetail.Visibility = displayed.NeedsAttention || _screenPaused ? Visibility.Visible : Visibility.Collapsed;
        // Warning when attention is needed, Idle when paused, otherwise Success.
        ScreenStatusDot.Fill = (System.Windows.Media.Brush)FindResource(displayed.NeedsAttention ? "Warning" : _screenPaused ? "Idle" : "Success");
    }

    /// <summary>
    /// Picks one of the two texts by _language through LocalText.Pick.
    /// </summary>
    private string T(string japanese, string english) => LocalText.Pick(_language, japanese, english);
    private void ApplyLanguage(string language)
    {
        _language = language;
        // "en" maps to en-US, and every other code maps to ja-JP.
        _numberCulture = System.Globalization.CultureInfo.GetCultureInfo(language == "en" ? "en-US" : "ja-JP");
        // Sets the window's XmlLanguage to the same culture, so WPF formatting inside the window
        // follows it.
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(_numberCulture.Name);
        Title = T("DalviLia 宝箱カウンター", "ElsaLor");
        TotalLabel.Text = T("宝箱の累計", "Total chests");
        AutomationProperties.SetName(TotalCount, TotalLabel.Text);
        // The unit text is hidden in English.
        TotalUnit.Visibility = language == "en" ? Visibility.Collapsed : Visibility.Visible;
        ResetButton.Content = T("リセット", "Reset");
        RestoreButton.Content = T("CSVから復元", "Restore CSV");
        UpdateDesktopCounterButton();
        LanguageLabel.Text = T("言語", "Language");
        LanguageBox.ToolTip = T("表示言語を切り替えます。画面認識は日本語・英語の宝箱通知を読み取ります。", "Change the display language. HUD capture recognizes Japanese and English chest notifications.");
        ObsLabel.Text = T("OBS用URL", "OBS URL");
        TikTokLabel.Text = T("TikTok LIVE Studio用URL", "TikTok LIVE Studio URL");
        TikTokInstructions.Text = T("LIVE Studioの「リンク」に貼り付け · 320 × 88 px", "Paste into a LIVE Studio Link source · 320 × 88 px");
        AutomationProperties.SetName(CopyButton, T("OBS用URLをコピー", "Copy OBS URL"));
        AutomationProperties.SetName(CopyTikTokButton, T("TikTok LIVE Studio用URLをコピー", "Copy TikTok LIVE Studio URL"));
        ModeLabel.Text = T("集計方法", "Counting mode");
        ModeBox.ToolTip = T("集計方法は試合の合間に切り替えてください。", "Switch counting modes between matches.");
        ReplayModeItem.Content = T("軽量（試合後）", "Low impact (after match)");
        ScreenModeItem.Content = T("リアルタイム", "Real time");
        ScreenLabel.Text = T("画面認識", "HUD capture");
        ReplayLabel.Text = T("リプレイ", "Replay");
        IncludeTeammatesBox.Content = T("味方の開封を含める", "Include teammates’ openings");
        IncludeTeammatesHint.Text = T("デュオ・トリオ・スクワッドの未集計リプレイが対象。", "Added when a Duos, Trios, or Squads replay is first counted.");
        AutomationProperties.SetHelpText(IncludeTeammatesBox, IncludeTeammatesHint.Text);
        FolderLabel.Text = T("リプレイ保存先", "Replay folder");
        FolderButton.Content = T("変更", "Change");
        DecoderFileButton.Content = T("解凍用ファイルを指定", "Choose decoder file");
        AutoDecoderButton.Content = T("自動検出に戻す", "Use auto-detection");
        ReplayHistoryButton.Content = T("過去のリプレイを集計", "Count past replays");
        UpdatesLabel.Text = T("アプリの更新", "App updates");
        AutoUpdateBox.Content = T("起動時に自動更新", "Update automatically on startup");
        CheckUpdatesButton.Content = T("更新を確認", "Check for updates");
        // The selectors are re-applied after all texts are changed, while change events are
        // suppressed.
        SyncSelectors();
    }

    private void SyncSelectors()
    {
        _syncingSelectors = true;
        var value = _session.Read();
        LanguageBox.SelectedIndex = value.UiLanguage == "en" ? 1 : 0;
        // Passing through -1 re-selects the item even when the index is unchanged, so the closed
        // box takes its shown text again from the item's Content; OnModeChanged ignores the -1
        // state.
        ModeBox.SelectedIndex = -1;
        ModeBox.SelectedIndex = value.ScreenMode ? 1 : 0;
        IncludeTeammatesBox.IsChecked = value.IncludeTeammateOpenings;
        AutoUpdateBox.IsChecked = value.AutoUpdateEnabled;
        _syncingSelectors = false;
    }

    /// <summary>
    /// Assigns only on a change, so the 500 ms refresh leaves unchanged elements alone.
    /// </summary>
    private static void SetText(TextBlock element, string text)
    {
        if (element.Text != text) element.Text = text;
    }

    private static void SetButtonText(Button button, string text)
    {
        if (!Equals(button.Content, text)) button.Content = text;
    }

    private void ToggleDesktopCounter(object sender, RoutedEventArgs e)
    {
        if (_closing) return;
        // Closing the open counter fires its Closed handler, which clears the field and relabels
        // the button.
        if (_desktopCounter is not null)
        {
            _desktopCounter.Close();
            return;
        }

        var window = new DesktopCounterWindow(_session);
        window.Closed += (_, _) =>
        {
            _desktopCounter = null;
            UpdateDesktopCounterButton();
        };
        _desktopCounter = window;
        window.Show();
        UpdateDesktopCounterButton();
    }

    internal void RestoreDesktopCounter()
    {
        // Opens the desktop counter only if it is not already open; it never closes it.
        if (_desktopCounter is null) ToggleDesktopCounter(this, new());
    }

    private void UpdateDesktopCounterButton()
    {
        DesktopCounterButton.Content = _desktopCounter is null
            ? T("デスクトップに表示", "Show on desktop")
            : T("デスクトップ表示を閉じる", "Hide desktop counter");
    }

    /// <summary>
    /// The language is read once here and passed to the capture loop, so a language change needs a
    /// restart (OnLanguageChanged does this).
    /// </summary>
    private void StartScreen()
    {
        _captureStop = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        var cancellationToken = _captureStop.Token;
        var language = _session.Read().UiLanguage;
        _capture = Task.Run(() => _screen.RunAsync(language, cancellationToken));
    }

    /// <summary>
    /// Stops the current capture and, if asked and not closing, starts a new one. The three
    /// controls stay disabled throughout so no second change can interleave, and the finally block
    /// re-enables them unless the window is closing.
    /// </summary>
    private async Task ChangeCaptureAsync(bool start)
    {
        _changingCapture = true;
        (LanguageBox.IsEnabled, ModeBox.IsEnabled, ToggleScreenButton.IsEnabled) = (false, false, false);
        try
        {
            // The old source is disposed only after its task has been awaited below.
            using var previous = _captureStop;
            if (previous is not null)
            {
                // Cleared before cancelling, so _captureStop no longer signals active capture
                // while the old task winds down.
                _captureStop = null;
                previous.Cancel();
                // Faults from the old task are suppressed, so a crashed capture can still be
                // restarted.
                await _capture!.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing | ConfigureAwaitOptions.ContinueOnCapturedContext);
            }
            if (!_closing && start) StartScreen();
        }
        finally
        {
            _changingCapture = false;
            (LanguageBox.IsEnabled, ModeBox.IsEnabled, ToggleScreenButton.IsEnabled) = (!_closing, !_closing, !_closing);
            Refresh();
        }
    }

    private async void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || _syncingSelectors || _changingCapture || _closing
            || LanguageBox.SelectedItem is not ComboBoxItem { Tag: string language }) return;
        if (!SaveSetting(() => _session.SetLanguage(language)))
        {
            SyncSelectors();
            return;
        }
        ApplyLanguage(language);
        Refresh();
        // Capture is restarted only if it was running, so the new language reaches the capture
        // loop.
        if (_captureStop is not null) await ChangeCaptureAsync(start: true);
    }

    private async void OnModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Index -1 comes from SyncSelectors clearing the box and is skipped.
        if (!IsLoaded || _syncingSelectors || _changingCapture || _closing || ModeBox.SelectedIndex < 0) return;
        var screen = ModeBox.SelectedItem == ScreenModeItem;
        if (!SaveSetting(() => _session.SetScreenMode(screen)))
        {
            SyncSelectors();
            return;
        }
        // Changing modes clears a pause; replay mode stops capture, and screen mode starts it.
        _screenPaused = false;
        await ChangeCaptureAsync(screen);
    }

    private void OnIncludeTeammatesChanged(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _syncingSelectors || _closing) return;
        var include = IncludeTeammatesBox.IsChecked == true;
        // The last history result was computed under the old setting, so it is cleared.
        if (SaveSetting(() => _session.SetIncludeTeammateOpenings(include))) ClearReplayHistory();
        else SyncSelectors();
    }

    private async void ToggleScreen(object sender, RoutedEventArgs e)
    {
        // Pause and resume apply only in screen mode; a pause stops the capture task entirely, and
        // a resume starts a fresh one.
        if (_closing || _changingCapture || !_session.Read().ScreenMode) return;
        _screenPaused = !_screenPaused;
        await ChangeCaptureAsync(!_screenPaused);
    }

    private void ChooseReplayDirectory(object sender, RoutedEventArgs e)
    {
        var current = _session.Read().Scope.Directory;
        var picker = new Microsoft.Win32.OpenFolderDialog
        {
            Title = T("Fortniteのリプレイフォルダーを選択", "Choose the Fortnite replay folder")
        };
        // The stored folder is offered as the start only if it still exists.
        if (Directory.Exists(current)) picker.InitialDirectory = current;
        if (picker.ShowDialog(this) == true && SaveSetting(() => _session.SetReplayDirectory(picker.FolderName)))
            ClearReplayHistory();
    }

    private void ChooseDecoderFile(object sender, RoutedEventArgs e)
    {
        if (_history is not null || _closing) return;
        var title = T("Fortniteの解凍用ファイルを選択", "Choose the Fortnite decoder file");
        // The filter accepts only files with this exact name.
        const string name = FortniteReplayCodec.FileName;
        var picker = new Microsoft.Win32.OpenFileDialog
        {
            Title = title,
            Filter = $"{name}|{name}",
            FileName = name,
        };
        if (_session.Read().ReplayDecoderFile is { } current)
            picker.InitialDirectory = Path.GetDirectoryName(current) ?? "";
        if (picker.ShowDialog(this) != true) return;
        // The verified handle is disposed when the method returns; only its Name is stored.
        using var verified = FortniteReplayCodec.OpenVerified(picker.FileName);
        if (verified is null)
        {
            MessageBox.Show(
                this,
                T($"このファイルは使えません。Fortniteのインストール先にある FortniteGame\\Binaries\\Win64\\{name} を選んでください。",
                  $"This file could not be verified. Choose FortniteGame\\Binaries\\Win64\\{name} from your Fortnite installation."),
                title,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }
        if (SaveSetting(() => _session.SetReplayDecoderFile(verified.Name))) ClearReplayHistory();
    }

    private void ResetDecoderFile(object sender, RoutedEventArgs e)
    {
        // Clearing the stored decoder file goes back to auto-detection.
        if (_history is null && !_closing && SaveSetting(() => _session.SetReplayDecoderFile(null))) ClearReplayHistory();
    }

    private void NewSession(object sender, RoutedEventArgs e)
    {
        if (_history is not null || _closing) return;
        var dialog = new ResetDialog(_language) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        string? backupPath = null;
        // With a backup, the user must pick a .csv path or the reset is dropped; without one,
        // StartNew receives null.
        if (dialog.SaveBeforeReset)
        {
            var save = new Microsoft.Win32.SaveFileDialog
            {
                Title = T("リセット前の集計を保存", "Save counts before resetting"),
                Filter = "CSV (*.csv)|*.csv",
                DefaultExt = ".csv",
                FileName = FormattableString.Invariant($"chest-count-{DateTime.Now:yyyyMMdd-HHmmss}.csv")
            };
            if (save.ShowDialog(this) != true) return;
            if (!string.Equals(Path.GetExtension(save.FileName), ".csv", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, T("CSVファイル（.csv）を選んでください。", "Choose a CSV file (.csv)."),
                    dialog.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            backupPath = save.FileName;
        }
        try
        {
            // A failed reset leaves the history result as it was and shows an error.
            _session.StartNew(backupPath);
            ClearReplayHistory();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, T("リセットできませんでした。保存先とファイルの使用状況を確認してください。", "Could not reset the total. Check the destination and whether the file is in use."),
                dialog.Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RestoreCounts(object sender, RoutedEventArgs e)
    {
        if (_history is not null || _closing) return;
        var title = T("CSVから累計を復元", "Restore total from CSV");
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = title,
            Filter = "CSV (*.csv)|*.csv",
            DefaultExt = ".csv"
        };
        if (dialog.ShowDialog(this) != true) return;
        CountBackup value;
        // Read, permission and format errors all lead to the same message asking for a CSV saved
        // by this app.
        try { value = CountBackup.Read(dialog.FileName); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            MessageBox.Show(this, T("宝箱カウンターで保存したCSVファイルを選んでください。", "Choose a CSV file saved by Chest Counter."),
                title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var current = _session.Read().ChestTotal.ToString("N0", _numberCulture);
        var replacement = value.Total.ToString("N0", _numberCulture);
        var message = T($"現在の累計 {current}箱を、CSVの {replacement}箱に置き換えます。",
                        $"Replace the current total of {current} with the saved total of {replacement}.");
        // A CSV without replay keys gets an extra note that replays up to its save time will be
        // skipped.
        if (value.ReplayKeys is null)
            message += T("\n\nこのCSVでは保存時点までの試合をスキップし、重複加算を防ぎます。",
                         "\n\nWith this CSV, replays through the save time are skipped to prevent double counting.");
        // Cancel is the default button, so only an explicit OK replaces the total.
        if (MessageBox.Show(this, message, title, MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel)
            == MessageBoxResult.OK && SaveSetting(() => _session.Restore(value))) ClearReplayHistory();
    }

    /// <summary>
    /// Runs the monitor's history count on the thread pool and reports progress into the status
    /// line. Only shutdown can cancel it, and that cancel is swallowed only when the shutdown token
    /// really fired.
    /// </summary>
    private async void CountReplayHistory(object sender, RoutedEventArgs e)
    {
        if (_history is not null || _closing) return;
        _historyResult = null;
        _historyFailed = false;
        _historyProgress = default;
        // Created on the UI thread, so reports arrive there; reports that come after the count
        // ended or during closing are ignored.
        var progress = new Progress<(int Processed, int Total)>(value =>
        {
            if (_history is null || _closing) return;
            _historyProgress = value;
            RefreshReplayHistory();
        });
        var token = _shutdown.Token;
        _history = Task.Run(() => _monitor.CountHistoryAsync(progress, token));
        RefreshReplayHistory();
        try { _historyResult = await _history; }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Read and permission errors turn into the "check the folder" message; other
            // exceptions are not caught.
            _historyFailed = true;
        }
        finally
        {
            // Cleared before Refresh, so the buttons come back enabled and the result or failure
            // text shows.
            _history = null;
            if (!_closing) Refresh();
        }
    }

    /// <summary>
    /// Drops the previous history result or failure and redraws.
    /// </summary>
    private void ClearReplayHistory()
    {
        _historyResult = null;
        _historyFailed = false;
        Refresh();
    }

    private void CopyObsUrl(object sender, RoutedEventArgs e) => CopyOverlayUrl(tikTok: false);
    private void CopyTikTokUrl(object sender, RoutedEventArgs e) => CopyOverlayUrl(tikTok: true);

    private void CopyOverlayUrl(bool tikTok)
    {
        var url = tikTok ? _overlay.TikTokUrl : _overlay.Url;
        // Nothing happens while the overlay has no URL yet.
        if (url is null) return;
        try
        {
            // The clipboard can be busy in another process; that failure falls back to asking the
            // user to copy by hand.
            Clipboard.SetText(url);
            if (tikTok) _tikTokCopiedUntil = DateTimeOffset.UtcNow.AddSeconds(2);
            else _copiedUntil = DateTimeOffset.UtcNow.AddSeconds(2);
            Refresh();
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            MessageBox.Show(this, T("URLを選択して Ctrl+C でコピーしてください。", "Select the URL and press Ctrl+C."),
                tikTok ? TikTokLabel.Text : ObsLabel.Text,
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Runs a settings write and returns whether it succeeded; I/O and permission errors show a
    /// message and return false, while other exceptions propagate.
    /// </summary>
    private bool SaveSetting(Action change)
    {
        try
        {
            change();
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, T("設定を保存できませんでした。", "Could not save settings."), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }
}
