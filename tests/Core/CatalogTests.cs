/*
 * Exercises the readers of the game's data cache and content files: the card catalog, its version
 * label, the location catalog, the rank ladder, the match modes, and deck code encoding and
 * decoding. Each test builds small JSON files under a temporary root that is unique to the
 * instance. Level writes a cache level's Manifest/Version.json with key and version rows and sets
 * its write time, so a test controls which level is newest. Write serializes a JsonObject to a
 * file, and Content wraps elements into one content cache file. The deck code tests touch no
 * files.
 */
using OriginsDeckTracker.Core.Cards;
using OriginsDeckTracker.Core.Dataset;
using OriginsDeckTracker.Core.Json;
using Xunit;

namespace OriginsDeckTracker.Tests.Core;

/// <summary>
/// The card catalog, its version label, the locations, the rank ladder and match modes, and deck
/// codes, each read from small files made in a temp folder.
/// </summary>
public sealed class CatalogTests : IDisposable
{
    private const string BaseManifest = "GameData/CardBase/CardBaseManifest.json";
    private const string VariantManifest = "GameData/CardVariants/CardVariantManifest.json";

    private readonly string root = Path.Combine(Path.GetTempPath(), "odt-catalog-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The deck code tests never create the root, so the folder may not exist.
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    [Fact]
    public void CatalogResolvesVariantsOverTheirBasesAndCountsOrphansAndBadFiles()
    {
        // The base manifest stamp of 826 and the variant stamp of 15 become BaseVersion and
        // VariantVersion.
        var level = Level("Data/001", DateTime.UtcNow, (BaseManifest, 826), (VariantManifest, 15));
        // The test expects the formula's "_V2" to be dropped, giving "T9". The Hand target also
        // places it in SummonsToHand and not in SummonsToDeck.
        var summon = new JsonObject().Add("ActionType", "SummonCard").Add("CardKeyFormula", "T9_V2").Add("TargetContainerType", "Hand");
        // Actions is an object keyed "0" rather than a list. The {dmg} placeholder is filled from
        // DescriptionArguments, so the ability reads "Deal 2 damage".
        Write(level, "CardBaseData/A1.json", new JsonObject()
            .Add("Key", "A1").Add("Name", "Ember Whelp").Add("Type", "Minion").Add("Rarity", "Rare")
            .Add("ManaCost", 3).Add("Power", 2).Add("Health", 4).Add("IsCollectible", true)
            .Add("AbilityDescription", "Deal {dmg} damage").Add("DescriptionArguments", new JsonObject().Add("dmg", 2))
            .Add("Abilities", new List<object> { new JsonObject().Add("Activators", new List<object>
            {
                new JsonObject().Add("Actions", new JsonObject().Add("0", summon))
            }) }));
        // The variant's "Inherit" name and empty type leave the base's name and type in place. The
        // artist and set come from the variant.
        Write(level, "CardVariantData/A1_1.json", new JsonObject()
            .Add("BaseKey", "A1").Add("VariantSuffix", "1").Add("Name", "Inherit").Add("Type", "").Add("Artist", "Ada")
            .Add("VariantCardSet", "Core"));
        // B2 has an empty name, so its card takes the name "B2".
        Write(level, "CardBaseData/B2.json", new JsonObject().Add("Key", "B2").Add("Name", ""));
        Write(level, "CardVariantData/B2_1.json", new JsonObject().Add("BaseKey", "B2").Add("VariantSuffix", "1"));
        // Z9 has no base, so it is the orphan. It still counts among the three parsed variants but
        // yields no card.
        Write(level, "CardVariantData/Z9_1.json", new JsonObject().Add("BaseKey", "Z9").Add("VariantSuffix", "1"));
        File.WriteAllText(Path.Combine(level, "CardVariantData", "broken.json"), "{ not json");

        // A null profile with an override folder makes the source Override. The level sits one
        // folder below it.
        var catalog = CardCatalogReader.Read(null, Path.Combine(root, "Data"));

        Assert.True(catalog.Ok, catalog.Error);
        Assert.Equal(CardCacheSource.Override, catalog.Cache!.Source);
        Assert.Equal((826L, 15L), (catalog.BaseVersion!.Value, catalog.VariantVersion!.Value));
        // The count is 2 bases (A1 and B2) and 3 variants (A1_1, B2_1 and Z9_1); broken.json is
        // the single parse error.
        Assert.Equal((2, 3, 1, 1), (catalog.BasesParsed, catalog.VariantsParsed, catalog.ParseErrors, catalog.Orphans));
        Assert.Equal(["A1_1", "B2_1"], catalog.Cards.Select(c => c.Key));
        Assert.Equal("B2", catalog.Cards[1].Name);
        var card = catalog.Cards[0];
        Assert.Equal(("A1_1", "Ember Whelp", "Minion", "Rare"), (card.Key, card.Name, card.Type, card.Rarity));
        Assert.Equal((3L, 2L, 4L), (card.Mana!.Value, card.Power!.Value, card.Health!.Value));
        Assert.Equal(("Deal 2 damage", "Core", "Ada"), (card.Ability, card.Set, card.Artist));
        Assert.True(card.Collectible);
        Assert.Equal(new[] { "T9" }, card.Summons);
        Assert.Equal(new[] { "T9" }, card.SummonsToHand);
        Assert.Empty(card.SummonsToDeck);
        // Neither base sets CardSet, hence "2 of 2".
        Assert.Contains(catalog.Warnings, warning => warning.Contains("CardSet is empty on 2 of 2 bases"));

        // A stamp that is not a number reads as none, and the other stamp still counts.
        Write(level, "Manifest/Version.json", new JsonObject().Add("Entries", new List<object>
            { new JsonObject().Add("Key", BaseManifest).Add("Version", 826), new JsonObject().Add("Key", VariantManifest).Add("Version", "15") }));
        // Version.json is rewritten with a string version for the variant manifest. The test
        // expects only BaseVersion to survive.
        var unstamped = CardCatalogReader.Read(null, Path.Combine(root, "Data"));
        Assert.Equal((826L, (long?)null), (unstamped.BaseVersion, unstamped.VariantVersion));
    }

    [Fact]
    public void LocatePicksTheNewestCacheUnderTheProfileAndAnEmptyOverrideIsAnError()
    {
        // The per-profile data folder under LocalLow, relative to the root used as the profile.
        var data = "AppData/LocalLow/Koin Games/Origins TCG/Data/";
        Level(data + "001", DateTime.UtcNow.AddHours(-1), (BaseManifest, 1));
        var newest = Level(data + "002", DateTime.UtcNow, (BaseManifest, 2));

        // Locate is given the root as the profile and no override. It picks level 002, stamped an
        // hour after 001, and marks the source LocalLow.
        var (cache, error) = CardCatalogReader.Locate(root, null);
        Assert.Null(error);
        Assert.Equal((newest, CardCacheSource.LocalLow), (cache!.Path, cache.Source));

        // An override replaces the profile search: finding nothing there is an error, and the
        // profile's cache is not used.
        var missed = CardCatalogReader.Read(root, Path.Combine(root, "elsewhere"));
        Assert.False(missed.Ok);
        Assert.Contains("no card cache", missed.Error);
        // Given neither a profile nor an override, Locate returns neither a cache nor an error.
        Assert.Equal((null, null), CardCatalogReader.Locate(null, null));
    }

    [Fact]
    public void VersionLabelNamesTheNewestLevelWithTheMarkersItHolds()
    {
        var data = Path.Combine(root, "Data");
        Level("Data/001", DateTime.UtcNow.AddHours(-1), (BaseManifest, 826), (VariantManifest, 15));
        // The label is the level folder's name, then "+b" and the base stamp, then ".v" and the
        // variant stamp.
        Assert.Equal("001+b826.v15", CardCacheVersion.Resolve(data));

        // This level is nested one folder deeper but stamped newer, so it wins. The label uses
        // only its own folder name and, lacking a base row, drops the "b" part.
        Level("Data/old/004", DateTime.UtcNow, (VariantManifest, 16));
        Assert.Equal("004+v16", CardCacheVersion.Resolve(data));

        // A level with no manifest rows gives a label that is just the folder name.
        Level("Data/005", DateTime.UtcNow.AddHours(1));
        Assert.Equal("005", CardCacheVersion.Resolve(data));
        // A folder that does not exist gives null, not an error.
        Assert.Null(CardCacheVersion.Resolve(Path.Combine(root, "none")));
    }

    [Fact]
    public void LocationsCarryResolvedTextAndTheirPoolPlacements()
    {
        // The location manifest's stamp of 7 becomes ContentVersion. GameVersion takes the same
        // label format as CardCacheVersion, here without a variant row.
        var level = Level("Data/001", DateTime.UtcNow, (BaseManifest, 826), ("GameData/Locations/LocationManifest.json", 7));
        Write(level, "LocationData/forge.json", new JsonObject()
            .Add("Key", "Forge").Add("Name", "The Forge").Add("Description", "Gain {n} mana")
            .Add("DescriptionArguments", new JsonObject().Add("n", 1)));
        // No pool entry names Empty, and the test expects it to be left out of Locations. Mire has
        // only a key but stays, since a pool entry names it.
        Write(level, "LocationData/empty.json", new JsonObject().Add("Key", "Empty"));
        Write(level, "LocationData/mire.json", new JsonObject().Add("Key", "Mire"));
        // Ghost has an entry but no location file, which produces the "Main -> Ghost" warning
        // while still counting among the pool's three entries.
        Write(level, LocationCatalog.ManifestPath, new JsonObject().Add("LocationPools", new List<object>
        {
            new JsonObject().Add("Key", "Main")
                .Add("Buckets", new List<object> { new JsonObject().Add("Key", "Common").Add("Weight", 3) })
                .Add("Entries", new List<object>
                {
                    new JsonObject().Add("LocationKey", "Forge").Add("Bucket", "Common").Add("Enabled", true),
                    new JsonObject().Add("LocationKey", "Mire").Add("Bucket", "Common").Add("Enabled", false),
                    new JsonObject().Add("LocationKey", "Ghost").Add("Enabled", true)
                })
        }));

        // The cache is passed directly, so no locating happens here.
        var catalog = LocationCatalog.Read(new CardCache(level, CardCacheSource.Override));

        Assert.True(catalog.Ok, catalog.Error);
        Assert.Equal(("001+b826", 7L), (catalog.GameVersion, catalog.ContentVersion!.Value));
        Assert.Equal(new[] { "Forge", "Mire" }, catalog.Locations.Select(location => location.Key));
        var forge = catalog.Locations[0];
        Assert.Equal(("The Forge", "Gain 1 mana", true), (forge.Name, forge.Description, forge.Enabled));
        var placement = Assert.Single(forge.Pools);
        Assert.Equal(("Main", "Common", true), (placement.PoolKey, placement.Bucket, placement.Enabled));
        // Mire's only placement is disabled, so Mire reads as disabled.
        Assert.False(catalog.Locations[1].Enabled);
        var pool = Assert.Single(catalog.Pools);
        Assert.Equal(3, Assert.Single(pool.Buckets).Weight);
        Assert.Equal(3, pool.Entries.Count);
        Assert.Contains(catalog.Warnings, warning => warning.Contains("Main -> Ghost"));
    }

    [Fact]
    public void RankLadderAndMatchModesComeFromTheContentFile()
    {
        // Each division's DivisionIndex restarts at 0 within its league (see League).
        var ladder = new JsonObject().Add("version", "r3").Add("properties", new JsonObject().Add("Leagues", new JsonObject()
            .Add("data", new List<object>
            {
                League("bronze", "Bronze", 10, ("Bronze II", 0), ("Bronze I", 50)),
                League("silver", "Silver", 12, ("Silver I", 100))
            })));
        // Arena is not one of the six listed modes, so its XP appears nowhere in the result.
        var xp = new JsonObject().Add("version", "x9").Add("properties", new JsonObject().Add("MatchTypeXp", new JsonObject()
            .Add("data", new List<object>
            {
                new JsonObject().Add("MatchType", "Ranked").Add("Enabled", true).Add("XpForWin", 40).Add("XpPerRound", 5)
                    .Add("AppliesWeeklyBonusMultiplier", true),
                new JsonObject().Add("MatchType", "Arena").Add("XpForWin", 99)
            })));
        // The "data" field holds each document serialized as a JSON string, not as a nested
        // object.
        var path = Content(
            new JsonObject().Add("contentId", RankLadder.ContentId).Add("data", JsonText.Serialize(ladder)),
            new JsonObject().Add("contentId", MatchModes.ContentId).Add("data", JsonText.Serialize(xp)));

        var ranks = RankLadder.Read(path);
        Assert.Null(ranks.Error);
        // Two bronze divisions plus one silver division give 3.
        Assert.Equal(("r3", 3), (ranks.ContentVersion, ranks.DivisionCount));
        Assert.Equal(new[] { "Bronze", "Silver" }, ranks.Leagues.Select(league => league.Name));
        Assert.Equal(10, ranks.Leagues[0].WinVp);
        // Order runs on across the leagues.
        var silver = Assert.Single(ranks.Leagues[1].Divisions);
        Assert.Equal((3, "Silver I", 100L), (silver.Order, silver.Name, silver.MinimumVp!.Value));

        var modes = MatchModes.Read(path);
        Assert.Null(modes.Error);
        // The six modes always come back in this fixed order, whatever the file lists.
        Assert.Equal(new[] { "None", "Ranked", "Casual", "Practice", "Boss", "RoomBattle" }, modes.Modes.Select(mode => mode.Type));
        var ranked = modes.Modes[1];
        Assert.Equal((1, true, 40L, 5L, true), (ranked.Value, ranked.Enabled!.Value, ranked.XpForWin!.Value, ranked.XpPerRound!.Value, ranked.WeeklyBonus!.Value));
        // The file has no base XP field, so it reads as null. Casual is absent from the file, so
        // all its XP values are null.
        Assert.Null(ranked.BaseXpPerWin);
        Assert.Null(modes.Modes[2].XpForWin);
    }

    [Fact]
    public void RanksAndModesReportWhatIsMissing()
    {
        var missing = Path.Combine(root, "missing.json");
        // A missing file yields an error for the ladder.
        Assert.Contains("no Beamable content cache at", RankLadder.Read(missing).Error);
        var bare = MatchModes.Read(missing);
        Assert.NotNull(bare.Error);
        // For the modes, a missing file still yields the six modes, with no XP.
        Assert.Equal(6, bare.Modes.Count);
        Assert.All(bare.Modes, mode => Assert.Null(mode.XpForWin));

        // A content file whose only element has another id.
        var other = Content(new JsonObject().Add("contentId", "Something.Else").Add("data", "{}"));
        Assert.Contains("is not in the content cache", RankLadder.Read(other).Error);
        Assert.Contains("is not in the content cache", MatchModes.Read(other).Error);

        // Data that does not parse gives a "could not read" error. An element with the right id
        // but no data field is reported as having no data.
        var broken = Content(new JsonObject().Add("contentId", RankLadder.ContentId).Add("data", "{ nope"));
        Assert.StartsWith("could not read", RankLadder.Read(broken).Error);
        Assert.Contains("has no data", MatchModes.Read(Content(new JsonObject().Add("contentId", MatchModes.ContentId))).Error);
    }

    [Fact]
    public void DeckCodeRoundTripsAnyOrderOfTheSameCards()
    {
        // The duplicate B2 and the blank key " " are dropped, so the code matches that of the
        // distinct set in any order.
        var code = DeckCode.Encode(new[] { "B2", "A1", "B2", " ", "C3" });

        Assert.StartsWith(DeckCode.Prefix, code);
        Assert.Equal(code, DeckCode.Encode(new[] { "C3", "A1", "B2" }));
        Assert.True(DeckCode.TryDecode(code, out var keys, out var error), error);
        // Decoding returns the keys sorted.
        Assert.Equal(new[] { "A1", "B2", "C3" }, keys);

        // The URL-safe alphabet without padding, and an upper-case checksum, decode the same.
        var colon = code.LastIndexOf(':');
        // The payload is converted to the URL-safe alphabet with its padding trimmed, and the
        // checksum part from the last colon is upper-cased.
        var urlSafe = code[..colon].TrimEnd('=').Replace('+', '-').Replace('/', '_') + code[colon..].ToUpperInvariant();
        Assert.True(DeckCode.TryDecode(urlSafe, out var again, out _));
        Assert.Equal(keys, again);
    }

    /// <summary>
    /// Each case fails at a different check: the prefix, a missing or empty checksum after the
    /// colon, a payload that is not base64, or a checksum that does not match.
    /// </summary>
    [Theory]
    [InlineData("", "the code is empty")]
    [InlineData("XXBLDCdjF8YQ==:00000000", "the code does not start with KGBLDC")]
    [InlineData("KGBLDCdjF8YQ==", "the code has no checksum")]
    [InlineData("KGBLDCdjF8YQ==:", "the code has no checksum")]
    [InlineData("KGBLDC!!!!:00000000", "the payload is not base64")]
    [InlineData("KGBLDCdjF8YQ==:00000000", "the checksum does not match the payload")]
    public void BadDeckCodeIsRefusedWithItsReason(string code, string reason)
    {
        Assert.False(DeckCode.TryDecode(code, out var keys, out var error));
        Assert.Equal(reason, error);
        // A refused code yields an empty key list rather than null.
        Assert.Empty(keys);
    }

    [Fact]
    public void DeckCodeWithTheRightChecksumButAnotherVersionIsRefused()
    {
        // A code built like Encode's but with a "v2" payload: its checksum matches, its version does not.
        var good = DeckCode.Encode(new[] { "A1" });
        Assert.True(DeckCode.TryDecode(good, out _, out _));
        var payload = System.Text.Encoding.ASCII.GetBytes("v2|A1");
        // The first 8 hex digits of the payload's SHA-256. TryDecode accepts this as a matching
        // checksum, so the version check is what rejects the code.
        var checksum = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(payload))[..8];
        Assert.False(DeckCode.TryDecode(DeckCode.Prefix + Convert.ToBase64String(payload) + ":" + checksum, out _, out var error));
        Assert.Equal("the payload is not v1", error);
    }

    /// <summary>A cache level: its <c>Manifest/Version.json</c> with the given rows, stamped at <paramref name="written"/>.</summary>
    private string Level(string relative, DateTime written, params (string Key, long Version)[] rows)
    {
        var level = Path.Combine(root, relative);
        var entries = rows.Select(row => (object)new JsonObject().Add("Key", row.Key).Add("Version", row.Version)).ToList();
        var version = Write(level, "Manifest/Version.json", new JsonObject().Add("Entries", entries));
        // The version file's write time is what the level stamp controls. Rewriting this file
        // later resets that time.
        File.SetLastWriteTimeUtc(version, written);
        return level;
    }

    /// <summary>
    /// The result is the path ReplayFixture.WriteFile returns, which Level uses to set the file's
    /// time.
    /// </summary>
    private static string Write(string folder, string relative, JsonObject json) =>
        ReplayFixture.WriteFile(folder, relative, System.Text.Encoding.UTF8.GetBytes(JsonText.Serialize(json, indented: true)));

    /// <summary>
    /// A fresh name on each call keeps several content files apart within one test.
    /// </summary>
    private string Content(params JsonObject[] elements) =>
        Write(root, "content-" + Guid.NewGuid().ToString("N") + ".json", new JsonObject().Add("content", elements.ToList<object>()));

    /// <summary>
    /// DivisionIndex is the division's position within this league only, starting at 0.
    /// </summary>
    private static JsonObject League(string id, string name, long winVp, params (string Name, long MinimumVp)[] divisions) =>
        new JsonObject().Add("LeagueId", id).Add("DisplayName", name).Add("WinVP", winVp)
            .Add("Divisions", divisions.Select((division, index) => (object)new JsonObject()
                .Add("DivisionIndex", index).Add("DisplayName", division.Name).Add("MinimumVP", division.MinimumVp)).ToList());
}
