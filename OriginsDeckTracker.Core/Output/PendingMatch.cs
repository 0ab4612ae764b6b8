/*
 * Turns a loading-state match into an indented JSON document and reads such a document back.
 * ToJson lays out the match fields and, for each player, its decklist entries, with the role
 * written as its enum name; Serialize passes that tree to JsonText. TryParse returns null unless
 * the top-level state is exactly the loading label, then reads each field on its own, so missing
 * or mistyped fields fall back to defaults. Describe condenses a player list into one log line.
 */
using System.Collections.Generic;
using OriginsDeckTracker.Core.Json;
using OriginsDeckTracker.Core.Tracker;

namespace OriginsDeckTracker.Core.Output;

/// <summary>
/// The loading-state document the tracker publishes for a match before it has been fully resolved:
/// the players in order, each with its deck size, deck name and the decklist known so far.
/// </summary>
public sealed class PendingMatch
{
    /// <summary>
    /// Written as "v" by ToJson; TryParse never checks it.
    /// </summary>
    public const int SchemaVersion = 1;

    /// <summary>The <c>state</c> value a loading line is labelled with.</summary>
    public const string LoadingState = "loading";

    public string Source { get; init; } = string.Empty;
    public long AtMs { get; init; }
    public string? MatchType { get; init; }

    /// <summary>-1 when no seat was marked local.</summary>
    public int Local { get; init; } = -1;

    public IReadOnlyList<PendingPlayer> Players { get; init; } = System.Array.Empty<PendingPlayer>();

    public static long NowMs(System.DateTimeOffset now) => now.ToUnixTimeMilliseconds();

    public string Serialize() => JsonText.Serialize(ToJson(), indented: true);

    public JsonObject ToJson()
    {
        var players = new List<object>(Players.Count);
        foreach (var player in Players)
        {
            var decklist = new List<object>(player.Decklist.Count);
            foreach (var entry in player.Decklist)
            {
                // The role is written with ToString, so it appears as the enum member's name,
                // which ReadDecklist parses back case-insensitively.
                decklist.Add(new JsonObject().Add("key", entry.Key).Add("name", entry.Name).Add("copies", entry.Copies).Add("role", entry.Role.ToString()));
            }

            players.Add(new JsonObject()
                .Add("index", player.Index)
                .Add("isLocal", player.IsLocal)
                .Add("hidden", player.Hidden)
                .Add("deckSize", player.DeckSize)
                .Add("deckName", player.DeckName)
                .Add("decklist", decklist));
        }

        return new JsonObject()
            .Add("v", SchemaVersion)
            .Add("state", LoadingState)
            .Add("source", Source)
            .Add("atMs", AtMs)
            .Add("matchType", MatchType)
            .Add("local", Local)
            .Add("players", players);
    }

    /// <summary>Strict on purpose: anything that is not a loading line reads as null rather than as a half-built one.</summary>
    public static PendingMatch? TryParse(string? text)
    {
        // Null, empty and whitespace-only input is rejected before any parsing is attempted.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        try
        {
            // The trimmed text must parse as one JSON object whose "state" is a string equal to
            // the loading label under ordinal comparison; a missing state, a non-string state or
            // any other label all return null.
            if (!JsonRead.TryParseLine(text.Trim(), out var root)
                || !root.TryGetValue("state", out var state)
                || !string.Equals(state as string, LoadingState, System.StringComparison.Ordinal))
            {
                return null;
            }

            var players = new List<PendingPlayer>();
            // A missing or non-list "players" value leaves the match with an empty player list
            // rather than failing, and entries that are not objects are skipped.
            if (root.TryGetValue("players", out var rawPlayers) && rawPlayers is IReadOnlyList<object> rawList)
            {
                foreach (var rawPlayer in rawList)
                {
                    if (rawPlayer is IReadOnlyDictionary<string, object?> map)
                    {
                        // The index falls back to -1, and the flags are true only for an actual
                        // JSON true, so a string "true" reads as false.
                        players.Add(new PendingPlayer
                        {
                            Index = Int(map, "index", -1),
                            IsLocal = map.TryGetValue("isLocal", out var local) && local is true,
                            Hidden = map.TryGetValue("hidden", out var hidden) && hidden is true,
                            DeckSize = Int(map, "deckSize"),
                            DeckName = Text(map, "deckName"),
                            Decklist = ReadDecklist(map),
                        });
                    }
                }
            }

            return new PendingMatch
            {
                Source = Text(root, "source"),
                AtMs = Long(root, "atMs"),
                MatchType = NullableText(root, "matchType"),
                Local = Int(root, "local", -1),
                Players = players,
            };
        }
        catch
        {
            // Any exception raised while reading, such as one from the JSON reader, yields null
            // like any other line that is not a loading line.
            return null;
        }
    }

    private static IReadOnlyList<DeckCompositionEntry> ReadDecklist(IReadOnlyDictionary<string, object?> player)
    {
        var entries = new List<DeckCompositionEntry>();
        if (player.TryGetValue("decklist", out var raw) && raw is IReadOnlyList<object> list)
        {
            foreach (var item in list)
            {
                if (item is IReadOnlyDictionary<string, object?> map)
                {
                    // Copies is read as a long and cast to int. A role that is missing or does not
                    // name a DeckCardRole member falls back to Main.
                    entries.Add(new DeckCompositionEntry
                    {
                        Key = Text(map, "key"),
                        Name = Text(map, "name"),
                        Copies = (int)Long(map, "copies"),
                        Role = System.Enum.TryParse<DeckCardRole>(Text(map, "role"), true, out var role) ? role : DeckCardRole.Main,
                    });
                }
            }
        }

        return entries;
    }

    private static string Text(IReadOnlyDictionary<string, object?> source, string key) => NullableText(source, key) ?? string.Empty;

    /// <summary>
    /// A value that is present but not a string reads as null, the same as a missing key.
    /// </summary>
    private static string? NullableText(IReadOnlyDictionary<string, object?> source, string key) => source.TryGetValue(key, out var value) ? value as string : null;

    private static int Int(IReadOnlyDictionary<string, object?> source, string key, int fallback = 0) => (int)Long(source, key, fallback);

    /// <summary>
    /// Only a boxed long counts as a number; a value of any other type, such as a double, gives the
    /// fallback.
    /// </summary>
    private static long Long(IReadOnlyDictionary<string, object?> source, string key, long fallback = 0) => source.TryGetValue(key, out var value) && value is long number ? number : fallback;

    /// <summary>A short log line per player: index, deck name, distinct keys and total copies.</summary>
    public static string Describe(IReadOnlyList<PendingPlayer> players)
    {
        var parts = new List<string>(players.Count);
        foreach (var player in players)
        {
            // Example: player 1 with deck "Red" and three entries whose copies total 40 gives p1
            // "Red" 3 keys/40.
            var copies = DeckComposition.TotalCopies(player.Decklist);
            parts.Add($"p{player.Index} \"{player.DeckName}\" {player.Decklist.Count} keys/{copies}");
        }

        // An empty player list gives an empty string.
        return string.Join("; ", parts);
    }
}
