/*
 * Tests CounterSession, which keeps the chest totals in a state file under its data directory and
 * adds replays and screen openings to them. Record wraps RecordReplay with the session's current
 * scope and a replay that ran from 20 minutes before finished until finished. Open builds a new
 * session over the same directory each time, so a second Open reads what the first one saved.
 */
using System.IO;
using System.Text.Json;

namespace DalviLia.ChestCounter.Tests;

public sealed class CounterSessionTests : IDisposable
{
    private const string Key = "0123456789abcdef0123456789abcdef";
    private readonly string _data = Directory.CreateTempSubdirectory("chest-session-").FullName;

    public void Dispose() => Directory.Delete(_data, true);

    private CounterSession Open() => new(_data, Path.Combine(_data, "Demos"));

    private static ReplayAddition? Record(CounterSession session, string key, DateTimeOffset finished, int opened = 5,
        int destroyed = 2, int teammates = 3) =>
        session.RecordReplay(session.Read().Scope, key, opened, destroyed, teammates, finished.AddMinutes(-20),
            finished, null, 1_200_000);

    [Fact]
    public void ReplayAddsOpenedAndDestroyedOnceAndTeammatesOnlyWhenIncluded()
    {
        var session = Open();
        // Finished a minute from now, later than the session's start.
        var later = DateTimeOffset.UtcNow.AddMinutes(1);
        // Teammate openings are off by default, so 5 opened and 2 destroyed are added and 0 for
        // teammates; the same key a second time returns null.
        Assert.Equal(new ReplayAddition(5, 2, 0), Record(session, Key, later));
        Assert.Null(Record(session, Key, later));
        session.SetIncludeTeammateOpenings(true);
        // With teammates included, the second key adds 5 + 3 = 8 opened and 2 destroyed, so the
        // total becomes 7 + 10 = 17.
        Assert.Equal(new ReplayAddition(8, 2, 3), Record(session, Key.Replace('0', '1'), later));
        Assert.Equal(17, session.Read().ChestTotal);
        // LastMatchDestroyed holds only the last replay's count, not a running sum.
        Assert.Equal(2, session.Read().LastMatchDestroyed);
        // Reopening reads the same totals back from the state file.
        Assert.Equal(17, Open().Read().ChestTotal);
    }

    [Fact]
    public void ScreenUseDuringTheReplayLeavesOnlyDestroyedToAdd()
    {
        var session = Open();
        session.SetScreenMode(true);
        session.RecordOpenings(4);
        // Screen mode already counted 4 openings during the replay's span, so the replay's 5
        // opened are dropped and only its 2 destroyed are added: 4 + 2 = 6.
        Assert.Equal(new ReplayAddition(0, 2, 0), Record(session, Key, DateTimeOffset.UtcNow.AddMinutes(1)));
        Assert.Equal(6, session.Read().ChestTotal);
    }

    [Fact]
    public void ScreenOpeningsAreIgnoredInReplayMode()
    {
        var session = Open();
        session.RecordOpenings(4);
        // Openings are dropped while screen mode is off, so Total stays 0.
        Assert.Equal(0, session.Read().Total);
    }

    [Fact]
    public void StaleScopeAddsNothing()
    {
        var session = Open();
        // StartNew replaces the scope, so this one is stale afterwards.
        var scope = session.Read().Scope;
        session.StartNew();
        Assert.Null(session.RecordReplay(scope, Key, 5, 2, 0, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, null, 1000));
        Assert.Equal(0, session.Read().ChestTotal);
    }

    [Fact]
    public void StartNewSavesTheCsvBeforeResettingAndRestoreBringsItBack()
    {
        var session = Open();
        Record(session, Key, DateTimeOffset.UtcNow.AddMinutes(1));
        var csv = Path.Combine(_data, "backup.csv");
        // Given a path, StartNew writes the CSV first and only then resets the totals.
        session.StartNew(csv);
        Assert.Equal(0, session.Read().ChestTotal);
        Assert.Empty(session.Read().CountedReplays);

        var backup = CountBackup.Read(csv);
        Assert.Equal((5L, 2L), (backup.Opened, backup.Destroyed));
        session.Restore(backup);
        var state = session.Read();
        // The restore brings back 5 + 2 and the key list, so the same key is treated as already
        // counted.
        Assert.Equal(7, state.ChestTotal);
        Assert.Contains(Key, state.CountedReplays);
        Assert.Equal(backup.StartedAt, state.Scope.StartedUtc);
        Assert.NotNull(state.Scope.RestoredUtc);
        // The restored key is not counted again.
        Assert.Null(Record(session, Key, DateTimeOffset.UtcNow.AddMinutes(1)));
    }

    [Fact]
    public void OpeningsARestoredBackupCountedFromTheScreenAreNotAddedAgain()
    {
        var session = Open();
        session.SetScreenMode(true);
        session.RecordOpenings(4);
        var csv = Path.Combine(_data, "backup.csv");
        session.StartNew(csv);
        session.SetScreenMode(false);
        var backup = CountBackup.Read(csv);
        // A backup taken in screen mode records how far its screen openings reach.
        Assert.NotNull(backup.HudOpeningsThrough);
        session.Restore(backup);
        // The replay overlaps the screen-counted period the backup covers.
        Assert.Equal(new ReplayAddition(0, 2, 0), session.RecordReplay(session.Read().Scope, Key, 5, 2, 0,
            backup.StartedAt, backup.SavedAt, null, 1000));
        // The 4 openings from the backup plus only the replay's 2 destroyed make 6.
        Assert.Equal(6, session.Read().ChestTotal);
    }

    [Fact]
    public void FailedCsvWriteLeavesTheTotals()
    {
        var session = Open();
        Record(session, Key, DateTimeOffset.UtcNow.AddMinutes(1));
        // The "missing" directory does not exist, so the CSV write throws and the reset never
        // happens; the total stays 7.
        Assert.ThrowsAny<IOException>(() => session.StartNew(Path.Combine(_data, "missing", "backup.csv")));
        Assert.Equal(7, session.Read().ChestTotal);
    }

    [Fact]
    public void MalformedStateIsRefusedAndLeftAlone()
    {
        var path = Path.Combine(_data, "hybrid-state.json");
        // Valid JSON with a null Scope is refused as invalid data, while broken JSON surfaces as
        // the parser's exception, and the file on disk is left as it was.
        File.WriteAllText(path, """{"Scope":null,"Total":3,"CountedReplays":[]}""");
        Assert.Throws<InvalidDataException>(Open);
        File.WriteAllText(path, "{");
        Assert.ThrowsAny<JsonException>(Open);
        Assert.Equal("{", File.ReadAllText(path));
    }

    [Fact]
    public void LegacyStateIsMovedToTheNewFileWithItsTotals()
    {
        // An older state.json with a scope, a total and keys is moved into hybrid-state.json on
        // open, with screen mode off.
        File.WriteAllText(Path.Combine(_data, "state.json"),
            $$"""{"Scope":{"Directory":"{{JsonEncodedText.Encode(_data)}}","StartedUtc":"2026-01-01T00:00:00+00:00"},"Total":3,"CountedReplays":["{{Key}}"]}""");
        var state = Open().Read();
        Assert.Equal(3, state.ChestTotal);
        Assert.Contains(Key, state.CountedReplays);
        Assert.False(state.ScreenMode);
        Assert.True(File.Exists(Path.Combine(_data, "hybrid-state.json")));
    }

    [Fact]
    public void PublishObsCountWritesTheTotalAndRewritesADeletedFile()
    {
        var session = Open();
        // 1234 opened and 0 destroyed, so the published file holds the total as plain digits with
        // no separators.
        Record(session, Key, DateTimeOffset.UtcNow.AddMinutes(1), opened: 1234, destroyed: 0);
        session.PublishObsCount();
        Assert.Equal("1234", File.ReadAllText(session.ObsPath));
        File.Delete(session.ObsPath);
        // Publishing again writes the file anew after it was deleted.
        session.PublishObsCount();
        Assert.Equal("1234", File.ReadAllText(session.ObsPath));
    }
}
