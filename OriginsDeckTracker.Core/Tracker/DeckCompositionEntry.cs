namespace OriginsDeckTracker.Core.Tracker;

/// <summary>
/// One card line of a deck: its key and name, how many copies, and its role. A deduced line was
/// pieced together from what was seen of a hidden deck, with the copies not yet seen left in
/// <see cref="Remaining"/>.
/// </summary>
public sealed class DeckCompositionEntry
{
    public string Key { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public int Copies { get; init; }
    public DeckCardRole Role { get; init; }
    public bool Deduced { get; init; }
    public int? Remaining { get; init; }
}
