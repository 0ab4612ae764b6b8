using OriginsDeckTracker.Core.Replay;

namespace OriginsDeckTracker.Core.Tracker;

/// <summary>
/// The functional 25-card deck, derived from the decklist by key.
///
/// <para>
/// A decklist carries every card a saved deck can hold: the Commander, Towers, and the functional
/// cards. The functional deck is the 12 distinct cards that play 2 copies each, a 24-card deck plus
/// the Commander, which is 25 cards total.
/// </para>
/// </summary>
public static class DeckComposition
{
    /// <summary>
    /// Follows from MainCardTypes at 2 copies each, 12 × 2 = 24, plus the single Commander copy.
    /// </summary>
    public const int PlayDeckSize = 25;

    private const string TowerPrefix = "Tower";

    /// <summary>
    /// The number of distinct main cards in the functional deck, each at 2 copies.
    /// </summary>
    public const int MainCardTypes = 12;

    /// <summary>
    /// The role of one decklist key. Tower is any key starting with the Tower prefix (ignoring case);
    /// Commander is any key carrying the _MC_ or the _SC_ marker; everything else is a functional
    /// main-deck card.
    /// </summary>
    public static DeckCardRole RoleOf(string key) =>
        key.StartsWith(TowerPrefix, StringComparison.OrdinalIgnoreCase)
            ? DeckCardRole.Tower
            : Array.Exists(CommanderMarkers, marker => key.Contains(marker, StringComparison.Ordinal))
                ? DeckCardRole.Commander
                : DeckCardRole.Main;

    /// <summary>
    /// The copies of one key in the functional 25-card deck.
    /// </summary>
    public static int CopiesOf(string key) =>
        RoleOf(key) switch
        {
            DeckCardRole.Commander => 1,
            DeckCardRole.Tower => 0,
            _ => 2,
        };

    /// <summary>
    /// The functional deck for a decklist, in decklist order. Duplicate keys collapse to the first
    /// entry seen. Towers are excluded.
    /// </summary>
    public static IReadOnlyList<DeckCompositionEntry> FromDecklist(IEnumerable<DecklistCard> decklist)
    {
        List<DeckCompositionEntry> entries = [];
        HashSet<string> seen = new(StringComparer.Ordinal);

        foreach (DecklistCard card in decklist)
        {
            // Dedupe runs before the role check, so a repeated Tower key is skipped here and only
            // the first entry of any key counts.
            if (!seen.Add(card.Key))
            {
                continue;
            }

            // The Tower prefix is tested first, so a key that starts with Tower and also carries a
            // commander marker counts as a Tower and gets 0 copies.
            DeckCardRole role = RoleOf(card.Key);
            if (role == DeckCardRole.Tower)
            {
                continue;
            }

            // Copies calls RoleOf again; the result always agrees with role, 1 for Commander and 2
            // for Main.
            entries.Add(new DeckCompositionEntry
            {
                Key = card.Key,
                Name = card.Name,
                Copies = CopiesOf(card.Key),
                Role = role,
            });
        }

        // Nothing checks the total against PlayDeckSize, so a decklist with extra or missing cards
        // yields a composition whose TotalCopies is not 25.
        return entries;
    }

    /// <summary>
    /// The total copies across the given composition.
    /// </summary>
    public static int TotalCopies(IEnumerable<DeckCompositionEntry> composition) =>
        composition.Sum(entry => entry.Copies);

    /// <summary>
    /// The two commander marker substrings, matched anywhere in a key.
    /// </summary>
    private static readonly string[] CommanderMarkers = ["_MC_", "_SC_"];
}
