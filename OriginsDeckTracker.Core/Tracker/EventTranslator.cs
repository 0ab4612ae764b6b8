/*
 * Translate looks up the raw event's type in Rows and falls back to an Unknown row that names no
 * fields. It fills each tracker field by walking the row's path into the payload with Field and
 * then narrowing the value: Id for card, player and create-event ids, Text for strings, and a
 * long-or-int test for amounts. Card key and name come from the payload when either is found, and
 * otherwise from the identity on the raw record. Rows is a static table that is read on every call
 * and never written after it is built. CreatedCardKey runs a full translation and keeps only the
 * key.
 */
using OriginsDeckTracker.Core.Json;
using OriginsDeckTracker.Core.Model;

namespace OriginsDeckTracker.Core.Tracker;

/// <summary>
/// Turns raw game events into tracker events through one <see cref="EventTranslation"/> row per
/// game event class. A field name may be a dotted path into a nested payload object
/// (<c>Card.key</c>); an id field holding an object gives that object's <c>id</c>, a creator
/// field its <c>name</c>.
/// </summary>
public static class EventTranslator
{
    /// <summary>
    /// Type names match case-sensitively. Two game classes share CardMoved, so afterwards only Type
    /// tells them apart. Transforms take key and name from NewCard, so the event names the card it
    /// became. Swaps and shuffles name no key or name path, so their key and name always come from
    /// the raw record.
    /// </summary>
    private static readonly Dictionary<string, EventTranslation> Rows = new(StringComparer.Ordinal)
    {
        ["MatchStartedEvent"] = new(TrackerEventKind.MatchStarted),
        ["MatchEndedEvent"] = new(TrackerEventKind.MatchEnded, LabelField: "Reason"),
        ["SimulationEndedEvent"] = new(TrackerEventKind.SimulationEnded),
        ["MulliganStartedEvent"] = new(TrackerEventKind.Phase),
        ["TurnStartedEvent"] = new(TrackerEventKind.Phase, PlayerIdField: "PlayerIndex", AmountField: "TurnNumber"),
        ["TurnEndedEvent"] = new(TrackerEventKind.Phase, PlayerIdField: "PlayerIndex", AmountField: "TurnNumber"),
        ["MarkerEvent"] = new(TrackerEventKind.Marker, LabelField: "Label"),
        ["EventGroupEvent"] = new(TrackerEventKind.Grouping, LabelField: "GroupName"),
        ["CombatEvent"] = new(TrackerEventKind.Combat, "Attacker", "Defender", KeyPath: "Attacker.key", NamePath: "Attacker.name"),
        ["AbilityResolvedEvent"] = new(TrackerEventKind.AbilityResolved, "Source", KeyPath: "Source.key",
            NamePath: "Source.name", LabelField: "AbilityName"),
        ["LocationRevealedEvent"] = new(TrackerEventKind.LocationRevealed, KeyPath: "Location.key", NamePath: "Location.name"),
        ["TowerUpgradedEvent"] = new(TrackerEventKind.TowerUpgraded, "Tower", PlayerIdField: "PlayerIndex",
            KeyPath: "Tower.key", NamePath: "Tower.name", AmountField: "Level"),
        ["CreateCardEvent"] = new(TrackerEventKind.CardCreated, RelatedCardIdField: "CreatedCardId",
            PlayerIdField: "PlayerIndex", KeyPath: "Card.key", NamePath: "Card.name", CreatorField: "Creator"),
        ["SummonCardEvent"] = new(TrackerEventKind.CardSummoned, "Card", CreateEventIdField: "CreateEvent",
            PlayerIdField: "PlayerIndex", ContainerField: "ToContainer", KeyPath: "Card.key", NamePath: "Card.name"),
        ["PlaceCardEvent"] = new(TrackerEventKind.CardPlaced, "Card", PlayerIdField: "PlayerIndex",
            KeyPath: "Card.key", NamePath: "Card.name", LabelField: "Slot"),
        ["MoveCardEvent"] = new(TrackerEventKind.CardMoved, "Card", PlayerIdField: "PlayerIndex",
            ContainerField: "ToContainer", KeyPath: "Card.key", NamePath: "Card.name"),
        ["PlayerMoveCardActionEvent"] = new(TrackerEventKind.CardMoved, "Card", PlayerIdField: "PlayerIndex",
            ContainerField: "ToContainer", KeyPath: "Card.key", NamePath: "Card.name"),
        ["KillCardEvent"] = new(TrackerEventKind.CardKilled, "Card", "Killer", KeyPath: "Card.key", NamePath: "Card.name"),
        ["RevealCardEvent"] = new(TrackerEventKind.CardRevealed, "Card", PlayerIdField: "PlayerIndex",
            KeyPath: "Card.key", NamePath: "Card.name"),
        ["HealCardEvent"] = new(TrackerEventKind.CardHealed, "Target", "Source", KeyPath: "Target.key",
            NamePath: "Target.name", AmountField: "Amount"),
        ["DamageCardEvent"] = new(TrackerEventKind.DamageDealt, "Target", "Source", KeyPath: "Target.key",
            NamePath: "Target.name", AmountField: "Amount"),
        ["DrawCardEvent"] = new(TrackerEventKind.CardDrawn, "Card", PlayerIdField: "PlayerIndex",
            ContainerField: "ToContainer", KeyPath: "Card.key", NamePath: "Card.name"),
        ["MulliganCardEvent"] = new(TrackerEventKind.CardMulliganed, "Card", PlayerIdField: "PlayerIndex",
            KeyPath: "Card.key", NamePath: "Card.name"),
        ["BurnCardEvent"] = new(TrackerEventKind.CardBurned, "Card", PlayerIdField: "PlayerIndex",
            KeyPath: "Card.key", NamePath: "Card.name"),
        ["DiscardCardEvent"] = new(TrackerEventKind.CardDiscarded, "Card", PlayerIdField: "PlayerIndex",
            KeyPath: "Card.key", NamePath: "Card.name"),
        ["TransformCardEvent"] = new(TrackerEventKind.CardTransformed, "Card", PlayerIdField: "PlayerIndex",
            KeyPath: "NewCard.key", NamePath: "NewCard.name"),
        ["CopyCardEvent"] = new(TrackerEventKind.CardCopied, "Card", "Copy", PlayerIdField: "PlayerIndex",
            KeyPath: "Card.key", NamePath: "Card.name"),
        ["SwapCardsEvent"] = new(TrackerEventKind.CardsSwapped, "Card", "OtherCard", PlayerIdField: "PlayerIndex"),
        ["ShuffleDeckEvent"] = new(TrackerEventKind.DeckShuffled, PlayerIdField: "PlayerIndex"),
    };

    /// <summary>
    /// The tracker event for one raw event. A type with no row is <see cref="TrackerEventKind.Unknown"/>
    /// with its type kept. The identity the plug-in attached to the record is used when the payload
    /// names none; its token flag always, as no payload carries one.
    /// </summary>
    public static TrackerEvent Translate(RawGameEvent raw)
    {
        // An unlisted type gets a row with every path null. All payload-derived fields are then
        // null, and the result is Kind Unknown, keeping Type, tags, source and the record's own
        // key and name.
        var row = Rows.TryGetValue(raw.Type, out var found) ? found : new EventTranslation(TrackerEventKind.Unknown);
        var data = raw.Data;
        var key = Text(Field(data, row.KeyPath));
        var name = Text(Field(data, row.NamePath));
        // Key and name are taken as a pair. If the payload gives only Card.key, say "C101_Fox",
        // Name is null rather than the record's CardName; both fall back to the record only when
        // neither is found. Empty strings count as absent, since both go through Text.
        var named = key is not null || name is not null;
        // CreatorName depends on the creator's shape: a creator object yields its "name" as is,
        // even when empty, while a plain value must be a non-empty string. Amount accepts long or
        // int; any other kind, such as the double 2.5, gives null.
        return new TrackerEvent
        {
            Sequence = raw.Sequence,
            AtMilliseconds = raw.AtMilliseconds,
            Kind = row.Kind,
            Id = raw.Id,
            ParentId = raw.ParentId,
            CardId = Id(Field(data, row.CardIdField)),
            RelatedCardId = Id(Field(data, row.RelatedCardIdField)),
            CreateEventId = Id(Field(data, row.CreateEventIdField)),
            PlayerIndex = Id(Field(data, row.PlayerIdField)),
            Container = Text(Field(data, row.ContainerField)),
            Key = named ? key : raw.CardKey,
            Name = named ? name : raw.CardName,
            Token = raw.Token,
            CreatorName = Field(data, row.CreatorField) switch
            {
                IReadOnlyDictionary<string, object?> creator => JsonValue.String(creator, "name"),
                var creator => Text(creator),
            },
            Label = Text(Field(data, row.LabelField)),
            Amount = Field(data, row.AmountField) switch { long number => number, int number => number, _ => null },
            Type = raw.Type,
            EventType = raw.EventType,
            Tags = raw.Tags,
            Source = raw.Source,
        };
    }

    /// <summary>The key of the card a creation event creates; null for any other event.</summary>
    public static string? CreatedCardKey(RawGameEvent raw)
        => Translate(raw) is { Kind: TrackerEventKind.CardCreated } created ? created.Key : null;

    /// <summary>
    /// Walks a dotted path one segment at a time, each segment indexing the dictionary reached so
    /// far. A null path, a missing segment or a non-object on the way gives null. For "Card.key" on
    /// {Card: {key: "C101_Fox"}} the result is "C101_Fox"; on {Card: 7} it is null.
    /// </summary>
    private static object? Field(IReadOnlyDictionary<string, object?> data, string? path)
    {
        if (path is null) return null;
        // Starting from the payload itself lets the first segment index the top level, so a path
        // without dots reads a top-level field.
        object? value = data;
        foreach (var part in path.Split('.'))
        {
            // The out argument overwrites value with the next level, which the following segment
            // then indexes.
            if (value is not IReadOnlyDictionary<string, object?> map || !map.TryGetValue(part, out value)) return null;
        }
        return value;
    }

    /// <summary>
    /// An object resolves to its "id". A bare number counts only as an int, or as a long within int
    /// range. So {id: 42} gives 42, while 3000000000 or the string "42" gives null.
    /// </summary>
    private static int? Id(object? value) =>
        value is IReadOnlyDictionary<string, object?> map ? JsonValue.Int(map, "id") : JsonValue.AsInt(value);

    private static string? Text(object? value) => value is string { Length: > 0 } text ? text : null;
}
