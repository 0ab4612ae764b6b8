/*
 * Each method builds one recording line as a JsonObject, whose fields keep the order they are
 * added in, and passes it to JsonText.Serialize without indentation. Every line therefore comes
 * out as a single-line JSON object with its "t" tag first. Nested parts (users, cards, players,
 * the mulligan) are lists of JsonObject, which serialize as arrays of objects. Null arguments are
 * still added and written as JSON null, so every line of one kind carries the same set of fields.
 */
using System.Globalization;
using OriginsDeckTracker.Core.Json;
using OriginsDeckTracker.Core.Model;
using OriginsDeckTracker.Core.Replay;
using OriginsDeckTracker.Core.Tracker;

namespace OriginsDeckTracker.Core.Logging;

/// <summary>
/// The lines of a session recording (<c>events.jsonl</c>), one JSON object each, tagged by
/// <c>"t"</c>: the writer side of <see cref="SessionReader"/>.
/// </summary>
public static class EventLogFormat
{
    /// <summary>The recording schema stamped on the meta line.</summary>
    public const int Schema = 1;

    /// <summary>
    /// The start time is converted to UTC before the round-trip "o" format is applied, so any
    /// offset in the argument is folded into the instant and the text ends in Z.
    /// </summary>
    public static string Meta(string toolVersion, string matchId, bool online, int local, int opponent,
        DateTimeOffset startedAtUtc, string? matchType, SessionFlags? flags, IReadOnlyList<PlayerIdentity>? users,
        bool hideOpponent, string? gameVersion)
    {
        // A null users list is written as an empty array. Flags are different: when absent they
        // are written as null.
        var userList = new List<object?>();
        foreach (var user in users ?? Array.Empty<PlayerIdentity>())
            userList.Add(new JsonObject()
                .Add("player", user.PlayerIndex)
                .Add("beamableId", user.BeamableId)
                .Add("koinId", user.KoinId)
                .Add("name", user.DisplayName)
                .Add("rank", user.Rank)
                .Add("isBot", user.IsBot));
        return JsonText.Serialize(new JsonObject()
            .Add("t", "meta")
            .Add("schema", Schema)
            .Add("version", toolVersion)
            .Add("matchId", matchId)
            .Add("online", online)
            .Add("local", local)
            .Add("opponent", opponent)
            .Add("startedUtc", startedAtUtc.UtcDateTime.ToString("o", CultureInfo.InvariantCulture))
            .Add("matchType", matchType)
            .Add("gameVersion", gameVersion)
            .Add("flags", flags is null ? null : FlagsJson(flags))
            .Add("users", userList)
            .Add("hideOpponent", hideOpponent));
    }

    /// <summary>
    /// The payload dictionary goes out as a nested JSON object, because JsonText writes any
    /// sequence of string-keyed pairs as an object. It is the same dictionary that EventTranslator
    /// reads fields from.
    /// </summary>
    public static string Raw(RawGameEvent gameEvent)
        => JsonText.Serialize(new JsonObject()
            .Add("t", "raw")
            .Add("seq", gameEvent.Sequence)
            .Add("ms", gameEvent.AtMilliseconds)
            .Add("source", gameEvent.Source)
            .Add("type", gameEvent.Type)
            .Add("eventType", gameEvent.EventType)
            .Add("id", gameEvent.Id)
            .Add("parentId", gameEvent.ParentId)
            .Add("debugName", gameEvent.DebugName)
            .Add("tags", gameEvent.Tags)
            .Add("cardKey", gameEvent.CardKey)
            .Add("cardName", gameEvent.CardName)
            .Add("token", gameEvent.Token)
            .Add("data", gameEvent.Data));

    /// <summary>
    /// Cards are written in the list's order, one key/name object per entry, so two copies of a
    /// card appear as two entries.
    /// </summary>
    public static string Deck(long ms, int player, List<(string Key, string Name)> cards)
    {
        var list = new List<object?>(cards.Count);
        foreach (var (key, name) in cards)
            list.Add(new JsonObject().Add("key", key).Add("name", name));
        return JsonText.Serialize(new JsonObject().Add("t", "deck").Add("ms", ms).Add("player", player).Add("cards", list));
    }

    /// <summary>
    /// Players appear in snapshot order. Each one carries its hand, deck and graveyard as card
    /// arrays built by Cards.
    /// </summary>
    public static string State(RawStateSnapshot snapshot)
    {
        var players = new List<object?>(snapshot.Players.Count);
        foreach (var player in snapshot.Players)
            players.Add(new JsonObject()
                .Add("player", player.PlayerIndex)
                .Add("mana", player.Mana)
                .Add("baseMana", player.BaseMana)
                .Add("deckName", player.DeckName)
                .Add("hand", Cards(player.Hand))
                .Add("deck", Cards(player.Deck))
                .Add("graveyard", Cards(player.Graveyard)));
        return JsonText.Serialize(new JsonObject()
            .Add("t", "state").Add("ms", snapshot.AtMilliseconds).Add("trigger", snapshot.Trigger).Add("players", players));
    }

    /// <summary>
    /// Without a mulligan record the field is JSON null. With one, the kept and thrown cards go out
    /// as card arrays of the same shape as the state line's zones.
    /// </summary>
    public static string End(long ms, string reason, int captured, int history, int snapshots, MulliganRecord? mulligan)
        => JsonText.Serialize(new JsonObject()
            .Add("t", "end")
            .Add("ms", ms)
            .Add("reason", reason)
            .Add("captured", captured)
            .Add("history", history)
            .Add("snapshots", snapshots)
            .Add("mulligan", mulligan is null ? null : new JsonObject()
                .Add("active", mulligan.Active)
                .Add("kept", Cards(mulligan.Kept))
                .Add("thrown", Cards(mulligan.Thrown))));

    /// <summary>The flags object, as the meta line and <c>state.json</c> carry it.</summary>
    public static JsonObject FlagsJson(SessionFlags flags)
        => new JsonObject()
            .Add("isBotMatch", flags.IsBotMatch)
            .Add("isPracticeBot", flags.IsPracticeBot)
            .Add("isTutorial", flags.IsTutorial)
            .Add("isSpectator", flags.IsSpectator)
            .Add("isReplay", flags.IsReplay)
            .Add("isRoomBattle", flags.IsRoomBattle)
            .Add("hidesRankDisplay", flags.HidesRankDisplay)
            .Add("isBossFight", flags.IsBossFight)
            .Add("awardsNoVictoryPoints", flags.AwardsNoVictoryPoints)
            .Add("isEarlyFtueMatch", flags.IsEarlyFtueMatch);

    /// <summary>
    /// Maps card references to {id, key, name, token} objects in their given order; an empty list
    /// gives an empty array.
    /// </summary>
    private static List<object?> Cards(IReadOnlyList<RawCardRef> cards)
    {
        // Capacity is set to the input count, as exactly one object is added per card.
        var list = new List<object?>(cards.Count);
        foreach (var card in cards)
            list.Add(new JsonObject().Add("id", card.Id).Add("key", card.Key).Add("name", card.Name).Add("token", card.Token));
        return list;
    }
}
