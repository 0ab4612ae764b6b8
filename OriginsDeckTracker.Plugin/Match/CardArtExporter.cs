using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using OriginsDeckTracker.Core.Output;
using UnityEngine;

namespace OriginsDeckTracker.Plugin.Match;

/// <summary>
/// Extracts card illustrations from the game's asset bundles.
///
/// Each card's art sits in a Texture2DArray on a material of its skin part
/// prefab. The array's textures are not CPU-readable, so every layer is
/// drawn into a render texture with Graphics.Blit and read back with
/// ReadPixels. The layers are composited and written as a PNG.
///
/// A key is found among the asset names of the already loaded bundles;
/// failing that, the pack named for it in the index file is loaded. Keys
/// found in a loaded pack bundle are added to the index.
///
/// The work is paced: each tick handles at most one card, behind a timer.
/// A key without art of its own falls back to its base key's art, which is
/// copied under its own name. A key still missing after two attempts is
/// dropped until it is queued again.
/// </summary>
internal static class CardArtExporter
{
    // File name pattern of the card skin part pack bundles.
    private const string PackPattern = "cardskinparts_pack*.bundle";

    // Maps each key to its pack bundle and the prefab path inside it.
    private const string IndexFileName = "index.txt";

    // Material property that holds the card's layered art.
    private const string ArrayMaterialProperty = "_DiffuseArray";

    // Art is read back at one eighth of its size, the size of mip 3.
    private const int ReadbackMip = 3;
    private const int PumpIntervalMs = 3000;
    private const int MaxAttempts = 2;

    // Keys still to export, in discovery order.
    private static readonly List<string> Pending = [];
    private static readonly HashSet<string> Queued = new(StringComparer.Ordinal);

    // Keys done this session: exported, copied, already on disk or given up.
    private static readonly HashSet<string> Settled = new(StringComparer.Ordinal);
    private static string _artFolder = string.Empty;
    private static string _assetsDir = string.Empty;
    private static int _loadedCount = -1;

    // Deferrals per key; the second one drops the key until it is queued again.
    private static readonly Dictionary<string, int> Attempts = new(StringComparer.Ordinal);
    private static readonly ConcurrentQueue<Finished> Completed = new();
    private readonly record struct Finished(string Key, bool Ok, string Line);

    private readonly record struct Resolved(AssetBundle Bundle, bool Owned, string? Copy, string AssetPath);
    private readonly record struct LoadedBundle(AssetBundle? Bundle, bool Owned, string? Copy);
    private readonly record struct IndexEntry(string Pack, string AssetPath, bool Missing);

    private static Dictionary<string, IndexEntry>? _index;
    private static bool _busy;
    private static long _nextPumpTick;
    private static long _lastIndexSave;
    private static List<(AssetBundle Bundle, Il2CppStringArray Names)>? _loaded;
    private static bool _loadedLogged;
    private static int _written;
    private static int _copied;
    private static int _missing;
    private static int _present;

    /// <summary>
    /// The path is worked out once and cached; an empty string means it has not been worked out
    /// yet.
    /// </summary>
    private static string AssetsDir => _assetsDir.Length > 0 ? _assetsDir :
        _assetsDir = System.IO.Path.Combine(DataDir(), "StreamingAssets", "Addressables", "StandaloneWindows64");

    /// <summary>
    /// The game's data folder. Its name may differ between builds, so any
    /// "*_Data" folder holding StreamingAssets is accepted.
    /// </summary>
    private static string DataDir()
    {
        string game = Paths.GameRootPath;
        string common = System.IO.Path.Combine(game, "OriginsTCG_Data");
        if (System.IO.Directory.Exists(common))
        {
            return common;
        }

        try
        {
            // When the common name is absent, the first "*_Data" folder holding StreamingAssets is
            // taken.
            foreach (string dir in System.IO.Directory.GetDirectories(game, "*_Data"))
            {
                if (System.IO.Directory.Exists(System.IO.Path.Combine(dir, "StreamingAssets")))
                {
                    return dir;
                }
            }
        }
        catch (System.Exception)
        {
            // Unreadable game root; fall through to the default shape.
        }

        return System.IO.Path.Combine(game, "OriginsTCG_Data");
    }

    // Key -> pack bundle and prefab path, kept in the art folder.
    private static string IndexPath => System.IO.Path.Combine(_artFolder, IndexFileName);

    /// <summary>
    /// Queues the keys decoded from the match log for extraction, in their
    /// discovery order. Keys that are queued or settled already are dropped;
    /// a key whose PNG is already on disk is settled instead of queued.
    /// </summary>
    public static void QueueKeys(ManualLogSource log, string sessionsRoot, IEnumerable<string> keys)
    {
        try
        {
            if (string.IsNullOrEmpty(sessionsRoot))
            {
                return;
            }

            // The art folder is set on every call, and the index and PNG paths depend on it.
            _artFolder = CardArtFolder.Resolve(sessionsRoot);

            int added = 0;
            int settled = 0;
            foreach (string raw in keys)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                string key = raw.Trim();
                // Queued and Settled use ordinal comparison, so keys differing only in case are
                // kept apart.
                if (Queued.Contains(key) || Settled.Contains(key))
                {
                    continue;
                }

                // A key with a PNG already on disk costs no bundle work this session.
                if (HasArt(key))
                {
                    Settled.Add(key);
                    settled++;
                    continue;
                }

                Pending.Add(key);
                Queued.Add(key);
                // A re-queued key starts with a fresh attempt count.
                Attempts.Remove(key);
                added++;
            }

            if (added == 0)
            {
                return;
            }

            // A new key may live in a pack bundle that was not loaded when
            // LoadedBundles was built, so the next pump rebuilds the list.
            _loaded = null;
            _loadedCount = -1;
            _loadedLogged = false;
            log.LogInfo($"[cardart] {added} card(s) queued for export"
                + (settled > 0 ? $", {settled} already on disk" : string.Empty));
        }
        catch (System.Exception ex)
        {
            log.LogWarning($"[cardart] queue failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Main-thread tick. Collects the results of background writes, then
    /// exports at most one queued key, no more often than every
    /// PumpIntervalMs milliseconds.
    /// </summary>
    public static void Pump(ManualLogSource log)
    {
        while (Completed.TryDequeue(out var done))
        {
            if (done.Ok)
            {
                _written++;
            }
            else
            {
                _missing++;
            }

            // Pool results settle the key whether they succeeded or failed.
            Settled.Add(done.Key);
            if (done.Line.Length > 0)
            {
                log.LogInfo(done.Line);
            }
        }

        // _busy guards against a re-entrant tick while an export is still running.
        if (_busy || Pending.Count == 0)
        {
            return;
        }

        long now = Environment.TickCount64;
        if (now < _nextPumpTick)
        {
            return;
        }
        // The next tick is scheduled before the work starts, so a throwing export still waits the
        // full interval.
        _nextPumpTick = now + PumpIntervalMs;
        _busy = true;
        try
        {
            string key = Pending[0];
            // Pending is first in, first out, apart from keys reinserted at index 0 by ExportOne.
            Pending.RemoveAt(0);
            Queued.Remove(key);
            ExportOne(log, key);
        }
        catch (System.Exception ex)
        {
            log.LogWarning($"[cardart] export failed: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            _busy = false;
            if (Pending.Count == 0)
            {
                // This line is logged whenever a tick leaves the queue empty. Writes still pending
                // on the pool are counted only later.
                log.LogInfo($"[cardart] queue empty: {_written} written, {_copied} copied, {_missing} without art, {_present} already present");
            }
        }
    }

    /// <summary>
    /// Looks the key up in the loaded bundles first; failing that, loads the
    /// pack bundle the index names for it.
    /// </summary>
    private static bool TryResolve(ManualLogSource log, string key, Dictionary<string, IndexEntry> index, out Resolved resolved)
    {
        resolved = default;

        try
        {
            foreach ((AssetBundle bundle, Il2CppStringArray names) in LoadedBundles(log))
            {
                string? asset = FindPrefabName(names, key);
                if (asset != null)
                {
                    resolved = new Resolved(bundle, false, null, asset);
                    // Only a hit in an already loaded bundle is recorded. A hit through the index
                    // is known there already.
                    Remember(log, index, key, bundle, asset);
                    return true;
                }
            }
        }
        catch (System.Exception ex)
        {
            log.LogWarning($"[cardart] loaded bundles could not be walked: {ex.GetType().Name}: {ex.Message}");
        }

        // An entry marked missing, or one with an empty pack, is never loaded.
        if (index.TryGetValue(key, out var entry) && !entry.Missing && entry.Pack.Length > 0)
        {
            // A relative pack name is taken from the Addressables folder; a rooted one is used as
            // it stands.
            LoadedBundle loaded = LoadBundle(Resolve(AssetsDir, entry.Pack), log);
            if (loaded.Bundle != null)
            {
                resolved = new Resolved(loaded.Bundle, loaded.Owned, loaded.Copy, entry.AssetPath);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Finds a prefab in a folder named for the key among a bundle's asset
    /// names, preferring its "_SkinPart.prefab".
    /// </summary>
    private static string? FindPrefabName(Il2CppStringArray names, string key)
    {
        string? fallback = null;
        for (int i = 0; i < names.Length; i++)
        {
            string name = names[i] ?? string.Empty;
            // Folder markers on both sides keep one key from matching inside a longer key's folder
            // name.
            if (name.Length == 0 || !name.Contains("/" + key + "/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (name.EndsWith("_SkinPart.prefab", StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }

            // The first other prefab in the key's folder is kept in case no "_SkinPart.prefab"
            // turns up.
            if (fallback == null && name.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
            {
                fallback = name;
            }
        }

        return fallback;
    }

    private static void Remember(ManualLogSource log, Dictionary<string, IndexEntry> index, string key, AssetBundle bundle, string assetPath)
    {
        string packName = System.IO.Path.GetFileName(bundle.name ?? string.Empty);
        // Only pack bundles that match PackPattern are worth remembering, because LoadBundle is
        // only pointed at such packs.
        if (!packName.StartsWith("cardskinparts_pack", StringComparison.OrdinalIgnoreCase)
            || !packName.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        index[key] = new IndexEntry(packName, assetPath, false);
        SaveIndexOnce(log, index);
    }

    /// <summary>
    /// Writes the index at most once every five seconds.
    /// </summary>
    private static void SaveIndexOnce(ManualLogSource log, Dictionary<string, IndexEntry> index)
    {
        const long FlushIntervalMs = 5000;
        long now = Environment.TickCount64;
        // A write within five seconds of the last one is skipped, not delayed. Entries added then
        // reach disk only with a later save.
        if (now - _lastIndexSave < FlushIntervalMs)
        {
            return;
        }

        _lastIndexSave = now;
        SaveIndex(log, IndexPath, index);
    }

    /// <summary>
    /// The loaded bundles with their asset names, cached until the number of
    /// loaded bundles changes.
    /// </summary>
    private static List<(AssetBundle Bundle, Il2CppStringArray Names)> LoadedBundles(ManualLogSource log)
    {
        int count = LoadedBundleCount();
        // The list is rebuilt only when the bundle count changes. A count of -1 never changes, so
        // when the interfaces do not bind it is built once and kept.
        if (_loaded != null && count == _loadedCount)
        {
            return _loaded;
        }

        var list = new List<(AssetBundle, Il2CppStringArray)>();
        // The count and the cache are stored before the walk, so a failed walk is not retried
        // until the count changes.
        _loadedCount = count;
        _loaded = list;

        int raw = 0;
        try
        {
            var enumerable = AssetBundle.GetAllLoadedAssetBundles();
            // The loaded bundles are reached through the count and indexer interfaces. Either cast
            // can fail and leave raw at zero.
            var collection = enumerable?.TryCast<Il2CppSystem.Collections.Generic.IReadOnlyCollection<AssetBundle>>();
            var sequence = enumerable?.TryCast<Il2CppSystem.Collections.Generic.IReadOnlyList<AssetBundle>>();
            raw = collection?.Count ?? 0;
            for (int i = 0; i < raw; i++)
            {
                var bundle = sequence?[i];
                if (bundle == null)
                {
                    continue;
                }

                try
                {
                    list.Add((bundle, bundle.GetAllAssetNames()));
                }
                catch
                {
                    // A bundle that cannot list its assets is skipped.
                }
            }
        }
        catch (System.Exception ex)
        {
            log.LogWarning($"[cardart] loaded bundle list failed: {ex.GetType().Name}: {ex.Message}");
        }

        if (!_loadedLogged)
        {
            _loadedLogged = true;
            log.LogInfo($"[cardart] {list.Count} loaded bundle(s) readable"
                + ((raw == 0 && count > 0) ? " (the list interfaces did not bind)" : string.Empty));
        }

        return list;
    }

    /// <summary>
    /// Exports one key. A key that cannot be resolved itself falls back to
    /// its base key: the base art is extracted if needed and copied under
    /// the key's name.
    /// </summary>
    private static void ExportOne(ManualLogSource log, string key)
    {
        if (HasArt(key))
        {
            // The art can appear after queueing, written inline as a base or copied under this
            // key.
            _present++;
            Settled.Add(key);
            return;
        }

        string? baseKey = CardArtKeys.FallbackKey(key);
        // A key whose fallback equals itself has no separate base to fall back to.
        bool fallback = baseKey != null && !string.Equals(baseKey, key, StringComparison.Ordinal);

        // The index is read from disk once per session and then kept in memory.
        var index = _index ??= LoadIndex(log, IndexPath);
        string artKey = key;
        if (!TryResolve(log, key, index, out var hit))
        {
            if (!fallback)
            {
                Defer(log, key);
                return;
            }

            // The base art may already be on disk; copying it is a file copy,
            // with no asset load or GPU readback.
            if (HasArt(baseKey!))
            {
                // Attempts also counts Defer calls. A key deferred once before reaching this point
                // goes straight to the copy.
                if (!Attempts.ContainsKey(key))
                {
                    // The first time, the key is retried once from the front
                    // of the queue; the second time the base art is copied.
                    Attempts[key] = 1;
                    // A key put back at the front is taken again on the next tick, one
                    // PumpIntervalMs later. On that pass Attempts holds the key, so the copy
                    // branch runs.
                    Pending.Insert(0, key);
                    Queued.Add(key);
                }
                else if (!CopyArt(log, baseKey!, key))
                {
                    Defer(log, key);
                }

                return;
            }

            if (!TryResolve(log, baseKey!, index, out hit))
            {
                Defer(log, key);
                return;
            }

            artKey = baseKey!;
        }

        if (!string.Equals(artKey, key, StringComparison.Ordinal))
        {
            string basePath = CardArtFolder.PathFor(_artFolder, artKey);
            // The base art is written inline to its own path, so it exists on disk before it is
            // copied under the variant key's name.
            Extract(log, artKey, artKey, hit, basePath, inline: true);
            // If the base could not be written, the variant key is deferred instead of settled.
            if (!HasArt(artKey) || !CopyArt(log, artKey, key))
            {
                Defer(log, key);
            }

            return;
        }

        string target = CardArtFolder.PathFor(_artFolder, key);
        Extract(log, key, artKey, hit, target, inline: false);
    }

    private static bool CopyArt(ManualLogSource log, string sourceKey, string key)
    {
        if (!CardArtFolder.Copy(_artFolder, sourceKey, key, out string error))
        {
            log.LogWarning($"[cardart] {key}: could not copy base art {sourceKey}: {error}");
            return false;
        }

        _copied++;
        Settled.Add(key);
        log.LogInfo($"[cardart] {key}: copied from base art {sourceKey}");
        return true;
    }

    private static void Defer(ManualLogSource log, string key)
    {
        // A count of 1 re-queues the key at the back. The second call reaches MaxAttempts (2), and
        // the key is left unqueued and unsettled, so QueueKeys can add it again.
        int attempt = Attempts.TryGetValue(key, out int n) ? n + 1 : 1;
        Attempts[key] = attempt;
        if (attempt < MaxAttempts)
        {
            Pending.Add(key);
            Queued.Add(key);
            return;
        }

        log.LogInfo($"[cardart] {key}: no illustration available in this match; will retry next match");
    }

    /// <summary>
    /// Finds the key's art array and writes it out. A bundle this exporter
    /// loaded itself is unloaded afterwards.
    /// </summary>
    private static void Extract(ManualLogSource log, string key, string artKey, Resolved hit, string target, bool inline)
    {
        long started = Environment.TickCount64;
        try
        {
            var array = FindArray(log, hit.Bundle, artKey, hit.AssetPath);
            if (array == null)
            {
                // The key's own art could not be found: ask again later.
                if (string.Equals(artKey, key, StringComparison.Ordinal))
                {
                    Defer(log, key);
                }
                else
                {
                    _missing++;
                    Settled.Add(key);
                }

                return;
            }

            WritePng(log, key, artKey, array, target, started, inline);
        }
        catch (System.Exception ex)
        {
            _missing++;
            Settled.Add(key);
            log.LogWarning($"[cardart] {key}: extraction failed: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            if (hit.Owned)
            {
                // Unloading happens only after WritePng has read every layer on this thread; a
                // background write only uses the pixel bytes.
                UnloadQuietly(new LoadedBundle(hit.Bundle, true, hit.Copy));
            }
        }
    }

    /// <summary>
    /// Reads and composites every layer on this thread, then encodes and
    /// writes the PNG: inline when asked to, otherwise on a thread-pool
    /// thread that reports back through Completed.
    /// </summary>
    private static void WritePng(ManualLogSource log, string key, string artKey, Texture2DArray array, string target, long started, bool inline)
    {
        int layers = array.depth;
        // The shift by ReadbackMip divides by eight: a 2048x1024 array is read back at 256x128,
        // and a dimension below eight still gives one pixel.
        int width = Math.Max(1, array.width >> ReadbackMip);
        int height = Math.Max(1, array.height >> ReadbackMip);

        // Both buffers are RGBA, four bytes per pixel. The float buffer starts at zero, a
        // transparent black base for the first layer.
        float[] destination = new float[width * height * 4];
        byte[] layer = new byte[width * height * 4];
        for (int i = 0; i < layers; i++)
        {
            // One unreadable layer settles the key as missing. Nothing is written, so a partial
            // image never reaches disk.
            if (!ReadLayer(log, artKey, array, i, width, height, layer))
            {
                _missing++;
                Settled.Add(key);
                log.LogWarning($"[cardart] {key}: layer {i} unreadable");
                return;
            }

            // Layers are composited in array order, so a later layer lies over the earlier ones.
            BlendOver(destination, layer, destination.Length);
        }
        byte[] pixels = new byte[destination.Length];
        for (int i = 0; i < destination.Length; i++)
        {
            float v = destination[i];
            // The composite is held as floats; each value is clamped to 0..255 and rounded to
            // nearest, so 127.5 becomes 128.
            pixels[i] = v <= 0f ? (byte)0 : (v >= 255f ? (byte)255 : (byte)(v + 0.5f));
        }

        string line = $"[cardart] {key}: {width}x{height}, {layers} layer(s), {array.format}, {Environment.TickCount64 - started} ms -> "
            + $"{System.IO.Path.GetFileName(target)}"
            + (string.Equals(artKey, key, StringComparison.Ordinal) ? string.Empty : " (base art " + artKey + ")");
        // An inline write finishes before the caller copies the base art. A background write could
        // still be pending when HasArt checks it.
        if (inline)
        {
            if (WriteEncoded(target, pixels, width, height, out string? error))
            {
                _written++;
                Settled.Add(key);
                log.LogInfo(line);
            }
            else
            {
                _missing++;
                Settled.Add(key);
                log.LogWarning($"[cardart] {key}: {error}");
            }

            return;
        }

        // Encoding and writing run off the main thread. The result is reported through Completed,
        // and Pump settles the key on a later tick, on the main thread.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            bool ok = WriteEncoded(target, pixels, width, height, out string? workError);
            // Completed is concurrent because this lambda enqueues from a pool thread while Pump
            // dequeues on the main thread.
            Completed.Enqueue(new Finished(key, ok,
                ok ? line : "[cardart] " + key + ": " + workError));
        });
    }

    private static bool WriteEncoded(string target, byte[] rgba, int width, int height, out string? error)
    {
        string temp = target + ".tmp";
        try
        {
            // ReadPixels fills rows bottom-up, and PNG stores them top-down, so the rows are
            // flipped before encoding.
            byte[] encoded = PngImage.EncodeRgba(width, height, FlipVertically(rgba, width, height));
            System.IO.Directory.CreateDirectory(_artFolder);
            // Writing goes to a temporary file that is then moved into place, so HasArt never sees
            // a half-written PNG as art.
            System.IO.File.WriteAllBytes(temp, encoded);
            // File.Move without an overwrite flag throws when the target exists, so an existing
            // file is deleted first.
            if (System.IO.File.Exists(target))
            {
                System.IO.File.Delete(target);
            }

            System.IO.File.Move(temp, target);
            error = null;
            return true;
        }
        catch (System.Exception ex)
        {
            DeleteQuietly(temp);
            error = $"could not write {target}: {ex.GetType().Name}: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// A key has art when a non-empty file exists for it.
    /// </summary>
    private static bool HasArt(string key)
    {
        try
        {
            var info = new System.IO.FileInfo(CardArtFolder.PathFor(_artFolder, key));
            return info.Exists && info.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    private static string SkinPartPath(string key)
        => "Packages/com.koingames.bl-cloudassets/KoinGames/Media/CardSkinParts/"
            + key + "_SkinParts/" + key + "/" + key + "_SkinPart.prefab";

    private static string Resolve(string assetsDir, string pack) =>
        System.IO.Path.IsPathRooted(pack) ? pack : System.IO.Path.Combine(assetsDir, pack);

    private static Dictionary<string, IndexEntry> LoadIndex(ManualLogSource log, string path)
    {
        var index = new Dictionary<string, IndexEntry>(StringComparer.Ordinal);
        try
        {
            if (!System.IO.File.Exists(path))
            {
                return index;
            }

            foreach (string line in System.IO.File.ReadAllLines(path))
            {
                var parts = line.Split('\t');
                if (parts.Length < 2 || parts[0].Length == 0)
                {
                    continue;
                }

                string pack = parts[1].Trim();
                string assetPath = parts.Length > 2 ? parts[2].Trim() : string.Empty;
                // A pack column that is empty or "-" marks a key recorded as having no pack.
                bool missing = pack.Length == 0 || pack == "-";

                // Only a prefab path is kept as the asset path.
                if (!missing && assetPath.Length > 0 && !assetPath.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
                {
                    assetPath = string.Empty;
                }

                // A missing entry keeps an empty pack, and SaveIndex writes it back as "-".
                index[parts[0].Trim()] = new IndexEntry(missing ? string.Empty : pack, assetPath, missing);
            }
        }
        catch (System.Exception ex)
        {
            log.LogWarning($"[cardart] index could not be read: {ex.GetType().Name}: {ex.Message}");
        }

        return index;
    }

    private static void SaveIndex(ManualLogSource log, string path, Dictionary<string, IndexEntry> index)
    {
        try
        {
            var lines = new List<string>(index.Count);
            foreach (var kv in index)
            {
                var entry = kv.Value;
                // Each line is written as key, pack or "-", and prefab path, separated by tabs,
                // which is the form LoadIndex reads.
                lines.Add(kv.Key + "\t" + (entry.Missing ? "-" : entry.Pack) + "\t" + entry.AssetPath);
            }

            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path) ?? ".");
            System.IO.File.WriteAllLines(path, lines);
        }
        catch (System.Exception ex)
        {
            log.LogWarning($"[cardart] index could not be written: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static Texture2DArray? FindArray(ManualLogSource log, AssetBundle bundle, string key, string containerPath)
    {
        // With no stored prefab path, the conventional skin part path built from the key is tried.
        string path = containerPath.Length > 0 ? containerPath : SkinPartPath(key);
        try
        {
            var prefab = UnityNative.LoadAsset(bundle, path, Il2CppInterop.Runtime.Il2CppType.Of<GameObject>())
                ?.TryCast<GameObject>();
            if (prefab == null)
            {
                log.LogWarning($"[cardart] {key}: no SkinPart prefab at {path}");
                return null;
            }

            // Inactive children are included, so a disabled renderer still counts.
            var renderers = prefab.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<Renderer>(), true);
            for (int i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i]?.TryCast<Renderer>();
                var materials = renderer?.sharedMaterials;
                if (materials == null)
                {
                    continue;
                }

                for (int j = 0; j < materials.Length; j++)
                {
                    var material = materials[j];
                    if (material == null)
                    {
                        continue;
                    }

                    string materialName = material.name ?? string.Empty;
                    // Only materials whose name starts with the key are searched, and the
                    // comparison is case-sensitive.
                    if (!materialName.StartsWith(key, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var texture = UnityNative.GetTexture(material, ArrayMaterialProperty)
                        ?.TryCast<Texture2DArray>();
                    if (texture != null)
                    {
                        log.LogDebug($"[cardart] {key}: {materialName} -> array '{texture.name}' {texture.width}x{texture.height}x{texture.depth}");
                        return texture;
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            log.LogWarning($"[cardart] {key}: prefab walk failed: {ex.GetType().Name}: {ex.Message}");
        }

        return null;
    }

    private static bool ReadLayer(ManualLogSource log, string key, Texture2DArray array, int layer, int width, int height, byte[] destination)
    {
        RenderTexture? source = null;
        RenderTexture? previousTarget = null;
        Texture2D? readback = null;
        try
        {
            // The sRGB render texture keeps the read-back colors in the same color space as the
            // art.
            source = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            if (source == null)
            {
                log.LogWarning($"[cardart] {key}: no render texture for layer {layer}");
                return false;
            }

            // The active render target is restored in finally. It is saved before the draw,
            // which makes the render texture the active target.
            previousTarget = RenderTexture.active;

            // The GPU draws the layer into the render texture at the readback
            // size; the array itself need not be readable.
            Graphics.Blit(array, source, layer, 0);

            RenderTexture.active = source;
            // No mipmaps are created, so Apply(false) builds none.
            readback = new Texture2D(width, height, TextureFormat.RGBA32, false);
            readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            readback.Apply(false);

            var colors = readback.GetPixels32();
            for (int i = 0; i < colors.Length; i++)
            {
                var color = colors[i];
                int offset = i * 4;
                destination[offset] = color.r;
                destination[offset + 1] = color.g;
                destination[offset + 2] = color.b;
                destination[offset + 3] = color.a;
            }

            return true;
        }
        catch (System.Exception ex)
        {
            log.LogWarning($"[cardart] {key}: layer {layer} failed: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
        finally
        {
            // The previous render target is restored even when a step fails, so the game's
            // rendering keeps its target.
            RenderTexture.active = previousTarget;
            if (readback != null)
            {
                UnityEngine.Object.Destroy(readback);
            }

            if (source != null)
            {
                // Temporary render textures come from a shared pool and must be given back.
                RenderTexture.ReleaseTemporary(source);
            }
        }
    }

    /// <summary>
    /// "Over" compositing of one layer onto the layers before it. The result
    /// is divided by the combined alpha, so colors stay unpremultiplied.
    /// </summary>
    private static void BlendOver(float[] destination, byte[] source, int length)
    {
        for (int i = 0; i < length; i += 4)
        {
            float srcAlpha = source[i + 3] / 255f;
            // A fully transparent source pixel leaves the destination untouched, which also keeps
            // the later division away from zero.
            if (srcAlpha <= 0f)
            {
                continue;
            }

            float dstAlpha = destination[i + 3] / 255f;
            // With alpha 0.5 over alpha 0.5, the combined alpha is 0.5 + 0.5*0.5 = 0.75.
            float outAlpha = srcAlpha + dstAlpha * (1f - srcAlpha);
            if (outAlpha <= 0f)
            {
                continue;
            }

            // Straight alpha "over": each channel is weighted by its own alpha, then divided by
            // the combined alpha. With an opaque red destination (255, alpha 1) and a half-alpha
            // white source (255, alpha 0.5), red stays 255 and green becomes (255*0.5 + 0*1*0.5) /
            // 1 = 127.5.
            destination[i] = (source[i] * srcAlpha + destination[i] * dstAlpha * (1f - srcAlpha)) / outAlpha;
            destination[i + 1] = (source[i + 1] * srcAlpha + destination[i + 1] * dstAlpha * (1f - srcAlpha)) / outAlpha;
            destination[i + 2] = (source[i + 2] * srcAlpha + destination[i + 2] * dstAlpha * (1f - srcAlpha)) / outAlpha;
            destination[i + 3] = outAlpha * 255f;
        }
    }

    private static byte[] FlipVertically(byte[] rgba, int width, int height)
    {
        int stride = width * 4;
        var flipped = new byte[rgba.Length];
        for (int y = 0; y < height; y++)
        {
            // Row y moves to row height-1-y; with a height of 128, row 0 goes to row 127.
            Buffer.BlockCopy(rgba, y * stride, flipped, (height - 1 - y) * stride, stride);
        }

        return flipped;
    }

    /// <summary>
    /// Loads a pack bundle from its path on disk; when that fails, from a
    /// temporary copy. A bundle counts as owned, and is unloaded after use,
    /// only when this call added it to the loaded bundles.
    /// </summary>
    private static LoadedBundle LoadBundle(string path, ManualLogSource log)
    {
        int before = LoadedBundleCount();
        string? firstError = null;
        try
        {
            var direct = UnityNative.LoadBundle(path);
            if (direct != null)
            {
                // Unity can return a bundle that is already loaded. Ownership is claimed only when
                // the loaded count grew, so a game bundle is never unloaded here. An unknown count
                // of -1 means the bundle is not owned.
                bool owned = before >= 0 && LoadedBundleCount() > before;
                return new LoadedBundle(direct, owned, null);
            }
        }
        catch (System.Exception ex)
        {
            firstError = ex.GetType().Name + ": " + ex.Message;
        }

        string copy = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(),
            "odt-cardart-" + Guid.NewGuid().ToString("N") + ".bundle");

        try
        {
            // A bundle loaded from a uniquely named temporary copy is always owned. The copy is
            // deleted when the bundle is unloaded.
            System.IO.File.Copy(path, copy);
            var loaded = UnityNative.LoadBundle(copy);
            if (loaded != null)
            {
                return new LoadedBundle(loaded, true, copy);
            }
        }
        catch (System.Exception ex)
        {
            log.LogWarning($"[cardart] {System.IO.Path.GetFileName(path)} copy failed: {ex.GetType().Name}: {ex.Message}");
        }

        // The copy is removed on every failure path; an empty or absent path is ignored.
        DeleteQuietly(copy);
        log.LogWarning($"[cardart] {System.IO.Path.GetFileName(path)} would not load, even as a copy"
            + (firstError == null ? string.Empty : " (direct: " + firstError + ")"));
        return new LoadedBundle(null, false, null);
    }

    /// <summary>-1 when the list interfaces do not bind, so comparisons skip.</summary>
    private static int LoadedBundleCount()
    {
        try
        {
            var enumerable = AssetBundle.GetAllLoadedAssetBundles();
            var collection = enumerable?.TryCast<Il2CppSystem.Collections.Generic.IReadOnlyCollection<AssetBundle>>();
            return collection?.Count ?? -1;
        }
        catch
        {
            return -1;
        }
    }

    private static void UnloadQuietly(LoadedBundle loaded)
    {
        try
        {
            if (loaded.Bundle != null && loaded.Owned)
            {
                // Unload(true) also destroys the objects loaded from the bundle, including the
                // texture array that was just read.
                loaded.Bundle.Unload(true);
            }
        }
        catch
        {
            // The bundle stays resident; the exporter still works.
        }
        finally
        {
            DeleteQuietly(loaded.Copy);
        }
    }

    private static void DeleteQuietly(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
        }
        catch
        {
            // OS temp cleanup reclaims strays.
        }
    }
}
