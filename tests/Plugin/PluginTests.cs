/*
 * Tests the plug-in through its hooks, using the game's own types. Each test builds a PluginHost,
 * which sets up temp folders, environment variables, a sync marker and settings, then calls Load
 * to install the Harmony hooks. The test then drives loaders, ClientGameRules, the home shell or
 * the mulligan controller, and reads back the JSON files the plug-in writes: the current session
 * pointer, the session's state.json and upload.json, and pending.json and screen.json. Tests share
 * the Plugin collection and so run one at a time.
 */
using System.Text.Json.Nodes;
using KoinGames.Game.Battle;
using KoinGames.Game.Battle.Rules.Standard;
using KoinGames.Game.Battle.Systems;
using KoinGames.Game.Home.Navigation;
using KoinGames.Game.Home.Shell;
using KoinGames.Maple.Battle.Events;
using Xunit;
using static OriginsDeckTracker.Tests.Plugin.PluginHost;

namespace OriginsDeckTracker.Tests.Plugin;

/// <summary>The plug-in's jobs, through Load and the stand-in game's patched methods, read back from its files.</summary>
[Collection("Plugin")]
public sealed class PluginTests
{
    [Fact]
    public void LoadClosesTheInterruptedSessionClearsMarkersAndInstallsEveryHook()
    {
        // Sets up a session left open: current names session_old, its state is not ended, and
        // stale screen and pending markers remain.
        using var host = new PluginHost();
        Directory.CreateDirectory(Path.Combine(host.Sessions, "session_old"));
        File.WriteAllText(host.PathOf("current"), "session_old");
        File.WriteAllText(host.PathOf("session_old/state.json"), "{\n  \"ended\": false,\n  \"endReason\": null\n}");
        File.WriteAllText(host.PathOf("screen.json"), "{}");
        File.WriteAllText(host.PathOf("pending.json"), "{}");

        host.Load();

        // Load marks the open session ended with reason interrupted and deletes both markers.
        var closed = host.Json("state.json", inSession: true);
        Assert.Equal((true, "interrupted"), ((bool)closed["ended"]!, (string?)closed["endReason"]));
        Assert.False(File.Exists(host.PathOf("screen.json")) || File.Exists(host.PathOf("pending.json")));
        // Gathers every method patched under the plug-in's Guid as Type.Method, sorted. The list
        // must match exactly, so any hook added or removed changes it; property hooks show up as
        // their set_ methods.
        var hooked = HarmonyLib.Harmony.GetAllPatchedMethods()
            .Where(method => HarmonyLib.Harmony.GetPatchInfo(method)!.Owners.Contains(OriginsDeckTracker.Plugin.Plugin.Guid))
            .Select(method => method.DeclaringType!.Name + "." + method.Name).Order();
        Assert.Equal(new[]
        {
            "ClientBattleLoader.LoadOfflineBattle", "ClientBattleLoader.OnServerAbortMatch", "ClientBattleLoader.Release",
            "ClientBattleLoader.ReportLoadFailed", "ClientBattleLoader.WaitForLoadBattleAssets",
            "ClientGameRules.AddGameEvent", "ClientGameRules.AddGameEvents", "ClientGameRules.EndMatch",
            "ClientGameRules.EndMatchEarly", "ClientGameRules.ExitBattle", "ClientGameRules.Initialize",
            "ClientGameRules.OnPhaseChanged", "ClientGameRules.OnRenderState",
            "HomeNavigator.set_Current", "HomeNavigator.set_IsCovered",
            "HomeShellController.Initialize", "HomeShellController.OnDestroy", "HomeShellController.OpenTab",
            "MulliganPhaseController.OnEnter", "MulliganPhaseController.OnExit",
            "MulliganPhaseController.TryAddMulliganCommand", "MulliganPhaseController.TryRemoveMulliganCommand",
        }, hooked);
    }

    [Fact]
    public void NothingIsTrackedUntilTheAppSaysTheSyncWorks()
    {
        // Without a sync marker, neither the offline load nor the ended match may write anything.
        using var host = new PluginHost(synced: false);
        host.Load();
        var parameters = Parameters();
        new ClientBattleLoader().LoadOfflineBattle(parameters);
        Begin(parameters, "m-unsynced").EndMatch(LocalWin());
        // A marker reporting ok false counts as not synced either.
        File.WriteAllText(host.SyncPath, "{\"v\":1,\"ok\":false}");
        Begin(parameters, "m-failed");

        // No session folder, current pointer or pending marker was written.
        Assert.Empty(Directory.GetFileSystemEntries(host.Sessions));

        // The marker is checked again when the next match begins, so a valid one written after
        // Load starts tracking at once.
        File.WriteAllText(host.SyncPath, OriginsDeckTracker.Core.Output.SyncMarker.Serialize(DateTimeOffset.UtcNow));
        Begin(parameters, "m-synced");
        Assert.Equal("session_m-synced", File.ReadAllText(host.PathOf("current")));
    }

    [Fact]
    public void LoadingWritesThePendingMarkerAndEveryEndOfLoadingClearsIt()
    {
        using var host = new PluginHost();
        host.Load();
        var parameters = Parameters();
        var loader = new ClientBattleLoader();

        loader.LoadOfflineBattle(parameters);
        var pending = host.Json("pending.json");
        // An offline load writes pending.json with source offline, the match type and the local
        // index.
        Assert.Equal(("offline", "Ranked", 0), ((string?)pending["source"], (string?)pending["matchType"], (int)pending["local"]!));
        var local = pending["players"]![0]!;
        // The deck size of 11 is the commander plus five keys twice each. The decklist lists each
        // key once, commander first.
        Assert.Equal((11, "Embers"), ((int)local["deckSize"]!, (string?)local["deckName"]));
        Assert.Equal(["C001_MC_Ember", "C101_Fox", "C102_Owl", "C103_Elk", "C104_Ram", "C105_Yak"], Keys(local["decklist"]));

        // There are four ways loading ends: release, reported failure, server abort, and a match
        // that begins, since Begin runs Initialize. Each must delete the marker that the online
        // load just wrote.
        foreach (var end in new Action[] { loader.Release, () => loader.ReportLoadFailed("timeout"), loader.OnServerAbortMatch, () => Begin(parameters) })
        {
            // The flag is set before each load so the marker reads online.
            loader._isOnlineLoad = true;
            loader.WaitForLoadBattleAssets(parameters);
            Assert.Equal("online", (string?)host.Json("pending.json")["source"]);
            end();
            Assert.False(File.Exists(host.PathOf("pending.json")));
        }
    }

    [Fact]
    public void ScreenMarkerFollowsTheHomeTabsTheCoverAndTheBattle()
    {
        using var host = new PluginHost();
        host.Load();
        var shell = new HomeShellController();
        var seen = new List<string>();
        // Reads screen and tab from screen.json as screen/tab after each step.
        void Note() => seen.Add((string)host.Json("screen.json")["screen"]! + "/" + (string)host.Json("screen.json")["tab"]!);

        shell.Initialize(); Note();
        shell.OpenTab(HomeTab.Decks); Note();
        shell.OpenTab(HomeTab.Home); Note();
        shell._navigator!.IsCovered = true; Note();
        shell._navigator.IsCovered = false; Note();
        var rules = Begin(Parameters()); Note();
        rules.ExitBattle(false); Note();
        shell.OpenTab(HomeTab.Home); Note();
        UnityEngine.Object.Destroy(shell); Note();

        // A tab other than Home gives other, and so does covering the home screen. A battle gives
        // battle with an empty tab, and after it the screen stays other with no tab until a tab
        // opens again. Destroying the shell gives other/.
        Assert.Equal(["home/Home", "other/Decks", "home/Home", "other/Home", "home/Home", "battle/", "other/", "home/Home", "other/"], seen);
    }

    [Fact]
    public void MatchKeepsStateAndWritesTheUploadWithoutCountingBatchCopiesTwice()
    {
        using var host = new PluginHost();
        host.Load();
        // The id m:42 becomes folder session_m_42. MatchStartedEvent arrives before Initialize.
        var rules = Begin(Parameters(), "m:42", new MatchStartedEvent(1));
        var (me, them) = (Player(rules, 0), Player(rules, 1));
        me.Mana = me.BaseMana = them.Mana = them.BaseMana = 2;
        rules.EnterPhase(new TurnPhase());
        rules.OnRenderState(rules.State);
        var draw = Move<DrawCardEvent>(10, me, me.Deck, me.Hand, CardContainer.Hand);
        var play = Move<SummonCardEvent>(11, me, me.Hand, me.Board, CardContainer.Board);
        // Delivered twice singly, the play is kept twice; the batch then carries a copy of each single.
        rules.AddGameEvent(draw);
        rules.AddGameEvent(play);
        rules.AddGameEvent(play);
        // The batch repeats draw and the play twice, and adds the opponent's summon, id 12.
        rules.AddGameEvents(Batch(draw, play, play, Move<SummonCardEvent>(12, them, them.Hand, them.Board, CardContainer.Board)));

        Assert.Equal("session_m_42", File.ReadAllText(host.PathOf("current")));
        Assert.False((bool)host.Json("state.json", inSession: true)["ended"]!);
        rules.EndMatch(LocalWin());

        var state = host.Json("state.json", inSession: true);
        // Events total 5: the early start event, the draw, the play twice and the opponent's
        // summon. The batch's copies of draw and the two plays are not counted again.
        Assert.Equal((true, "EndMatch", 5), ((bool)state["ended"]!, (string?)state["endReason"], (int)state["events"]!));
        Assert.Equal(["C001_MC_Ember", "C101_Fox", "C102_Owl", "C103_Elk", "C104_Ram", "C105_Yak"], Keys(state["players"]![0]!["decklist"]));
        Assert.Empty(state["players"]![0]!["created"]!.AsArray());
        var upload = host.Json("upload.json", inSession: true);
        Assert.Equal(("m:42", "win"), ((string?)upload["match"]!["gameMatchId"], (string?)upload["match"]!["result"]));
        // The kept duplicate play yields two rows for instance 100, and the opponent's summon
        // gives one for 200.
        Assert.Equal(["0 C101_Fox 100", "0 C101_Fox 100", "1 C201_Eel 200"],
            upload["cardPlays"]!.AsArray().Select(p => $"{p!["playerIndex"]} {p["cardKey"]} {p["cardInstanceId"]}"));
    }

    [Fact]
    public void PracticeMatchKeepsItsStateLocal()
    {
        using var host = new PluginHost();
        host.Load();
        Begin(Parameters(KoinGames.Game.Battle.Systems.MatchType.Practice), "m-practice").ExitBattle(true);

        // A practice match still gets its state file, ended after ExitBattle, but no upload.
        Assert.Equal(("Practice", true), ((string?)host.Json("state.json", inSession: true)["matchType"], (bool)host.Json("state.json", inSession: true)["ended"]!));
        Assert.False(File.Exists(host.PathOf("upload.json", inSession: true)));
    }

    [Fact]
    public void MulliganRecordsTheAcceptedSelectionsOnly()
    {
        using var host = new PluginHost();
        host.Load();
        var rules = Begin(Parameters());
        // The controller is built on the match's rules and entered before any command.
        var mulligan = new MulliganPhaseController(rules);
        mulligan.Enter();

        // Accepted: 101, 102, then 102's removal; refused: 105 (in the deck), 101 again, 102's second removal.
        mulligan.TryAddMulliganCommand(101);
        mulligan.TryAddMulliganCommand(105);
        mulligan.TryAddMulliganCommand(102);
        mulligan.TryAddMulliganCommand(101);
        mulligan.TryRemoveMulliganCommand(102);
        mulligan.TryRemoveMulliganCommand(102);
        mulligan.Exit();
        rules.ExitBattle(false);

        var record = host.Json("state.json", inSession: true)["players"]![0]!["mulligan"]!;
        // After Exit the record is inactive. 102 was added then removed, so it stays kept with
        // 100, and only 101 is thrown.
        Assert.Equal((false, "100 102", "101"), ((bool)record["active"]!, Ids(record["kept"]), Ids(record["thrown"])));
        var upload = host.Json("upload.json", inSession: true)["players"]![0]!["mulligan"]!;
        // The upload names cards by key: 101 as C101_Fox, and 100 and 102 as C101_Fox and
        // C102_Owl.
        Assert.Equal(["C101_Fox"], Strings(upload["returned"]));
        Assert.Equal(["C101_Fox", "C102_Owl"], Strings(upload["kept"]));
    }

    [Fact]
    public void ResultArrivingAfterExitBattleLandsInStateAndUpload()
    {
        using var host = new PluginHost();
        host.Load();
        var rules = Begin(Parameters());
        rules.ExitBattle(false);
        // Exiting with no result ends the state with reason ExitBattle and writes an upload whose
        // result is unknown.
        Assert.Equal(("ExitBattle", "unknown"), ((string?)host.Json("state.json", inSession: true)["endReason"],
            (string?)host.Json("upload.json", inSession: true)["match"]!["result"]));

        // A result arriving after exit still rewrites both files.
        rules.EndMatchEarly(LocalWin());

        var result = host.Json("state.json", inSession: true)["result"]!;
        // Each player is given as index:didWin:didForfeit from LocalWin.
        Assert.Equal(("EndMatchEarly", "0:true:false 1:false:true"), ((string?)result["source"],
            string.Join(" ", result["players"]!.AsArray().Select(p => $"{p!["index"]}:{p["didWin"]}:{p["didForfeit"]}"))));
        var match = host.Json("upload.json", inSession: true)["match"]!;
        Assert.Equal(("win", "confirmed"), ((string?)match["result"], (string?)match["resultStatus"]));
    }

    [Fact]
    public void HiddenOpponentIsStrippedAndItsDecklistDeducedFromWhatWasSeen()
    {
        // The tracking settings ask to hide the opponent.
        using var host = new PluginHost(hideOpponent: true);
        host.Load();
        var parameters = Parameters();
        new ClientBattleLoader().LoadOfflineBattle(parameters);
        var pendingOpponent = host.Json("pending.json")["players"]![1]!;
        // Even the pending marker hides the opponent: an empty deck name, and only the commander
        // in the decklist.
        Assert.Equal((true, ""), ((bool)pendingOpponent["hidden"]!, (string?)pendingOpponent["deckName"]));
        Assert.Equal(["C002_MC_Tide"], Keys(pendingOpponent["decklist"]));

        var rules = Begin(parameters);
        var them = Player(rules, 1);
        rules.AddGameEvent(Move<DrawCardEvent>(10, them, them.Deck, them.Hand, CardContainer.Hand));
        rules.AddGameEvent(Move<SummonCardEvent>(11, them, them.Hand, them.Board, CardContainer.Board));
        rules.EndMatch(LocalWin());

        var state = host.Json("state.json", inSession: true);
        var opponent = state["players"]![1]!;
        Assert.Equal((1, true, ""), ((int)state["events"]!, (bool)opponent["hidden"]!, (string?)opponent["deckName"]));
        // Every card in the hidden opponent's hand is written with an empty key.
        Assert.All(opponent["hand"]!.AsArray(), card => Assert.Equal("", (string?)card!["key"]));
        // The decklist holds the commander plus the key seen on the opponent's summon.
        Assert.Equal(["C002_MC_Tide", "C201_Eel"], Keys(opponent["decklist"]));
        var deduced = opponent["decklist"]![1]!;
        // The seen key is marked deduced, with copies 2 and remaining 1.
        Assert.Equal((true, 2, 1), ((bool)deduced["deduced"]!, (int)deduced["copies"]!, (int)deduced["remaining"]!));
        Assert.Empty(opponent["created"]!.AsArray());
    }

    /// <summary>
    /// Keys, Strings and Ids flatten JSON arrays into forms that are easy to compare. Ids joins
    /// card ids with single spaces.
    /// </summary>
    private static string[] Keys(JsonNode? decklist) => decklist!.AsArray().Select(entry => (string)entry!["key"]!).ToArray();

    private static string[] Strings(JsonNode? list) => list!.AsArray().Select(item => (string)item!).ToArray();

    private static string Ids(JsonNode? cards) => string.Join(" ", cards!.AsArray().Select(card => (int)card!["id"]!));
}
