using System.Collections.Generic;
using OriginsDeckTracker.Core.Json;

namespace OriginsDeckTracker.Core.Cards;

/// <summary>
/// The JSON documents built from a loaded card catalog.
/// </summary>
public static class CardDataset
{
    /// <summary>The <c>bases</c> document: every card Base, in key order.</summary>
    public static JsonObject Bases(CardCatalog catalog, System.Collections.Generic.IReadOnlySet<string>? illustrated = null)
    {
        var cards = new List<object>(catalog.BaseCards.Count);
        foreach (var card in catalog.BaseCards)
        {
            // Null values are passed to Add just as they stand; whether they are written depends
            // on JsonObject.
            cards.Add(new JsonObject()
                .Add("key", card.Key)
                .Add("name", card.Name)
                .Add("status", card.Status)
                .Add("art", ArtFor(card.Key, illustrated))
                .Add("type", card.Type)
                .Add("rarity", card.Rarity)
                .Add("trait", card.Trait)
                .Add("subType", card.SubType)
                .Add("set", card.Set)
                .Add("number", card.Number)
                .Add("mana", card.Mana)
                .Add("power", card.Power)
                .Add("health", card.Health)
                .Add("ability", card.Ability)
                .Add("legendaryPower", card.LegendaryPower)
                .Add("flavor", card.Flavor)
                .Add("collectible", card.Collectible)
                .Add("summons", Keys(card.Summons))
                .Add("summonsToHand", Keys(card.SummonsToHand))
                .Add("summonsToDeck", Keys(card.SummonsToDeck)));
        }

        return new JsonObject().Add("bases", cards);
    }

    /// <summary>
    /// The <c>variants</c> document: every resolved variant, in key order.
    ///
    /// <paramref name="illustrated"/>: the base keys that have art, used for the <c>art</c> value.
    /// Null (the default) leaves <c>art</c> unset.
    /// </summary>
    public static JsonObject Variants(CardCatalog catalog, System.Collections.Generic.IReadOnlySet<string>? illustrated = null)
    {
        var cards = new List<object>(catalog.Cards.Count);
        foreach (var card in catalog.Cards)
        {
            cards.Add(new JsonObject()
                .Add("key", card.Key)
                .Add("baseKey", card.BaseKey)
                .Add("suffix", card.Suffix)
                .Add("name", card.Name)
                .Add("status", card.Status)
                .Add("art", ArtFor(card.BaseKey, illustrated))
                .Add("type", card.Type)
                .Add("rarity", card.Rarity)
                .Add("trait", card.Trait)
                .Add("mana", card.Mana)
                .Add("power", card.Power)
                .Add("health", card.Health)
                .Add("ability", card.Ability)
                .Add("legendaryPower", card.LegendaryPower)
                .Add("flavor", card.Flavor)
                .Add("set", card.Set)
                .Add("setAbbreviation", card.SetAbbreviation)
                .Add("number", card.Number)
                .Add("artist", card.Artist)
                .Add("serial", card.Serial)
                .Add("edition", card.Edition)
                .Add("tier", card.Tier)
                .Add("variantName", card.VariantName)
                .Add("releaseYear", card.ReleaseYear)
                .Add("frameKey", card.FrameKey)
                .Add("collectible", card.Collectible)
                .Add("summons", Keys(card.Summons))
                .Add("summonsToHand", Keys(card.SummonsToHand))
                .Add("summonsToDeck", Keys(card.SummonsToDeck)));
        }

        return new JsonObject().Add("variants", cards);
    }

    /// <summary>
    /// The <c>sets</c> document: one row per distinct variant set, sorted ordinally, the empty set
    /// included, with its variant count and the number of distinct bases behind them.
    /// </summary>
    public static JsonObject SetsDocument(CardCatalog catalog)
    {
        // Keyed ordinally so the rows come out sorted; a variant with no set falls under the empty
        // name.
        var groups = new SortedDictionary<string, (HashSet<string> Bases, int Variants)>(System.StringComparer.Ordinal);
        foreach (var card in catalog.Cards)
        {
            var set = card.Set ?? string.Empty;
            if (!groups.TryGetValue(set, out var group))
            {
                // The tuple is a copy, so the new count is written back below; the HashSet is
                // shared by reference and needs no write-back.
                group = (new HashSet<string>(System.StringComparer.Ordinal), 0);
            }

            group.Bases.Add(card.BaseKey);
            // For example, three variants of two bases in one set give cards 3 and bases 2.
            groups[set] = group with { Variants = group.Variants + 1 };
        }

        var sets = new List<object>(groups.Count);
        foreach (var (name, group) in groups)
        {
            sets.Add(new JsonObject().Add("name", name).Add("cards", group.Variants).Add("bases", group.Bases.Count));
        }

        return new JsonObject().Add("sets", sets);
    }

    /// <summary>
    /// The <c>art</c> value: whether this base key is in <paramref name="illustrated"/>. Null when no
    /// set was supplied, and for keys that start with <c>H</c> and hold no underscore.
    /// </summary>
    private static bool? ArtFor(string baseKey, System.Collections.Generic.IReadOnlySet<string>? illustrated) =>
        illustrated is null
            ? null
            : baseKey.Length > 0 && baseKey[0] == 'H' && baseKey.IndexOf('_') < 0
                ? null
                : (bool?)illustrated.Contains(baseKey);

    private static List<object> Keys(System.Collections.Generic.IReadOnlyList<string> keys)
    {
        // The keys are copied as objects to give the JSON writer a plain list; order and
        // duplicates are kept.
        var list = new List<object>(keys.Count);
        foreach (var key in keys)
        {
            list.Add(key);
        }

        return list;
    }

    /// <summary>The number of distinct sets.</summary>
    public static int SetCount(CardCatalog catalog)
    {
        var sets = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var card in catalog.Cards)
        {
            // A null set counts as the empty set, so the count agrees with the rows of the sets
            // document.
            sets.Add(card.Set ?? string.Empty);
        }

        return sets.Count;
    }
}
