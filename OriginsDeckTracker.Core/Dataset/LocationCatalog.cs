/*
 * Reads the run locations of one card cache. ReadPools first parses the location manifest into
 * sorted pools and a map from each location key to its pool placements. Read then scans the
 * LocationData folder, builds one GameLocation per key with its description tokens resolved and
 * its enabled flag taken from its placements, and checks every pool entry against the files found.
 * Problems found while reading are recorded as warnings in a shared list rather than stopping the
 * read. Locations, pools, entries and placements are each sorted by ordinal key, so repeated reads
 * of the same cache give the same order.
 */
using System.Text.Json;
using OriginsDeckTracker.Core.Cards;
using OriginsDeckTracker.Core.Json;

namespace OriginsDeckTracker.Core.Dataset;

/// <summary>One location's membership in one pool file. The pool names the bucket; the
/// location carries only its own enabled flag, so a location in two pools can carry two.</summary>
public sealed class LocationPlacement
{
    public string PoolKey { get; init; } = string.Empty;
    public string? Bucket { get; init; }
    public bool Enabled { get; init; }
}

/// <summary>One row of a pool's entry list. A location may appear under several buckets of the
/// same pool, so the key alone does not identify the row.</summary>
public sealed class LocationPoolEntry
{
    public string LocationKey { get; init; } = string.Empty;
    public string? Bucket { get; init; }
    public bool Enabled { get; init; }
}

/// <summary>One bucket of a pool file and its weight.</summary>
public sealed class LocationPoolBucket
{
    public string Key { get; init; } = string.Empty;
    public long Weight { get; init; }
}

/// <summary>The game's own pool assignments, as listed in the location manifest.</summary>
public sealed class LocationPool
{
    public string Key { get; init; } = string.Empty;
    public IReadOnlyList<LocationPoolBucket> Buckets { get; init; } = Array.Empty<LocationPoolBucket>();
    public IReadOnlyList<LocationPoolEntry> Entries { get; init; } = Array.Empty<LocationPoolEntry>();
}

/// <summary>One run location.</summary>
public sealed class GameLocation
{
    public string Key { get; init; } = string.Empty;
    public string? Name { get; init; }
    public string? Description { get; init; }
    public string? Hint { get; init; }
    public bool Enabled { get; init; }
    public IReadOnlyList<string> Summons { get; init; } = Array.Empty<string>();
    public IReadOnlyList<LocationPlacement> Pools { get; init; } = Array.Empty<LocationPlacement>();
}

/// <summary>The run locations of one card cache, with each description resolved from its
/// arguments.</summary>
public sealed class LocationCatalog
{
    public const string FolderName = "LocationData";
    public const string ManifestPath = "Manifest/GameData_Locations_LocationManifest.json";
    public const string ManifestKey = "GameData/Locations/LocationManifest.json";
    /// <summary>
    /// Shared empty argument set, so ResolveTokens always receives a dictionary when a file has no
    /// DescriptionArguments.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object?> NoArguments = new Dictionary<string, object?>(StringComparer.Ordinal);

    public CardCache Cache { get; init; }
    public string CacheName { get; init; }
    public CardCacheSource Source { get; init; }
    public long? BaseVersion { get; init; }
    public long? VariantVersion { get; init; }
    public string GameVersion { get; init; }
    public long? ContentVersion { get; init; }
    public IReadOnlyList<GameLocation> Locations { get; init; } = Array.Empty<GameLocation>();
    public IReadOnlyList<LocationPool> Pools { get; init; } = Array.Empty<LocationPool>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public string? Error { get; init; }
    /// <summary>
    /// Requires both no error and at least one location.
    /// </summary>
    public bool Ok => Error is null && Locations.Count > 0;

    /// <summary>Reads locations without downloading anything. Missing pieces degrade to warnings
    /// so the cards and matches sections still write.</summary>
    public static LocationCatalog Read(CardCache cache)
    {
        List<string> warnings = [];
        (long? baseVersion, long? variantVersion) = CardCatalogReader.ManifestVersions(cache.Path, warnings);
        long? content = CardCatalogReader.ManifestVersion(cache.Path, ManifestKey, warnings);
        // Trimming the trailing separator keeps GetFileName from returning an empty name for a
        // path that ends in a separator.
        string cacheName = Path.GetFileName(cache.Path.TrimEnd(Path.DirectorySeparatorChar));
        (List<LocationPool> pools, Dictionary<string, IReadOnlyList<LocationPlacement>> poolsByLocation) =
            ReadPools(cache.Path, warnings);
        (int located, int unreadable, List<Dictionary<string, object?>> files) =
            CardCatalogReader.ScanDir(Path.Combine(cache.Path, FolderName));
        if (unreadable > 0)
            warnings.Add($"{unreadable} location file(s) would not parse");
        if (located == 0)
            warnings.Add("no LocationData files in this card cache; the locations section is empty");

        // Ordinal ordering compares by character code, so "Zeta" sorts before "alpha".
        SortedDictionary<string, GameLocation> ordered = new(StringComparer.Ordinal);
        List<string> duplicates = [];
        foreach (Dictionary<string, object?> fields in files)
        {
            string key = JsonValue.String(fields, "Key") ?? string.Empty;
            if (string.IsNullOrWhiteSpace(key))
            {
                warnings.Add("a location file has no Key and was skipped");
                continue;
            }
            // A location keyed exactly Empty (case-sensitive) is dropped without a warning, so any
            // pool entry naming it is reported as unmatched below.
            if (string.Equals(key, "Empty", StringComparison.Ordinal))
                continue;
            // The duplicate is recorded before the entry is overwritten, so a key found in three
            // files appears twice in the list, and the file scanned last wins.
            if (ordered.ContainsKey(key)) duplicates.Add(key);

            IReadOnlyDictionary<string, object?> arguments = JsonValue.Object(fields, "DescriptionArguments") ?? NoArguments;
            // A location in no pool gets an empty placement list, so its Enabled flag below is
            // false.
            IReadOnlyList<LocationPlacement> placements = poolsByLocation.GetValueOrDefault(key) ?? Array.Empty<LocationPlacement>();
            ordered[key] = new GameLocation
            {
                Key = key,
                Name = JsonValue.String(fields, "Name"),
                Description = CardText.ResolveTokens(JsonValue.String(fields, "Description"), arguments),
                Hint = JsonValue.String(fields, "Hint"),
                Enabled = placements.Any(placement => placement.Enabled),
                Summons = AbilityGraph.Summons(fields).All,
                Pools = placements
            };
        }
        if (duplicates.Count > 0)
            warnings.Add("location key(s) appear in more than one file, the last wins: " + Sample(duplicates));

        // Pool entries are checked against the locations that were kept, and each mismatch is
        // recorded as "pool -> location".
        List<string> unmatched = [];
        foreach (LocationPool pool in pools)
        {
            foreach (LocationPoolEntry entry in pool.Entries)
            {
                if (!ordered.ContainsKey(entry.LocationKey))
                    unmatched.Add(pool.Key + " -> " + entry.LocationKey);
            }
        }
        if (unmatched.Count > 0)
            warnings.Add("a location pool entry names no location file: " + Sample(unmatched));

        return new LocationCatalog
        {
            Cache = cache,
            CacheName = cacheName,
            Source = cache.Source,
            BaseVersion = baseVersion,
            VariantVersion = variantVersion,
            GameVersion = CardCacheVersion.Label(cacheName, baseVersion, variantVersion),
            ContentVersion = content,
            Locations = new List<GameLocation>(ordered.Values),
            Pools = pools,
            Warnings = warnings
        };
    }

    /// <summary>Buckets and entries exactly as LocationManifest.json assigns them.</summary>
    private static (List<LocationPool> pools, Dictionary<string, IReadOnlyList<LocationPlacement>> locations) ReadPools(string cachePath, List<string> warnings)
    {
        List<LocationPool> pools = [];
        Dictionary<string, List<LocationPlacement>> byLocation = new(StringComparer.Ordinal);
        // The manifest path is stored with forward slashes and converted to the host separator
        // before the file check.
        string manifest = Path.Combine(cachePath, ManifestPath.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(manifest))
        {
            warnings.Add("no location manifest in this card cache; the pools are empty");
            // Returning empty, ordinal-keyed results lets Read carry on with no placements for any
            // location.
            return (pools, new Dictionary<string, IReadOnlyList<LocationPlacement>>(StringComparer.Ordinal));
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(manifest));
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("LocationPools", out JsonElement poolList)
                || poolList.ValueKind != JsonValueKind.Array)
            {
                warnings.Add("the location manifest has no LocationPools array");
                return (pools, new Dictionary<string, IReadOnlyList<LocationPlacement>>(StringComparer.Ordinal));
            }

            foreach (JsonElement poolItem in poolList.EnumerateArray())
            {
                // Array items that are not objects are skipped without a warning, while objects
                // with a blank Key are warned about below.
                if (poolItem.ValueKind != JsonValueKind.Object) continue;
                string poolKey = Text(poolItem, "Key") ?? string.Empty;
                if (string.IsNullOrWhiteSpace(poolKey))
                {
                    warnings.Add("a location pool has no Key and was skipped");
                    continue;
                }

                List<LocationPoolBucket> buckets = [];
                if (poolItem.TryGetProperty("Buckets", out JsonElement bucketList) && bucketList.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement bucketItem in bucketList.EnumerateArray())
                    {
                        string? key = Text(bucketItem, "Key");
                        if (!string.IsNullOrWhiteSpace(key))
                            buckets.Add(new LocationPoolBucket { Key = key, Weight = Number(bucketItem, "Weight") ?? 0 });
                    }
                }

                List<LocationPoolEntry> entries = [];
                if (poolItem.TryGetProperty("Entries", out JsonElement entryList) && entryList.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement entryItem in entryList.EnumerateArray())
                    {
                        string? locationKey = Text(entryItem, "LocationKey");
                        if (string.IsNullOrWhiteSpace(locationKey))
                        {
                            warnings.Add("pool " + poolKey + " has an entry with no LocationKey");
                            continue;
                        }

                        LocationPoolEntry entry = new()
                        {
                            LocationKey = locationKey,
                            Bucket = Text(entryItem, "Bucket"),
                            Enabled = Flag(entryItem, "Enabled") ?? false
                        };
                        entries.Add(entry);
                        if (!byLocation.TryGetValue(locationKey, out List<LocationPlacement>? placements))
                        {
                            placements = [];
                            byLocation[locationKey] = placements;
                        }
                        // Each entry is also recorded from the location's side, so a location
                        // listed in two pools or buckets gets one placement for each.
                        placements.Add(new LocationPlacement { PoolKey = poolKey, Bucket = entry.Bucket, Enabled = entry.Enabled });
                    }
                }

                // List.Sort is not stable, so entries for the same location under different
                // buckets may come out in either order.
                entries.Sort((left, right) => string.CompareOrdinal(left.LocationKey, right.LocationKey));
                pools.Add(new LocationPool { Key = poolKey, Buckets = buckets, Entries = entries });
            }
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
        {
            warnings.Add("the location manifest could not be read: " + error.Message);
        }

        pools.Sort((left, right) => string.CompareOrdinal(left.Key, right.Key));
        Dictionary<string, IReadOnlyList<LocationPlacement>> sorted = new(StringComparer.Ordinal);
        foreach ((string locationKey, List<LocationPlacement> placements) in byLocation)
        {
            // Placements are sorted by pool key and then exposed as read-only lists.
            placements.Sort((left, right) => string.CompareOrdinal(left.PoolKey, right.PoolKey));
            sorted[locationKey] = placements;
        }
        return (pools, sorted);
    }

    /// <summary>
    /// Returns null when the parent is not an object or the property is missing or not a JSON
    /// string.
    /// </summary>
    private static string? Text(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out JsonElement value)
            || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }

    /// <summary>
    /// Returns null for anything other than an integer that fits in a long, so 2.5 or 1e30 gives
    /// null.
    /// </summary>
    private static long? Number(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out JsonElement value)
            || value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out long number))
        {
            return null;
        }
        return number;
    }

    /// <summary>
    /// Only JSON true and false count, so a string "true" or the number 1 gives null.
    /// </summary>
    private static bool? Flag(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out JsonElement value)
            || value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return null;
        }
        return value.GetBoolean();
    }

    /// <summary>
    /// Shows at most three values, for example a, b, c, d becomes "a, b, c, ...".
    /// </summary>
    private static string Sample(IReadOnlyList<string> values)
    {
        List<string> shown = new(3);
        for (int index = 0; index < values.Count && index < 3; index++) shown.Add(values[index]);
        return string.Join(", ", shown) + (values.Count > 3 ? ", ..." : string.Empty);
    }
}
