/*
 * Tests ReplayMonitor against replay files that ReplayFiles writes into a temporary Demos folder,
 * and ReplayHeader reading single files. Start wires one CounterSession, EngineFiles over the
 * session's data directory, a ReplayAnalyzer and the monitor together. The live test runs RunAsync
 * in the background and polls its status title, while the history test sorts older files through
 * CountHistoryAsync and checks its summary.
 */
using System.IO;

namespace DalviLia.ChestCounter.Tests;

public sealed class ReplayMonitorTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("chest-replays-").FullName;
    private readonly string _demos;

    public ReplayMonitorTests() => _demos = Directory.CreateDirectory(Path.Combine(_data, "Demos")).FullName;

    public void Dispose() => Directory.Delete(_data, true);

    private (CounterSession Session, ReplayMonitor Monitor) Start()
    {
        var session = new CounterSession(Path.Combine(_data, "data"), _demos);
        var engine = new EngineFiles(session.DataDirectory);
        return (session, new ReplayMonitor(session, new ReplayAnalyzer(engine)));
    }

    private static async Task<MonitorStatus> WaitForAsync(ReplayMonitor monitor, string title)
    {
        // Up to 600 polls at 100 ms, about a minute; the status is returned even if the title
        // never matched, so a timeout shows up in the caller's assertions.
        for (var i = 0; i < 600 && monitor.Status.Title("en") != title; i++) await Task.Delay(100);
        return monitor.Status;
    }

    [Fact]
    public async Task NewReplaysReachTheEngineAndEndWithTheStatusTheirContentCallsFor()
    {
        var (session, monitor) = Start();
        using var stop = new CancellationTokenSource();
        // Run the way MainWindow.OnLoaded runs it.
        var watch = Task.Run(() => monitor.RunAsync(stop.Token));

        // Branch 42.00 lies outside the supported versions, so the monitor reports it as
        // unsupported and names the detected version.
        ReplayFiles.Write(Path.Combine(_demos, "old.replay"), "++Fortnite+Release-42.00-CL-1", Guid.NewGuid(), compressed: false);
        var status = await WaitForAsync(monitor, "Unsupported replay");
        Assert.Equal("Supports Fortnite 43.00, 43.10 and 43.11. Detected: 42.00.", status.Detail("en"));

        // Its data chunk goes through the downloaded decoder package; it names no playlist.
        ReplayFiles.Write(Path.Combine(_demos, "new.replay"), "++Fortnite+Release-43.10-CL-1", Guid.NewGuid());
        // The frame names no playlist, so the mode cannot be verified and nothing is counted; the
        // published count stays "0".
        status = await WaitForAsync(monitor, "Could not verify the game mode");
        Assert.True(status.NeedsAttention, status.Title("en"));
        Assert.Equal(0, session.Read().ChestTotal);
        Assert.Equal("0", File.ReadAllText(session.ObsPath));

        stop.Cancel();
        // Cancelling ends RunAsync with an OperationCanceledException or one derived from it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => watch);
    }

    [Fact]
    public async Task HistoryCountSortsOlderReplaysIntoItsSummary()
    {
        var (session, monitor) = Start();
        var now = DateTime.UtcNow;
        var counted = Guid.NewGuid();
        // A restored backup that counted one replay and covers replays through the end of November.
        var coveredThrough = new DateTimeOffset(2026, 11, 30, 0, 0, 0, TimeSpan.Zero);
        // The backup holds 1 opened chest and the key of counted, built as the lowercase hex of
        // its GUID bytes, the same form ReplayHeader gives.
        session.Restore(new CountBackup(coveredThrough.AddDays(-29), coveredThrough, 1, 0,
            [Convert.ToHexStringLower(counted.ToByteArray())], coveredThrough, null));
        foreach (var (name, branch, guid, written) in new[]
        {
            ("covered.replay", "++Fortnite+Release-43.10-CL-1", Guid.NewGuid(), coveredThrough.UtcDateTime.AddDays(-1)),
            ("counted.replay", "++Fortnite+Release-43.10-CL-1", counted, now.AddMinutes(-10)),
            ("unsupported.replay", "++Fortnite+Release-42.00-CL-1", Guid.NewGuid(), now.AddMinutes(-10)),
        })
        {
            var path = Path.Combine(_demos, name);
            ReplayFiles.Write(path, branch, guid, compressed: false);
            // Last-write times put covered.replay a day before the covered-through time and the
            // other files ten minutes back.
            File.SetLastWriteTimeUtc(path, written);
        }
        File.WriteAllText(Path.Combine(_demos, "broken.replay"), "not a replay");
        File.SetLastWriteTimeUtc(Path.Combine(_demos, "broken.replay"), now.AddMinutes(-10));

        // The Progress has no handler, so progress reports go nowhere.
        var summary = await monitor.CountHistoryAsync(new Progress<(int, int)>(), CancellationToken.None);
        // covered.replay counts as CoveredByBackup, counted.replay as AlreadyCounted by its key,
        // and the 42.00 replay and the text file both as Unavailable, which makes 2.
        Assert.Equal(new ReplayHistorySummary(0, 0, 0, 0, AlreadyCounted: 1, CoveredByBackup: 1, 0, Unavailable: 2, 0), summary);
    }
}

public sealed class ReplayHeaderTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"chest-header-{Guid.NewGuid():N}.replay");

    public void Dispose() => File.Delete(_path);

    [Fact]
    public void CompleteReplayGivesItsKeyAndRecordedTime()
    {
        var guid = Guid.NewGuid();
        ReplayFiles.Write(_path, "++Fortnite+Release-43.10-CL-1", guid);
        // The key is the lowercase hex of the GUID's ToByteArray bytes, and the recorded time
        // comes from the ticks in the file header.
        Assert.Equal(new ReplayHeaderInfo(ReplayReadiness.Complete, Convert.ToHexStringLower(guid.ToByteArray()), ReplayFiles.RecordedAt),
            ReplayHeader.Read(_path));
    }

    [Fact]
    public void LiveOrCutShortReplayIsRecordingAndAnotherFileIsUnreadable()
    {
        ReplayFiles.Write(_path, "++Fortnite+Release-43.10-CL-1", Guid.NewGuid(), live: true);
        Assert.Equal(ReplayReadiness.Recording, ReplayHeader.Read(_path).Readiness);
        ReplayFiles.Write(_path, "++Fortnite+Release-43.10-CL-1", Guid.NewGuid());
        // Cut to 40 bytes, the file ends right after the header's fixed fields, before the
        // friendly name, and it reads as still recording rather than unreadable.
        File.WriteAllBytes(_path, File.ReadAllBytes(_path)[..40]);
        Assert.Equal(ReplayReadiness.Recording, ReplayHeader.Read(_path).Readiness);
        // Text without the replay magic reads as Unreadable.
        File.WriteAllText(_path, "not a replay at all");
        Assert.Equal(ReplayReadiness.Unreadable, ReplayHeader.Read(_path).Readiness);
    }
}
