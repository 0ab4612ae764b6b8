namespace OriginsDeckTracker.Core.Dataset
{
	/// <summary>
	/// A match's result.
	/// </summary>
	public enum MatchOutcome
	{
		/// <summary>
		/// Unknown is the zero value, so an outcome never set reads as Unknown rather than a
		/// result.
		/// </summary>
		Unknown,
		Win,
		Loss,
		/// <summary>A draw.</summary>
		Draw,
	}
}
