/*
 * Kinds of match, card and deck events; members number from zero in declared order, so inserting
 * or reordering shifts their numeric values.
 */
namespace OriginsDeckTracker.Core.Tracker
{
	/// <summary>
	/// The kinds of event the tracker emits.
	/// </summary>
	public enum TrackerEventKind
	{
		/// <summary>
		/// Zero, so a kind that was never set reads as Unknown.
		/// </summary>
		Unknown,
		Marker,
		Phase,
		Grouping,
		Combat,
		AbilityResolved,
		MatchStarted,
		MatchEnded,
		SimulationEnded,
		LocationRevealed,
		TowerUpgraded,
		CardCreated,
		CardSummoned,
		CardPlaced,
		CardMoved,
		CardKilled,
		CardRevealed,
		CardHealed,
		CardDrawn,
		CardBurned,
		CardDiscarded,
		CardTransformed,
		CardCopied,
		CardsSwapped,
		DeckShuffled,
		DamageDealt,
		CardMulliganed,
	}
}
