using OriginsDeckTracker.Core.Model;
using OriginsDeckTracker.Core.Tracker;

namespace OriginsDeckTracker.Core.Replay;

/// <summary>
/// Re-runs a captured session through the tracker offline, feeding it the recording's header, decklists, events,
/// snapshots and closing record in order.
/// </summary>
public static class MatchReplay
{
    /// <summary>Replays a recording file.</summary>
    public static ReplayResult RunFile(string path) => Run(SessionReader.ReadFile(path));

    /// <summary>Replays a parsed recording.</summary>
    public static ReplayResult Run(SessionRecording recording)
    {
        var tracker = new MatchTracker();
        // Header and decklists go in before any events so the tracker knows the seats and decks
        // when play begins.
        if (recording.Meta is { } meta)
            tracker.SetMeta(meta);
        foreach (var decklist in recording.Decklists)
            tracker.SetDecklist(decklist);

        // Events and snapshots are each assumed to be in capture order already; the merge only
        // interleaves them and does not sort either list.
        foreach (var entry in MergeByTime(recording.Events, recording.Snapshots))
        {
            switch (entry)
            {
                case RawGameEvent raw:
                    tracker.OnEvent(raw);
                    break;
                case RawStateSnapshot snapshot:
                    tracker.OnSnapshot(snapshot);
                    break;
            }
        }

        if (recording.End is { } end)
        {
            tracker.OnEnd(end);
            // The mulligan is set after OnEnd, and may be null when the closing line carried none.
            tracker.SetMulligan(end.Mulligan);
        }

        return new ReplayResult
        {
            Recording = recording,
            Tracker = tracker,
            State = tracker.BuildState(),
            Reconciliation = tracker.Reconcile()
        };
    }

    /// <summary>Stable merge by capture time: state snapshots sort after events captured at the same instant.</summary>
    private static IEnumerable<object> MergeByTime(IReadOnlyList<RawGameEvent> events, IReadOnlyList<RawStateSnapshot> snapshots)
    {
        var eventIndex = 0;
        var snapshotIndex = 0;
        while (eventIndex < events.Count || snapshotIndex < snapshots.Count)
        {
            // Using <= on ties puts the event first. For example, an event and a snapshot both at
            // 1200 ms yield the event, then the snapshot.
            if (snapshotIndex >= snapshots.Count
                || (eventIndex < events.Count && events[eventIndex].AtMilliseconds <= snapshots[snapshotIndex].AtMilliseconds))
                yield return events[eventIndex++];
            else
                yield return snapshots[snapshotIndex++];
        }
    }
}
