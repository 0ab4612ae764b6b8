/*
 * Holds one decoded game event with its optional card, player and container fields, and turns it
 * into readable text. Describe starts from Type and appends a suffix chosen by Kind, drawing on
 * only the fields that kind uses. Kinds without their own case fall back to Label. ToString adds
 * the event time in front of that text. Nothing here changes after construction, since every
 * property is init-only.
 */
namespace OriginsDeckTracker.Core.Tracker;

/// <summary>
/// One decoded event, given a sequence number in arrival order.
/// </summary>
public sealed class TrackerEvent
{
    public int Sequence { get; init; }

    public long AtMilliseconds { get; init; }

    public TrackerEventKind Kind { get; init; }

    /// <summary>The game event's own id; a later summon names its creation by it.</summary>
    public int Id { get; init; }

    public int? ParentId { get; init; }

    public int? CardId { get; init; }

    public int? RelatedCardId { get; init; }

    public int? CreateEventId { get; init; }

    public int? PlayerIndex { get; init; }

    public string? Key { get; init; }

    public string? Name { get; init; }

    public bool Token { get; init; }

    public string? Container { get; init; }

    public string? CreatorName { get; init; }

    public string? Label { get; init; }

    public long? Amount { get; init; }

    /// <summary>The event type the description starts with.</summary>
    public string Type { get; init; } = string.Empty;

    public string EventType { get; init; } = string.Empty;

    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

    /// <summary>Where this event came from.</summary>
    public string Source { get; init; } = string.Empty;

    public string Describe()
    {
        // Type always leads the text, so an event of any kind still shows its type even when no
        // other field is set.
        var text = new System.Text.StringBuilder(Type, 64);
        switch (Kind)
        {
            case TrackerEventKind.CardCreated:
                // The name falls back to the key and then to a placeholder.
                text.Append(": created ").Append(Name ?? Key ?? "a card");
                AppendPlayer(text);
                if (CreatorName is { Length: > 0 } creator)
                {
                    text.Append(" via ").Append(creator);
                }

                break;
            case TrackerEventKind.CardSummoned:
                // When CardId is null, the Append call adds nothing at that spot.
                text.Append(": card ").Append(CardId).Append(" summoned");
                if (Container is { Length: > 0 } target)
                {
                    text.Append(" into ").Append(target);
                }

                AppendPlayer(text);
                break;
            case TrackerEventKind.CardPlaced:
                text.Append(": card ").Append(CardId).Append(" placed");
                AppendPlayer(text);
                break;
            case TrackerEventKind.CardMoved:
                // Example: CardId 42, Container null, PlayerIndex 1 gives the Type followed by ":
                // card 42 -> ? (player 1)".
                text.Append(": card ").Append(CardId).Append(" -> ").Append(Container ?? "?");
                AppendPlayer(text);
                break;
            case TrackerEventKind.CardKilled:
                text.Append(": card ").Append(CardId).Append(" killed");
                break;
            case TrackerEventKind.CardRevealed:
                text.Append(": card ").Append(CardId).Append(" revealed");
                break;
            case TrackerEventKind.CardHealed:
                text.Append(": card ").Append(CardId).Append(" healed");
                if (RelatedCardId is { } healer)
                {
                    text.Append(" by card ").Append(healer);
                }

                break;
            case TrackerEventKind.DamageDealt:
                text.Append(": card ").Append(CardId).Append(" took damage");
                if (RelatedCardId is { } source)
                {
                    text.Append(" from card ").Append(source);
                }

                break;
            case TrackerEventKind.TowerUpgraded:
                text.Append(": tower ").Append(CardId).Append(" upgraded");
                break;
            case TrackerEventKind.LocationRevealed:
                text.Append(": location ").Append(Name ?? Key ?? "?");
                break;
            case TrackerEventKind.DeckShuffled:
                text.Append(": deck shuffled");
                AppendPlayer(text);
                break;
            case TrackerEventKind.Unknown:
                text.Append(": untranslated");
                break;
            // Every kind without a case of its own is described by its label alone, or by the type
            // alone when the label is empty.
            default:
                if (Label is { Length: > 0 } label)
                {
                    text.Append(": ").Append(label);
                }

                break;
        }

        return text.ToString();
    }

    /// <summary>
    /// Formatting with the invariant culture keeps the millisecond prefix identical whatever the
    /// machine's culture is.
    /// </summary>
    public override string ToString() => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"@{AtMilliseconds}ms {Describe()}");

    /// <summary>
    /// Appends nothing when the event has no player, so events that lack a player show no player
    /// suffix.
    /// </summary>
    private void AppendPlayer(System.Text.StringBuilder text)
    {
        if (PlayerIndex is { } player)
        {
            text.Append(" (player ").Append(player).Append(')');
        }
    }
}
