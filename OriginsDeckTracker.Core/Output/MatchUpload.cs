/*
 * Turns a replay result into the versioned upload JSON object. Build first derives turn windows
 * from the recorded snapshots, taking each snapshot's turn as the highest base mana among its
 * players minus one, floored at zero. It then places plays, effect events and local-player draws
 * into those windows by elapsed time, so all lists share one turn numbering. Player rows carry
 * identity, decklist, mulligan and a turn-one hand, and effect events without a player are
 * attributed through card owners inferred from snapshot zones and create or summon events. Result
 * and status strings come from the passed summary, or from the state's own result when none is
 * given.
 */
using System.Globalization;
using OriginsDeckTracker.Core.Model;
using OriginsDeckTracker.Core.Replay;
using OriginsDeckTracker.Core.Tracker;
using OriginsDeckTracker.Core.Json;

namespace OriginsDeckTracker.Core.Output;

/// <summary>
/// Builds the versioned JSON document a browser handoff verifies. Timeline markers
/// are elapsed-time anchors only; the snapshots remain the authoritative source.
/// </summary>
public static class MatchUpload
{
    /// <summary>
    /// Emitted as the document's schemaVersion field, ahead of the tracker version string supplied
    /// by the caller.
    /// </summary>
    public const int SchemaVersion = 2;
    public const string FileName = "upload.json";

    /// <summary>Practice matches stay local and must never reach the upload path.</summary>
    public static bool Uploadable(string matchType) =>
        !string.Equals(matchType, "Practice", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A non-null result argument takes precedence over state.Result for both the result and
    /// resultStatus fields. Metadata may be null; every field read from it then falls back to
    /// empty, null, false or "unknown".
    /// </summary>
    public static JsonObject Build(ReplayResult replay, string trackerVersion,
        MatchResultSummary? result = null)
    {
        var state = replay.State;
        var meta = state.Meta;
        // With no metadata the local index is -1, which matches no player: isLocal is false
        // everywhere, OpeningHand returns null and Draws returns an empty list.
        var local = meta?.LocalPlayerIndex ?? -1;
        var readerResult = result ?? state.Result;
        // Computed once and passed to TurnRows, Plays, Events and Draws, so every turn number in
        // the document comes from the same windows.
        var turns = TurnWindows(replay.Recording.Snapshots, replay.Timeline);
        var openingHand = OpeningHand(replay.Recording.Snapshots, local);

        var players = new List<object>(state.Players.Count);
        foreach (var player in state.Players)
        {
            players.Add(PlayerJson(player, local, meta?.User(player.PlayerIndex), openingHand));
        }

        return new JsonObject()
            .Add("schemaVersion", SchemaVersion)
            .Add("trackerVersion", trackerVersion)
            .Add("match", new JsonObject()
                .Add("gameMatchId", meta?.MatchId ?? string.Empty)
                .Add("startedAtUtc", Iso(meta?.StartedAtUtc))
                .Add("completedAtUtc", CompletedAt(meta, state))
                .Add("durationMs", state.Ended ? state.AtMilliseconds : null)
                .Add("gameVersion", string.IsNullOrWhiteSpace(meta?.GameVersion) ? "unknown" : meta.GameVersion)
                .Add("mode", string.IsNullOrWhiteSpace(meta?.MatchType) ? "unknown" : meta.MatchType)
                .Add("result", ResultName(readerResult, local))
                .Add("resultStatus", StatusName(state.Ended, readerResult))
                .Add("flags", Flags(meta?.Flags))
                .Add("turns", TurnRows(turns)))
            .Add("players", players)
            .Add("cardPlays", Plays(replay.Timeline, turns, state))
            .Add("events", Events(replay.Timeline, replay.Recording.Snapshots, turns))
            .Add("draws", Draws(replay.Recording.Snapshots, turns, local));
    }

    /// <summary>
    /// Returns the local player's hand keys from the first snapshot whose turn signal is at least
    /// 1, meaning some player has base mana of 2 or more. Example: base manas 1 and 1 give turn 0
    /// and the snapshot is skipped, while 2 and 1 give turn 1 and the hand is returned. A
    /// qualifying snapshot that lacks the local player falls through to the next one. Returns null
    /// if no snapshot qualifies.
    /// </summary>
    private static List<object>? OpeningHand(IReadOnlyList<RawStateSnapshot> snapshots, int local)
    {
        foreach (var snapshot in snapshots)
        {
            var active = 0;
            foreach (var player in snapshot.Players)
            {
                active = Math.Max(active, player.BaseMana);
            }
            // Uses the same turn formula as TurnWindows, so "turn one" here matches turn 1 in the
            // turns list.
            if (Math.Max(0, active - 1) < 1)
            {
                continue;
            }
            foreach (var player in snapshot.Players)
            {
                if (player.PlayerIndex == local)
                {
                    return Keys(player.Hand);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Only a change in the turn signal from the previous snapshot opens a window, so a value that
    /// drops back still starts a new window. Example: snapshots at 0, 500 and 900 ms with highest
    /// base mana 1, 1 and 2 give turn 0 starting at 0 ms and turn 1 starting at 900 ms. Each window
    /// runs up to the next window's start, and the last is open-ended.
    /// </summary>
    private static List<TurnWindow> TurnWindows(
        IReadOnlyList<RawStateSnapshot> snapshots,
        IReadOnlyList<TrackerEvent> timeline)
    {
        var starts = new List<(int Turn, long Milliseconds, IReadOnlyList<RawPlayerState> Players)>();
        foreach (var snapshot in snapshots)
        {
            var active = 0;
            foreach (var player in snapshot.Players)
            {
                active = Math.Max(active, player.BaseMana);
            }
            var turn = Math.Max(0, active - 1);
            // Snapshots are replay-relative. If interpolation emits two frames with
            // the same active-mana signal, the earliest is the turn's anchor.
            if (starts.Count == 0 || starts[^1].Turn != turn)
            {
                starts.Add((turn, snapshot.AtMilliseconds, snapshot.Players));
            }
        }
        var windows = new List<TurnWindow>(starts.Count);
        for (var index = 0; index < starts.Count; index++)
        {
            var start = starts[index].Milliseconds;
            var end = index + 1 < starts.Count ? starts[index + 1].Milliseconds : long.MaxValue;
            // A turn belongs to whoever acts in its exclusive time window. Turn zero has
            // no acting events, so its active player is unknown rather than guessed.
            int? active = null;
            // The first summon or draw event carrying a player inside the window decides the
            // active player. Later events in the same window are ignored.
            foreach (var entry in timeline)
            {
                if (entry.AtMilliseconds >= start && entry.AtMilliseconds < end &&
                    (entry.Kind == TrackerEventKind.CardSummoned ||
                     entry.Kind == TrackerEventKind.CardDrawn) &&
                    entry.PlayerIndex is { } player)
                {
                    active = player;
                    break;
                }
            }
            // Stores the player states of the anchoring snapshot, so TurnRows reports mana and
            // counts as they stood when the turn began. An undecided active player is stored as
            // -1.
            windows.Add(new TurnWindow(starts[index].Turn, start, starts[index].Players, active ?? -1));
        }
        return windows;
    }

    /// <summary>
    /// Emits one row per turn window, giving per-player mana, base mana, hand count and deck count
    /// from that window's anchoring snapshot.
    /// </summary>
    private static List<object> TurnRows(IReadOnlyList<TurnWindow> turns)
    {
        var rows = new List<object>(turns.Count);
        foreach (var turn in turns)
        {
            var players = new List<object>(turn.Players.Count);
            foreach (var player in turn.Players)
            {
                players.Add(new JsonObject()
                    .Add("playerIndex", player.PlayerIndex)
                    .Add("mana", player.Mana)
                    .Add("baseMana", player.BaseMana)
                    .Add("handCount", player.Hand.Count)
                    .Add("deckCount", player.Deck.Count));
            }
            rows.Add(new JsonObject()
                .Add("turn", turn.Turn)
                .Add("activePlayerIndex", turn.ActivePlayer)
                .Add("players", players));
        }
        return rows;
    }

    /// <summary>
    /// The first snapshot containing the local player seeds both sets with its hand and records no
    /// draws. Each later snapshot reports every hand card whose id was never seen in hand before.
    /// Example: hands {1,2}, then {1,2,5}, then {1,5}, then {1,5,2} yield one row, for card 5; card
    /// 2 returning is not reported because initial still holds it.
    /// </summary>
    private static List<object> Draws(
        IReadOnlyList<RawStateSnapshot> snapshots,
        IReadOnlyList<TurnWindow> turns,
        int local)
    {
        var rows = new List<object>();
        var initial = new HashSet<int>();
        var current = new HashSet<int>();
        var first = true;
        foreach (var snapshot in snapshots)
        {
            RawPlayerState? localPlayer = null;
            foreach (var player in snapshot.Players)
            {
                if (player.PlayerIndex == local)
                {
                    localPlayer = player;
                    break;
                }
            }
            if (localPlayer is null)
            {
                continue;
            }
            if (first)
            {
                // Establish the opening hand directly.
                foreach (var card in localPlayer.Hand)
                {
                    initial.Add(card.Id);
                    current.Add(card.Id);
                }
                first = false;
            }
            else
            {
                // A card entering hand that wasn't there before is a mid-game draw.
                foreach (var card in localPlayer.Hand)
                {
                    // A card with a blank key is skipped, but the refresh below still records its
                    // id. It is therefore never reported later, even if a key appears.
                    if (current.Contains(card.Id) || initial.Contains(card.Id) ||
                        string.IsNullOrWhiteSpace(card.Key))
                    {
                        continue;
                    }
                    rows.Add(new JsonObject()
                        .Add("turn", TurnAt(turns, snapshot.AtMilliseconds))
                        .Add("elapsedMs", snapshot.AtMilliseconds)
                        .Add("cardKey", card.Key));
                }
                // Rebuilding current after the scan means the next snapshot is compared with this
                // hand, while initial keeps growing with every id ever held.
                current.Clear();
                foreach (var card in localPlayer.Hand)
                {
                    current.Add(card.Id);
                    initial.Add(card.Id);
                }
            }
        }
        return rows;
    }

    /// <summary>
    /// A first pass maps each card id to its earliest non-blank key in the timeline, so a related
    /// card can be named even when only its id is on the event.
    /// </summary>
    private static List<object> Events(
        IReadOnlyList<TrackerEvent> timeline,
        IReadOnlyList<RawStateSnapshot> snapshots,
        IReadOnlyList<TurnWindow> turns)
    {
        var keys = new Dictionary<int, string>();
        foreach (var entry in timeline)
        {
            if (entry.CardId is { } id && !string.IsNullOrWhiteSpace(entry.Key))
            {
                keys.TryAdd(id, entry.Key);
            }
        }
        var owners = Owners(snapshots, timeline);
        var result = new List<object>();
        foreach (var entry in timeline)
        {
            // These effects are the ones the verifier can check against the entity
            // graph.
            var kind = entry.Kind switch
            {
                TrackerEventKind.CardKilled => "kill",
                TrackerEventKind.DamageDealt => "damage",
                TrackerEventKind.CardHealed => "heal",
                TrackerEventKind.LocationRevealed => "location",
                TrackerEventKind.TowerUpgraded => "tower",
                _ => null
            };
            if (kind is null)
            {
                continue;
            }
            // relatedCardKey is null when the event has no related id or that id never appeared
            // with a key.
            var related = entry.RelatedCardId is { } relatedId &&
                keys.TryGetValue(relatedId, out var relatedKey)
                ? relatedKey
                : null;
            // The event's own player wins. Otherwise the card's inferred owner is used, and -1 is
            // written when neither is known.
            var actor = entry.PlayerIndex
                ?? (entry.CardId is { } cardId && owners.TryGetValue(cardId, out var owner)
                    ? owner
                    : -1);
            result.Add(new JsonObject()
                .Add("turn", TurnAt(turns, entry.AtMilliseconds))
                .Add("elapsedMs", entry.AtMilliseconds)
                .Add("kind", kind)
                .Add("playerIndex", actor)
                .Add("cardKey", string.IsNullOrWhiteSpace(entry.Key) ? null : entry.Key)
                .Add("instanceId", entry.CardId)
                .Add("relatedCardKey", related)
                .Add("amount", entry.Amount));
        }
        return result;
    }

    /// <summary>
    /// Ownership is built in two passes. Snapshot zones (hand, deck, graveyard) fill it first, with
    /// the first sighting kept through TryAdd. Then create and summon events that carry a player
    /// overwrite it, the last such event for a card winning.
    /// </summary>
    private static Dictionary<int, int> Owners(
        IReadOnlyList<RawStateSnapshot> snapshots,
        IReadOnlyList<TrackerEvent> timeline)
    {
        var owners = new Dictionary<int, int>();
        foreach (var snapshot in snapshots)
        {
            foreach (var player in snapshot.Players)
            {
                AddZone(owners, player.Hand, player.PlayerIndex);
                AddZone(owners, player.Deck, player.PlayerIndex);
                AddZone(owners, player.Graveyard, player.PlayerIndex);
            }
        }
        foreach (var entry in timeline)
        {
            if (entry.CardId is { } cardId && entry.PlayerIndex is { } player &&
                (entry.Kind == TrackerEventKind.CardCreated ||
                 entry.Kind == TrackerEventKind.CardSummoned))
            {
                owners[cardId] = player;
            }
        }
        return owners;
    }

    private static void AddZone(
        Dictionary<int, int> owners, IReadOnlyList<RawCardRef> cards, int player)
    {
        foreach (var card in cards)
        {
            owners.TryAdd(card.Id, player);
        }
    }

    /// <summary>
    /// Returns the turn of the last window starting at or before the given time. A time before the
    /// first window gets the first window's turn, and an empty list gives 0. Example: windows turn
    /// 0 at 0 ms and turn 1 at 900 ms map 899 ms to 0 and 900 ms to 1. The early break relies on
    /// windows being in ascending start order.
    /// </summary>
    private static int TurnAt(IReadOnlyList<TurnWindow> turns, long atMilliseconds)
    {
        var turn = turns.Count > 0 ? turns[0].Turn : 0;
        foreach (var window in turns)
        {
            if (window.StartMilliseconds > atMilliseconds)
            {
                break;
            }
            turn = window.Turn;
        }
        return turn;
    }

    /// <summary>
    /// Decklist entries with blank keys are dropped, and deckName is only written when non-blank.
    /// turnOneHand prefers the snapshot opening hand for the local player, then the kept mulligan
    /// cards, then an empty list. A local player with no qualifying snapshot therefore also falls
    /// back to the mulligan.
    /// </summary>
    private static JsonObject PlayerJson(
        TrackerPlayerState player, int local, PlayerIdentity? identity,
        IReadOnlyList<object>? openingHand)
    {
        var deck = new List<object>(player.Decklist.Count);
        foreach (var entry in player.Decklist)
        {
            if (string.IsNullOrWhiteSpace(entry.Key))
            {
                continue;
            }
            deck.Add(new JsonObject()
                .Add("cardKey", entry.Key)
                .Add("quantity", entry.Copies)
                .Add("role", entry.Role.ToString()));
        }
        var mulligan = player.Mulligan is { } choice
            ? new JsonObject().Add("kept", Keys(choice.Kept)).Add("returned", Keys(choice.Thrown))
            : null;
        var json = new JsonObject()
            .Add("playerIndex", player.PlayerIndex)
            .Add("isLocal", player.PlayerIndex == local)
            .Add("beamableId", identity?.BeamableId)
            .Add("koinId", identity?.KoinId)
            .Add("displayName", identity?.DisplayName)
            .Add("rankAtMatch", identity?.Rank)
            .Add("isBot", identity?.IsBot == true);
        if (!string.IsNullOrWhiteSpace(player.DeckName))
        {
            json.Add("deckName", player.DeckName);
        }
        return json
            .Add("deck", deck)
            .Add("mulligan", mulligan)
            .Add("turnOneHand", player.PlayerIndex == local && openingHand is not null
                ? openingHand
                : player.Mulligan is { } hand ? Keys(hand.Kept) : new List<object>());
    }

    /// <summary>
    /// Sequence numbers start at 1 and count only emitted plays, in timeline order across both
    /// players.
    /// </summary>
    private static List<object> Plays(
        IReadOnlyList<TrackerEvent> timeline,
        IReadOnlyList<TurnWindow> turns,
        MatchState state)
    {
        var plays = new List<object>();
        var sequence = 0;
        foreach (var entry in timeline)
        {
            // Only summons are plays (draws have their own list); entries with a blank key or no
            // player are skipped and consume no sequence number.
            if (entry.Kind != TrackerEventKind.CardSummoned ||
                string.IsNullOrWhiteSpace(entry.Key) || entry.PlayerIndex is not { } player)
            {
                continue;
            }
            sequence++;
            plays.Add(new JsonObject()
                .Add("sequence", sequence)
                .Add("turn", TurnAt(turns, entry.AtMilliseconds))
                .Add("elapsedMs", entry.AtMilliseconds)
                .Add("playerIndex", player)
                .Add("cardKey", entry.Key)
                .Add("cardInstanceId", entry.CardId)
                .Add("origin", Origin(entry, state, player)));
        }
        return plays;
    }

    /// <summary>
    /// Any play carrying a create-event id is "generated". Otherwise it is "deck" when the key
    /// exactly matches, case-sensitive, any decklist entry of the playing player. Anything else is
    /// "unknown", including players absent from the state.
    /// </summary>
    private static string Origin(TrackerEvent entry, MatchState state, int player)
    {
        if (entry.CreateEventId.HasValue)
        {
            return "generated";
        }
        foreach (var candidate in state.Players)
        {
            if (candidate.PlayerIndex != player)
            {
                continue;
            }
            foreach (var deck in candidate.Decklist)
            {
                if (string.Equals(deck.Key, entry.Key, StringComparison.Ordinal))
                {
                    return "deck";
                }
            }
        }
        return "unknown";
    }

    /// <summary>
    /// Derived, not read: the session start plus the elapsed milliseconds of the ended state.
    /// Example: 90,000 ms after the start gives a time one and a half minutes later. It is null
    /// until the match ends or when the start is unknown.
    /// </summary>
    private static string? CompletedAt(SessionMeta? meta, MatchState state)
    {
        return state.Ended && meta?.StartedAtUtc is { } start
            ? Iso(start.AddMilliseconds(state.AtMilliseconds))
            : null;
    }

    /// <summary>
    /// The round-trip "o" format after conversion to UTC keeps offsets out of the output. A null
    /// input stays null.
    /// </summary>
    private static string? Iso(DateTimeOffset? at) =>
        at?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// An abort or a missing summary gives "unknown". A local win gives "win". Otherwise the result
    /// is "draw" when no other player won and "loss" when one did. A local player missing from the
    /// summary is judged only by the other players, and with local -1 every winner counts as an
    /// opponent.
    /// </summary>
    private static string ResultName(MatchResultSummary? result, int local)
    {
        if (result is null || result.DidAbort)
        {
            return "unknown";
        }
        bool? localWon = null;
        var opponentWon = false;
        foreach (var player in result.Players)
        {
            if (player.PlayerIndex == local)
            {
                localWon = player.DidWin;
            }
            else if (player.DidWin)
            {
                opponentWon = true;
            }
        }
        return localWon == true ? "win" : !opponentWon ? "draw" : "loss";
    }

    // Without an ended match and a result the upload stays incomplete: it must
    // never claim a result the tracker declined to attribute.
    private static string StatusName(bool ended, MatchResultSummary? result)
    {
        // An abort wins over everything else, even for a match that has not ended.
        if (result?.DidAbort == true)
        {
            return "abandoned";
        }
        return !ended || result is null ? "incomplete" : "confirmed";
    }

    /// <summary>
    /// A missing flags object writes every flag as false rather than null.
    /// </summary>
    private static JsonObject Flags(SessionFlags? flags) => new JsonObject()
        .Add("isBotMatch", flags?.IsBotMatch == true)
        .Add("isPracticeBot", flags?.IsPracticeBot == true)
        .Add("isTutorial", flags?.IsTutorial == true)
        .Add("isReplay", flags?.IsReplay == true)
        .Add("isSpectator", flags?.IsSpectator == true);

    /// <summary>
    /// Blank keys are dropped while order is kept, so the list can be shorter than the card list it
    /// came from.
    /// </summary>
    private static List<object> Keys(IReadOnlyList<RawCardRef> cards)
    {
        var result = new List<object>(cards.Count);
        foreach (var card in cards)
        {
            if (!string.IsNullOrWhiteSpace(card.Key))
            {
                result.Add(card.Key);
            }
        }
        return result;
    }

    /// <summary>
    /// ActivePlayer is -1 when no summon or draw with a player fell inside the window.
    /// </summary>
    private sealed record TurnWindow(
        int Turn, long StartMilliseconds, IReadOnlyList<RawPlayerState> Players,
        int ActivePlayer);
}
