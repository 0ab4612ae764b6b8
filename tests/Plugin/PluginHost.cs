using System.Reflection;
using System.Text.Json.Nodes;
using KoinGames.Game.Battle;
using KoinGames.Game.Battle.Rules;
using KoinGames.Game.Battle.Systems;
using KoinGames.Maple.Battle.Cards;
using KoinGames.Maple.Battle.Events;
using KoinGames.Maple.Battle.Player;
using KoinGames.Maple.Battle.Rules;
using KoinGames.Maple.Cards;
using KoinGames.Maple.UserData;
using OriginsDeckTracker.Core.Output;
using Xunit;

namespace OriginsDeckTracker.Tests.Plugin;

/// <summary>The plug-in keeps static state and reads the environment: its tests run alone, one at a time.</summary>
[CollectionDefinition("Plugin", DisableParallelization = true)]
public sealed class PluginCollection;

/// <summary>
/// The loader's part (a fresh Harmony state, then the plug-in's Load) and the game's part for one test, against a
/// sessions folder and an app-data folder (synced.json, tracking.json) in temp.
/// </summary>
internal sealed class PluginHost : IDisposable
{
    private static readonly string[] Variables = ["IXDEVEX_SESSIONS_ROOT", "IXDEVEX_TRACKER_PREFS", SyncMarker.EnvVariable];
    private readonly string?[] _saved = Variables.Select(Environment.GetEnvironmentVariable).ToArray();
    private readonly string _root = Path.Combine(Path.GetTempPath(), "odt-plugin-" + Guid.NewGuid().ToString("N"));

    // The match begun last; its session would otherwise be closed by the next test's match, into this test's folder.
    private static ClientGameRules? _lastMatch;

    public PluginHost(bool synced = true, bool hideOpponent = false)
    {
        Directory.CreateDirectory(Sessions);
        Directory.CreateDirectory(AppData);
        string[] values = [Sessions, Path.Combine(AppData, TrackingSettings.FileName), SyncPath];
        for (var i = 0; i < Variables.Length; i++) Environment.SetEnvironmentVariable(Variables[i], values[i]);
        if (synced) File.WriteAllText(SyncPath, SyncMarker.Serialize(DateTimeOffset.UtcNow));
        File.WriteAllText(values[1], new TrackingSettings { HideOpponent = hideOpponent }.Serialize());
    }

    public string Sessions => Path.Combine(_root, "sessions");
    public string AppData => Path.Combine(_root, "appdata");
    public string SyncPath => Path.Combine(AppData, SyncMarker.FileName);

    /// <summary>
    /// A new process: no hooks from an earlier load and a card-art exporter as it starts (nothing queued or settled,
    /// no folders, index or bundle list kept), then the loader creates and loads the plug-in.
    /// </summary>
    public void Load()
    {
        new HarmonyLib.Harmony(OriginsDeckTracker.Plugin.Plugin.Guid).UnpatchAll(OriginsDeckTracker.Plugin.Plugin.Guid);
        var exporter = typeof(OriginsDeckTracker.Plugin.Plugin).Assembly.GetType("OriginsDeckTracker.Plugin.Match.CardArtExporter")!;
        foreach (var field in exporter.GetFields(BindingFlags.Static | BindingFlags.NonPublic).Where(field => !field.IsLiteral))
        {
            if (field.IsInitOnly) field.FieldType.GetMethod("Clear", Type.EmptyTypes)!.Invoke(field.GetValue(null), null);
            else field.SetValue(null, field.FieldType == typeof(string) ? string.Empty : field.Name == "_loadedCount" ? -1
                : field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
        }

        new OriginsDeckTracker.Plugin.Plugin().Load();
    }

    /// <summary>A file under the sessions folder, or under the current session's folder with <paramref name="inSession"/>.</summary>
    public string PathOf(string name, bool inSession = false)
        => inSession ? Path.Combine(Sessions, File.ReadAllText(Path.Combine(Sessions, "current")), name) : Path.Combine(Sessions, name);

    public JsonNode Json(string name, bool inSession = false) => JsonNode.Parse(File.ReadAllText(PathOf(name, inSession)))!;

    /// <summary>Player 0 (local) plays the Embers deck, player 1 the Tides deck; each deck is 5 cards twice.</summary>
    public static BattleParameters Parameters(KoinGames.Game.Battle.Systems.MatchType type = KoinGames.Game.Battle.Systems.MatchType.Ranked)
    {
        var parameters = new BattleParameters { MatchType = type, LocalPlayerIndex = 0 };
        parameters.Users.Add(Profile("Ada", "Embers", "C001_MC_Ember", "C101_Fox", "C102_Owl", "C103_Elk", "C104_Ram", "C105_Yak"));
        parameters.Users.Add(Profile("Bo", "Tides", "C002_MC_Tide", "C201_Eel", "C202_Gar", "C203_Cod", "C204_Ray", "C205_Koi"));
        return parameters;
    }

    /// <summary>
    /// An online match loaded and started, its <paramref name="early"/> events arriving before Initialize: three
    /// cards dealt to each hand (ids 100-102 and 200-202), rendered, and the mulligan phase entered.
    /// </summary>
    public static ClientGameRules Begin(BattleParameters parameters, string matchId = "m-1", params GameEvent[] early)
    {
        var loader = new ClientBattleLoader { _isOnlineLoad = true };
        loader.WaitForLoadBattleAssets(parameters);
        var rules = new ClientGameRules { OnlineMatchId = matchId };
        foreach (var gameEvent in early) rules.AddGameEvent(gameEvent);
        rules.Initialize(loader, parameters);
        foreach (var player in new[] { Player(rules, 0), Player(rules, 1) })
            for (var i = 0; i < 3; i++) player.Move(player.Deck.Cards[0], player.Deck, player.Hand);
        rules.OnRenderState(rules.State);
        rules.EnterPhase(new MulliganPhase());
        return _lastMatch = rules;
    }

    public static IReadOnlyBattlePlayer Player(ClientGameRules rules, int index) => rules.State.Players[index];

    /// <summary>A card event for the first card of a zone, with the card moved to another as the game does.</summary>
    public static T Move<T>(int id, IReadOnlyBattlePlayer player, CardZone from, CardZone to, CardContainer container)
        where T : CardMoveEvent
    {
        var card = (BattleCard)from.Cards[0];
        player.Move(card, from, to);
        var gameEvent = (T)Activator.CreateInstance(typeof(T), id)!;
        (gameEvent.Card, gameEvent.PlayerIndex, gameEvent.ToContainer) = (card, player.PlayerIndex, container);
        return gameEvent;
    }

    public static Il2CppSystem.Collections.Generic.List<GameEvent> Batch(params GameEvent[] events)
    {
        var batch = new Il2CppSystem.Collections.Generic.List<GameEvent>();
        foreach (var gameEvent in events) batch.Add(gameEvent);
        return batch;
    }

    public static MatchResults LocalWin()
    {
        var results = new MatchResults();
        results.Players.Add(new MatchPlayerResult(didWin: true));
        results.Players.Add(new MatchPlayerResult(didWin: false, didForfeit: true));
        return results;
    }

    public void Dispose()
    {
        _lastMatch?.ExitBattle(false);
        _lastMatch = null;
        for (var i = 0; i < Variables.Length; i++) Environment.SetEnvironmentVariable(Variables[i], _saved[i]);
        Directory.Delete(_root, recursive: true);
    }

    internal static BattleUserProfile Profile(string name, string deckName, string commander, params string[] keys)
    {
        var deck = new UserDeck(deckName, commander);
        foreach (var key in keys)
            for (var copy = 0; copy < 2; copy++) deck.Cards.Add(new UserCardData(new CardData(key, key[5..])));
        return new BattleUserProfile { UserId = "beam-" + name, DisplayName = name, Deck = deck };
    }
}
