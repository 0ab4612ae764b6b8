/*
 * Immutable card description: key, mana, power and health as strings, plus minion and legendary
 * flags.
 */
namespace OriginsDeckTracker.Core.Cards;

public sealed record CardFaceCard(
    string Key,
    string Mana,
    string Power,
    string Health,
    bool Minion,
    bool Legendary);
