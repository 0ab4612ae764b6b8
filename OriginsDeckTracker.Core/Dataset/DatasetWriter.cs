/*
 * Writes one generation of the mining dataset under an output root, then writes manifest.json
 * after every section so the manifest describes files already on disk. A section is written only
 * when its input was supplied, and ranks, modes and locations also need a non-empty list. Card
 * data goes under cards/<game version>/. Locations, ranks and modes each write a single file at
 * the root, the tooltip kit writes its own files, and matches write one detail file per match plus
 * index, decks, players and stats files. The version fields, counts and warnings are gathered as
 * each section is written, and the manifest is built from them at the end.
 */
using System.Globalization;
using OriginsDeckTracker.Core.Cards;
using OriginsDeckTracker.Core.Json;
using OriginsDeckTracker.Core.Output;

namespace OriginsDeckTracker.Core.Dataset;

/// <summary>The published mining dataset: one JSON file per section, plus a manifest that names
/// the sections written, the game version, the counts, and the warnings of this generation.</summary>
public static class DatasetWriter
{
    /// <summary>Bump only when an existing exposed meaning changes. Missing optional fields are
    /// ordinary additive data and readers must ignore unknown fields.</summary>
    public const int SchemaVersion = 2;
    /// <summary>
    /// Fallback folder label used when there is no game version label, both by CardsFolder and
    /// inside Write, so the two paths agree.
    /// </summary>
    public const string UnknownVersion = "unknown";

    /// <summary>Folder for a cache's generated card files, relative to the dataset root.
    /// `unknown` is an unusable cache but still a valid output path.</summary>
    public static string CardsFolder(string? gameVersion) => "cards/" + (gameVersion ?? UnknownVersion);

    /// <summary>Writes a full catalogue generation: every section whose source was given, then
    /// the manifest that describes them.</summary>
    public static void Write(string outRoot, string toolVersion, DateTimeOffset generatedAt,
        CardCatalog? cards, MatchCorpus? matches,
        IReadOnlySet<string>? illustrated = null,
        RankLadder? ranks = null,
        MatchModes? modes = null,
        TooltipKit? tooltip = null,
        LocationCatalog? locations = null)
    {
        // These locals start as null or zero, so a call without cards or locations leaves the
        // manifest's cardCache fields null.
        List<string> warnings = [];
        long? baseVersion = null;
        long? variantVersion = null;
        string? cacheName = null;
        string? cacheSource = null;
        string? gameVersion = null;
        int baseCount = 0;
        int cardCount = 0;
        int sets = 0;
        int parseErrors = 0;
        int orphans = 0;

        if (cards is not null)
        {
            warnings.AddRange(cards.Warnings);
            baseVersion = cards.BaseVersion;
            variantVersion = cards.VariantVersion;
            // The trailing separator is trimmed first because Path.GetFileName returns an empty
            // string for a path ending in a separator.
            cacheName = cards.Cache is null ? null : Path.GetFileName(cards.Cache.Path.TrimEnd(Path.DirectorySeparatorChar));
            // Any source other than Override is labelled localLow.
            cacheSource = cards.Cache?.Source == CardCacheSource.Override ? "override" : "localLow";
            gameVersion = CardCacheVersion.Label(cacheName, baseVersion, variantVersion);
            baseCount = cards.BaseCards.Count;
            cardCount = cards.Cards.Count;
            sets = CardDataset.SetCount(cards);
            parseErrors = cards.ParseErrors;
            orphans = cards.Orphans;

            // Same folder as CardsFolder, but built with Path.Combine, so the separator follows
            // the host OS.
            string folder = Path.Combine(outRoot, "cards", gameVersion ?? UnknownVersion);
            WriteFile(Path.Combine(folder, "bases.json"), CardDataset.Bases(cards, illustrated));
            WriteFile(Path.Combine(folder, "variants.json"), CardDataset.Variants(cards, illustrated));
            WriteFile(Path.Combine(folder, "sets.json"), CardDataset.SetsDocument(cards));
        }

        // A catalogue with no locations counts as absent, so it adds no warnings, file, counts or
        // section entry.
        bool hasLocations = locations?.Locations is { Count: > 0 };
        if (hasLocations)
        {
            warnings.AddRange(locations!.Warnings);
            // Card data takes precedence for the version and cache fields, and locations fill them
            // only when no card catalogue was given.
            if (cards is null)
            {
                baseVersion = locations.BaseVersion;
                variantVersion = locations.VariantVersion;
                cacheName = locations.CacheName;
                cacheSource = locations.Source == CardCacheSource.Override ? "override" : "localLow";
                gameVersion = locations.GameVersion;
            }

            WriteFile(Path.Combine(outRoot, "locations.json"), LocationDataset.Document(locations!));
        }

        // Same rule as locations: a null object or an empty list means no ranks file and no ranks
        // entries in the manifest.
        bool hasRanks = ranks?.Leagues is { Count: > 0 };
        if (hasRanks)
            WriteFile(Path.Combine(outRoot, "ranks.json"), RankDataset.Document(ranks!));
        bool hasModes = modes?.Modes is { Count: > 0 };
        if (hasModes)
            WriteFile(Path.Combine(outRoot, "modes.json"), MatchModeDataset.Document(modes!));
        bool hasTooltip = tooltip is not null;
        if (hasTooltip)
            tooltip!.WriteTo(outRoot);

        int matchCount = 0;
        int complete = 0;
        int decks = 0;
        int players = 0;
        if (matches is not null)
        {
            warnings.AddRange(matches.Warnings);
            matchCount = matches.Matches.Count;
            foreach (MatchSummary match in matches.Matches)
            {
                if (match.Complete) complete++;
                // Each match is written to matches/<Id>.json, so the Id is used directly as a file
                // name, and a repeated Id rewrites the same file.
                WriteFile(Path.Combine(outRoot, "matches", match.Id + ".json"), MatchDataset.Detail(match, matches.PublicProfile));
            }
            // Both documents are built once, so the manifest counts are taken from the same arrays
            // that are written to disk.
            JsonObject decksDocument = MatchDataset.Decks(matches);
            JsonObject playersDocument = MatchDataset.PlayersDocument(matches);
            decks = RowCount(decksDocument, "decks");
            players = RowCount(playersDocument, "players");
            WriteFile(Path.Combine(outRoot, "matches.json"), MatchDataset.Index(matches));
            WriteFile(Path.Combine(outRoot, "decks.json"), decksDocument);
            WriteFile(Path.Combine(outRoot, "players.json"), playersDocument);
            WriteFile(Path.Combine(outRoot, "stats.json"), MatchDataset.Stats(matches));
        }

        // Counts holds keys only for the sections that were written, so a reader sees a missing
        // key, not zero, for an absent section.
        JsonObject counts = new();
        if (cards is not null)
            counts.Add("bases", baseCount).Add("variants", cardCount).Add("cards", cardCount)
                .Add("sets", sets).Add("parseErrors", parseErrors).Add("orphans", orphans);
        if (matches is not null)
            counts.Add("matches", matchCount).Add("completeMatches", complete)
                .Add("decks", decks).Add("players", players);
        if (hasRanks)
            counts.Add("rankLeagues", ranks!.Leagues.Count).Add("rankDivisions", ranks.DivisionCount);
        if (hasModes)
            counts.Add("modes", modes!.Modes.Count);
        if (hasLocations)
            counts.Add("locations", locations!.Locations.Count).Add("locationPools", locations.Pools.Count);
        if (hasTooltip)
            counts.Add("tooltipFiles", tooltip!.Font is not null and { Length: > 0 } ? 4 : 3);

        // generatedAt is converted to UTC and formatted to whole seconds with a literal Z, using
        // the invariant culture so the digits do not follow the machine's locale.
        JsonObject manifest = new JsonObject()
            .Add("schemaVersion", SchemaVersion)
            .Add("tool", "OriginsDeckTracker.Mining")
            .Add("toolVersion", toolVersion)
            .Add("generatedAt", generatedAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))
            .Add("sections", Sections(cards is not null, matches is not null, hasRanks, hasModes, hasLocations, hasTooltip))
            .Add("gameVersion", gameVersion)
            .Add("rankContentVersion", hasRanks ? ranks!.ContentVersion : null)
            .Add("modeConfigVersion", hasModes ? modes!.ContentVersion : null)
            .Add("locationVersion", hasLocations ? locations!.ContentVersion : null)
            .Add("cardCache", new JsonObject()
                .Add("name", cacheName)
                .Add("source", cacheSource)
                .Add("baseVersion", baseVersion)
                .Add("variantVersion", variantVersion))
            .Add("counts", counts)
            .Add("warnings", Strings(warnings));
        WriteFile(Path.Combine(outRoot, "manifest.json"), manifest);
    }

    /// <summary>
    /// Every dataset file is indented JSON ending in a newline.
    /// </summary>
    private static void WriteFile(string path, object document)
        => AtomicTextFile.Write(path, JsonText.Serialize(document, indented: true) + "\n");

    /// <summary>
    /// The order of the sections list is fixed (cards, matches, ranks, modes, locations, tooltip)
    /// and does not depend on the order the sections were written.
    /// </summary>
    private static List<object> Sections(bool cards, bool matches, bool ranks, bool modes,
        bool locations, bool tooltip)
    {
        List<object> sections = new(6);
        if (cards) sections.Add("cards");
        if (matches) sections.Add("matches");
        if (ranks) sections.Add("ranks");
        if (modes) sections.Add("modes");
        if (locations) sections.Add("locations");
        if (tooltip) sections.Add("tooltip");
        return sections;
    }

    /// <summary>
    /// Returns 0 when the field is missing or is not the List&lt;object&gt; that the JSON layer
    /// uses for arrays.
    /// </summary>
    private static int RowCount(JsonObject document, string field)
        => document[field] is List<object> rows ? rows.Count : 0;

    /// <summary>
    /// Copies the warnings into a List&lt;object&gt; because that is the array form the JSON
    /// objects here are built from.
    /// </summary>
    private static List<object> Strings(IReadOnlyList<string> values)
    {
        List<object> strings = new(values.Count);
        foreach (string value in values) strings.Add(value);
        return strings;
    }
}
