/*
 * Three image encodings; an unset value reads as WebpLossy, the zero member.
 */
namespace OriginsDeckTracker.Core.Cards
{
	public enum CardFaceFormat
	{
		WebpLossy,
		WebpLossless,
		Png,
	}
}
