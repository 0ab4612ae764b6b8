/*
 * Records whether the player at one index won or forfeited a match.
 */
namespace OriginsDeckTracker.Core.Tracker;

public sealed class MatchResultPlayer
{
    public int PlayerIndex { get; init; }
    public bool DidWin { get; init; }
    public bool DidForfeit { get; init; }
}
