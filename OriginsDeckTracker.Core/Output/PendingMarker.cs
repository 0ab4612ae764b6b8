namespace OriginsDeckTracker.Core.Output;

/// <summary>
/// The only liveness signal the site has. Matchmaking and the countdown happen
/// before the game writes any log line, so this narrow window cannot wait for a
/// completed match.
/// </summary>
public static class PendingMarker
{
    /// <summary>
    /// Lives directly under the sessions root, next to the per-match folders.
    /// </summary>
    public const string FileName = "pending.json";

    /// <summary>
    /// Bounds the active window only when something goes wrong. The marker is written
    /// before a play button exists, so there is no reliable moment to clear it first.
    /// </summary>
    public const int MaxAgeMs = 120_000;

    public static string PathFor(string sessionsRoot) => Path.Combine(sessionsRoot, FileName);

    public static void Write(string sessionsRoot, PendingMatch match)
    {
        if (match is null)
        {
            throw new ArgumentNullException(nameof(match));
        }
        // Written atomically so a reader never sees a half-written marker.
        AtomicTextFile.Write(PathFor(sessionsRoot), match.Serialize());
    }

    /// <summary>True when a marker was actually present and removed.</summary>
    public static bool Clear(string sessionsRoot)
    {
        var path = PathFor(sessionsRoot);
        // A missing marker is not an error; the return value only reports whether one existed.
        if (!File.Exists(path))
        {
            return false;
        }
        File.Delete(path);
        return true;
    }
}
