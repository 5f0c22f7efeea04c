/*
 * Watches the replay folder on a two-second loop and adds each fully saved, confirmed match to the
 * session's running total. It never subtracts from that total. Per-file state in _observed, keyed
 * by full path, holds a size and write-time stamp, the next retry time and a status. Any change to
 * the stamp restarts the wait before the file is read. Live scans and CountHistoryAsync both go
 * through ReadReplayAsync, where a one-slot semaphore lets only one analysis run at a time. Each
 * pass's combined status is exposed through Status.
 */
using System.IO;

namespace DalviLia.ChestCounter;

/// <summary>
/// 確認できるリプレイの増加だけを正本の累計へ反映する。
/// 失敗で累計を減らすことはない。OS通知やフォルダー監視は使わず、プロセスを持続できる2秒間隔の再スキャンだけを使う。
/// </summary>
internal sealed class ReplayMonitor
{
    /// <summary>
    /// Record equality compares both fields, so a file counts as unchanged only when its length and
    /// its UTC write time both match.
    /// </summary>
    private sealed record ReplayStamp(long Length, DateTime LastWriteUtc);

    /// <summary>
    /// A NextAttempt of DateTimeOffset.MaxValue means the file is never retried until its stamp
    /// changes or the cache is cleared. A null Status means the file needs no further mention.
    /// </summary>
    private sealed record SeenReplay(
        ReplayStamp Stamp,
        DateTimeOffset NextAttempt,
        MonitorStatus Status);

    /// <summary>
    /// Addition is set only on the success path. Even there it can be null when the session's
    /// RecordReplay returns null.
    /// </summary>
    private sealed record ReplayCheck(
        SeenReplay Observation,
        ReplayAddition? Addition = null,
        bool CoveredByBackup = false);

    /// <summary>
    /// These shared instances are the ones CountHistoryAsync compares against to sort outcomes into
    /// its tallies.
    /// </summary>
    private static readonly MonitorStatus Watching = new("監視中", "Watching");
    private static readonly MonitorStatus Saving = new("保存待ち", "Waiting for save");
    private static readonly MonitorStatus Reading = new("解析中", "Analyzing match");
    private static readonly MonitorStatus ExcludedMode = new("バトルロイヤル以外をスキップ", "Skipped a non-Battle Royale replay");
    private static readonly MonitorStatus Unreadable = new(
        "リプレイを読み取れません",
        "Could not read replay",
        "ファイルを再確認します。",
        "The file will be checked again.",
        true);
    private static readonly MonitorStatus MissingCodec = new(
        "リプレイの解凍エンジンを取得できません",
        "Could not get the replay decoder",
        "インターネット接続を確認してください。手元のDLLは「解凍用ファイルを指定」から選べます。",
        "Check your internet connection or choose the decoder file from your Fortnite installation.",
        true);

    private readonly CounterSession _session;
    private readonly ReplayAnalyzer _analyzer;
    /// <summary>
    /// Paths are compared case-insensitively, so two spellings of the same path share one entry.
    /// </summary>
    private readonly Dictionary<string, SeenReplay> _observed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serializes analysis across the live loop and history counting. The session re-read and the
    /// stamp re-checks therefore happen against a settled state.
    /// </summary>
    private readonly SemaphoreSlim _analysis = new(1, 1);
    /// <summary>
    /// These hold the scope and decoder file seen at the last scan. A change in either clears
    /// _observed, so every file is judged again.
    /// </summary>
    private ReplayScope _scope;
    private string? _decoderFile;
    /// <summary>
    /// Volatile so Status reads on other threads see the latest value. ReadReplayAsync also writes
    /// it mid-scan.
    /// </summary>
    private volatile MonitorStatus _status = new("準備中", "Starting");

    public ReplayMonitor(CounterSession session, ReplayAnalyzer analyzer)
    {
        _session = session;
        _analyzer = analyzer;
    }

    public MonitorStatus Status => _status;

    /// <summary>
    /// Takes only files written strictly before WatchFromUtc, the complement of ScanAsync's window,
    /// oldest first. Progress is reported as (0, total) first and then after each file. A scope
    /// change stops the loop and returns the partial tallies, while cancellation throws.
    /// </summary>
    public async Task<ReplayHistorySummary> CountHistoryAsync(
        IProgress<(int Done, int Total)> progress,
        CancellationToken cancellationToken)
    {
        var historyScope = _session.Read().Scope;
        var directory = new DirectoryInfo(historyScope.Directory);
        var files = directory.EnumerateFiles("*.replay")
            .Where(file => file.LastWriteTimeUtc < historyScope.WatchFromUtc.UtcDateTime)
            .OrderBy(file => file.LastWriteTimeUtc)
            .ToArray();
        var matches = 0;
        long opened = 0;
        long destroyed = 0;
        long teammateOpened = 0;
        var alreadyCounted = 0;
        var covered = 0;
        var excluded = 0;
        var unavailable = 0;
        var missingCodec = 0;
        progress.Report((0, files.Length));
        for (var index = 0; index < files.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_session.Read().Scope != historyScope)
            {
                break;
            }
            var file = files[index];
            try
            {
                var result = await ReadReplayAsync(
                    historyScope,
                    file,
                    ReadStamp(file),
                    cancellationToken);
                // The order of checks matters. A null status without an addition means the session
                // already held the key, the scope changed, or RecordReplay returned null. Saving,
                // Unreadable, unsupported and other attention statuses all fall through to
                // unavailable.
                if (result.Addition is { } addition)
                {
                    matches++;
                    opened += addition.Opened;
                    destroyed += addition.Destroyed;
                    teammateOpened += addition.TeammateOpened;
                }
                else if (result.CoveredByBackup)
                {
                    covered++;
                }
                else if (result.Observation.Status is null)
                {
                    alreadyCounted++;
                }
                else if (result.Observation.Status == ExcludedMode)
                {
                    excluded++;
                }
                else if (result.Observation.Status == MissingCodec)
                {
                    missingCodec++;
                }
                else
                {
                    unavailable++;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                unavailable++;
            }
            progress.Report((index + 1, files.Length));
        }
        return new ReplayHistorySummary(
            matches,
            opened,
            destroyed,
            teammateOpened,
            alreadyCounted,
            covered,
            excluded,
            unavailable,
            missingCodec);
    }

    /// <summary>
    /// Cancellation during the delay throws from Task.Delay, so the loop ends by exception as well
    /// as by its condition.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            MonitorStatus status;
            try
            {
                status = await ScanAsync(cancellationToken);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                status = new(
                    "ファイルにアクセスできません",
                    "Could not access files",
                    "フォルダーやファイルを再確認します。",
                    "The folder and files will be checked again.",
                    true);
            }
            // The text output is attempted on every pass, even after a failed scan. A failure here
            // replaces the scan's status.
            try
            {
                _session.PublishObsCount();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                status = new(
                    "テキスト出力の書き出し待ち",
                    "Waiting to save text output",
                    "書き出しを再試行します。",
                    "The text file will be written again.",
                    true);
            }
            _status = status;
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        }
    }

    private async Task<MonitorStatus> ScanAsync(CancellationToken cancellationToken)
    {
        var state = _session.Read();
        var scope = state.Scope;
        // A changed folder, watch start or decoder can alter every outcome, including permanent
        // ones, so the whole cache is dropped.
        if (_scope != scope || _decoderFile != state.ReplayDecoderFile)
        {
            _scope = scope;
            _decoderFile = state.ReplayDecoderFile;
            _observed.Clear();
        }
        if (!Directory.Exists(scope.Directory))
        {
            return new(
                "リプレイフォルダー待ち",
                "Replay folder not found",
                "Fortniteでリプレイ記録をオンにするか、保存先を選択してください。",
                "Enable replay recording in Fortnite or choose the replay folder.",
                true);
        }

        MonitorStatus? pending = null;
        var now = DateTimeOffset.UtcNow;
        var directory = new DirectoryInfo(scope.Directory);
        var files = directory.EnumerateFiles("*.replay")
            .Where(file => file.LastWriteTimeUtc >= scope.WatchFromUtc.UtcDateTime)
            .OrderBy(file => file.LastWriteTimeUtc);
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A file can be deleted between listing and reading; the listing's cached state is
            // refreshed to see it.
            file.Refresh();
            if (!file.Exists)
            {
                continue;
            }
            var stamp = ReadStamp(file);
            // A new or changed file waits about one pass before it is read. For example, a file
            // first seen at t=0 gets NextAttempt t=2 and is read on the next pass if its stamp is
            // unchanged.
            if (!_observed.TryGetValue(file.FullName, out var observed) || observed.Stamp != stamp)
            {
                observed = new SeenReplay(stamp, now.AddSeconds(2), Saving);
                _observed[file.FullName] = observed;
            }
            // A file that is still waiting contributes its cached status to the pass.
            if (observed.NextAttempt > now)
            {
                pending = PreferAttention(pending, observed.Status);
                continue;
            }
            var result = await ReadReplayAsync(scope, file, stamp, cancellationToken);
            _observed[file.FullName] = result.Observation;
            pending = PreferAttention(pending, result.Observation.Status);
        }
        // Watching is returned only when no file reported a status.
        return pending ?? Watching;
    }

    private async Task<ReplayCheck> ReadReplayAsync(
        ReplayScope scope,
        FileInfo file,
        ReplayStamp stamp,
        CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        var header = ReplayHeader.Read(file.FullName);
        // The cheap header read comes before the semaphore. A file still recording is retried in 6
        // s, and other incomplete headers in 20 s as Unreadable.
        if (header.Readiness != ReplayReadiness.Complete)
        {
            return new(header.Readiness == ReplayReadiness.Recording
                ? new(stamp, now.AddSeconds(6), Saving)
                : new(stamp, now.AddSeconds(20), Unreadable));
        }

        await _analysis.WaitAsync(cancellationToken);
        try
        {
            var state = _session.Read();
            // The state is re-read under the lock because the other caller may have recorded this
            // replay key or changed the scope while this one waited.
            if (state.Scope != scope ||
                (header.ReplayKey is not null && state.CountedReplays.Contains(header.ReplayKey)))
            {
                return new(new SeenReplay(stamp, DateTimeOffset.MaxValue, null));
            }
            file.Refresh();
            // A changed or deleted file goes back to Saving rather than being analyzed mid-write.
            if (!file.Exists || stamp != ReadStamp(file))
            {
                return new(new SeenReplay(stamp, now.AddSeconds(2), Saving));
            }
            // The file is skipped as covered if it was written at or before the cutoff, has no
            // recorded time, or was recorded at or before the cutoff's DateTime. For example, with
            // a cutoff of 12:00, a file written at 12:05 but recorded at 11:50 is covered.
            if (scope.ReplaysCoveredThrough is { } covered &&
                (stamp.LastWriteUtc <= covered.UtcDateTime ||
                 header.RecordedAt is not { } coveredRecordedAt ||
                 coveredRecordedAt <= covered.DateTime))
            {
                return new(new SeenReplay(stamp, DateTimeOffset.MaxValue, null), CoveredByBackup: true);
            }
            // Only live-window files change Status, so a history count leaves the displayed status
            // alone.
            if (stamp.LastWriteUtc >= scope.WatchFromUtc.UtcDateTime)
            {
                _status = Reading;
            }

            var result = await _analyzer.AnalyzeAsync(
                file.FullName,
                state.ReplayDecoderFile,
                cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // A file rewritten during analysis has its result dropped and is retried as Saving.
            file.Refresh();
            if (!file.Exists || stamp != ReadStamp(file))
            {
                return new(new SeenReplay(stamp, now.AddSeconds(2), Saving));
            }
            var checkedAt = DateTimeOffset.UtcNow;
            // Every count must be non-negative and the duration positive, because Record derives
            // the start time from the duration.
            if (result.Status == "complete" &&
                result.ReplayKey is { Length: > 0 } replayKey &&
                result.Destroyed is >= 0 &&
                result.Opened is >= 0 &&
                result.TeammateOpened >= 0 &&
                result.DurationMs is > 0)
            {
                return new(
                    new(stamp, DateTimeOffset.MaxValue, null),
                    Record(scope, stamp, file.CreationTimeUtc, header.RecordedAt, replayKey, result));
            }
            // Permanent outcomes never retry until the stamp changes. An unrecognized status
            // string is treated as Unreadable and retried in 20 s.
            var status = result.Status switch
            {
                "recording" => new SeenReplay(stamp, checkedAt.AddSeconds(6), Saving),
                "codecUnavailable" => new SeenReplay(stamp, checkedAt.AddSeconds(30), MissingCodec),
                "excludedMode" => new SeenReplay(stamp, DateTimeOffset.MaxValue, ExcludedMode),
                "modeUnknown" => new SeenReplay(
                    stamp,
                    DateTimeOffset.MaxValue,
                    new(
                        "モードを確認できません",
                        "Could not verify the game mode",
                        "バトルロイヤルと確認できたリプレイを集計します。",
                        "Counts replays confirmed to be from Battle Royale.",
                        true)),
                "ownerUnknown" => new SeenReplay(
                    stamp,
                    DateTimeOffset.MaxValue,
                    new(
                        "本人を特定できません",
                        "Player could not be identified",
                        "このPCで記録したリプレイを指定してください。",
                        "Use replays recorded on this PC.",
                        true)),
                "unsupported" => new SeenReplay(
                    stamp,
                    DateTimeOffset.MaxValue,
                    new(
                        "対応外のリプレイ",
                        "Unsupported replay",
                        "Fortnite 43.00・43.10・43.11に対応しています。検出: " +
                            (result.Release ?? "不明"),
                        "Supports Fortnite 43.00, 43.10 and 43.11. Detected: " +
                            (result.Release ?? "unknown") + ".",
                        true)),
                _ => new SeenReplay(stamp, checkedAt.AddSeconds(20), Unreadable)
            };
            return new(status);
        }
        catch (InvalidDataException)
        {
            return new(new SeenReplay(stamp, DateTimeOffset.UtcNow.AddSeconds(20), Unreadable));
        }
        finally
        {
            _analysis.Release();
        }
    }

    /// <summary>
    /// The start time is the write time minus the duration, pulled back to the creation time if
    /// that is earlier. For example, a file written at 20:30:00 with 1,500,000 ms gives 20:05:00,
    /// and a creation time of 20:03 makes the start 20:03.
    /// </summary>
    private ReplayAddition? Record(
        ReplayScope scope,
        ReplayStamp stamp,
        DateTime createdUtc,
        DateTime? recordedAt,
        string key,
        ReplayResult result)
    {
        // LastWriteUtc has Kind Utc, so the resulting offset is zero.
        var ended = new DateTimeOffset(stamp.LastWriteUtc);
        var started = ended.AddMilliseconds(-result.DurationMs!.Value);
        if (createdUtc < started.UtcDateTime)
        {
            started = new DateTimeOffset(createdUtc);
        }
        return _session.RecordReplay(
            scope,
            key,
            result.Opened!.Value,
            result.Destroyed!.Value,
            result.TeammateOpened,
            started,
            ended,
            recordedAt,
            result.DurationMs.Value);
    }

    private static ReplayStamp ReadStamp(FileInfo file) =>
        new(file.Length, file.LastWriteTimeUtc);

    /// <summary>
    /// The next status replaces the current one unless next is null, or current needs attention and
    /// next does not. Among two attention statuses, the later file's wins.
    /// </summary>
    private static MonitorStatus? PreferAttention(MonitorStatus? current, MonitorStatus? next) =>
        next is null || (current is not null && !next.NeedsAttention && current.NeedsAttention)
            ? current
            : next;
}
