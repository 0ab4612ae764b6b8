namespace OriginsDeckTracker.Core.Output;

/// <summary>
/// Closes a session whose process was lost before the round ended.
///
/// A process killed mid-match never writes its end, so the last state on disk
/// still says the round is running. "interrupted" is the reason it is closed
/// with.
/// </summary>
public static class InterruptedSession
{
    /// <summary>The end reason written into a closed session.</summary>
    public const string EndReason = "interrupted";

    /// <summary>
    /// These literals match the indented serializer output, "key": value with one space; state
    /// written in another layout is never detected as unfinished.
    /// </summary>
    private const string EndedFalse = "\"ended\": false";
    private const string EndedTrue = "\"ended\": true";
    private const string NoReason = "\"endReason\": null";
    private const string Interrupted = "\"endReason\": \"interrupted\"";

    /// <summary>
    /// Marks the session the <c>current</c> pointer names as interrupted when it
    /// never ended, and returns its name; null when there is nothing to close.
    ///
    /// Only a state that still says it has not ended is touched: a finished one
    /// already names its result. Rewrites through the atomic path, so a reader
    /// sees either the old state or the closed one, never a torn file.
    /// </summary>
    public static string? Close(string? sessionsRoot)
    {
        if (string.IsNullOrWhiteSpace(sessionsRoot))
            return null;

        var pointer = Path.Combine(sessionsRoot, "current");
        if (!File.Exists(pointer))
            return null;

        var session = File.ReadAllText(pointer).Trim();
        // A pointer containing a path separator is refused so the session name stays one folder
        // directly under the root.
        if (session.Length == 0 || session.Contains('/') || session.Contains('\\'))
            return null;

        var stateFile = Path.Combine(sessionsRoot, session, "state.json");
        if (!File.Exists(stateFile))
            return null;

        var text = File.ReadAllText(stateFile);
        // A state without the exact text "ended": false, finished or formatted differently, is
        // left alone and null is returned.
        if (!text.Contains(EndedFalse, StringComparison.Ordinal))
            return null;

        var closed = text.Replace(EndedFalse, EndedTrue);
        // Replace acts on every occurrence; a reason already set is kept, since only the null form
        // is swapped.
        closed = closed.Replace(NoReason, Interrupted);
        AtomicTextFile.Write(stateFile, closed);
        return session;
    }
}
