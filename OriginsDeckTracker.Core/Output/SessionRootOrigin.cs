/*
 * Three sources a session root can come from; unset reads as Override.
 */
namespace OriginsDeckTracker.Core.Output
{
	public enum SessionRootOrigin
	{
		Override,
		UserData,
		ProcessDirectory,
	}
}
