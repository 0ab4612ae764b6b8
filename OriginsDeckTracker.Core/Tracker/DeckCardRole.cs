using OriginsDeckTracker.Core.Dataset;
using OriginsDeckTracker.Core.Tracker;

namespace OriginsDeckTracker.Core.Tracker
{
	/// <summary>
	/// A deck card's role in the match.
	/// </summary>
	public enum DeckCardRole
	{
		/// <summary>
		/// An ordinary deck card. Main is the zero value, so an unset role reads as an ordinary card.
		/// </summary>
		Main,
		/// <summary>The deck's commander.</summary>
		Commander,
		Tower,
	}
}
