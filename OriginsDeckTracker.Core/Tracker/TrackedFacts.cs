/*
 * Holds the mutable record of a card created during play and the identity of a card once exposed.
 * CreatedCard's id, owner and container stay internally settable so the tracker can complete them.
 */
using OriginsDeckTracker.Core.Model;

namespace OriginsDeckTracker.Core.Tracker;

public sealed class CreatedCard
{
    public int? CardId { get; internal set; }
    public string Key { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// -1 marks a creation whose owner is not yet known.
    /// </summary>
    public int PlayerIndex { get; internal set; } = -1;
    public string? CreatorName { get; init; }
    public string? Container { get; internal set; }
    public long AtMilliseconds { get; init; }
}

/// A card identity that has been exposed, independent of the current zone.
public sealed class ObservedCard
{
    public string Key { get; init; } = string.Empty;
    public string Name { get; internal set; } = string.Empty;
    public long FirstSeenAtMilliseconds { get; init; }
}
