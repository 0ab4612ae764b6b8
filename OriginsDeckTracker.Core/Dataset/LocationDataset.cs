/*
 * Builds the locations.json document from a LocationCatalog. Each location lists its pool
 * placements, and each pool lists its buckets and entries, so the same membership is given from
 * both sides. The catalogue's order is kept, and the version fields are copied from it.
 */
using OriginsDeckTracker.Core.Json;

namespace OriginsDeckTracker.Core.Dataset;

/// <summary>The dataset's locations.json document: every location with its pool placements,
/// and every pool with its buckets and entries.</summary>
public static class LocationDataset
{
    public static JsonObject Document(LocationCatalog catalog)
    {
        List<object> locations = new(catalog.Locations.Count);
        foreach (GameLocation location in catalog.Locations)
        {
            List<object> placements = new(location.Pools.Count);
            foreach (LocationPlacement placement in location.Pools)
            {
                // Placements are written with the key "key" for the pool key, matching the key
                // name used for pools themselves.
                placements.Add(new JsonObject()
                    .Add("key", placement.PoolKey)
                    .Add("bucket", placement.Bucket)
                    .Add("enabled", placement.Enabled));
            }
            locations.Add(new JsonObject()
                .Add("key", location.Key)
                .Add("name", location.Name)
                .Add("description", location.Description)
                .Add("hint", location.Hint)
                .Add("enabled", location.Enabled)
                .Add("summons", Keys(location.Summons))
                .Add("pools", placements));
        }

        List<object> pools = new(catalog.Pools.Count);
        foreach (LocationPool pool in catalog.Pools)
        {
            List<object> buckets = new(pool.Buckets.Count);
            foreach (LocationPoolBucket bucket in pool.Buckets)
                buckets.Add(new JsonObject().Add("key", bucket.Key).Add("weight", bucket.Weight));
            List<object> entries = new(pool.Entries.Count);
            foreach (LocationPoolEntry entry in pool.Entries)
            {
                entries.Add(new JsonObject()
                    .Add("key", entry.LocationKey)
                    .Add("bucket", entry.Bucket)
                    .Add("enabled", entry.Enabled));
            }
            // A pool's entries are written under "locations", while a location's placements are
            // written under "pools".
            pools.Add(new JsonObject().Add("key", pool.Key).Add("buckets", buckets).Add("locations", entries));
        }

        return new JsonObject()
            .Add("gameVersion", catalog.GameVersion)
            .Add("locationVersion", catalog.ContentVersion)
            .Add("locations", locations)
            .Add("pools", pools);
    }

    /// <summary>
    /// Copies the strings into a List&lt;object&gt;, the array form the JSON objects here are built
    /// from.
    /// </summary>
    private static List<object> Keys(IReadOnlyList<string> values)
    {
        List<object> keys = new(values.Count);
        foreach (string key in values) keys.Add(key);
        return keys;
    }
}
