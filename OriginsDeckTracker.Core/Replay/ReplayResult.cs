using System.Text.Json;
using OriginsDeckTracker.Core.Model;
using OriginsDeckTracker.Core.Tracker;

namespace OriginsDeckTracker.Core.Replay;

/// <summary>A recorded match fed back through the tracker, together with the tracker and the reconciliation report.</summary>
public sealed class ReplayResult
{
    public SessionRecording Recording { get; init; } = null!;

    public MatchTracker Tracker { get; init; } = null!;

    public MatchState State { get; init; } = null!;

    /// <summary>
    /// Read through the tracker, so it reflects whatever the tracker holds when accessed.
    /// </summary>
    public IReadOnlyList<TrackerEvent> Timeline => Tracker.Timeline;

    public ReconciliationReport Reconciliation { get; init; } = null!;
}
