/*
 * Holds immutable, init-only records of raw match data: a match's type, flags and users; single
 * game events, each with optional card identity and a free-form data map; and snapshots of every
 * player's mana, deck name and hand, deck and graveyard cards. Collections default to empty rather
 * than null when not set. A snapshot's Signature turns its player contents into one string, so two
 * snapshots can be compared by content alone.
 */
using System;
using System.Collections.Generic;
using OriginsDeckTracker.Core.Replay;

namespace OriginsDeckTracker.Core.Model;

public sealed class MatchIdentity
{
    public string? MatchType { get; init; }
    public SessionFlags Flags { get; init; }
    public IReadOnlyList<PlayerIdentity> Users { get; init; } = Array.Empty<PlayerIdentity>();
}
public sealed class RawGameEvent
{
    public int Sequence { get; init; }
    public long AtMilliseconds { get; init; }
    public string Source { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string EventType { get; init; } = string.Empty;
    public int Id { get; init; }
    public int? ParentId { get; init; }
    public string DebugName { get; init; } = string.Empty;
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
    public string? CardKey { get; init; }
    public string? CardName { get; init; }
    public bool Token { get; init; }
    public IReadOnlyDictionary<string, object?> Data { get; init; } =
        new Dictionary<string, object?>(StringComparer.Ordinal);

    /// <summary>
    /// Builds a new event that copies every property and replaces only the card key, name and token
    /// flag. Token defaults to false, so a caller that leaves it out clears a true flag on the
    /// source. Tags and Data are the same instances as on the source, not copies.
    /// </summary>
    public RawGameEvent WithCardIdentity(string key, string name, bool token = false) =>
        new()
        {
            Sequence = Sequence, AtMilliseconds = AtMilliseconds, Source = Source, Type = Type,
            EventType = EventType, Id = Id, ParentId = ParentId, DebugName = DebugName,
            Tags = Tags, CardKey = key, CardName = name, Token = token, Data = Data,
        };
}
public sealed class RawStateSnapshot
{
    public long AtMilliseconds { get; init; }
    public string Trigger { get; init; } = string.Empty;
    public IReadOnlyList<RawPlayerState> Players { get; init; } = Array.Empty<RawPlayerState>();

    /// <summary>
    /// Concatenates each player's index, mana, base mana and deck name, then its three card
    /// containers, in Players order. Trigger, the timestamp and card names are left out, so
    /// snapshots taken at different times with the same contents match. Example: player 0 with 3/5
    /// mana, deck "Red", one hand card of id 12 and key "k" gives "P0|3/5|Red;H1,12:k;D0;G0".
    /// </summary>
    public string Signature
    {
        get
        {
            var value = new System.Text.StringBuilder(256);
            foreach (var player in Players)
            {
                value.Append('P').Append(player.PlayerIndex).Append('|')
                    .Append(player.Mana).Append('/').Append(player.BaseMana).Append('|')
                    .Append(player.DeckName);
                AppendCards(value, 'H', player.Hand);
                AppendCards(value, 'D', player.Deck);
                AppendCards(value, 'G', player.Graveyard);
            }

            return value.ToString();
        }
    }

    private static void AppendCards(System.Text.StringBuilder builder, char container, IReadOnlyList<RawCardRef> cards)
    {
        // The count goes before the entries, so an empty container still shows up, as "H0".
        builder.Append(';').Append(container).Append(cards.Count);
        foreach (var card in cards)
        {
            builder.Append(',').Append(card.Id).Append(':').Append(card.Key);
        }
    }
}
public sealed class RawPlayerState
{
    public int PlayerIndex { get; init; }
    public int Mana { get; init; }
    public int BaseMana { get; init; }
    public string DeckName { get; init; } = string.Empty;
    public IReadOnlyList<RawCardRef> Hand { get; init; } = Array.Empty<RawCardRef>();
    public IReadOnlyList<RawCardRef> Deck { get; init; } = Array.Empty<RawCardRef>();
    public IReadOnlyList<RawCardRef> Graveyard { get; init; } = Array.Empty<RawCardRef>();
}
public sealed class RawCardRef
{
    public int Id { get; init; }
    public string Key { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public bool Token { get; init; }
}
