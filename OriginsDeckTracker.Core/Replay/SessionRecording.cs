using OriginsDeckTracker.Core.Model;
using OriginsDeckTracker.Core.Tracker;

namespace OriginsDeckTracker.Core.Replay;

/// <summary>A parsed session recording: header, decklists, raw events, state snapshots and the closing record.</summary>
public sealed class SessionRecording
{
    /// <summary>
    /// Null when the recording had no header line; replay then runs without calling SetMeta.
    /// </summary>
    public SessionMeta? Meta { get; init; }
    public IReadOnlyList<DecklistRecord> Decklists { get; init; } = [];
    public IReadOnlyList<RawGameEvent> Events { get; init; } = [];
    public IReadOnlyList<RawStateSnapshot> Snapshots { get; init; } = [];
    public SessionEnd? End { get; init; }
    /// <summary>
    /// Counts every line read, including blank and skipped ones.
    /// </summary>
    public int LineCount { get; init; }
    public int SkippedLines { get; init; }

    /// <summary>The first decklist recorded for a player, or <see langword="null"/> when there is none.</summary>
    public DecklistRecord? Decklist(int playerIndex)
    {
        // Only the first matching decklist is returned, so a player's later decklists in the same
        // recording are ignored here.
        foreach (var decklist in Decklists)
        {
            if (decklist.PlayerIndex == playerIndex)
                return decklist;
        }
        return null;
    }
}

/// <summary>The recording's header line.</summary>
public sealed class SessionMeta
{
    public int Schema { get; init; }
    public string ToolVersion { get; init; } = string.Empty;
    public string? MatchId { get; init; }
    public bool IsOnline { get; init; }
    /// <summary>
    /// -1 marks an unknown seat and matches no recorded player.
    /// </summary>
    public int LocalPlayerIndex { get; init; } = -1;
    public int OpponentPlayerIndex { get; init; } = -1;
    public DateTimeOffset? StartedAtUtc { get; init; }
    public string? MatchType { get; init; }
    public string? GameVersion { get; init; }
    public SessionFlags? Flags { get; init; }
    public IReadOnlyList<PlayerIdentity> Users { get; init; } = [];
    public bool HideOpponent { get; init; }

    /// <summary>The first identity recorded for a player, or <see langword="null"/> when there is none.</summary>
    public PlayerIdentity? User(int playerIndex)
    {
        // Duplicate entries for one index resolve to the earliest one in Users.
        foreach (var user in Users)
        {
            if (user.PlayerIndex == playerIndex)
                return user;
        }
        return null;
    }
}

/// <summary>Match flags as recorded; each is <see langword="null"/> when the recording didn't carry it.</summary>
public sealed class SessionFlags
{
    /// <summary>
    /// Null means the flag wasn't recorded, which is distinct from false.
    /// </summary>
    public bool? IsBotMatch { get; init; }
    public bool? IsPracticeBot { get; init; }
    public bool? IsTutorial { get; init; }
    public bool? IsSpectator { get; init; }
    public bool? IsReplay { get; init; }
    public bool? IsRoomBattle { get; init; }
    public bool? HidesRankDisplay { get; init; }
    public bool? IsBossFight { get; init; }
    public bool? AwardsNoVictoryPoints { get; init; }
    public bool? IsEarlyFtueMatch { get; init; }
}

/// <summary>One player's identity from the header.</summary>
public sealed class PlayerIdentity
{
    /// <summary>
    /// -1 is the default when the recording gives no player index for this entry.
    /// </summary>
    public int PlayerIndex { get; init; } = -1;
    public string? BeamableId { get; init; }
    public string? KoinId { get; init; }
    public string? DisplayName { get; init; }
    public string? Rank { get; init; }
    public bool? IsBot { get; init; }
}

/// <summary>A decklist line.</summary>
public sealed class DecklistRecord
{
    public long AtMilliseconds { get; init; }
    public int PlayerIndex { get; init; }
    public IReadOnlyList<DecklistCard> Cards { get; init; } = [];
}

/// <summary>One card of a decklist.</summary>
public sealed class DecklistCard
{
    public string Key { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
}

/// <summary>The closing line of a recording.</summary>
public sealed class SessionEnd
{
    public long AtMilliseconds { get; init; }
    public string Reason { get; init; } = string.Empty;
    /// <summary>
    /// These counts are copied as recorded and are not checked against the lines that were actually
    /// read.
    /// </summary>
    public int Captured { get; init; }
    public int History { get; init; }
    public int Snapshots { get; init; }
    public MulliganRecord? Mulligan { get; init; }
}
