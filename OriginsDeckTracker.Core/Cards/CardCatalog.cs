using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using OriginsDeckTracker.Core.Json;

namespace OriginsDeckTracker.Core.Cards;

/// <summary>
/// Where the cache was found.
/// </summary>
public enum CardCacheSource
{
    /// <summary>An explicit override value, such as <c>ORIGINS2WIN_CARDDB</c>.</summary>
    Override,
    /// <summary>The user profile's LocalLow.</summary>
    LocalLow
}

/// <summary>
/// A populated card cache: a directory that has a <c>Manifest\Version.json</c>.
/// </summary>
public sealed class CardCache
{
    public CardCache(string path, CardCacheSource source)
    {
        Path = path;
        Source = source;
    }

    public string Path { get; }
    public CardCacheSource Source { get; }
}

/// <summary>
/// The whole catalog, as loaded: every base, then every resolved variant, in stable key order.
/// </summary>
public sealed class CardCatalog
{
    public CardCache? Cache { get; init; }

    /// <summary>Every card Base, sorted by key.</summary>
    public IReadOnlyList<CardBase> BaseCards { get; init; } = Array.Empty<CardBase>();

    /// <summary>Every resolved variant, sorted by key.</summary>
    public IReadOnlyList<Card> Cards { get; init; } = Array.Empty<Card>();

    /// <summary>There is no <see cref="Error"/> and at least one card was loaded.</summary>
    public bool Ok => Error is null && Cards.Count > 0;
    public string? Error { get; init; }

    public long? BaseVersion { get; init; }
    public long? VariantVersion { get; init; }
    public int BasesParsed { get; init; }
    public int VariantsParsed { get; init; }
    public int ParseErrors { get; init; }

    /// <summary>Variants whose Base was not found.</summary>
    public int Orphans { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Locates the cache and builds the catalog from it.
///
/// The cache is found by looking for a <c>Manifest\Version.json</c>, not by the directory's name.
/// When several directories qualify, the one whose <c>Version.json</c> was written most recently wins.
/// </summary>
public static class CardCatalogReader
{
    /// <summary>
    /// Overrides the cache location.
    /// </summary>
    public const string EnvVar = "ORIGINS2WIN_CARDDB";

    private const string GameFolder = "Origins TCG";
    private const string ManifestDir = "Manifest";
    private const string VersionFile = "Version.json";
    private const string BaseDir = "CardBaseData";
    private const string VariantDir = "CardVariantData";

    /// <summary>
    /// How many directory levels the search descends below its starting point.
    /// </summary>
    private const int MaxCacheDepth = 3;

    /// <summary>The key of the manifest row that counts the base files, and the variant manifest's one.</summary>
    private const string BaseManifestKey = "GameData/CardBase/CardBaseManifest.json";
    private const string VariantManifestKey = "GameData/CardVariants/CardVariantManifest.json";

    /// <summary>
    /// Locates the cache under the user profile, or under the <see cref="EnvVar"/> override, and reads it.
    /// </summary>
    public static CardCatalog Read() =>
        Read(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
            System.Environment.GetEnvironmentVariable(EnvVar));

    /// <summary>
    /// Locates the cache under the given profile, or under the override, and reads it.
    /// </summary>
    public static CardCatalog Read(string? profileDir, string? overrideValue)
    {
        var (cache, error) = Locate(profileDir, overrideValue);
        // An error only arises from an override that found nothing; it is returned without trying
        // the profile.
        if (error is not null)
        {
            return new CardCatalog { Error = error };
        }

        // With neither cache nor error, an empty catalog is returned, whose Ok is false since it
        // has no cards.
        return cache is not null ? Load(cache) : new CardCatalog();
    }

    /// <summary>
    /// Locates a cache: under the override if one was given, else the newest populated
    /// directory under the user profile's LocalLow game data.
    /// </summary>
    /// <param name="profileDir">The user profile directory, or null when it could not be resolved.</param>
    /// <param name="overrideValue">An explicit override value, or null for none.</param>
    /// <returns>
    /// The cache, and the scan's failure message. A message is only given when an override was set
    /// and no cache was found under it; finding nothing in the profile is not an error.
    /// </returns>
    public static (CardCache? Cache, string? Error) Locate(string? profileDir, string? overrideValue)
    {
        // An override replaces the profile search entirely: if it finds nothing, the profile is
        // not tried.
        if (!string.IsNullOrWhiteSpace(overrideValue))
        {
            var chosen = overrideValue.Trim();
            var fromOverride = NewestCacheUnder(chosen, MaxCacheDepth);
            return fromOverride is not null
                ? (new CardCache(fromOverride, CardCacheSource.Override), null)
                : (null, $"no card cache (a Manifest\\Version.json beside CardBaseData) was found under \"{chosen}\""
                    + $"; set by --card-cache or {EnvVar}");
        }

        // Without a profile there is nowhere to look, and this is not treated as a failure.
        if (string.IsNullOrWhiteSpace(profileDir))
        {
            return (null, null);                               // no profile resolvable: no cache, no error
        }

        var localLow = System.IO.Path.Combine(profileDir, "AppData", "LocalLow", "Koin Games", GameFolder, "Data");
        var fromLocalLow = NewestCacheUnder(localLow, MaxCacheDepth);
        return fromLocalLow is not null
            ? (new CardCache(fromLocalLow, CardCacheSource.LocalLow), null)
            : (null, null);                                    // no cache in the user's LocalLow: no error
    }

    private static bool IsCacheDir(string path) =>
        File.Exists(System.IO.Path.Combine(path, ManifestDir, VersionFile));

    /// <summary>
    /// Every cache directory at this level or up to <paramref name="depth"/> levels below it, walking
    /// depth-first: a directory with <c>Version.json</c> ends that subtree's descent.
    /// </summary>
    private static IEnumerable<string> CacheLevelsUnder(string dir, int depth)
    {
        // A cache directory is returned without descending, so a cache nested inside another cache
        // is never seen.
        if (IsCacheDir(dir))
        {
            yield return dir;
        }
        else if (depth > 0 && Directory.Exists(dir))
        {
            foreach (var sub in Directory.EnumerateDirectories(dir))
            {
                foreach (var found in CacheLevelsUnder(sub, depth - 1))
                {
                    yield return found;
                }
            }
        }
    }

    /// <summary>
    /// The cache under this directory whose <c>Manifest\Version.json</c> was written most recently;
    /// on a tie, the ordinally greater path.
    /// </summary>
    private static string? NewestCacheUnder(string dir, int depth)
    {
        string? chosen = null;
        var bestStamp = DateTime.MinValue;
        foreach (var candidate in CacheLevelsUnder(dir, depth))
        {
            var version = System.IO.Path.Combine(candidate, ManifestDir, VersionFile);
            var stamp = File.GetLastWriteTimeUtc(version);
            // The first candidate is always taken; after that, a newer stamp wins and an equal one
            // goes to the ordinally greater path, so the choice does not depend on enumeration
            // order.
            if (chosen is null || stamp > bestStamp
                || (stamp == bestStamp && string.CompareOrdinal(candidate, chosen) > 0))
            {
                chosen = candidate;
                bestStamp = stamp;
            }
        }
        return chosen;
    }

    private static CardCatalog Load(CardCache cache)
    {
        var warnings = new List<string>();
        // Manifest problems only add warnings; loading goes on from the files themselves.
        var (baseVersion, variantVersion) = ManifestVersions(cache.Path, warnings);

        var (basesParsed, baseErrors, baseMaps) = ScanDir(System.IO.Path.Combine(cache.Path, BaseDir));
        var (variantsParsed, variantErrors, variantMaps) = ScanDir(System.IO.Path.Combine(cache.Path, VariantDir));

        var bases = new Dictionary<string, CardBase>(StringComparer.Ordinal);
        // A later file with the same Key replaces an earlier one, so the last enumerated base
        // wins.
        foreach (var map in baseMaps)
        {
            var key = Str(map, "Key");
            if (string.IsNullOrWhiteSpace(key))
            {
                warnings.Add("a base file has no Key and was skipped");
                continue;
            }

            var summons = AbilityGraph.Summons(map);
            bases[key] = new CardBase
            {
                Key = key,
                Name = Str(map, "Name"),
                Status = Str(map, "Status"),
                Type = Str(map, "Type"),
                Rarity = Str(map, "Rarity"),
                Trait = Str(map, "Trait"),
                SubType = Str(map, "SubType"),
                Set = Str(map, "CardSet"),
                Number = Str(map, "CardNumber"),
                Mana = Long(map, "ManaCost"),
                Power = Long(map, "Power"),
                Health = Long(map, "Health"),
                Ability = Str(map, "AbilityDescription"),
                LegendaryPower = Str(map, "LegendaryPowerDescription"),
                Flavor = Str(map, "FlavorText"),
                Collectible = map.TryGetValue("IsCollectible", out var collectible) && collectible is true,
                Arguments = Object(map, "DescriptionArguments"),
                Summons = summons.All,
                SummonsToHand = summons.Hand,
                SummonsToDeck = summons.Deck
            };
        }

        var cards = new List<Card>();
        var orphans = 0;
        foreach (var map in variantMaps)
        {
            var baseKey = Str(map, "BaseKey");
            var suffix = Str(map, "VariantSuffix");
            if (string.IsNullOrWhiteSpace(baseKey) || string.IsNullOrWhiteSpace(suffix))
            {
                warnings.Add("a variant file has no BaseKey or VariantSuffix and was skipped");
                continue;
            }

            // A variant whose Base is missing is counted, but no warning names it.
            if (!bases.TryGetValue(baseKey, out var @base))
            {
                orphans++;
                continue;
            }

            // String properties use the Variant's value unless it is empty or "Inherit", then the
            // Base's; numbers, traits and summons come from the Base only.
            cards.Add(new Card
            {
                Key = baseKey + "_" + suffix,
                BaseKey = baseKey,
                Suffix = suffix,
                Name = NonEmpty(Inherit(@base.Name, Str(map, "Name"))) ?? baseKey,
                Status = Inherit(@base.Status, Str(map, "Status")),
                Type = Inherit(@base.Type, Str(map, "Type")) ?? "Unknown",
                Rarity = Inherit(@base.Rarity, Str(map, "Rarity")) ?? "None",
                Mana = @base.Mana,
                Power = @base.Power,
                Health = @base.Health,
                Ability = CardText.ResolveTokens(@base.Ability, @base.Arguments),
                LegendaryPower = CardText.ResolveTokens(@base.LegendaryPower, @base.Arguments),
                Flavor = Inherit(@base.Flavor, Str(map, "FlavorText")),
                Set = Inherit(@base.Set, Str(map, "VariantCardSet")),
                Number = @base.Number,
                Artist = NonEmpty(Str(map, "Artist")),
                Serial = NonEmpty(Str(map, "FakeSerialNumber")),
                Edition = NonEmpty(Str(map, "Edition")),
                Tier = Long(map, "Tier"),
                VariantName = NonEmpty(Str(map, "VariantName")),
                SetAbbreviation = NonEmpty(Str(map, "SetAbbreviation")),
                ReleaseYear = NonEmpty(Str(map, "ReleaseDateYear")),
                FrameKey = NonEmpty(Str(map, "FrameKey")),
                Trait = @base.Trait,
                Collectible = @base.Collectible,
                Summons = @base.Summons,
                SummonsToHand = @base.SummonsToHand,
                SummonsToDeck = @base.SummonsToDeck
            });
        }

        // Ordinal sort keeps the output stable across cultures and enumeration order.
        cards.Sort((left, right) => string.CompareOrdinal(left.Key, right.Key));
        var sortedBases = new List<CardBase>(bases.Values);
        sortedBases.Sort((left, right) => string.CompareOrdinal(left.Key, right.Key));

        // Bases without a CardSet get their set from the variant's VariantCardSet.
        var basesWithoutSet = sortedBases.Count(card => string.IsNullOrWhiteSpace(card.Set));
        if (basesWithoutSet > 0)
        {
            warnings.Add(FormattableString.Invariant(
                $"CardSet is empty on {basesWithoutSet} of {sortedBases.Count} bases; the set dimension comes from VariantCardSet"));
        }

        return new CardCatalog
        {
            Cache = cache,
            BaseVersion = baseVersion,
            VariantVersion = variantVersion,
            BasesParsed = basesParsed,
            VariantsParsed = variantsParsed,
            ParseErrors = baseErrors + variantErrors,
            Orphans = orphans,
            BaseCards = sortedBases,
            Cards = cards,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Every <c>*.json</c> at this level, parsed; <c>Version.json</c> is skipped by name. A file that
    /// parses to something other than an object, or does not parse at all, counts as an error.
    /// </summary>
    internal static (int Parsed, int Errors, List<Dictionary<string, object>> Maps) ScanDir(string dir)
    {
        var maps = new List<Dictionary<string, object>>();
        var parsed = 0;
        var errors = 0;

        if (!Directory.Exists(dir))
        {
            return (0, 0, maps);
        }

        foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
        {
            if (string.Equals(System.IO.Path.GetFileName(file), VersionFile, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                // The whole file is read into memory before parsing; a read or parse failure
                // counts as one error and the scan goes on.
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                // Only a JSON object root counts; an array or scalar root is an error, not a
                // skipped file.
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && JsonRead.ToValue(doc.RootElement) is Dictionary<string, object> map)
                {
                    parsed += 1;
                    maps.Add(map);
                }
                else
                {
                    errors += 1;
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                errors += 1;
            }
        }

        return (parsed, errors, maps);
    }

    /// <summary>
    /// The manifest's two version stamps. Either is null when the manifest or its row is absent,
    /// which is reported as a warning but not a hard error: the files themselves are what is read.
    /// </summary>
    internal static (long? BaseVersion, long? VariantVersion) ManifestVersions(string cachePath, List<string> warnings)
    {
        var versions = VersionEntries(cachePath, warnings);
        return (versions.GetValueOrDefault(BaseManifestKey), versions.GetValueOrDefault(VariantManifestKey));
    }

    /// <summary>
    /// The version stamp of one manifest entry, or null when the manifest, the row, or the stamp is
    /// absent.
    /// </summary>
    internal static long? ManifestVersion(string cachePath, string key, List<string> warnings) =>
        VersionEntries(cachePath, warnings).GetValueOrDefault(key);

    /// <summary>
    /// Every entry of <c>Manifest\Version.json</c>, keyed by its <c>Key</c>; a version stamp is
    /// <c>null</c> where one is absent.
    /// </summary>
    private static Dictionary<string, long?> VersionEntries(string cachePath, List<string> warnings)
    {
        var entries = new Dictionary<string, long?>(StringComparer.Ordinal);
        var manifestPath = System.IO.Path.Combine(cachePath, ManifestDir, VersionFile);
        // Any read or parse failure yields an empty map, so both versions come back null.
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("Entries", out var entriesElement)
                || entriesElement.ValueKind != JsonValueKind.Array)
            {
                // warnings is checked for null here, so callers may pass none.
                warnings?.Add("Manifest\\Version.json has no Entries array");
                return entries;
            }

            foreach (var row in entriesElement.EnumerateArray())
            {
                // Rows that are not objects or have no string Key are dropped without a warning.
                if (row.ValueKind != JsonValueKind.Object
                    || !row.TryGetProperty("Key", out var keyElement)
                    || keyElement.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var key = keyElement.GetString();
                if (key is not null)
                {
                    // A duplicate Key overwrites the earlier row; a missing or non-integer Version
                    // gives null while keeping the key.
                    entries[key] = row.TryGetProperty("Version", out var versionElement)
                        && versionElement.ValueKind == JsonValueKind.Number
                        && versionElement.TryGetInt64(out var stamp)
                        ? stamp
                        : null;
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            warnings?.Add("Manifest\\Version.json could not be read: " + ex.Message);
        }

        return entries;
    }

    /// <summary>
    /// A Variant property defers to its Base when it is absent, null, or the <c>Inherit</c> sentinel.
    /// </summary>
    private static string? Inherit(string? baseValue, string? variantValue) =>
        string.IsNullOrEmpty(variantValue) || variantValue == "Inherit" ? baseValue : variantValue;

    private static string? NonEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;

    private static string? Str(Dictionary<string, object> map, string name) =>
        map.TryGetValue(name, out var value) ? value as string : null;

    private static long? Long(Dictionary<string, object> map, string name) =>
        map.TryGetValue(name, out var value) && value is long number ? number : null;

    private static IReadOnlyDictionary<string, object> Object(Dictionary<string, object> map, string name) =>
        map.TryGetValue(name, out var value) && value is Dictionary<string, object> nested ? nested
            : new Dictionary<string, object>();
}
