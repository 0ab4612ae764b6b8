using OriginsDeckTracker.Core.Model;

namespace OriginsDeckTracker.Core.Tracker;

/// A player's mulligan decision. While <see cref="Active"/> the selection is still in
/// progress; once decided, the starting hand is split into the cards kept and the cards
/// thrown back.
public sealed class MulliganRecord
{
    /// <summary>
    /// True while the selection is still being made; Kept and Thrown then hold the split so
    /// far, and the final split after it ends.
    /// </summary>
    public bool Active { get; init; }
    public IReadOnlyList<RawCardRef> Kept { get; init; } = Array.Empty<RawCardRef>();
    public IReadOnlyList<RawCardRef> Thrown { get; init; } = Array.Empty<RawCardRef>();
}
