/*
 * Compile-time constants naming this plugin build's version, configuration and project.
 */
namespace OriginsDeckTracker.Plugin;

internal static class BuildInfo
{
    public const string Version = "0.2.78";
    public const string Configuration = "Release";
    public const string Project = "OriginsDeckTracker.Plugin";
}
