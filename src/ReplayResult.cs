namespace DalviLia.ChestCounter;

/// <summary>
/// Omitted Opened and DurationMs stay null, while TeammateOpened defaults to zero.
/// </summary>
internal sealed record ReplayResult(string Status, string ReplayKey, int? Destroyed, string Release, int? Opened = null, int? DurationMs = null, int TeammateOpened = 0);
