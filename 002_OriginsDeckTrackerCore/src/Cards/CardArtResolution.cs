namespace OriginsDeckTracker.Core.Cards
{
	/// <summary>
	/// Which place a cached card image was read from.
	/// </summary>
	public enum CardCacheSource
	{
		LocalLow,
		Override,
	}

	/// <summary>
	/// The encoding a card face image is stored in.
	/// </summary>
	public enum CardFaceFormat
	{
		WebpLossy,
		WebpLossless,
		Png,
	}
}
