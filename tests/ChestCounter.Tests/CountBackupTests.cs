/*
 * Tests CountBackup's CSV round trip and the files Read refuses. A full backup has a summary row
 * with nine columns, then one row per counted replay key in the last column. A file with only the
 * five summary columns is still accepted, but it carries no keys. Each test writes to its own
 * temporary file, which Dispose deletes.
 */
using System.IO;

namespace DalviLia.ChestCounter.Tests;

public sealed class CountBackupTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"chest-backup-{Guid.NewGuid():N}.csv");

    public void Dispose() => File.Delete(_path);

    private static readonly DateTimeOffset Started = new(2026, 11, 1, 10, 0, 0, TimeSpan.Zero);

    [Fact]
    public void WrittenCsvReadsBack()
    {
        // One key of 32 and one of 64 hex characters are both accepted; a HashSet has no fixed
        // order, so both sides are sorted before comparing.
        var keys = new HashSet<string> { new('b', 32), new('a', 64) };
        // The last argument is null, so HudOpeningsThrough must read back as null rather than as
        // some default time.
        var saved = new CountBackup(Started, Started.AddHours(2), 12, 3, keys, Started.AddHours(1), null);
        File.WriteAllText(_path, saved.ToCsv());
        var read = CountBackup.Read(_path);
        Assert.Equal((saved.StartedAt, saved.SavedAt, 12L, 3L), (read.StartedAt, read.SavedAt, read.Opened, read.Destroyed));
        Assert.Equal(keys.Order(), read.ReplayKeys!.Order());
        Assert.Equal(saved.ReplaysCoveredThrough, read.ReplaysCoveredThrough);
        Assert.Null(read.HudOpeningsThrough);
    }

    [Fact]
    public void SummaryOnlyCsvCoversReplaysThroughItsSaveTime()
    {
        File.WriteAllText(_path, "started_at,reset_at,opened_chests,destroyed_chests,total_chests\r\n" +
            "2026-11-01T10:00:00.0000000+00:00,2026-11-01T12:00:00.0000000+00:00,4,1,5\r\n");
        var read = CountBackup.Read(_path);
        Assert.Null(read.ReplayKeys);
        // Total is read back as 4 + 1 = 5.
        Assert.Equal(5, read.Total);
        // With no replays_covered_through column, the covered-through time falls back to the save
        // time.
        Assert.Equal(read.SavedAt, read.ReplaysCoveredThrough);
    }

    // A total that does not add up, a save before the start, a signed count, another header, a
    // row after the summary.
    [Theory]
    [InlineData("4,1,6", null)]
    [InlineData("4,1,5", "swap")]
    [InlineData("-4,1,-3", null)]
    [InlineData(null, "header")]
    [InlineData(null, "extra")]
    public void SummaryCsvIsRefused(string? counts, string? change)
    {
        var (started, saved) = ("2026-11-01T10:00:00.0000000+00:00", "2026-11-01T12:00:00.0000000+00:00");
        // Only one thing differs from a valid file in each case; "-4,1,-3" still sums, since -4 +
        // 1 = -3, so only the sign can be what refuses it.
        if (change == "swap") (started, saved) = (saved, started);
        var header = change == "header" ? "started,reset,opened,destroyed,total" : "started_at,reset_at,opened_chests,destroyed_chests,total_chests";
        var text = $"{header}\r\n{started},{saved},{counts ?? "4,1,5"}\r\n" + (change == "extra" ? "x,y,1,1,2\r\n" : "");
        File.WriteAllText(_path, text);
        Assert.Throws<InvalidDataException>(() => CountBackup.Read(_path));
    }

    // A replay count that differs from the rows, the same key twice in another casing, a key that
    // is not hex.
    [Theory]
    [InlineData(3, null)]
    [InlineData(2, "upper")]
    [InlineData(2, "bad")]
    public void FullCsvIsRefused(int count, string? change)
    {
        var key = new string('c', 32);
        // "upper" repeats the first key in capitals, and this must count as a duplicate, so keys
        // are compared without regard to case.
        var second = change switch { "upper" => key.ToUpperInvariant(), "bad" => new string('z', 32), _ => new string('d', 32) };
        // The summary row declares {count} keys, and empty fields pad every row to nine columns; a
        // count of 3 against 2 key rows is refused.
        var text = "started_at,reset_at,opened_chests,destroyed_chests,total_chests,replay_count,replays_covered_through,hud_openings_through,counted_replay_id\r\n" +
            $"2026-11-01T10:00:00.0000000+00:00,2026-11-01T12:00:00.0000000+00:00,4,1,5,{count},,,\r\n" +
            $",,,,,,,,replay:{key}\r\n,,,,,,,,replay:{second}\r\n";
        File.WriteAllText(_path, text);
        Assert.Throws<InvalidDataException>(() => CountBackup.Read(_path));
    }
}
