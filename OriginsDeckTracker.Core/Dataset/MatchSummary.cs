using OriginsDeckTracker.Core.Replay;
using OriginsDeckTracker.Core.Tracker;

namespace OriginsDeckTracker.Core.Dataset;

/// <summary>One match, already reduced: the headline numbers plus what the replay and the snapshot
/// knew.
/// </summary>
public sealed class MatchSummary
{
    /// <summary>The session folder name, which is also the match's identity in the corpus.</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>The game's match id from the session meta, or null when the meta has none.</summary>
    public string? MatchId { get; init; }

    /// <summary>When the match started, UTC, from the session meta.</summary>
    public DateTimeOffset? StartedUtc { get; init; }

    /// <summary>The match type from the session meta.</summary>
    public string? MatchType { get; init; }

    /// <summary>The game build the match was played on.</summary>
    public string? GameVersion { get; init; }

    /// <summary>True when the opponent was a human over the network.</summary>
    public bool Online { get; init; }

    /// <summary>True for a match against the game's AI.</summary>
    public bool Bot { get; init; }

    /// <summary>The local player's outcome.</summary>
    public MatchOutcome Outcome { get; init; }

    /// <summary>True when the players abandoned the match rather than finishing it.</summary>
    public bool Aborted { get; init; }

    /// <summary>How long the match ran, in milliseconds.</summary>
    public long DurationMs { get; init; }

    /// <summary>Decoded events in the match log.</summary>
    public int Events { get; init; }

    /// <summary>Which player index is the local player; -1 when the meta could not say.</summary>
    public int LocalIndex { get; init; } = -1;

    /// <summary>True when the match ended and a result was recorded.</summary>
    public bool Complete { get; init; }

    /// <summary>What the local player's deck is, or null when it is unavailable (hidden deck or a
    /// card whose identity had to be deduced).</summary>
    public DeckIdentity? LocalDeck { get; init; }

    /// <summary>What the opponent's deck is, or null when the opponent redacted it or it is unknown.</summary>
    public DeckIdentity? OpponentDeck { get; init; }

    /// <summary>True when the capture carries no opponent decklist at all (a redaction setting);
    /// distinct from a decklist the match merely never revealed.</summary>
    public bool OpponentHidden { get; init; }

    /// <summary>What the snapshot's result section reported, or null when none was recorded.</summary>
    public MatchResultSummary? Result { get; init; }

    /// <summary>The replayed state every summary field was read from.</summary>
    public ReplayResult Replay { get; init; } = null!;

    /// <summary>Why the match is incomplete: any of "result", "end", "startedUtc", "opponentDecklist".
    /// Empty for a match with nothing missing.</summary>
    public IReadOnlyList<string> Missing { get; init; } = Array.Empty<string>();

    /// <summary>Trust warnings: skipped lines, untranslated event types and reconciliation
    /// mismatches, so the data says what to doubt.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
