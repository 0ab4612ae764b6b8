/*
 * Reads the state file that an ended match leaves behind and maps it to typed values. TryRead
 * parses the JSON and turns the root into plain dictionaries and lists through JsonRead.ToValue.
 * Type-checked helpers then pick fields by name. A field that is missing or has the wrong type
 * falls back to null, false, 0 or -1 instead of failing. Only JSON, I/O and access errors become a
 * null result; any other exception still propagates.
 */
using System.IO;
using System.Text.Json;
using OriginsDeckTracker.Core.Json;
using OriginsDeckTracker.Core.Tracker;

namespace OriginsDeckTracker.Core.Replay;

/// <summary>What an ended match left in <c>match-state.json</c>.</summary>
public sealed class MatchStateFile
{
    public MatchResultSummary? Result { get; init; }
    public bool Ended { get; init; }
    public string? EndReason { get; init; }
    public long UpdatedMs { get; init; }

    /// <summary>Reads <c>match-state.json</c>, or <see langword="null"/> when it's absent or unreadable.</summary>
    public static MatchStateFile? TryRead(string path)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // The root must convert to an object; an array or scalar root gives null.
            if (JsonRead.ToValue(document.RootElement) is not Dictionary<string, object> root)
                return null;
            return new MatchStateFile
            {
                Result = ResultOf(root),
                Ended = root.TryGetValue("ended", out var ended) && ended is bool b && b,
                EndReason = Text(root, "endReason"),
                UpdatedMs = Number(root, "updatedMs") ?? 0
            };
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static MatchResultSummary? ResultOf(Dictionary<string, object> root)
    {
        // With no result object, Result is null while Ended and EndReason are still filled in.
        if (!root.TryGetValue("result", out var raw) || raw is not Dictionary<string, object> result)
            return null;
        var players = new List<MatchResultPlayer>();
        // Entries that are not objects are skipped, and a player without an index gets -1.
        if (result.TryGetValue("players", out var list) && list is List<object?> items)
            foreach (var item in items)
                if (item is Dictionary<string, object> entry)
                    players.Add(new MatchResultPlayer
                    {
                        PlayerIndex = (int)(Number(entry, "index") ?? -1),
                        DidWin = entry.TryGetValue("didWin", out var won) && won is bool w && w,
                        DidForfeit = entry.TryGetValue("didForfeit", out var forfeit) && forfeit is bool f && f
                    });
        return new MatchResultSummary
        {
            Source = Text(result, "source") ?? string.Empty,
            DidAbort = result.TryGetValue("didAbort", out var abort) && abort is bool a && a,
            AtMilliseconds = Number(result, "ms") ?? 0,
            Players = players
        };
    }

    private static string? Text(Dictionary<string, object> map, string name)
        => map.TryGetValue(name, out var value) ? value as string : null;

    /// <summary>
    /// Only a value that ToValue produced as a long counts; any other type reads as absent, so the
    /// caller's fallback applies.
    /// </summary>
    private static long? Number(Dictionary<string, object> map, string name)
        => map.TryGetValue(name, out var value) && value is long number ? number : null;
}
