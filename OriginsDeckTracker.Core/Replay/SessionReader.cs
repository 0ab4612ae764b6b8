/*
 * Turns a line-per-record JSON recording back into typed records. Read parses each line on its own
 * and dispatches on its "t" field. Meta and end lines replace any earlier ones, while deck, raw
 * and state lines are appended in file order. Each line-level reader returns null when a field it
 * requires is missing, and that line is then counted as skipped. Fields that are only optional
 * fall back to defaults. SkippedLines therefore counts lines that failed to parse, records that
 * were rejected and record types that are not recognised.
 */
using System.Globalization;
using System.IO;
using OriginsDeckTracker.Core.Json;
using OriginsDeckTracker.Core.Model;
using OriginsDeckTracker.Core.Tracker;

namespace OriginsDeckTracker.Core.Replay;

/// <summary>
/// Parses a session recording (<c>.jsonl</c>) back into typed records, so the replay harness can run any capture
/// through post-processing offline. Malformed and unknown lines are counted as skipped rather than failing the read.
/// </summary>
public static class SessionReader
{
    /// <summary>Reads a recording file.</summary>
    public static SessionRecording ReadFile(string path)
    {
        // Both the stream and the reader are disposed once Read returns, so the recording is fully
        // materialised before the file is closed.
        using var stream = File.OpenRead(path);
        using var reader = new StreamReader(stream);
        return Read(reader);
    }

    /// <summary>Reads a recording from any text reader, skipping malformed or unknown lines.</summary>
    public static SessionRecording Read(TextReader reader)
    {
        SessionMeta? meta = null;
        var decklists = new List<DecklistRecord>();
        var events = new List<RawGameEvent>();
        var snapshots = new List<RawStateSnapshot>();
        SessionEnd? end = null;
        var lines = 0;
        var skipped = 0;

        while (reader.ReadLine() is { } line)
        {
            // Every line is counted, including the ones skipped below, so LineCount minus
            // SkippedLines is the number of records kept or overwritten.
            lines++;
            // A line that fails to parse adds nothing and moves on, so one corrupt line cannot end
            // the read.
            if (!JsonRead.TryParseLine(line, out var fields))
            {
                skipped++;
                continue;
            }

            // A missing or non-string "t" reads as null and falls through to the default case,
            // where it is counted as skipped.
            switch (JsonValue.String(fields, "t"))
            {
                case "meta":
                    // ReadMeta always builds an object, so a later meta line replaces an earlier
                    // one. Meta lines are never counted as skipped.
                    meta = ReadMeta(fields) ?? meta;
                    break;
                case "deck":
                    if (ReadDecklist(fields) is { } decklist)
                        decklists.Add(decklist);
                    else
                        skipped++;
                    break;
                case "raw":
                    if (ReadEvent(fields) is { } raw)
                        events.Add(raw);
                    else
                        skipped++;
                    break;
                case "state":
                    if (ReadSnapshot(fields) is { } snapshot)
                        snapshots.Add(snapshot);
                    else
                        skipped++;
                    break;
                case "end":
                    // Works the same way as meta: the last end line wins. A recording with no end
                    // line leaves End null.
                    end = ReadEnd(fields) ?? end;
                    break;
                default:
                    skipped++;
                    break;
            }
        }

        // Lists keep file order; MatchReplay relies on each list being ordered by capture time
        // when it merges them.
        return new SessionRecording
        {
            Meta = meta,
            Decklists = decklists,
            Events = events,
            Snapshots = snapshots,
            End = end,
            LineCount = lines,
            SkippedLines = skipped
        };
    }

    /// <summary>
    /// Every field is optional. A missing schema reads as 0, missing player indices read as -1, and
    /// an unparseable start time reads as null.
    /// </summary>
    private static SessionMeta? ReadMeta(IReadOnlyDictionary<string, object?> fields)
        => new()
        {
            Schema = JsonValue.Int(fields, "schema") ?? 0,
            ToolVersion = JsonValue.String(fields, "version") ?? string.Empty,
            MatchId = JsonValue.String(fields, "matchId"),
            IsOnline = JsonValue.Bool(fields, "online") ?? false,
            LocalPlayerIndex = JsonValue.Int(fields, "local") ?? -1,
            OpponentPlayerIndex = JsonValue.Int(fields, "opponent") ?? -1,
            StartedAtUtc = ParseTime(JsonValue.String(fields, "startedUtc")),
            MatchType = JsonValue.String(fields, "matchType"),
            GameVersion = JsonValue.String(fields, "gameVersion"),
            Flags = ReadFlags(JsonValue.Object(fields, "flags")),
            Users = ReadUsers(JsonValue.Array(fields, "users")),
            HideOpponent = JsonValue.Bool(fields, "hideOpponent") ?? false
        };

    /// <summary>
    /// An absent flags object gives null. Each flag keeps its nullable value, so a missing flag
    /// stays null rather than becoming false.
    /// </summary>
    private static SessionFlags? ReadFlags(IReadOnlyDictionary<string, object?>? flags)
    {
        if (flags is null)
            return null;
        return new SessionFlags
        {
            IsBotMatch = JsonValue.Bool(flags, "isBotMatch"),
            IsPracticeBot = JsonValue.Bool(flags, "isPracticeBot"),
            IsTutorial = JsonValue.Bool(flags, "isTutorial"),
            IsSpectator = JsonValue.Bool(flags, "isSpectator"),
            IsReplay = JsonValue.Bool(flags, "isReplay"),
            IsRoomBattle = JsonValue.Bool(flags, "isRoomBattle"),
            HidesRankDisplay = JsonValue.Bool(flags, "hidesRankDisplay"),
            IsBossFight = JsonValue.Bool(flags, "isBossFight"),
            AwardsNoVictoryPoints = JsonValue.Bool(flags, "awardsNoVictoryPoints"),
            IsEarlyFtueMatch = JsonValue.Bool(flags, "isEarlyFtueMatch")
        };
    }

    /// <summary>
    /// A missing users array gives an empty list. Each user is checked one at a time, so one bad
    /// entry does not drop the others.
    /// </summary>
    private static IReadOnlyList<PlayerIdentity> ReadUsers(IReadOnlyList<object?>? users)
    {
        if (users is null)
            return [];
        var result = new List<PlayerIdentity>(users.Count);
        foreach (var item in users)
        {
            if (item is not IReadOnlyDictionary<string, object?> map)
                continue;
            // A user without an integer "player" is dropped, because an identity is looked up by
            // player index.
            if (JsonValue.Int(map, "player") is not { } index)
                continue;
            result.Add(new PlayerIdentity
            {
                PlayerIndex = index,
                BeamableId = JsonValue.String(map, "beamableId") ?? JsonValue.String(map, "userId"),
                KoinId = JsonValue.String(map, "koinId"),
                DisplayName = JsonValue.String(map, "name"),
                Rank = JsonValue.String(map, "rank"),
                IsBot = JsonValue.Bool(map, "isBot")
            });
        }
        return result;
    }

    private static DecklistRecord? ReadDecklist(IReadOnlyDictionary<string, object?> fields)
    {
        // A decklist without a player index is rejected and counted as skipped. Its card list may
        // still be empty.
        if (JsonValue.Int(fields, "player") is not { } playerIndex)
            return null;
        var cards = new List<DecklistCard>();
        if (JsonValue.Array(fields, "cards") is { } items)
        {
            foreach (var item in items)
            {
                if (item is not IReadOnlyDictionary<string, object?> card)
                    continue;
                // Cards are kept even when key or name is missing; they become empty strings.
                cards.Add(new DecklistCard
                {
                    Key = JsonValue.String(card, "key") ?? string.Empty,
                    Name = JsonValue.String(card, "name") ?? string.Empty
                });
            }
        }
        return new DecklistRecord
        {
            AtMilliseconds = JsonValue.Int(fields, "ms") ?? 0,
            PlayerIndex = playerIndex,
            Cards = cards
        };
    }

    /// <summary>
    /// Only "type" is required. Sequence, time and id default to 0, while ParentId stays null when
    /// absent so that a root event can be told apart.
    /// </summary>
    private static RawGameEvent? ReadEvent(IReadOnlyDictionary<string, object?> fields)
    {
        var type = JsonValue.String(fields, "type");
        if (string.IsNullOrEmpty(type))
            return null;
        // Only tag items that read as strings are kept; anything else is dropped silently.
        var tags = new List<string>();
        if (JsonValue.Array(fields, "tags") is { } tagItems)
            foreach (var item in tagItems)
                if (JsonValue.AsString(item) is { } tag)
                    tags.Add(tag);
        // A missing data object becomes an empty ordinal dictionary, so consumers never receive a
        // null Data.
        var data = JsonValue.Object(fields, "data") ?? new Dictionary<string, object?>(StringComparer.Ordinal);
        return new RawGameEvent
        {
            Sequence = JsonValue.Int(fields, "seq") ?? 0,
            AtMilliseconds = JsonValue.Int(fields, "ms") ?? 0,
            Source = JsonValue.String(fields, "source") ?? string.Empty,
            Type = type,
            EventType = JsonValue.String(fields, "eventType") ?? string.Empty,
            Id = JsonValue.Int(fields, "id") ?? 0,
            ParentId = JsonValue.Int(fields, "parentId"),
            DebugName = JsonValue.String(fields, "debugName"),
            Tags = tags,
            CardKey = JsonValue.String(fields, "cardKey"),
            CardName = JsonValue.String(fields, "cardName"),
            Token = JsonValue.Bool(fields, "token") ?? false,
            Data = data
        };
    }

    private static RawStateSnapshot? ReadSnapshot(IReadOnlyDictionary<string, object?> fields)
    {
        // The "players" array is required. An empty array still yields a snapshot with no players.
        if (JsonValue.Array(fields, "players") is not { } items)
            return null;
        var players = new List<RawPlayerState>(items.Count);
        foreach (var item in items)
        {
            if (item is not IReadOnlyDictionary<string, object?> player)
                continue;
            // A player without an index gets -1, and card lists that are missing become empty.
            players.Add(new RawPlayerState
            {
                PlayerIndex = JsonValue.Int(player, "player") ?? -1,
                Mana = JsonValue.Int(player, "mana") ?? 0,
                BaseMana = JsonValue.Int(player, "baseMana") ?? 0,
                DeckName = JsonValue.String(player, "deckName") ?? string.Empty,
                Hand = ReadCards(player, "hand"),
                Deck = ReadCards(player, "deck"),
                Graveyard = ReadCards(player, "graveyard")
            });
        }
        return new RawStateSnapshot
        {
            AtMilliseconds = JsonValue.Int(fields, "ms") ?? 0,
            Trigger = JsonValue.String(fields, "trigger") ?? string.Empty,
            Players = players
        };
    }

    /// <summary>
    /// Shared by the snapshot piles and the mulligan piles. A missing or non-array field gives an
    /// empty list rather than null.
    /// </summary>
    private static IReadOnlyList<RawCardRef> ReadCards(IReadOnlyDictionary<string, object?> fields, string name)
    {
        var cards = new List<RawCardRef>();
        if (JsonValue.Array(fields, name) is not { } items)
            return cards;
        foreach (var item in items)
        {
            if (item is not IReadOnlyDictionary<string, object?> card)
                continue;
            cards.Add(new RawCardRef
            {
                Id = JsonValue.Int(card, "id") ?? 0,
                Key = JsonValue.String(card, "key") ?? string.Empty,
                Name = JsonValue.String(card, "name") ?? string.Empty,
                Token = JsonValue.Bool(card, "token") ?? false
            });
        }
        return cards;
    }

    /// <summary>
    /// Always builds a record, with counts defaulting to 0 and Mulligan null when there is no
    /// mulligan object.
    /// </summary>
    private static SessionEnd? ReadEnd(IReadOnlyDictionary<string, object?> fields)
        => new()
        {
            AtMilliseconds = JsonValue.Int(fields, "ms") ?? 0,
            Reason = JsonValue.String(fields, "reason") ?? string.Empty,
            Captured = JsonValue.Int(fields, "captured") ?? 0,
            History = JsonValue.Int(fields, "history") ?? 0,
            Snapshots = JsonValue.Int(fields, "snapshots") ?? 0,
            Mulligan = ReadMulligan(fields)
        };

    private static MulliganRecord? ReadMulligan(IReadOnlyDictionary<string, object?> fields)
    {
        if (JsonValue.Object(fields, "mulligan") is not { } map)
            return null;
        // Active defaults to false, and a missing kept or thrown pile reads as empty.
        return new MulliganRecord
        {
            Active = JsonValue.Bool(map, "active") ?? false,
            Kept = ReadCards(map, "kept"),
            Thrown = ReadCards(map, "thrown")
        };
    }

    /// <summary>
    /// Null or unparseable text gives null instead of throwing, so a bad timestamp never rejects
    /// the meta line.
    /// </summary>
    private static DateTimeOffset? ParseTime(string? text)
        => text is not null && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time)
            ? time
            : null;
}
