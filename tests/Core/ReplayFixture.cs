using OriginsDeckTracker.Core.Logging;
using OriginsDeckTracker.Core.Model;
using OriginsDeckTracker.Core.Output;
using OriginsDeckTracker.Core.Replay;
using OriginsDeckTracker.Core.Tracker;

namespace OriginsDeckTracker.Tests.Core;

/// <summary>A temp folder removed on dispose.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "odt-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>
/// Small inputs for the replay and dataset tests: one short match recorded with
/// <see cref="EventLogFormat"/> under the translator's event class names, with payloads shaped as
/// the plug-in captures them; a card cache folder; a content file.
/// </summary>
internal static class ReplayFixture
{
    public static readonly DateTimeOffset Start = new(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);

    /// <summary>Player 0 (local) deals ids 1-5, player 1 ids 11-15: commander, then two mains twice.</summary>
    private static readonly (int Id, string Key, string Name)[] Cards =
    [
        (1, "H_MC_Alpha_V00000", "Alpha"), (2, "C001_V00000", "Knight"), (3, "C001_V00000", "Knight"),
        (4, "C002_V00000", "Archer"), (5, "C002_V00000", "Archer"),
        (11, "H_SC_Beta_V00000", "Beta"), (12, "C101_V00000", "Wolf"), (13, "C101_V00000", "Wolf"),
        (14, "C102_V00000", "Bear"), (15, "C102_V00000", "Bear"),
    ];

    /// <summary>Every base key the recordings name, for the card cache.</summary>
    public static readonly string[] BaseKeys = ["C001", "C002", "C003", "C101", "C102", "H_MC_Alpha", "H_SC_Beta"];

    public static RawCardRef Ref(int id)
    {
        var card = Cards.Single(c => c.Id == id);
        return new RawCardRef { Id = id, Key = card.Key, Name = card.Name };
    }

    /// <summary>A payload card as the plug-in's capture writes an object with Id, Key and Name.</summary>
    public static Dictionary<string, object?> Card(int? id, string key, string name)
        => new() { ["kind"] = "BattleCard", ["id"] = id, ["owner"] = null, ["key"] = key, ["name"] = name };

    public static Dictionary<string, object?> Card(int id) => Card(id, Ref(id).Key, Ref(id).Name);

    public static RawGameEvent Event(int id, long ms, string type, params (string Name, object? Value)[] data)
        => new()
        {
            Sequence = id, AtMilliseconds = ms, Source = "single", Type = type, EventType = type, Id = id,
            Data = data.ToDictionary(field => field.Name, field => field.Value, StringComparer.Ordinal),
        };

    private static RawStateSnapshot Snapshot(long ms, string trigger, int baseMana,
        int[] hand0, int[] deck0, int[] yard0, int[] hand1, int[] deck1)
    {
        RawPlayerState Player(int index, int[] hand, int[] deck, int[] yard) => new()
        {
            PlayerIndex = index, Mana = baseMana, BaseMana = baseMana, DeckName = index == 0 ? "My deck" : "",
            Hand = hand.Select(Ref).ToList(), Deck = deck.Select(Ref).ToList(), Graveyard = yard.Select(Ref).ToList(),
        };
        return new RawStateSnapshot
        {
            AtMilliseconds = ms, Trigger = trigger,
            Players = [Player(0, hand0, deck0, yard0), Player(1, hand1, deck1, [])],
        };
    }

    /// <summary>
    /// The recording of one match, in the order the plug-in writes it: meta, decks, the dealt
    /// snapshot, events and snapshots by time, end. Player 0 draws 2 and 4, throws 4 back in the
    /// mulligan, plays 2 and summons a created card (id 50), 2 damages and is killed by 12; one event
    /// type has no translation.
    /// </summary>
    public static List<string> MatchLines(string matchId, string matchType, DateTimeOffset started, bool hideOpponent = false)
    {
        var users = new List<PlayerIdentity>
        {
            new() { PlayerIndex = 0, BeamableId = "u0", DisplayName = "Me", Rank = "Gold II", IsBot = false },
            new() { PlayerIndex = 1, BeamableId = "u1", DisplayName = "Foe", Rank = "Gold I", IsBot = false },
        };
        var lines = new List<string>
        {
            EventLogFormat.Meta("0.9.0", matchId, true, 0, 1, started, matchType,
                new SessionFlags { IsBotMatch = false, IsTutorial = false }, users, hideOpponent, "1.2.3"),
            EventLogFormat.Deck(0, 0, [("H_MC_Alpha_V00000", "Alpha"), ("C001_V00000", "Knight"),
                ("C002_V00000", "Archer"), ("Tower_Stone_V00000", "Stone Tower")]),
            EventLogFormat.Deck(0, 1, [("H_SC_Beta_V00000", "Beta"), ("C101_V00000", "Wolf"), ("C102_V00000", "Bear")]),
            EventLogFormat.State(Snapshot(0, "start", 0, [], [1, 2, 3, 4, 5], [], [], [11, 12, 13, 14, 15])),
            EventLogFormat.Raw(Event(1, 50, "MulliganStartedEvent")),
            EventLogFormat.Raw(Event(2, 100, "DrawCardEvent", ("Card", Card(2)), ("PlayerIndex", 0), ("ToContainer", "Hand"))),
            EventLogFormat.Raw(Event(3, 110, "DrawCardEvent", ("Card", Card(4)), ("PlayerIndex", 0), ("ToContainer", "Hand"))),
            EventLogFormat.Raw(Event(4, 120, "DrawCardEvent", ("Card", Card(12)), ("PlayerIndex", 1), ("ToContainer", "Hand"))),
            EventLogFormat.Raw(Event(5, 300, "MulliganCardEvent", ("Card", Card(4)), ("PlayerIndex", 0))),
            EventLogFormat.Raw(Event(6, 900, "TurnStartedEvent", ("PlayerIndex", 0), ("TurnNumber", 1))),
            EventLogFormat.State(Snapshot(1000, "render", 2, [2, 3], [1, 4, 5], [], [12], [11, 13, 14, 15])),
            EventLogFormat.Raw(Event(7, 1100, "PlayerMoveCardActionEvent", ("Card", Card(2)), ("PlayerIndex", 0), ("ToContainer", "Board"))),
            EventLogFormat.Raw(Event(8, 1200, "CreateCardEvent", ("Card", Card(null, "C003_V00000", "Spark")),
                ("CreatedCardId", 50), ("PlayerIndex", 0), ("Creator", Card(2)))),
            EventLogFormat.Raw(Event(9, 1250, "SummonCardEvent", ("Card", Card(50, "C003_V00000", "Spark")),
                ("CreateEvent", new Dictionary<string, object?> { ["kind"] = "Event", ["id"] = 8, ["type"] = "CreateCardEvent" }),
                ("PlayerIndex", 0), ("ToContainer", "Board"))),
            EventLogFormat.Raw(Event(10, 1300, "DamageCardEvent", ("Target", Card(12)), ("Source", Card(2)), ("Amount", 3))),
            EventLogFormat.Raw(Event(11, 1400, "KillCardEvent", ("Card", Card(2)), ("Killer", Card(12)))),
            EventLogFormat.Raw(Event(12, 1500, "SpectatorJoinedEvent", ("Name", "watcher"))),
            EventLogFormat.State(Snapshot(2000, "phase", 3, [3], [1, 4, 5], [2], [12, 13], [11, 14, 15])),
            EventLogFormat.End(2500, "ended", 12, 0, 3,
                new MulliganRecord { Active = false, Kept = [Ref(2)], Thrown = [Ref(4)] }),
        };
        return lines;
    }

    public static MatchResultSummary LocalWin => new()
    {
        Source = "EndMatch", AtMilliseconds = 2400,
        Players = [new MatchResultPlayer { PlayerIndex = 0, DidWin = true }, new MatchResultPlayer { PlayerIndex = 1 }],
    };

    /// <summary>
    /// Writes <c>session_&lt;matchId&gt;/events.jsonl</c> under <paramref name="root"/>, and with a result
    /// the <c>state.json</c> the plug-in would leave; returns the recording's path.
    /// </summary>
    public static string WriteSession(string root, string matchId, string matchType, DateTimeOffset started,
        MatchResultSummary? result = null, bool hideOpponent = false)
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, "session_" + matchId)).FullName;
        var events = Path.Combine(folder, "events.jsonl");
        File.WriteAllLines(events, MatchLines(matchId, matchType, started, hideOpponent));
        if (result is not null)
        {
            var replay = MatchReplay.RunFile(events);
            replay.Tracker.SetResult(result);
            File.WriteAllText(Path.Combine(folder, "state.json"), MatchStateJson.Serialize(replay.Tracker.BuildState()));
        }
        return events;
    }

    /// <summary>
    /// A card cache folder <c>001</c> under <paramref name="root"/>: the manifest's versions, one base
    /// and one <c>V00000</c> variant per <see cref="BaseKeys"/> entry, a variant without its base,
    /// and one location (summoning C003) in one pool, with the location manifest.
    /// </summary>
    public static string WriteCardCache(string root)
    {
        var cache = Path.Combine(root, "001");
        void Json(string relative, string text) => WriteFile(cache, relative, System.Text.Encoding.UTF8.GetBytes(text));
        Json("Manifest/Version.json", """
            {"Entries":[{"Key":"GameData/CardBase/CardBaseManifest.json","Version":826},
            {"Key":"GameData/CardVariants/CardVariantManifest.json","Version":15},
            {"Key":"GameData/Locations/LocationManifest.json","Version":3}]}
            """);
        foreach (var key in BaseKeys)
        {
            Json($"CardBaseData/{key}.json",
                $$"""{"Key":"{{key}}","Name":"{{key}} name","Type":"Minion","Rarity":"Common","CardSet":"Core","ManaCost":2,"IsCollectible":true}""");
            Json($"CardVariantData/{key}_V00000.json", $$"""{"BaseKey":"{{key}}","VariantSuffix":"V00000","Name":"Inherit"}""");
        }
        Json("CardVariantData/C999_V00000.json", """{"BaseKey":"C999","VariantSuffix":"V00000"}""");
        Json("LocationData/Volcano.json", """
            {"Key":"Volcano","Name":"Volcano","Description":"Deal {Damage}.","DescriptionArguments":{"Damage":2},
             "Abilities":[{"Activators":[{"Actions":{"a":{"ActionType":"SummonCard","CardKeyFormula":"C003_V00000","TargetContainerType":"Hand"}}}]}]}
            """);
        Json("Manifest/GameData_Locations_LocationManifest.json", """
            {"LocationPools":[{"Key":"Ranked","Buckets":[{"Key":"Common","Weight":5}],
             "Entries":[{"LocationKey":"Volcano","Bucket":"Common","Enabled":true}]}]}
            """);
        return cache;
    }

    /// <summary>Writes <paramref name="bytes"/> to <paramref name="relative"/> under <paramref name="folder"/>, making its folders.</summary>
    public static string WriteFile(string folder, string relative, byte[] bytes)
    {
        var path = Path.Combine(folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>A content cache file holding the rank ladder (two leagues) and the match modes.</summary>
    public static string WriteContent(string root)
    {
        var ranks = """
            {"version":"r7","properties":{"Leagues":{"data":[
             {"LeagueId":"bronze","DisplayName":"Bronze","WinVP":20,"LossVP":-10,"Divisions":[{"DivisionIndex":0,"DisplayName":"Bronze II","MinimumVP":0},{"DivisionIndex":1,"DisplayName":"Bronze I","MinimumVP":100}]},
             {"LeagueId":"gold","DisplayName":"Gold","Divisions":[{"DivisionIndex":0,"DisplayName":"Gold I","MinimumVP":200}]}]}}}
            """;
        var modes = """{"version":"x4","properties":{"MatchTypeXp":{"data":[{"MatchType":"Ranked","Enabled":true,"XpForWin":50},{"MatchType":"Casual","XpPerRound":5}]}}}""";
        var path = Path.Combine(root, "content.json");
        File.WriteAllText(path, OriginsDeckTracker.Core.Json.JsonText.Serialize(new Dictionary<string, object?>
        {
            ["content"] = new List<object?>
            {
                new Dictionary<string, object?> { ["contentId"] = "RankConfig.DefaultRankConfig", ["data"] = ranks },
                new Dictionary<string, object?> { ["contentId"] = "Configuration.PrestigeXpConfig.DefaultPrestigeXpConfig", ["data"] = modes },
            },
        }));
        return path;
    }
}
