using System;
using System.Collections.Generic;

namespace OriginsDeckTracker.Core.Cards;

/// <summary>
/// One card Base, as parsed from a CardBase file.
///
/// The descriptions are templates holding <c>{key}</c> tokens that name entries of
/// <c>DescriptionArguments</c>, kept here as <c>Arguments</c>. The tokens are
/// substituted by <see cref="CardText.ResolveTokens"/> when the variants are resolved.
/// </summary>
public sealed class CardBase
{
    /// <summary>
    /// The dictionary key for the Base; files with a blank Key are skipped, so this is never blank
    /// once loaded.
    /// </summary>
    public string Key { get; init; } = string.Empty;
    /// <summary>
    /// May be null in the file; a Variant then falls back to this or to the key.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public string? Status { get; init; }
    public string? Type { get; init; }
    public string? Rarity { get; init; }
    public string? Trait { get; init; }
    public string? SubType { get; init; }
    /// <summary>
    /// Read from CardSet; it may be empty, in which case resolved cards take their set from
    /// VariantCardSet.
    /// </summary>
    public string? Set { get; init; }
    public string? Number { get; init; }
    public long? Mana { get; init; }
    public long? Power { get; init; }
    public long? Health { get; init; }
    public string? Ability { get; init; }
    public string? LegendaryPower { get; init; }
    public string? Flavor { get; init; }
    /// <summary>
    /// True only when the file holds a JSON true; a missing value or any other value gives false.
    /// </summary>
    public bool Collectible { get; init; }
    /// <summary>
    /// Empty when DescriptionArguments is absent or not an object, so token substitution always has
    /// a dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, object> Arguments { get; init; }
        = new Dictionary<string, object>();
    /// <summary>Keys this card summons, in card order, duplicates kept.</summary>
    public IReadOnlyList<string> Summons { get; init; } = Array.Empty<string>();
    /// <summary>Keys routed to hand among Summons.</summary>
    public IReadOnlyList<string> SummonsToHand { get; init; } = Array.Empty<string>();
    /// <summary>Keys routed to deck among Summons.</summary>
    public IReadOnlyList<string> SummonsToDeck { get; init; } = Array.Empty<string>();
}
