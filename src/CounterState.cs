using System;
using System.Collections.Generic;

namespace DalviLia.ChestCounter;

internal sealed record ReplayScope(string Directory, DateTimeOffset StartedUtc)
{
    /// <summary>
    /// WatchFromUtc uses this when it is set and StartedUtc when it is null.
    /// </summary>
    public DateTimeOffset? RestoredUtc { get; init; }

    public DateTimeOffset? ReplaysCoveredThrough { get; init; }

    public DateTimeOffset? HudOpeningsThrough { get; init; }

    /// <summary>The replay watch's fast-forward clock: restore time on a resume.</summary>
    internal DateTimeOffset WatchFromUtc => RestoredUtc ?? StartedUtc;
}

internal sealed record CountModePeriod(DateTimeOffset FromUtc, bool Screen);

/// <summary>
/// A replay key already in CountedReplays is skipped by the set, so adding it again cannot count
/// that replay twice.
/// </summary>
internal sealed record CounterState(
    ReplayScope Scope,
    long Total,
    HashSet<string> CountedReplays)
{
    public long DestroyedTotal { get; init; }

    public int? LastMatchDestroyed { get; init; }

    public int OverlayPort { get; init; } = LocalOverlayServer.DefaultPort;

    public string? Language { get; init; }

    /// <summary>
    /// Each period marks when a mode took effect, and ScreenMode reads only the last entry, so new
    /// periods must be appended in time order. Null or empty means screen mode is off.
    /// </summary>
    public CountModePeriod[]? CountModes { get; init; }

    public bool SessionScopedReplayKeys { get; init; } = false;

    public bool IncludeTeammateOpenings { get; init; } = false;

    public string? ReplayDecoderFile { get; init; }

    public bool AutoUpdateEnabled { get; init; } = true;

    /// <summary>Opened + destroyed: the full count of chests the player destroyed.</summary>
    internal long ChestTotal => Total + DestroyedTotal;
    /// <summary>
    /// A null Language falls back to the default, so the stored value stays null until the user
    /// picks one.
    /// </summary>
    internal string UiLanguage => Language ?? LocalText.DefaultLanguage;

    /// <summary>True when the overlay is showing the screen count now — the last edge.</summary>
    internal bool ScreenMode =>
        CountModes is { Length: > 0 } periods && periods[^1].Screen;
}

internal readonly record struct OverlayCounts(long Total, string? Language);

internal readonly record struct ReplayAddition(int Opened, int Destroyed, int TeammateOpened);
