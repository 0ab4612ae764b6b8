/*
 * Covers three things: reading recorded session folders into a match corpus, cutting the tooltip
 * stylesheet down to its marked export block, and writing a full dataset and then verifying it.
 * ReplayFixture writes the session folders, card cache and content file into a TempFolder. The
 * dataset test feeds the catalog, corpus, rank ladder, modes, tooltip kit and location catalog
 * into DatasetWriter.Write, then checks the output with DatasetVerifier and through the Read and
 * Rows parsing helpers. It ends by corrupting two written files to show the verifier reports both
 * problems.
 */
using OriginsDeckTracker.Core.Cards;
using OriginsDeckTracker.Core.Dataset;
using OriginsDeckTracker.Core.Json;
using Xunit;
using static OriginsDeckTracker.Tests.Core.ReplayFixture;

namespace OriginsDeckTracker.Tests.Core;

public class DatasetTests
{
    /// <summary>
    /// The kit built from this is expected to keep the Montserrat font face with its url moved from
    /// ./assets/ to ./, the :root variables and the marked block, and to drop the other font face
    /// and the rule after the end marker.
    /// </summary>
    private const string Stylesheet = """
        @font-face { font-family: "Other"; src: url(./assets/other.ttf); }
        @font-face { font-family: "Montserrat"; src: url(./assets/montserrat-bold.ttf); }
        :root { --gold: #c90; }
        /* card-face:export:start - what the tooltip kit copies */
        .card-face { color: var(--gold); }
        /* card-face:export:end */
        .companion-only { display: none; }
        """;

    /// <summary>
    /// Sessions: m1 (ranked, won, state.json), m0 a day earlier (no result, opponent hidden), a
    /// folder without a recording, and a folder that is no session.
    /// </summary>
    private static string WriteSessions(string root)
    {
        var sessions = Path.Combine(root, "sessions");
        // Only m1 gets a result, so only m1 also gets a state.json replayed from its recording; m0
        // has the events file alone.
        WriteSession(sessions, "m1", "Ranked", Start, LocalWin);
        WriteSession(sessions, "m0", "Casual", Start.AddDays(-1), hideOpponent: true);
        // session_broken has no events.jsonl and must produce the corpus's single warning, while
        // cardart lacks the session_ prefix and yields neither a match nor a warning.
        Directory.CreateDirectory(Path.Combine(sessions, "session_broken"));
        Directory.CreateDirectory(Path.Combine(sessions, "cardart"));
        return sessions;
    }

    [Fact]
    public void CorpusReadsEverySessionOldestFirst()
    {
        using var temp = new TempFolder();

        var corpus = MatchCorpus.Read(WriteSessions(temp.Path), publicProfile: false);

        // m0 started a day before m1, so oldest-first puts it first.
        Assert.Equal(["session_m0", "session_m1"], corpus.Matches.Select(m => m.Id));
        Assert.StartsWith("session_broken: events.jsonl could not be read", Assert.Single(corpus.Warnings));
        var (earlier, won) = (corpus.Matches[0], corpus.Matches[1]);
        // The 12 is the count of raw events in the fixture recording, which includes the
        // untranslated SpectatorJoinedEvent.
        Assert.Equal(("m1", "Ranked", MatchOutcome.Win, true, 2000L, 12), (won.MatchId, won.MatchType, won.Outcome,
            won.Complete, won.DurationMs, won.Events));
        Assert.Empty(won.Missing);
        Assert.Equal(["untranslated event type(s): SpectatorJoinedEvent", "1 reconciliation mismatch(es)"], won.Warnings);
        Assert.Equal("My deck", won.LocalDeck!.Name);
        // Player 1 was dealt Beta once and Wolf and Bear twice each, giving the base-key
        // fingerprint; its snapshot deck name is empty, and the name shown is the H_SC_Beta key.
        Assert.Equal(("C101*2;C102*2;H_SC_Beta*1", "H_SC_Beta"), (won.OpponentDeck!.Fingerprint, won.OpponentDeck.Name));

        // m0 hides the opponent and has no state.json, so both its result and the opponent's
        // decklist are reported missing.
        Assert.Equal((MatchOutcome.Unknown, false, true), (earlier.Outcome, earlier.Complete, earlier.OpponentHidden));
        Assert.Equal(["result", "opponentDecklist"], earlier.Missing);
        Assert.Null(earlier.OpponentDeck);
        // Both recordings deal the same local cards, so they resolve to one local deck id.
        Assert.Equal(won.LocalDeck.Id, earlier.LocalDeck!.Id);

        // A root that does not exist gives an empty corpus with one warning rather than an
        // exception.
        var none = MatchCorpus.Read(Path.Combine(temp.Path, "absent"), publicProfile: false);
        Assert.Empty(none.Matches);
        Assert.StartsWith("sessions root does not exist", Assert.Single(none.Warnings));
    }

    [Fact]
    public void TooltipKitCutsTheStylesheetToTheMarkedBlock()
    {
        // The byte array stands for the font file's contents, which later appear as
        // TooltipKit.FontFile in the dataset.
        var kit = TooltipKit.Build(Stylesheet, "<html></html>", "# Kit", [1, 2, 3], out var error);

        Assert.Null(error);
        Assert.Contains("src: url(./montserrat-bold.ttf)", kit.Css);
        Assert.Contains(":root { --gold: #c90; }", kit.Css);
        Assert.Contains(".card-face { color: var(--gold); }", kit.Css);
        Assert.DoesNotContain("Other", kit.Css);
        Assert.DoesNotContain("companion-only", kit.Css);

        // Without the end marker, Build returns null and explains the failure through the out
        // error.
        Assert.Null(TooltipKit.Build(Stylesheet.Replace("/* card-face:export:end */", ""), "", "", [], out error));
        Assert.Equal("the stylesheet has no '/* card-face:export:end */' marker after the start marker", error);
    }

    [Fact]
    public void DatasetWrittenFromCatalogAndCorpusVerifiesCleanAndABrokenOneDoesNot()
    {
        using var temp = new TempFolder();
        var catalog = CardCatalogReader.Read(null, WriteCardCache(temp.Path));
        var content = WriteContent(temp.Path);
        var kit = TooltipKit.Build(Stylesheet, "<html></html>", "# Kit", [1, 2, 3], out _);
        var output = Path.Combine(temp.Path, "dataset");

        DatasetWriter.Write(output, "0.9.0", Start, catalog, MatchCorpus.Read(WriteSessions(temp.Path), false),
            new HashSet<string> { "C001" }, RankLadder.Read(content), MatchModes.Read(content), kit,
            LocationCatalog.Read(catalog.Cache!));

        Assert.Empty(DatasetVerifier.Verify(output).Errors);
        var manifest = Read(output, "manifest.json");
        Assert.Equal(["cards", "matches", "ranks", "modes", "locations", "tooltip"], (List<object?>)manifest["sections"]!);
        // The game version joins the cache folder name 001 with the card base manifest version 826
        // and the variant manifest version 15; the location version is the location manifest's 3.
        Assert.Equal(("001+b826.v15", "r7", "x4", 3L), (manifest["gameVersion"], manifest["rankContentVersion"],
            manifest["modeConfigVersion"], manifest["locationVersion"]));
        var counts = (Dictionary<string, object?>)manifest["counts"]!;
        // Here 7 bases are the seven BaseKeys, the 1 orphan is the C999 variant with no base file,
        // 2 matches include 1 complete one (m1), and the 2 leagues hold 3 divisions between them.
        Assert.Equal((7L, 1L, 2L, 1L, 2L, 3L, 6L, 1L, 4L), ((long)counts["bases"]!, (long)counts["orphans"]!,
            (long)counts["matches"]!, (long)counts["completeMatches"]!, (long)counts["rankLeagues"]!,
            (long)counts["rankDivisions"]!, (long)counts["modes"]!, (long)counts["locations"]!, (long)counts["tooltipFiles"]!));
        var bases = Rows(Read(output, "cards/001+b826.v15/bases.json"), "bases");
        Assert.Equal([true, false], bases.Take(2).Select(b => b["art"]));
        var location = Rows(Read(output, "locations.json"), "locations").Single();
        // "Deal {Damage}." is filled from DescriptionArguments with Damage 2, and enabled comes
        // from the Ranked pool entry.
        Assert.Equal(("Deal 2.", true), (location["description"], location["enabled"]));
        // The summon key is taken from the SummonCard action's CardKeyFormula C003_V00000, reduced
        // to its base key.
        Assert.Equal(["C003"], (List<object?>)location["summons"]!);
        // Division order runs across leagues in sequence: Bronze II, Bronze I, then Gold I.
        Assert.Equal([1L, 2L, 3L], Rows(Read(output, "ranks.json"), "leagues")
            .SelectMany(l => Rows(l, "divisions")).Select(d => d["order"]));
        Assert.Equal(50L, Rows(Read(output, "modes.json"), "modes").Single(m => (string)m["type"]! == "Ranked")["xpForWin"]);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(output, "tooltip", TooltipKit.FontFile)));
        var decks = Rows(Read(output, "decks.json"), "decks");
        // The local deck played both matches and won m1; the opponent deck appears only in m1,
        // since m0 hides the opponent, and lost it.
        Assert.Equal([(true, 2L, 1L), (false, 1L, 0L)], decks.OrderBy(d => (bool)d["local"]! ? 0 : 1)
            .Select(d => ((bool)d["local"]!, (long)d["n"]!, (long)d["wins"]!)));
        // The opponent's id can't be recomputed from the account id.
        var opponent = Rows(Read(output, "players.json"), "players")[1];
        Assert.NotEqual("p" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData("u:u1"u8))[..10].ToLowerInvariant(), opponent["id"]);
        var detail = Read(output, "matches/session_m1.json");
        Assert.Equal(["SpectatorJoinedEvent"], (List<object?>)((Dictionary<string, object?>)detail["reconciliation"]!)["unknownEventTypes"]!);

        // Two breakages: m0's match document is deleted, and the C002 variant is pointed at a base
        // that does not exist.
        File.Delete(Path.Combine(output, "matches", "session_m0.json"));
        var variants = Path.Combine(output, "cards", "001+b826.v15", "variants.json");
        File.WriteAllText(variants, File.ReadAllText(variants).Replace("\"baseKey\": \"C002\"", "\"baseKey\": \"C777\""));
        // The verifier is expected to list the variant error before the missing match document.
        Assert.Equal(["cards/001+b826.v15/variants.json: a variant names a base that is not in bases.json: C002_V00000 -> C777",
                "matches/: no document for a match in the index: session_m0"],
            DatasetVerifier.Verify(output).Errors);
    }

    private static Dictionary<string, object?> Read(string root, string relative)
    {
        // Parses the whole file as one JSON value and fails the test if it does not parse.
        Assert.True(JsonRead.TryParseLine(File.ReadAllText(Path.Combine(root, relative)), out var fields));
        return fields;
    }

    private static List<Dictionary<string, object?>> Rows(Dictionary<string, object?> map, string name)
        => ((List<object?>)map[name]!).Cast<Dictionary<string, object?>>().ToList();
}
