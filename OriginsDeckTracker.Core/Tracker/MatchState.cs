/*
 * Holds init-only, display-ready data for one match and its players, which MatchTracker.BuildState
 * fills so a view can render without a tracker reference. MatchState carries match-wide progress
 * such as time, counts, end reason and result, plus one TrackerPlayerState per player in
 * player-index order.
 */
using OriginsDeckTracker.Core.Model;
using OriginsDeckTracker.Core.Replay;

namespace OriginsDeckTracker.Core.Tracker;

/// A point-in-time, display-ready projection of a match.
public sealed class MatchState
{
    public SessionMeta? Meta { get; init; }
    /// <summary>
    /// The latest time seen across events and snapshots, because the tracker only ever raises it.
    /// </summary>
    public long AtMilliseconds { get; init; }
    public bool Ended { get; init; }
    public string? EndReason { get; init; }
    public int EventCount { get; init; }
    public int SnapshotCount { get; init; }
    /// <summary>
    /// The Type of the most recent Phase event, or null before any arrives.
    /// </summary>
    public string? LastPhase { get; init; }

    /// Local-player match outcome, when one is known.
    public MatchResultSummary? Result { get; init; }
    /// <summary>
    /// Filled in ascending player index, since BuildState walks the tracker's sorted Players.
    /// </summary>
    public IReadOnlyList<TrackerPlayerState> Players { get; init; } = Array.Empty<TrackerPlayerState>();
}

public sealed class TrackerPlayerState
{
    public int PlayerIndex { get; init; }
    public string DeckName { get; init; } = string.Empty;
    public bool HasSettled { get; init; }
    public int Mana { get; init; }
    public int BaseMana { get; init; }
    public IReadOnlyList<RawCardRef> Hand { get; init; } = Array.Empty<RawCardRef>();
    public IReadOnlyList<RawCardRef> Deck { get; init; } = Array.Empty<RawCardRef>();
    public IReadOnlyList<RawCardRef> Graveyard { get; init; } = Array.Empty<RawCardRef>();
    public IReadOnlyList<CreatedCard> Created { get; init; } = Array.Empty<CreatedCard>();
    public MulliganRecord? Mulligan { get; init; }
    public IReadOnlyList<DeckCompositionEntry> Decklist { get; init; } = Array.Empty<DeckCompositionEntry>();
    /// <summary>
    /// The Describe() text of the player's latest attributed event, null when the player has none.
    /// </summary>
    public string? LastEvent { get; init; }
    /// True when opponent information is being withheld; <see cref="Decklist"/>
    /// then carries the deduced decklist.
    public bool Hidden { get; init; }
}
