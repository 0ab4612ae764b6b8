namespace OriginsDeckTracker.Core;

/// <summary>
/// The package's version and build configuration, as build-time constants.
/// </summary>
internal static class BuildInfo
{
	/// <summary>
	/// Kept as constants so the values are baked into the assembly at build time.
	/// </summary>
	public const string Version = "0.2.78";
	public const string Configuration = "Release";
	public const string Project = "OriginsDeckTracker.Core";
}
