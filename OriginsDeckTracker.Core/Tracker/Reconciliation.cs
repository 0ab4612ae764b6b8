/*
 * Cross-checks a replayed match after the tracker has consumed it, reading the tracker's state as
 * it stands at the call. Build runs BuildPlayer for each player in tracker order. BuildPlayer
 * compares the opening deck with the decklist composition, sorts departed cards into those an
 * event explains and those nothing explains, and splits killed cards into buried and vanished.
 * Build then prefixes each player mismatch with the player index and adds tracker-wide mismatches
 * for untranslated event types, unattributed card ids and unattributed creations. Notes stay per
 * player and never affect whether the report counts as clean.
 */
using OriginsDeckTracker.Core.Model;

namespace OriginsDeckTracker.Core.Tracker;

/// <summary>
/// The cross-check of a replayed match: a card that left a captured zone and
/// nothing explains is a gap in the replay, and the report says so instead of
/// guessing.
/// </summary>
public sealed class ReconciliationReport
{
    public int EventCount { get; init; }

    public int SnapshotCount { get; init; }

    /// <summary>
    /// Taken from the tracker's current time when the report is built.
    /// </summary>
    public long DurationMilliseconds { get; init; }

    public IReadOnlyList<string> UnknownEventTypes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Deduplicated and sorted ascending, unlike UnknownEventTypes, which is passed through as the
    /// tracker holds it.
    /// </summary>
    public IReadOnlyList<int> UnattributedCardIds { get; init; } = Array.Empty<int>();

    public IReadOnlyList<PlayerReconciliation> Players { get; init; } = Array.Empty<PlayerReconciliation>();

    /// <summary>Problems the captured data contradicts. Empty means the two channels told one consistent story.</summary>
    public IReadOnlyList<string> Mismatches { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Player mismatches are copied into this list with a "player N: " prefix, so one player's
    /// problem makes the whole report unclean; notes never do.
    /// </summary>
    public bool IsClean => Mismatches.Count == 0;
}

public sealed class PlayerReconciliation
{
    public int PlayerIndex { get; init; }

    public string? OpeningTrigger { get; init; }

    /// <summary>Null when there is no opening deck or no composition to compare.</summary>
    public bool? CompositionMatchesOpeningDeck { get; init; }

    /// <summary>
    /// 0 when no snapshot ever set an opening deck.
    /// </summary>
    public int OpeningDeckSize { get; init; }

    public int CompositionTotal { get; init; }

    /// <summary>
    /// These id lists keep the zone order of the snapshot, duplicates included, unlike the created,
    /// placed and killed lists, which are deduplicated and sorted.
    /// </summary>
    public IReadOnlyList<int> OpeningDeckIds { get; init; } = Array.Empty<int>();

    public IReadOnlyList<int> FinalHandIds { get; init; } = Array.Empty<int>();

    public IReadOnlyList<int> FinalDeckIds { get; init; } = Array.Empty<int>();

    public IReadOnlyList<int> FinalGraveyardIds { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Hand, deck and graveyard counts summed from the last snapshot.
    /// </summary>
    public int CapturedCardCount { get; init; }

    public IReadOnlyList<int> CreatedIds { get; init; } = Array.Empty<int>();

    /// <summary>How many creations lacked a card instance id.</summary>
    public int CreatedWithoutCardId { get; init; }

    public IReadOnlyList<int> PlacedIds { get; init; } = Array.Empty<int>();

    /// <summary>Cards seen in a captured zone but in none now.</summary>
    public IReadOnlyList<int> DepartedIds { get; init; } = Array.Empty<int>();

    /// <summary>Departures that went to a container the capture does not cover.</summary>
    public IReadOnlyList<int> LeftForUncapturedZone { get; init; } = Array.Empty<int>();

    /// <summary>Departures nothing explains.</summary>
    public IReadOnlyList<int> UnexplainedDepartures { get; init; } = Array.Empty<int>();

    public IReadOnlyList<int> KilledIds { get; init; } = Array.Empty<int>();

    /// <summary>Killed cards seen in a captured zone at or after the kill.</summary>
    public int BuriedKills { get; init; }

    /// <summary>Killed cards that were observed but never seen in a captured zone afterwards.</summary>
    public IReadOnlyList<int> KilledAndVanished { get; init; } = Array.Empty<int>();

    public IReadOnlyList<string> Mismatches { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Informational findings such as buried kills or cards sent to uncaptured containers; they are
    /// kept out of Mismatches.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}

/// <summary>Offline cross-check of a replayed match: zone snapshots against the event stream, and the opening deck against its composition.</summary>
internal static class Reconciliation
{
    public static ReconciliationReport Build(MatchTracker tracker)
    {
        var players = new List<PlayerReconciliation>();
        var mismatches = new List<string>();

        foreach (var player in tracker.Players)
        {
            var reconciliation = BuildPlayer(player);
            players.Add(reconciliation);
            foreach (var mismatch in reconciliation.Mismatches)
            {
                mismatches.Add($"player {player.PlayerIndex}: {mismatch}");
            }
        }

        foreach (var type in tracker.UnknownEventTypes)
        {
            mismatches.Add("no translation for event type " + type);
        }

        if (tracker.UnattributedCardIds.Count > 0)
        {
            // Sorts a new list so the tracker's own collection keeps its order.
            var ids = new List<int>(tracker.UnattributedCardIds);
            ids.Sort();
            mismatches.Add("card ids could not be attributed to a player: " + string.Join(", ", ids));
        }

        var unattributedCreations = tracker.UnattributedCreationCount;
        if (unattributedCreations > 0)
        {
            mismatches.Add($"{unattributedCreations} creations could not be attributed to a player");
        }

        return new ReconciliationReport
        {
            EventCount = tracker.EventCount,
            SnapshotCount = tracker.SnapshotCount,
            DurationMilliseconds = tracker.AtMilliseconds,
            UnknownEventTypes = tracker.UnknownEventTypes,
            UnattributedCardIds = Sorted(tracker.UnattributedCardIds),
            Players = players,
            Mismatches = mismatches
        };
    }

    private static PlayerReconciliation BuildPlayer(PlayerTracker player)
    {
        var opening = player.OpeningDeck;
        // The comparison is skipped when there is nothing to compare; a null result produces
        // neither a mismatch nor a note.
        bool? compositionMatches = opening is null || player.Composition.Count == 0
            ? null
            : MatchesComposition(player.Composition, opening);

        var createdIds = new List<int>();
        var createdWithoutId = 0;
        foreach (var created in player.Created)
        {
            // A creation whose card id is unknown is counted, not listed.
            if (created.CardId is { } id)
            {
                createdIds.Add(id);
            }
            else
            {
                createdWithoutId++;
            }
        }

        var departures = player.Departures();
        var leftForUncapturedZone = new List<int>();
        var unexplained = new List<int>();
        // Placed cards are in this set as well, because AddPlaced also records them as leaving the
        // captured zones.
        var leftCapturedZones = Distinct(player.LeftCapturedZones);
        // Departures arrive sorted, so both result lists stay ascending. Example: observed {3, 7,
        // 9}, zones now hold {3}, left-zone set {7}: 7 goes to leftForUncapturedZone and 9 is
        // unexplained.
        foreach (var id in departures)
        {
            if (leftCapturedZones.Contains(id))
            {
                // departed a captured zone through an event naming the card. Not a gap.
                leftForUncapturedZone.Add(id);
            }
            else
            {
                unexplained.Add(id);
            }
        }

        var killed = Distinct(player.Killed);
        var killedAndVanished = new List<int>();
        var buried = 0;
        // Each kill falls into one of three cases. Example: killed at 5000 ms and last seen in a
        // snapshot at 6200 ms makes it buried; last seen at 4000 ms makes it vanished; never seen
        // in any snapshot puts it in neither list.
        foreach (var id in killed)
        {
            if (player.WasSeenAfterKill(id, out _, out _))
            {
                buried++;
            }
            else if (player.WasEverObserved(id))
            {
                killedAndVanished.Add(id);
            }
        }

        var mismatches = new List<string>();
        var notes = new List<string>();

        if (compositionMatches == false)
        {
            // The null-forgiving operator holds because a false result is only produced when the
            // opening deck is not null.
            mismatches.Add($"the opening deck is not the decklist composition: {opening!.Count} cards, {DeckComposition.TotalCopies(player.Composition)} expected");
        }

        foreach (var id in unexplained)
        {
            mismatches.Add($"card {id} left hand/deck/graveyard and no captured event says where it went");
        }

        foreach (var id in killedAndVanished)
        {
            mismatches.Add($"card {id} was killed and never appeared in a captured zone again");
        }

        if (createdWithoutId > 0)
        {
            notes.Add($"{createdWithoutId} creations had no summon event, so their card id is unknown");
        }

        if (leftForUncapturedZone.Count > 0)
        {
            notes.Add($"{leftForUncapturedZone.Count} cards left for an uncaptured container (board, spell area, lounge): {string.Join(", ", leftForUncapturedZone)}");
        }

        if (buried > 0)
        {
            notes.Add($"{buried} killed cards were buried in a captured zone as expected");
        }

        return new PlayerReconciliation
        {
            PlayerIndex = player.PlayerIndex,
            OpeningTrigger = player.OpeningTrigger,
            CompositionMatchesOpeningDeck = compositionMatches,
            OpeningDeckSize = opening?.Count ?? 0,
            CompositionTotal = DeckComposition.TotalCopies(player.Composition),
            OpeningDeckIds = Ids(opening),
            FinalHandIds = Ids(player.Hand),
            FinalDeckIds = Ids(player.Deck),
            FinalGraveyardIds = Ids(player.Graveyard),
            CapturedCardCount = player.CapturedCardCount,
            CreatedIds = Sorted(createdIds),
            CreatedWithoutCardId = createdWithoutId,
            PlacedIds = Sorted(player.Placed),
            DepartedIds = departures,
            LeftForUncapturedZone = leftForUncapturedZone,
            UnexplainedDepartures = unexplained,
            KilledIds = Sorted(player.Killed),
            BuriedKills = buried,
            KilledAndVanished = killedAndVanished,
            Mismatches = mismatches,
            Notes = notes
        };
    }

    /// <summary>The statement being checked: the composition holds exactly the cards that were dealt.</summary>
    private static bool MatchesComposition(IReadOnlyList<DeckCompositionEntry> composition, IReadOnlyList<RawCardRef> deck)
    {
        // If two entries share a key, the later entry's copies replace the earlier one's.
        var expected = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var entry in composition)
        {
            expected[entry.Key] = entry.Copies;
        }

        var actual = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var card in deck)
        {
            actual[card.Key] = actual.TryGetValue(card.Key, out var count) ? count + 1 : 1;
        }

        // Differing key counts already rule out a match, so the per-key loop only has to look up
        // the expected keys. Example: expected {A:2, B:1} against deck [A, B, A] gives {A:2, B:1}
        // and matches; [A, A, B, B] fails on B.
        if (expected.Count != actual.Count)
        {
            return false;
        }

        foreach (var (key, copies) in expected)
        {
            if (!actual.TryGetValue(key, out var count) || count != copies)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Keeps the first occurrence of each id, then sorts ascending, so callers get an ordered set.
    /// </summary>
    private static List<int> Distinct(IReadOnlyList<int> ids)
    {
        var distinct = new List<int>();
        var seen = new HashSet<int>();
        foreach (var id in ids)
        {
            if (seen.Add(id))
            {
                distinct.Add(id);
            }
        }

        distinct.Sort();
        return distinct;
    }

    /// <summary>
    /// Copies the input first so Distinct can work on a list whatever sequence was passed.
    /// </summary>
    private static List<int> Sorted(IEnumerable<int> ids)
    {
        return Distinct(new List<int>(ids));
    }

    /// <summary>
    /// A null zone yields an empty list rather than null.
    /// </summary>
    private static List<int> Ids(IReadOnlyList<RawCardRef>? cards)
    {
        var ids = new List<int>();
        if (cards is null)
        {
            return ids;
        }

        foreach (var card in cards)
        {
            ids.Add(card.Id);
        }

        return ids;
    }
}
