using System;
using System.Collections.Generic;

namespace OriginsDeckTracker.Core.Cards;

/// <summary>
/// One card, fully resolved: the Base shared by every variant merged with the Variant's own
/// block (an inheriting Variant property defers to its Base).
///
/// <c>Key</c> is <c>{BaseKey}_{suffix}</c>. <c>Name</c> is the Variant's name, or the Base's
/// when the Variant inherits it, or the base key when neither has one.
/// </summary>
public sealed class Card
{
    /// <summary>
    /// Built as BaseKey, an underscore and Suffix, so a base "A1" with suffix "2" gives "A1_2";
    /// cards are sorted ordinally on this value.
    /// </summary>
    public string Key { get; init; } = string.Empty;
    public string BaseKey { get; init; } = string.Empty;
    public string Suffix { get; init; } = string.Empty;
    /// <summary>
    /// Never empty once loaded: it falls back to the base key when neither Variant nor Base names
    /// the card.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public string? Status { get; init; }
    /// <summary>
    /// Falls back to "Unknown" when neither the Variant nor the Base gives a type.
    /// </summary>
    public string Type { get; init; } = string.Empty;
    /// <summary>
    /// Falls back to "None" when neither the Variant nor the Base gives a rarity.
    /// </summary>
    public string Rarity { get; init; } = string.Empty;
    /// <summary>
    /// Mana, Power and Health always come from the Base; a Variant cannot change them.
    /// </summary>
    public long? Mana { get; init; }
    public long? Power { get; init; }
    public long? Health { get; init; }
    /// <summary>
    /// The Base's template with its {key} tokens already substituted from the Base's arguments.
    /// </summary>
    public string? Ability { get; init; }
    public string? LegendaryPower { get; init; }
    public string? Flavor { get; init; }
    /// <summary>VariantCardSet: set membership rides the Variant.</summary>
    public string? Set { get; init; }
    /// <summary>CardNumber: inherits the Base.</summary>
    public string? Number { get; init; }
    /// <summary>
    /// Artist through FrameKey come only from the Variant; an empty string is stored as null.
    /// </summary>
    public string? Artist { get; init; }
    public string? Serial { get; init; }
    public string? Edition { get; init; }
    public long? Tier { get; init; }
    public string? VariantName { get; init; }
    public string? SetAbbreviation { get; init; }
    public string? ReleaseYear { get; init; }
    public string? FrameKey { get; init; }
    /// <summary>Inherits the Base's Trait directly.</summary>
    public string? Trait { get; init; }
    /// <summary>
    /// Copied from the Base; the Variant has no say.
    /// </summary>
    public bool Collectible { get; init; }
    /// <summary>Keys of the cards this one summons, in card order, duplicates kept.</summary>
    public IReadOnlyList<string> Summons { get; init; } = Array.Empty<string>();
    /// <summary>The subset of <c>Summons</c> added to hand.</summary>
    public IReadOnlyList<string> SummonsToHand { get; init; } = Array.Empty<string>();
    /// <summary>The subset of <c>Summons</c> added to deck.</summary>
    public IReadOnlyList<string> SummonsToDeck { get; init; } = Array.Empty<string>();
}
