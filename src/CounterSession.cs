/*
 * Keeps a chest counter's whole state in one JSON file under the data folder, loading and
 * upgrading it once at construction. Every change runs under `_gate` and goes through `Save`,
 * which writes the file atomically before it replaces the in-memory record. When the totals or UI
 * language change, `Save` also completes the task that `ReadOverlay` handed out, which wakes the
 * overlay watchers. `RecordReplay` adds each replay once per scope and skips replay openings that
 * screen counting already covered, judged from the `CountModes` timeline. `StartNew` can write a
 * CSV backup before it resets the counts, and `Restore` loads one back.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace DalviLia.ChestCounter;

/// A locked local counter whose file writes are atomic and self-contained.
internal sealed class CounterSession
{
    private readonly string _statePath;
    private readonly object _gate = new();
    private CounterState _state;
    private long? _publishedTotal;
    /// <summary>
    /// Completed and replaced by `Save` on each visible change, so each task handed out fires at
    /// most once.
    /// </summary>
    private TaskCompletionSource _overlayChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public CounterSession(string dataDirectory, string replayDirectory)
    {
        DefaultReplayDirectory = replayDirectory;
        Directory.CreateDirectory(dataDirectory);
        _statePath = Path.Combine(dataDirectory, "hybrid-state.json");
        ObsPath = Path.Combine(dataDirectory, "chest-count.txt");
        var legacy = Path.Combine(dataDirectory, "state.json");
        // The newer file wins. The legacy `state.json` is read only when the newer file is absent.
        var source = File.Exists(_statePath) ? _statePath : legacy;
        if (File.Exists(source))
        {
            _state = JsonSerializer.Deserialize<CounterState>(File.ReadAllText(source))
                ?? throw new InvalidDataException("集計データが空です。");
            // Missing scope, default start time, blank directory, null key list or negative totals
            // all reject the file rather than guessing.
            if (_state.Scope is null ||
                _state.Scope.StartedUtc == default ||
                string.IsNullOrWhiteSpace(_state.Scope.Directory) ||
                _state.CountedReplays is null ||
                _state.Total < 0 ||
                _state.DestroyedTotal < 0)
            {
                throw new InvalidDataException("集計データの形式を読み取れません。");
            }
            var repaired = _state;
            // Old data without a mode timeline gets screen mode on from the beginning of time
            // until now. Replays that finished before this upgrade therefore count as
            // screen-covered, and their openings are not added again.
            if (repaired.CountModes is null || repaired.CountModes.Length == 0)
            {
                repaired = repaired with
                {
                    CountModes = [new(DateTimeOffset.MinValue, true), new(DateTimeOffset.UtcNow, false)]
                };
            }
            if (repaired.Language is not ("ja" or "en"))
            {
                repaired = repaired with { Language = LocalText.DefaultLanguage };
            }
            // Keys from before session scoping are kept only if the chest total is nonzero;
            // otherwise they are cleared.
            if (!repaired.SessionScopedReplayKeys)
            {
                repaired = repaired with
                {
                    SessionScopedReplayKeys = true,
                    CountedReplays = repaired.ChestTotal == 0 ? [] : repaired.CountedReplays
                };
            }
            // Record equality decides whether anything was repaired. A load from the legacy path
            // is always written to the new file.
            if (repaired != _state || source != _statePath)
            {
                Save(repaired);
            }
        }
        else
        {
            // `_state` is assigned before `Save` because `Save` compares against the current
            // state. Here nothing differs, so no overlay signal fires.
            _state = new(new(replayDirectory, DateTimeOffset.UtcNow), 0, []) { CountModes = [new(DateTimeOffset.MinValue, false)], Language = LocalText.DefaultLanguage, SessionScopedReplayKeys = true };
            Save(_state);
        }
    }

    public string ObsPath { get; }
    public string DataDirectory => Path.GetDirectoryName(_statePath)!;
    public string DefaultReplayDirectory { get; }
    /// <summary>
    /// Changes always replace the record through `with` and `Save` and never mutate it, so callers
    /// get a consistent snapshot.
    /// </summary>
    public CounterState Read()
    {
        lock (_gate)
        {
            return _state;
        }
    }

    /// Pairs each watcher snapshot with the single signal that can change it.
    public (OverlayCounts Snapshot, Task Changed) ReadOverlay()
    {
        lock (_gate)
        {
            // Both values are taken under one lock, so any change made after this snapshot
            // completes the returned task.
            return (new OverlayCounts(_state.ChestTotal, _state.UiLanguage), _overlayChanged.Task);
        }
    }

    public void SetLanguage(string language)
    {
        // Unsupported languages are ignored silently.
        if (language is not ("ja" or "en")) return;
        lock (_gate)
        {
            if (_state.UiLanguage != language) Save(_state with { Language = language });
        }
    }

    public void SetAutoUpdateEnabled(bool enabled)
    {
        lock (_gate)
        {
            if (_state.AutoUpdateEnabled != enabled) Save(_state with { AutoUpdateEnabled = enabled });
        }
    }

    public void SetScreenMode(bool screen)
    {
        lock (_gate)
        {
            if (_state.ScreenMode == screen) return;
            var modes = _state.CountModes;
            var now = DateTimeOffset.UtcNow;
            // Keep mode changes in order even if the clock is behind the last change.
            var at = now < modes[^1].FromUtc ? modes[^1].FromUtc : now;
            // Appending keeps `CountModes` ordered by `FromUtc`, and `UsedScreenDuring` stops
            // scanning based on that order.
            Save(_state with { CountModes = [.. modes, new(at, screen)] });
        }
    }

    public void SetIncludeTeammateOpenings(bool include)
    {
        lock (_gate)
        {
            if (_state.IncludeTeammateOpenings != include) Save(_state with { IncludeTeammateOpenings = include });
        }
    }

    public void SetReplayDirectory(string directory)
    {
        lock (_gate)
        {
            // Only the directory changes, so the start time, counts and keys survive. Because the
            // scope value changes, a `RecordReplay` call that still holds the old scope is
            // rejected.
            Save(_state with { Scope = _state.Scope with { Directory = Path.GetFullPath(directory) } });
        }
    }

    public void SetReplayDecoderFile(string filePath)
    {
        lock (_gate)
        {
            if (_state.ReplayDecoderFile != filePath)
            {
                Save(_state with { ReplayDecoderFile = filePath });
            }
        }
    }

    public void SetOverlayPort(int port)
    {
        lock (_gate)
        {
            if (_state.OverlayPort != port) Save(_state with { OverlayPort = port });
        }
    }

    public void StartNew(string? summaryPath = null)
    {
        lock (_gate)
        {
            var started = DateTimeOffset.UtcNow;
            // The backup is written before the reset. If that write throws, `Save` is never
            // reached and the counts stay as they were.
            if (summaryPath is not null)
            {
                var outgoing = _state.Scope;
                // Only keys that `CountBackup.IsReplayKey` accepts go into the backup, compared
                // case-insensitively.
                var referenceKeys = _state.CountedReplays
                    .Where(CountBackup.IsReplayKey)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                var backup = new CountBackup(
                    outgoing.StartedUtc, started, _state.Total, _state.DestroyedTotal,
                    referenceKeys, outgoing.ReplaysCoveredThrough,
                    SavedHudOpeningsThrough(started));
                WriteAtomically(summaryPath, backup.ToCsv());
            }
            // Settings and directory are kept; only the scope start and the counted data are
            // reset.
            Save(_state with
            {
                Scope = new(_state.Scope.Directory, started),
                Total = 0, DestroyedTotal = 0, CountedReplays = [], LastMatchDestroyed = null
            });
        }
    }

    public void Restore(CountBackup backup)
    {
        lock (_gate)
        {
            // The scope takes the backup's start time and records when it was restored.
            // `RecordReplay` uses that time to bound its screen-use check.
            var state = _state with
            {
                Scope = new ReplayScope(_state.Scope.Directory, backup.StartedAt)
                {
                    RestoredUtc = DateTimeOffset.UtcNow,
                    ReplaysCoveredThrough = backup.ReplaysCoveredThrough,
                    HudOpeningsThrough = backup.HudOpeningsThrough
                },
                Total = backup.Opened,
                DestroyedTotal = backup.Destroyed,
                CountedReplays = backup.ReplayKeys is null ? [] : [.. backup.ReplayKeys],
                LastMatchDestroyed = null
            };
            Save(state);
        }
    }

    public void RecordOpenings(int delta)
    {
        lock (_gate)
        {
            // Screen-detected openings count only while screen mode is on; otherwise the delta is
            // dropped.
            if (_state.ScreenMode) Save(_state with { Total = _state.Total + delta });
        }
    }

    public ReplayAddition? RecordReplay(ReplayScope scope, string replayKey, int opened, int destroyed,
        int teammateOpened, DateTimeOffset started, DateTimeOffset finished, DateTime? recordedAt, int durationMs)
    {
        lock (_gate)
        {
            // Returns null for a stale scope or a replay already counted, so each replay is added
            // at most once per scope.
            if (_state.Scope != scope || _state.CountedReplays.Contains(replayKey)) return null;
            var replayKeys = new HashSet<string>(_state.CountedReplays, StringComparer.Ordinal) { replayKey };

            // A replay that ended before watching began is earlier history: the screen
            // counter cannot have seen it, and it does not replace the last match.
            var hadNotBegun = finished < scope.WatchFromUtc;
            // If a restore happened after the replay started, only screen use after the restore is
            // checked. Example: replay 10:00–10:20, restore at 10:10, screen on 10:00–10:05 gives
            // `UsedScreenDuring(10:10, 10:20)` false, so the replay's openings are added unless
            // the saved-HUD check matches.
            var historyCutoff = scope.RestoredUtc is { } restored && started < restored ? restored : started;
            // Openings already counted from the screen, live or in a restored backup,
            // are not added again from the replay.
            var usedScreenDuringReplay = !hadNotBegun && UsedScreenDuring(historyCutoff, finished) || MayIncludeSavedHud(scope, started, finished, recordedAt, durationMs);
            var addedTeammates = _state.IncludeTeammateOpenings ? teammateOpened : 0;
            var addition = new ReplayAddition(
                (usedScreenDuringReplay ? 0 : opened) + addedTeammates, destroyed, addedTeammates);
            Save(_state with
            {
                CountedReplays = replayKeys,
                Total = _state.Total + addition.Opened,
                DestroyedTotal = _state.DestroyedTotal + addition.Destroyed,
                LastMatchDestroyed = hadNotBegun ? _state.LastMatchDestroyed : destroyed
            });
            return addition;
        }
    }

    /// Whether the saved HUD openings of a restored backup may already cover
    /// this replay: it overlaps the saved HUD period, or it was recorded no
    /// earlier than its own duration before the session started.
    private static bool MayIncludeSavedHud(
        ReplayScope scope, DateTimeOffset started, DateTimeOffset finished,
        DateTime? recordedAt, int durationMs)
    {
        // Without saved HUD coverage, a backup cannot already include this replay.
        if (scope.HudOpeningsThrough is not { } hudThrough) return false;
        if (started <= hudThrough && finished >= scope.StartedUtc) return true;

        // Otherwise fall back to the recording time, allowing for the replay's duration.
        return recordedAt is { } recorded && recorded <= hudThrough.DateTime &&
            scope.StartedUtc.ToOffset(hudThrough.Offset).DateTime - recorded <=
            TimeSpan.FromMilliseconds(durationMs);
    }

    /// The point through which a backup's screen-counted openings are known:
    /// the backup time when screen counting was used in this session, otherwise
    /// the coverage of a previously restored backup.
    private DateTimeOffset? SavedHudOpeningsThrough(DateTimeOffset savedAt)
    {
        var scope = _state.Scope;
        // With nothing counted, there are no saved openings to cover.
        if (_state.Total == 0) return null;
        return UsedScreenDuring(scope.WatchFromUtc, savedAt) ? savedAt : scope.HudOpeningsThrough;
    }

    private bool UsedScreenDuring(DateTimeOffset started, DateTimeOffset finished)
    {
        var modes = _state.CountModes;
        // Each mode holds from its `FromUtc` to the next entry's `FromUtc`, and the last one is
        // open-ended. The method answers whether any screen interval overlaps (started, finished).
        for (var i = 0; i < modes.Length; i++)
        {
            var mode = modes[i];
            if (mode.FromUtc >= finished) break;
            var until = i + 1 < modes.Length ? modes[i + 1].FromUtc : DateTimeOffset.MaxValue;
            // `until > mode.FromUtc` skips zero-length intervals, such as two entries at the same
            // time from the clamp in `SetScreenMode`.
            if (mode.Screen && until > started && until > mode.FromUtc) return true;
        }
        return false;
    }

    public void PublishObsCount()
    {
        lock (_gate)
        {
            var total = _state.ChestTotal;
            // `_publishedTotal` starts null, so the first call always writes. The file is also
            // rewritten if it was deleted.
            if (_publishedTotal == total && File.Exists(ObsPath)) return;
            WriteAtomically(ObsPath, total.ToString(System.Globalization.CultureInfo.InvariantCulture));
            _publishedTotal = total;
        }
    }

    private void Save(CounterState next)
    {
        // If the write throws, `_state` keeps the old value and no signal fires.
        WriteAtomically(_statePath, JsonSerializer.Serialize(next));
        var changed = next.Total != _state.Total ||
            next.DestroyedTotal != _state.DestroyedTotal ||
            next.UiLanguage != _state.UiLanguage;
        _state = next;
        if (!changed) return;
        // A fresh source is installed before the old one completes, so a woken watcher's next
        // `ReadOverlay` gets an unfired task. Asynchronous continuations keep watcher code from
        // running inside this lock.
        var signal = _overlayChanged;
        _overlayChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);
        signal.SetResult();
    }

    private static void WriteAtomically(string path, string text)
    {
        // The unique name next to the target means `CreateNew` cannot collide, and the move stays
        // on the same volume.
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        var created = false;
        try
        {
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                created = true;
                file.Write(Encoding.UTF8.GetBytes(text));
            }
            // Overwriting the target in one move means readers see either the old file or the new
            // one, never a partial write.
            File.Move(temp, path, true);
        }
        catch
        {
            // Only a temp file this call created is removed. Delete errors are swallowed so that
            // the original exception is the one rethrown.
            if (created) { try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            throw;
        }
    }
}
