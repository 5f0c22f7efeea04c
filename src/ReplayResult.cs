/*
 * Immutable record carrying a required status plus optional replay details.
 */
namespace DalviLia.ChestCounter;

/// <summary>
/// Omitted optional values stay null, except TeammateOpened, which defaults to zero.
/// </summary>
internal sealed record ReplayResult(string Status, string? ReplayKey = null, int? Destroyed = null, string? Release = null, int? Opened = null, int? DurationMs = null, int TeammateOpened = 0);
