using OriginsDeckTracker.Core.Model;

namespace OriginsDeckTracker.Core.Tracker;

/// <summary>
/// Which of a player's cards the local client may read.
///
/// <para>
/// Cards are identified by id for every player. An opponent's hand and deck keep their ids but lose
/// key and name; every other zone stays visible. An opponent's decklist keeps only its Commander
/// entries, and an opponent's private actions (drawing, or moves into and summons from hand and deck)
/// are hidden.
/// </para>
///
/// <para>
/// The rules are pure functions over the decoded data and never look at the environment.
/// </para>
/// </summary>
public static class HiddenInfo
{
    /// <summary>
    /// Whether a player index is an opponent relative to the local player.
    ///
    /// <para>
    /// Both indexes must be known before anything is stripped: a negative (unknown) index on either
    /// side makes no player an opponent.
    /// </para>
    /// </summary>
    public static bool IsOpponent(int playerIndex, int localPlayerIndex) =>
        playerIndex >= 0 && localPlayerIndex >= 0 && playerIndex != localPlayerIndex;

    /// <summary>
    /// Whether held-card identity may be read for a player: always when nothing is stripped,
    /// otherwise only for a player who is not an opponent.
    /// </summary>
    public static bool MayReadHeldCards(int playerIndex, int localPlayerIndex, bool stripped) =>
        !stripped || !IsOpponent(playerIndex, localPlayerIndex);

    /// <summary>
    /// A decklist reduced to its Commander entries; every other entry is dropped.
    /// </summary>
    public static IReadOnlyList<DeckCompositionEntry> Decklist(IReadOnlyList<DeckCompositionEntry> decklist)
    {
        // Sized for one Commander, but every Commander entry is kept, so a list with both an _MC_
        // and an _SC_ key returns two.
        List<DeckCompositionEntry> result = new(1);
        foreach (DeckCompositionEntry entry in decklist)
        {
            if (entry.Role == DeckCardRole.Commander)
            {
                result.Add(entry);
            }
        }

        return result;
    }

    /// <summary>
    /// A zone's cards with keys and names cleared, keeping every Id. Only an opponent's hand and deck
    /// carry this; battlefield, graveyard, lounge, spell area, and purgatory are not stripped.
    /// </summary>
    public static IReadOnlyList<RawCardRef> Cards(IReadOnlyList<RawCardRef> cards)
    {
        List<RawCardRef> result = new(cards.Count);
        foreach (RawCardRef reference in cards)
        {
            // The Id is kept so cards stay trackable across zones; only identity is blanked, to
            // empty strings rather than null.
            result.Add(new RawCardRef { Id = reference.Id, Key = "", Name = "" });
        }

        return result;
    }

    /// <summary>
    /// A snapshot with the opponent's lines stripped: deck name cleared and hand and deck cards
    /// reduced to their ids. The local player's lines pass through unchanged.
    /// </summary>
    public static RawStateSnapshot Snapshot(RawStateSnapshot snapshot, int localPlayerIndex)
    {
        // Player order and count are preserved; a negative localPlayerIndex makes IsOpponent false
        // for all, so every player passes through unchanged.
        List<RawPlayerState> players = new(snapshot.Players.Count);
        foreach (RawPlayerState player in snapshot.Players)
        {
            // The rebuild copies only the listed fields; Graveyard is passed by reference as a
            // visible zone, and any other member of RawPlayerState is not carried over.
            players.Add(IsOpponent(player.PlayerIndex, localPlayerIndex)
                ? new RawPlayerState
                {
                    PlayerIndex = player.PlayerIndex,
                    Mana = player.Mana,
                    BaseMana = player.BaseMana,
                    DeckName = "",
                    Hand = Cards(player.Hand),
                    Deck = Cards(player.Deck),
                    Graveyard = player.Graveyard,
                }
                : player);
        }

        return new RawStateSnapshot
        {
            AtMilliseconds = snapshot.AtMilliseconds,
            Trigger = snapshot.Trigger,
            Players = players,
        };
    }

    /// <summary>
    /// Whether an event is the opponent's own private action: a card moved or summoned with the hand
    /// or deck as its container, or a draw. Everything else stays visible.
    /// </summary>
    public static bool IsHiddenEvent(RawGameEvent gameEvent, int localPlayerIndex) =>
        IsHiddenEvent(EventTranslator.Translate(gameEvent), localPlayerIndex);

    /// <summary>
    /// An event with no PlayerIndex is never hidden, because the opponent check needs a known
    /// player on both sides.
    /// </summary>
    public static bool IsHiddenEvent(TrackerEvent translated, int localPlayerIndex) =>
        translated.PlayerIndex is { } playerIndex && IsOpponent(playerIndex, localPlayerIndex) &&
        translated.Kind switch
        {
            TrackerEventKind.CardMoved => translated.Container is Containers.Hand or Containers.Deck,
            TrackerEventKind.CardSummoned => translated.Container is Containers.Hand or Containers.Deck,
            TrackerEventKind.CardDrawn => true,
            _ => false,
        };
}
