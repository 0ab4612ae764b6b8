/*
 * Holds the identity of one deck: an id, a fingerprint, a name, an optional commander and the card
 * composition, all init-only, with empty defaults for every member except Commander.
 */
using System.Security.Cryptography;
using OriginsDeckTracker.Core.Cards;
using OriginsDeckTracker.Core.Json;
using OriginsDeckTracker.Core.Output;
using OriginsDeckTracker.Core.Tracker;

namespace OriginsDeckTracker.Core.Dataset;

public sealed class DeckIdentity
{
    public string Id { get; init; } = string.Empty;
    public string Fingerprint { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? Commander { get; init; }
    public IReadOnlyList<DeckCompositionEntry> Cards { get; init; } = Array.Empty<DeckCompositionEntry>();
}
