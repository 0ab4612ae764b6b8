namespace OriginsDeckTracker.Core.Tracker;

/// <summary>
/// The outcome of a match.
/// </summary>
public sealed class MatchResultSummary
{
    public string Source { get; init; } = "";
    public bool DidAbort { get; init; }
    public long AtMilliseconds { get; init; }
    /// <summary>
    /// Defaults to an empty array instead of null, so callers can enumerate Players without a null
    /// check when none are set.
    /// </summary>
    public IReadOnlyList<MatchResultPlayer> Players { get; init; } = Array.Empty<MatchResultPlayer>();
}
