namespace OriginsDeckTracker.Core.Tracker;

/// <summary>
/// The named containers a card can live in.
/// </summary>
public static class Containers
{
    /// <summary>
    /// These strings are compared by exact ordinal value against container names in events, so
    /// renaming one changes which events and zones match.
    /// </summary>
    public const string Hand = "Hand";
    public const string Deck = "Deck";
    public const string Graveyard = "Graveyard";
    public const string Board = "Board";
    public const string SpellArea = "SpellArea";
    public const string CommanderLounge = "CommanderLounge";
    public const string Purgatory = "Purgatory";

    /// <summary>
    /// Whether a container is one of the captured ones: Hand, Deck, or Graveyard.
    /// </summary>
    public static bool IsCaptured(string name) =>
        name is Hand or Deck or Graveyard;
}
