/*
 * Saves chest counts to CSV and reads back two layouts. The first is a five-column summary with
 * one data row. The second is a nine-column backup whose data row is followed by one row per
 * replay key, in which only the last field is filled, as "replay:" plus the key. Read rejects any
 * deviation by throwing InvalidDataException.
 */
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.VisualBasic.FileIO;

namespace DalviLia.ChestCounter;

internal sealed record CountBackup(DateTimeOffset StartedAt, DateTimeOffset SavedAt, long Opened, long Destroyed,
    HashSet<string>? ReplayKeys, DateTimeOffset? ReplaysCoveredThrough, DateTimeOffset? HudOpeningsThrough)
{
    private const string SummaryColumns = "started_at,reset_at,opened_chests,destroyed_chests,total_chests";
    private const string BackupColumns = SummaryColumns +
        ",replay_count,replays_covered_through,hud_openings_through,counted_replay_id";
    private const string ReplayRowPrefix = "replay:";
    /// <summary>
    /// ParseCount rejects any count above this. Two such counts still add up without overflowing a
    /// long.
    /// </summary>
    private const long MaxTotal = 9_007_199_254_740_991;
    public long Total => Opened + Destroyed;

    public string ToCsv()
    {
        var replayKeys = ReplayKeys ?? [];
        var csv = new StringBuilder().Append(BackupColumns).Append("\r\n");
        // Dates are written as local round-trip "O" strings, and a null optional date becomes an
        // empty field. The trailing comma leaves counted_replay_id empty, which Read requires.
        // Example: Opened 3 and Destroyed 2 give the fields 3,2,5.
        csv.Append(string.Create(CultureInfo.InvariantCulture,
            $"{StartedAt.ToLocalTime():O},{SavedAt.ToLocalTime():O},{Opened},{Destroyed},{Total},{replayKeys.Count}," +
            $"{ReplaysCoveredThrough:O},{HudOpeningsThrough:O},")).Append("\r\n");
        // Ordinal sorting makes the output the same for the same set of keys.
        foreach (var key in replayKeys.Order(StringComparer.Ordinal))
            csv.Append(",,,,,,,,").Append(ReplayRowPrefix).Append(key).Append("\r\n");
        return csv.ToString();
    }

    public static CountBackup Read(string path)
    {
        using var input = File.OpenRead(path);
        if (input.Length > 16 * 1024 * 1024) throw InvalidBackup();
        using var parser = new TextFieldParser(input) { HasFieldsEnclosedInQuotes = true };
        parser.SetDelimiters(",");
        try
        {
            var header = parser.ReadFields();
            // The header alone picks the layout: 5 columns for the summary, 9 for the backup.
            var summary = header is not null && header.SequenceEqual(SummaryColumns.Split(','));
            var columns = summary ? 5 : 9;
            if (!summary && (header is null || !header.SequenceEqual(BackupColumns.Split(',')))) throw InvalidBackup();
            var row = parser.ReadFields();
            if (row is null || row.Length != columns) throw InvalidBackup();
            var startedAt = ParseDate(row[0]);
            var savedAt = ParseDate(row[1]);
            var opened = ParseCount(row[2]);
            var destroyed = ParseCount(row[3]);
            // Rejects a default start, a save before the start, or a total that is not the sum.
            // For example, 3,2,5 passes and 3,2,6 throws.
            if (startedAt == default || savedAt < startedAt || opened + destroyed != ParseCount(row[4]))
                throw InvalidBackup();
            if (summary)
            {
                if (!parser.EndOfData) throw InvalidBackup();
                // A summary has no replay keys and is treated as covering replays up to its save
                // time.
                return new CountBackup(startedAt, savedAt, opened, destroyed, null,
                    savedAt, null);
            }

            var replayCount = ParseCount(row[5]);
            // Empty optional dates read as null, and dates after saved_at are rejected.
            var replaysCoveredThrough = ParseOptionalDate(row[6], savedAt);
            var hudOpeningsCoveredThrough = ParseOptionalDate(row[7], savedAt);
            if (row[8].Length != 0) throw InvalidBackup();
            var replayKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (!parser.EndOfData)
            {
                var record = parser.ReadFields();
                if (record is null || record.Length != columns
                    || record.Take(columns - 1).Any(static field => field.Length != 0)
                    || !record[8].StartsWith(ReplayRowPrefix, StringComparison.Ordinal))
                    throw InvalidBackup();
                var key = record[8][ReplayRowPrefix.Length..];
                // Keys compare ignoring case and are stored lowercase, so two keys differing only
                // in case count as a duplicate and are rejected.
                if (!IsReplayKey(key) || !replayKeys.Add(key.ToLowerInvariant())) throw InvalidBackup();
            }
            // The declared replay_count must equal the number of distinct keys read.
            if (replayKeys.Count != replayCount) throw InvalidBackup();
            return new CountBackup(startedAt, savedAt, opened, destroyed, replayKeys,
                replaysCoveredThrough, hudOpeningsCoveredThrough);
        }
        catch (MalformedLineException) { throw InvalidBackup(); }
    }

    /// <summary>
    /// Accepts exactly 32 or 64 hex digits in either case.
    /// </summary>
    internal static bool IsReplayKey(string key) =>
        key.Length is 32 or 64 && key.All(Uri.IsHexDigit);

    private static long ParseCount(string field)
    {
        // NumberStyles.None allows digits only, so empty fields, signs, spaces and separators
        // fail.
        if (!long.TryParse(field, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value > MaxTotal)
            throw InvalidBackup();
        return value;
    }

    private static DateTimeOffset ParseDate(string field)
    {
        if (!DateTimeOffset.TryParseExact(field, "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value))
            throw InvalidBackup();
        return value;
    }

    private static DateTimeOffset? ParseOptionalDate(string field, DateTimeOffset latest)
    {
        if (field.Length == 0) return null;
        var value = ParseDate(field);
        if (value > latest) throw InvalidBackup();
        return value;
    }

    private static InvalidDataException InvalidBackup() => new("Invalid chest counter CSV.");
}
