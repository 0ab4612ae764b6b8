/*
 * Tests the core replay path from recorded lines to outputs. SessionReader parses a session into
 * meta, decklists, events, snapshots and an end record. MatchReplay runs that recording into
 * tracker state, a translated timeline and a reconciliation report. MatchUpload and MatchStateJson
 * turn the replay into upload and state documents, and StateFileWriter and MatchStateFile write
 * and read the state document back. Fixture data (MatchLines, WriteSession, Start, Event, Card,
 * LocalWin) comes from ReplayFixture, and the Parse and Rows helpers reduce every JSON output to
 * dictionaries and lists for the assertions.
 */
using OriginsDeckTracker.Core.Json;
using OriginsDeckTracker.Core.Logging;
using OriginsDeckTracker.Core.Model;
using OriginsDeckTracker.Core.Output;
using OriginsDeckTracker.Core.Replay;
using OriginsDeckTracker.Core.Tracker;
using Xunit;
using static OriginsDeckTracker.Tests.Core.ReplayFixture;

namespace OriginsDeckTracker.Tests.Core;

public class ReplayTests
{
    [Fact]
    public void RecordingWrittenWithEventLogFormatReadsBackThroughSessionReader()
    {
        // MatchLines returns the fixture's lines for one match as a mutable list, so a broken line
        // can be placed among them before they are joined.
        var lines = MatchLines("m1", "Ranked", Start);
        lines.Insert(3, "{\"t\":\"raw\",\"seq\":"); // a line cut short by a crash
        using var reader = new StringReader(string.Join("\n", lines));

        var recording = SessionReader.Read(reader);

        // LineCount includes the truncated line and SkippedLines counts only that one, so the
        // reader skips an unparseable line and reads on.
        Assert.Equal(lines.Count, recording.LineCount);
        Assert.Equal(1, recording.SkippedLines);
        var meta = recording.Meta!;
        Assert.Equal(("m1", 0, 1, "Ranked", "1.2.3", Start), (meta.MatchId, meta.LocalPlayerIndex,
            meta.OpponentPlayerIndex, meta.MatchType, meta.GameVersion, meta.StartedAtUtc));
        // A flag that the record leaves out reads as null, not false, which is why IsReplay is
        // null while IsTutorial is false.
        Assert.Equal(false, meta.Flags!.IsTutorial);
        Assert.Null(meta.Flags.IsReplay);
        Assert.Equal("Foe", meta.User(1)!.DisplayName);
        Assert.Equal(["H_SC_Beta_V00000", "C101_V00000", "C102_V00000"], recording.Decklist(1)!.Cards.Select(c => c.Key));
        Assert.Equal(12, recording.Events.Count);
        // Index 8 is the ninth event, and the reader keeps the recorded Id (9) and time (1250) as
        // they are.
        var summon = recording.Events[8];
        Assert.Equal(("SummonCardEvent", 9, 1250L), (summon.Type, summon.Id, summon.AtMilliseconds));
        // A nested payload object comes back as a read-only dictionary, and numbers in it read as
        // long, so the cast and the 8L are both needed.
        Assert.Equal(8L, ((IReadOnlyDictionary<string, object?>)summon.Data["CreateEvent"]!)["id"]);
        Assert.Equal([0L, 1000L, 2000L], recording.Snapshots.Select(s => s.AtMilliseconds));
        // The third snapshot holds the local deck as card ids 1, 4 and 5.
        Assert.Equal([1, 4, 5], recording.Snapshots[2].Players[0].Deck.Select(c => c.Id));
        Assert.Equal(("ended", 2500L), (recording.End!.Reason, recording.End.AtMilliseconds));
        Assert.Equal("C002_V00000", recording.End.Mulligan!.Thrown.Single().Key);
    }

    [Fact]
    public void ReplayBuildsStateTimelineAndReconciliation()
    {
        using var temp = new TempFolder();
        var path = WriteSession(temp.Path, "m1", "Ranked", Start);

        var replay = MatchReplay.RunFile(path);

        var state = replay.State;
        Assert.True(state.Ended);
        // The state's time (2000) follows the last snapshot, not the end record's 2500, and
        // LastPhase is the last phase event, even though later events follow it.
        Assert.Equal(("ended", 12, 3, "TurnStartedEvent", 2000L),
            (state.EndReason, state.EventCount, state.SnapshotCount, state.LastPhase, state.AtMilliseconds));
        var local = state.Players[0];
        Assert.Equal([3], local.Hand.Select(c => c.Id));
        Assert.Equal([2], local.Graveyard.Select(c => c.Id));
        Assert.Equal(["H_MC_Alpha_V00000", "C001_V00000", "C002_V00000"], local.Decklist.Select(e => e.Key));
        Assert.Equal(["C002_V00000"], local.Mulligan!.Thrown.Select(c => c.Key));
        // Assert.Single fails unless exactly one created card is tracked, and it returns that
        // card.
        var created = Assert.Single(local.Created);
        Assert.Equal(("C003_V00000", 50, "Knight", "Board"), (created.Key, created.CardId, created.CreatorName, created.Container));
        Assert.Equal("KillCardEvent: card 2 killed", local.LastEvent);

        // The timeline holds one entry per recorded event in order, so its 12 entries match
        // EventCount. The event type with no translation becomes Unknown.
        Assert.Equal([TrackerEventKind.Phase, TrackerEventKind.CardDrawn, TrackerEventKind.CardDrawn,
                TrackerEventKind.CardDrawn, TrackerEventKind.CardMulliganed, TrackerEventKind.Phase,
                TrackerEventKind.CardMoved, TrackerEventKind.CardCreated, TrackerEventKind.CardSummoned,
                TrackerEventKind.DamageDealt, TrackerEventKind.CardKilled, TrackerEventKind.Unknown],
            replay.Timeline.Select(e => e.Kind));
        // Describe includes the card id, target container and owning player. For a creation it
        // gives the created card's name and the creator's name.
        Assert.Equal("SummonCardEvent: card 50 summoned into Board (player 0)", replay.Timeline[8].Describe());
        Assert.Equal("CreateCardEvent: created Spark (player 0) via Knight", replay.Timeline[7].Describe());
        Assert.Equal("DamageCardEvent: card 12 took damage from card 2", replay.Timeline[9].Describe());

        var report = replay.Reconciliation;
        // Each untranslated event type is listed once and also yields a mismatch line.
        Assert.Equal(["SpectatorJoinedEvent"], report.UnknownEventTypes);
        Assert.Equal(["no translation for event type SpectatorJoinedEvent"], report.Mismatches);
        Assert.All(report.Players, p => Assert.True(p.CompositionMatchesOpeningDeck));
        Assert.Equal(1, report.Players[0].BuriedKills);
    }

    [Fact]
    public void TranslationTakesPayloadIdentityElseTheAttachedOne()
    {
        // A live capture carries ints and nested payload objects, a recording longs and maps.
        var drawn = EventTranslator.Translate(Event(3, 10, "DrawCardEvent",
            ("Card", new Dictionary<string, object?> { ["id"] = 7L }), ("PlayerIndex", 1), ("ToContainer", "Hand")));
        // The payload's 7L reads as int CardId 7. The payload carries only an id, so Key stays
        // null.
        Assert.Equal((TrackerEventKind.CardDrawn, 7, 1, "Hand", null), (drawn.Kind, drawn.CardId, drawn.PlayerIndex, drawn.Container, drawn.Key));

        // With a blank key and name in the payload, key, name and token all come from
        // WithCardIdentity.
        var attached = EventTranslator.Translate(Event(3, 10, "RevealCardEvent", ("Card", Card(7, "", "")))
            .WithCardIdentity("C101_V00000", "Wolf", token: true));
        Assert.Equal(("C101_V00000", "Wolf", true), (attached.Key, attached.Name, attached.Token));

        // The plug-in keeps a token flag it learned earlier on a record whose payload names the card.
        var named = EventTranslator.Translate(Event(4, 10, "RevealCardEvent", ("Card", Card(7, "C003_V00000", "Spark")))
            .WithCardIdentity("C003_V00000", "Spark", token: true));
        // The key comes from the payload, and the token flag comes from the attached identity.
        Assert.Equal(("C003_V00000", true), (named.Key, named.Token));

        // CreatedCardKey reads the card key of a CreateCardEvent even when the card's id is null.
        // It returns null for any other event type.
        var created = Event(5, 10, "CreateCardEvent", ("Card", Card(null, "C003_V00000", "Spark")), ("CreatedCardId", 9));
        Assert.Equal("C003_V00000", EventTranslator.CreatedCardKey(created));
        Assert.Null(EventTranslator.CreatedCardKey(Event(6, 10, "DrawCardEvent", ("Card", Card(7, "C003_V00000", "Spark")))));

        // An unknown type gets the Unknown kind and an untranslated description, and CardId is
        // null even though the payload has a card.
        var unknown = EventTranslator.Translate(Event(7, 10, "NewFancyEvent", ("Card", Card(2))));
        Assert.Equal((TrackerEventKind.Unknown, "NewFancyEvent: untranslated", null), (unknown.Kind, unknown.Describe(), unknown.CardId));
    }

    [Fact]
    public void UploadPayloadFromReplay()
    {
        using var temp = new TempFolder();
        var replay = MatchReplay.RunFile(WriteSession(temp.Path, "m1", "Ranked", Start));

        // Build takes the replay, the tracker version and a result. The practice build below
        // passes no result.
        var upload = MatchUpload.Build(replay, "0.9.0", LocalWin);
        var json = Parse(upload);

        var match = (Dictionary<string, object?>)json["match"]!;
        // Passing a result makes the status confirmed. The duration (2000) matches the replayed
        // state's time, not the end record's.
        Assert.Equal(("m1", "Ranked", "win", "confirmed", 2000L), (match["gameMatchId"], match["mode"], match["result"],
            match["resultStatus"], match["durationMs"]));
        // The completion time is written in round-trip format with an explicit offset.
        Assert.Equal("2026-01-02T03:04:07.0000000+00:00", match["completedAtUtc"]);
        var turns = Rows(match, "turns");
        // Three turn rows come out, and the last one's active player index is -1.
        Assert.Equal([(0L, 0L), (1L, 0L), (2L, -1L)], turns.Select(t => ((long)t["turn"]!, (long)t["activePlayerIndex"]!)));

        var plays = Rows(json, "cardPlays");
        // The one play is the created card, so its origin is generated.
        Assert.Equal([(1L, "C003_V00000", 1L, "generated")],
            plays.Select(p => ((long)p["sequence"]!, (string)p["cardKey"]!, (long)p["turn"]!, (string)p["origin"]!)));

        var draws = Rows(json, "draws");
        Assert.Equal([("C001_V00000", 1L), ("C001_V00000", 1L)], draws.Select(d => ((string)d["cardKey"]!, (long)d["turn"]!)));

        var events = Rows(json, "events");
        // Kill has no amount, so the (object?) cast on 3L lets both tuples share a type that
        // allows null.
        Assert.Equal([("damage", 1L, "C101_V00000", "C001_V00000", (object?)3L), ("kill", 0L, "C001_V00000", "C101_V00000", null)],
            events.Select(e => ((string)e["kind"]!, (long)e["playerIndex"]!, (string)e["cardKey"]!, (string?)e["relatedCardKey"], e["amount"])));

        var local = Rows(json, "players")[0];
        var mulligan = (Dictionary<string, object?>)local["mulligan"]!;
        Assert.Equal(["C001_V00000"], (List<object?>)mulligan["kept"]!);
        Assert.Equal(["C002_V00000"], (List<object?>)mulligan["returned"]!);
        Assert.Equal(["C001_V00000", "C001_V00000"], (List<object?>)local["turnOneHand"]!);
        // The local player row carries its deck name, its rank at match time and a three-entry
        // deck.
        Assert.Equal(("My deck", "Gold II", 3), (local["deckName"], local["rankAtMatch"], ((List<object?>)local["deck"]!).Count));

        Assert.True(MatchUpload.Uploadable("Ranked"));
        // Run replays a recording read from memory, so no file is written for this practice match.
        var practice = MatchReplay.Run(SessionReader.Read(new StringReader(string.Join("\n", MatchLines("m2", "Practice", Start)))));
        Assert.False(MatchUpload.Uploadable(practice.State.Meta!.MatchType!));
        // Without a result the upload claims none.
        var open = Parse(MatchUpload.Build(practice, "0.9.0"));
        // With no result given, result and status fall back to unknown and incomplete.
        Assert.Equal(("unknown", "incomplete"), (((Dictionary<string, object?>)open["match"]!)["result"], ((Dictionary<string, object?>)open["match"]!)["resultStatus"]));
    }

    [Fact]
    public void StateDocumentWrittenInTheBackgroundReadsBack()
    {
        using var temp = new TempFolder();
        var replay = MatchReplay.RunFile(WriteSession(temp.Path, "m1", "Ranked", Start));
        // The result is set before BuildState so that the serialized document carries it.
        replay.Tracker.SetResult(LocalWin);
        var path = Path.Combine(temp.Path, "state.json");

        var document = MatchStateJson.Serialize(replay.Tracker.BuildState());
        // The file is read after the using block and holds the second document, so disposing the
        // writer must leave the last published text on disk.
        using (var writer = new StateFileWriter(path))
        {
            writer.Publish("{}");
            writer.Publish(document);
        }

        var json = Parse(File.ReadAllText(path));
        // The document's version is 2 and its event count is 12, matching the replay.
        Assert.Equal((2L, "m1", "TurnStartedEvent", 12L), (json["v"], json["matchId"], json["phase"], json["events"]));
        Assert.Equal(false, ((Dictionary<string, object?>)json["flags"]!)["isBotMatch"]);
        var local = Rows(json, "players")[0];
        Assert.Equal((true, "Me", "C003_V00000"), (local["isLocal"], local["name"], Rows(local, "created")[0]["key"]));
        Assert.Equal(["C002_V00000"], Rows((Dictionary<string, object?>)local["mulligan"]!, "thrown").Select(c => c["key"]));

        // TryRead parses the same file into a typed view. UpdatedMs is the state time (2000),
        // while the result's time (2400) is the result's own.
        var read = MatchStateFile.TryRead(path)!;
        Assert.Equal((true, "ended", 2000L), (read.Ended, read.EndReason, read.UpdatedMs));
        Assert.Equal(("EndMatch", 2400L), (read.Result!.Source, read.Result.AtMilliseconds));
        Assert.Equal([(0, true), (1, false)], read.Result.Players.Select(p => (p.PlayerIndex, p.DidWin)));

        // A JSON array is not an object, so TryRead gives null, just as it does for a missing
        // file.
        File.WriteAllText(path, "[1, 2]");
        Assert.Null(MatchStateFile.TryRead(path));
        Assert.Null(MatchStateFile.TryRead(Path.Combine(temp.Path, "absent.json")));
    }

    /// <summary>
    /// Takes either JSON text or an object, which JsonText serializes first, then asserts that
    /// JsonRead parses it. Numbers come back as long, as the assertions expect.
    /// </summary>
    private static Dictionary<string, object?> Parse(object document)
    {
        Assert.True(JsonRead.TryParseLine(document as string ?? JsonText.Serialize(document), out var fields));
        return fields;
    }

    /// <summary>
    /// Casts a named list field to its rows. It throws if the key is missing or an entry is not a
    /// map.
    /// </summary>
    private static List<Dictionary<string, object?>> Rows(Dictionary<string, object?> map, string name)
        => ((List<object?>)map[name]!).Cast<Dictionary<string, object?>>().ToList();
}
