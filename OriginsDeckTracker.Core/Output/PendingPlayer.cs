using OriginsDeckTracker.Core.Tracker;

namespace OriginsDeckTracker.Core.Output;

public sealed class PendingPlayer
{
    /// <summary>
    /// -1 until a player slot has been assigned.
    /// </summary>
    public int Index { get; init; } = -1;
    public bool IsLocal { get; init; }
    public bool Hidden { get; init; }

    /// <summary>Empty until the game publishes the resolved name (Practice, Bot ...).</summary>
    public string DeckName { get; init; } = string.Empty;

    /// <summary>Zero until the local deck reader has reported in.</summary>
    public int DeckSize { get; init; }

    /// <summary>
    /// Defaults to an empty list, so consumers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<DeckCompositionEntry> Decklist { get; init; } =
        Array.Empty<DeckCompositionEntry>();
}
