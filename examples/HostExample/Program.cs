// The plug-in's host: does the loader's part (creates the plug-in, which gets its log, and calls Load) and the
// game's part for one online match, on the stand-ins in stubs/Host.
// Usage: HostExample [sessionsRoot] [appDataFolder]; both default to new folders in temp.
using System.IO.Compression;
using KoinGames.Game.Battle;
using KoinGames.Game.Battle.Rules;
using KoinGames.Game.Battle.Rules.Standard;
using KoinGames.Game.Battle.Systems;
using KoinGames.Game.Home.Navigation;
using KoinGames.Game.Home.Shell;
using KoinGames.Maple.Battle.Cards;
using KoinGames.Maple.Battle.Events;
using KoinGames.Maple.Battle.Player;
using KoinGames.Maple.Battle.Rules;
using KoinGames.Maple.Cards;
using KoinGames.Maple.UserData;
using OriginsDeckTracker.Core.Output;
using Il2CppList = Il2CppSystem.Collections.Generic;

var temp = Path.Combine(Path.GetTempPath(), "odt-host-" + Guid.NewGuid().ToString("N")[..8]);
var sessions = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(temp, "sessions"));
var appData = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(temp, "appdata"));
Directory.CreateDirectory(appData);
Environment.SetEnvironmentVariable("IXDEVEX_SESSIONS_ROOT", sessions);
Environment.SetEnvironmentVariable("IXDEVEX_TRACKER_PREFS", Path.Combine(appData, TrackingSettings.FileName));
Environment.SetEnvironmentVariable(SyncMarker.EnvVariable, Path.Combine(appData, SyncMarker.FileName));

// The companion app: its sync test passed.
File.WriteAllText(Path.Combine(appData, SyncMarker.FileName), SyncMarker.Serialize(DateTimeOffset.UtcNow));

// The game's install folder (game/ in temp): its card art bundles. One is loaded; the pack holding C102_Owl waits on
// disk, named for it in the card art index (cardart/ beside the sessions folder).
BepInEx.Paths.GameRootPath = Path.Combine(temp, "game");
var packs = Path.Combine(temp, "game", "OriginsTCG_Data", "StreamingAssets", "Addressables", "StandaloneWindows64");
var art = Path.Combine(Path.GetDirectoryName(sessions)!, CardArtFolder.FolderName);
Directory.CreateDirectory(packs);
Directory.CreateDirectory(art);
Bundle(Path.Combine(packs, "cardskinparts_pack0.bundle"),
    ("C001_MC_Ember_V00000", [[255, 120, 0, 255], [255, 255, 255, 96]]), ("C101_Fox", [[200, 90, 20, 255]]));
Bundle(Path.Combine(packs, "cardskinparts_pack1.bundle"), ("C102_Owl", [[90, 70, 50, 255]]));
File.WriteAllText(Path.Combine(art, "index.txt"), "C102_Owl\tcardskinparts_pack1.bundle\n");
UnityEngine.AssetBundle.LoadFromFile(Path.Combine(packs, "cardskinparts_pack0.bundle"));

// The loader.
new OriginsDeckTracker.Plugin.Plugin().Load();

// Home: the Decks tab, a cover over home, then home.
var shell = new HomeShellController();
shell.Initialize();
shell.OpenTab(HomeTab.Decks);
shell.OpenTab(HomeTab.Home);
shell._navigator!.IsCovered = true;
shell._navigator.IsCovered = false;

// Matchmaking found an online ranked match; the battle loads and the home shell goes.
var parameters = new BattleParameters { MatchType = KoinGames.Game.Battle.Systems.MatchType.Ranked, LocalPlayerIndex = 0 };
parameters.Users.Add(Profile("beam-1", "Ada", "Gold 2", "Embers", "C001_MC_Ember_V00001", "C101_Fox", "C102_Owl", "C103_Elk", "C104_Ram", "C105_Yak"));
parameters.Users.Add(Profile("beam-2", "Bo", "Gold 1", "Tides", "C002_MC_Tide", "C201_Eel", "C202_Gar", "C203_Cod", "C204_Ray", "C205_Koi"));
var loader = new ClientBattleLoader { _isOnlineLoad = true };
loader.WaitForLoadBattleAssets(parameters);
UnityEngine.Object.Destroy(shell);

// The match: its first event arrives before Initialize and is kept in the history.
var rules = new ClientGameRules { OnlineMatchId = "m-2024-0001" };
rules.AddGameEvent(new MatchStartedEvent(1));
rules.Initialize(loader, parameters);
loader.Release();
var (me, them) = (rules.State.Players[0], rules.State.Players[1]);
for (var i = 0; i < 3; i++) { me.Move(me.Deck.Cards[0], me.Deck, me.Hand); them.Move(them.Deck.Cards[0], them.Deck, them.Hand); }
rules.OnRenderState(rules.State);

// Mulligan: one card thrown; a card not in hand, and the same card again, are refused.
rules.EnterPhase(new MulliganPhase());
var mulligan = new MulliganPhaseController(rules);
mulligan.Enter();
var thrown = (BattleCard)me.Hand.Cards[1];
Console.WriteLine($"[host] mulligan: {mulligan.TryAddMulliganCommand(thrown.Id)}, {mulligan.TryAddMulliganCommand(999)}, {mulligan.TryAddMulliganCommand(thrown.Id)}");
mulligan.Exit();

// Turn 1: a draw and a play arrive singly, then again in a batch with the opponent's turn.
me.Mana = me.BaseMana = them.Mana = them.BaseMana = 2;
rules.EnterPhase(new TurnPhase());
rules.OnRenderState(rules.State);
var draw = Card<DrawCardEvent>(10, me, me.Deck, me.Hand, CardContainer.Hand);
var play = Card<SummonCardEvent>(11, me, me.Hand, me.Board, CardContainer.Board);
rules.AddGameEvent(draw);
rules.AddGameEvent(play);
var batch = new Il2CppList.List<GameEvent>();
foreach (var e in new GameEvent[] { draw, play, new TurnEndedEvent(12) { PlayerIndex = 0, TurnNumber = 1 },
    Card<DrawCardEvent>(13, them, them.Deck, them.Hand, CardContainer.Hand),
    Card<SummonCardEvent>(14, them, them.Hand, them.Board, CardContainer.Board) })
    batch.Add(e);
rules.AddGameEvents(batch);
rules.OnRenderState(rules.State);

// The turn goes on for some seconds of frames: the render ticks export the queued card art, a key at most every 3 s.
for (var frame = 0; frame < 200 && !File.Exists(CardArtFolder.PathFor(art, "C102_Owl")); frame++)
{
    Thread.Sleep(50);
    rules.OnRenderState(rules.State);
}

// The opponent concedes; the results arrive, then the player leaves.
var results = new MatchResults();
results.Players.Add(new MatchPlayerResult(didWin: true));
results.Players.Add(new MatchPlayerResult(didWin: false, didForfeit: true));
rules.EndMatch(results);
rules.ExitBattle(userWantsToPlayAgain: false);

Console.WriteLine($"[host] sessions folder {sessions}:");
foreach (var file in Directory.GetFiles(sessions, "*", SearchOption.AllDirectories).Order())
    Console.WriteLine("  " + Path.GetRelativePath(sessions, file));
Console.WriteLine($"[host] card art folder {art}:");
foreach (var file in Directory.GetFiles(art).Order())
    Console.WriteLine("  " + Path.GetFileName(file));

static BattleUserProfile Profile(string id, string name, string rank, string deckName, string commander, params string[] keys)
{
    var deck = new UserDeck(deckName, commander);
    foreach (var key in keys)
        for (var copy = 0; copy < 2; copy++) deck.Cards.Add(new UserCardData(new CardData(key, key[5..])));
    return new BattleUserProfile { UserId = id, DisplayName = name, Rank = rank, Deck = deck };
}

// A card event of the top card of a zone, with the card moved as the game does.
static T Card<T>(int id, IReadOnlyBattlePlayer player, CardZone from, CardZone to, CardContainer container) where T : CardMoveEvent
{
    var card = (BattleCard)from.Cards[0];
    player.Move(card, from, to);
    var e = (T)Activator.CreateInstance(typeof(T), id)!;
    (e.Card, e.PlayerIndex, e.ToContainer) = (card, player.PlayerIndex, container);
    return e;
}

// A card art bundle of the stand-in engine (a zip archive): per key its skin part prefab, whose one material holds
// the key's texture array, and the array's layers as 128x64 PNGs, each of one colour here.
static void Bundle(string path, params (string Key, byte[][] Layers)[] arts)
{
    using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
    foreach (var (key, layers) in arts)
    {
        var prefab = $"Packages/com.koingames.bl-cloudassets/KoinGames/Media/CardSkinParts/{key}_SkinParts/{key}/{key}_SkinPart.prefab";
        using (var writer = new StreamWriter(zip.CreateEntry(prefab).Open())) writer.Write($"{key}_Mat\t_DiffuseArray\t{key}_Art\n");
        for (var i = 0; i < layers.Length; i++)
        {
            using var stream = zip.CreateEntry($"{key}_Art/{i}.png").Open();
            stream.Write(PngImage.EncodeRgba(128, 64, Enumerable.Repeat(layers[i], 128 * 64).SelectMany(color => color).ToArray()));
        }
    }
}
