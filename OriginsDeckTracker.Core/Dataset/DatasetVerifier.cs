/*
 * Checks a dataset folder against its manifest.json without changing anything. Verify reads the
 * manifest, then runs one checker for each section the manifest lists: cards, matches, ranks,
 * modes and locations. Each checker reads its JSON files, finds missing or repeated keys and
 * references that do not resolve, and compares row counts with the manifest's counts map. Cards
 * runs first because its base key set is passed to Matches, Locations and Art, and a null set
 * makes them skip their base key checks. All problems go into one shared errors list and
 * informational lines into a notes list, and both are returned in a VerifyResult.
 */
using OriginsDeckTracker.Core.Cards;
using OriginsDeckTracker.Core.Json;
using OriginsDeckTracker.Core.Output;

namespace OriginsDeckTracker.Core.Dataset;

// Check the files a dataset folder holds against what the manifest promises.
// The whole point of the hand off is that the player pastes a folder and
// nothing fails later with a message nobody traces back to the folder, so the
// folder is opened and proven before it is called good. Pure file logic,
// nothing from the game touches this, so it sits in core where a test can
// drive it against a folder built in a temporary directory.
//
// Reads only. A folder from an earlier schema has to be reported as wrong, not
// half repaired, because a tool that quietly rewrites what it found cannot be
// pointed at many folders to learn which ones were broken.
public static class DatasetVerifier
{
    // artFolder can be null when the picture side is not being checked, which
    // is the case when the card half was never written.
    public static VerifyResult Verify(string datasetRoot, string artFolder = null)
    {
        // Every checker below appends to these two lists. Errors mean the folder is not good,
        // while notes only explain what could not be checked or give a summary.
        var errors = new List<string>();
        var notes = new List<string>();
        // A missing root ends the run with that single error, because every later path is built
        // from it.
        if (!Directory.Exists(datasetRoot))
        {
            errors.Add("dataset folder not found: " + datasetRoot);
            return new VerifyResult(errors, notes);
        }

        // ReadObject has already recorded why the manifest failed. Without it there is no section
        // list or counts map, so nothing else can be checked.
        var manifest = ReadObject(datasetRoot, "manifest.json", errors);
        if (manifest == null)
        {
            return new VerifyResult(errors, notes);
        }

        // A wrong or missing schema is recorded but the run continues, so the report also shows
        // what else in the folder disagrees.
        long? schema = Number(manifest, "schemaVersion");
        if (schema != DatasetWriter.SchemaVersion)
        {
            errors.Add("manifest.json: schemaVersion is " + (schema?.ToString() ?? "missing") + ", this tool reads 2");
        }

        // Non-string entries in the sections array are dropped. A section the manifest does not
        // list is skipped entirely rather than reported as missing.
        var sections = new HashSet<string>(Strings(manifest, "sections"), StringComparer.Ordinal);
        // When the manifest has no counts object, Map returns an empty dictionary, so each later
        // CheckCount reports that count as missing.
        var counts = Map(manifest, "counts");
        // The version may be null. It chooses the cards folder and is compared with the
        // gameVersion in locations.json.
        string version = Text(manifest, "gameVersion");
        SortedSet<string> baseKeys = null;
        if (sections.Contains("cards"))
        {
            // When the manifest has no cards section, or bases.json does not read, baseKeys is
            // null, which tells Matches, Locations and Art to skip their base key checks.
            baseKeys = Cards(datasetRoot, counts, errors, DatasetWriter.CardsFolder(version));
        }
        if (sections.Contains("matches"))
        {
            Matches(datasetRoot, counts, baseKeys, errors, notes);
        }
        if (sections.Contains("ranks"))
        {
            Ranks(datasetRoot, counts, errors);
        }
        if (sections.Contains("modes"))
        {
            Modes(datasetRoot, counts, errors);
        }
        if (sections.Contains("locations"))
        {
            Locations(datasetRoot, counts, baseKeys, version, errors);
        }
        // Art is checked whenever a non-blank folder is passed, whatever sections the manifest
        // lists.
        if (!string.IsNullOrWhiteSpace(artFolder))
        {
            Art(artFolder, baseKeys, errors, notes);
        }

        return new VerifyResult(errors, notes);
    }

    // The returned key set is the bases.json half of the base key reference:
    // variants[].baseKey resolves against exactly these keys, no suffix
    // folding and no fallback. It is null when bases.json is absent or
    // unreadable, and every base key check is then skipped.
    private static SortedSet<string> Cards(string root, Dictionary<string, object> counts,
        List<string> errors, string folder)
    {
        // Keys are compared ordinally, so keys that differ only in case are treated as different
        // keys.
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        var bases = Rows(root, folder + "/bases.json", "bases", errors);
        if (bases != null)
        {
            // Rows with no key and repeats share one list. A key that appears three times is
            // listed twice.
            var bad = new List<string>();
            foreach (var row in bases)
            {
                string key = Text(row, "key");
                if (key == null)
                {
                    bad.Add("a row with no key");
                }
                else if (!keys.Add(key))
                {
                    bad.Add(key);
                }
            }
            // Report adds nothing when the list is empty, so this call can be made without
            // checking first.
            Report(errors, folder + "/bases.json: duplicate base key", bad);
            // The count is taken over object rows only, because Rows reports and drops rows that
            // are not objects. Keyless and duplicate rows are still counted.
            CheckCount(errors, counts, "bases", bases.Count);
        }

        var variants = Rows(root, folder + "/variants.json", "variants", errors);
        if (variants != null)
        {
            var seen = new SortedSet<string>(StringComparer.Ordinal);
            var duplicates = new List<string>();
            var dangling = new List<string>();
            foreach (var row in variants)
            {
                string key = Text(row, "key");
                if (key == null)
                {
                    duplicates.Add("a row with no key");
                }
                else if (!seen.Add(key))
                {
                    duplicates.Add(key);
                }
                string baseKey = Text(row, "baseKey");
                // This check runs only when bases.json read. A variant with no baseKey counts as
                // dangling and is shown as "key -> none".
                if (bases != null && (baseKey == null || !keys.Contains(baseKey)))
                {
                    dangling.Add((key ?? "?") + " -> " + (baseKey ?? "none"));
                }
            }
            Report(errors, folder + "/variants.json: duplicate variant key", duplicates);
            Report(errors, folder + "/variants.json: a variant names a base that is not in bases.json", dangling);
            // Both the variants count and the cards count are checked against the same variants
            // row count.
            CheckCount(errors, counts, "variants", variants.Count);
            // The flat view is one document, so its row count is the count.
            CheckCount(errors, counts, "cards", variants.Count);
        }

        var sets = Rows(root, folder + "/sets.json", "sets", errors);
        if (sets != null)
        {
            CheckCount(errors, counts, "sets", sets.Count);
        }

        // An empty bases array returns an empty set rather than null, so every later base key
        // reference is reported as dangling.
        return bases != null ? keys : null;
    }

    private static void Matches(string root, Dictionary<string, object> counts,
        SortedSet<string> baseKeys, List<string> errors, List<string> notes)
    {
        // This set stays empty when decks.json does not read. The decks != null test in the match
        // loop keeps it from causing false reports.
        var deckIds = new SortedSet<string>(StringComparer.Ordinal);
        var decks = Rows(root, "decks.json", "decks", errors);
        if (decks != null)
        {
            var duplicates = new List<string>();
            var dangling = new List<string>();
            foreach (var deck in decks)
            {
                string id = Text(deck, "id");
                if (id == null)
                {
                    duplicates.Add("a deck with no id");
                }
                else if (!deckIds.Add(id))
                {
                    duplicates.Add(id);
                }
                // Null when bases.json did not read, so its deck cards are not reported as dangling.
                if (baseKeys != null)
                {
                    // If cards is not an array, the deck's cards are skipped without an error. A
                    // card entry that is not an object is reported as dangling with the base
                    // "none".
                    var cards = deck.GetValueOrDefault("cards") as List<object>;
                    if (cards != null)
                    {
                        foreach (object c in cards)
                        {
                            var card = c as Dictionary<string, object>;
                            string baseKey = card != null ? Text(card, "baseKey") : null;
                            if (baseKey == null || !baseKeys.Contains(baseKey))
                            {
                                dangling.Add((id ?? "?") + " -> " + (baseKey ?? "none"));
                            }
                        }
                    }
                }
            }
            Report(errors, "decks.json: duplicate deck id", duplicates);
            Report(errors, "decks.json: a card names a base that is not in the cards half", dangling);
            CheckCount(errors, counts, "decks", decks.Count);
        }
        else
        {
            // With decks unreadable, the match deck ids are not checked below. The note says why.
            notes.Add("decks.json is unreadable, so match deck ids are unchecked");
        }

        var players = Rows(root, "players.json", "players", errors);
        if (players != null)
        {
            var playerIds = new SortedSet<string>(StringComparer.Ordinal);
            var duplicates = new List<string>();
            foreach (var player in players)
            {
                string id = Text(player, "id");
                if (id == null)
                {
                    duplicates.Add("a player with no id");
                }
                else if (!playerIds.Add(id))
                {
                    duplicates.Add(id);
                }
            }
            Report(errors, "players.json: duplicate player id", duplicates);
            CheckCount(errors, counts, "players", players.Count);
        }

        // The summary has no manifest count, but a file that exists and does
        // not read is a broken hand off even if nothing cross references it.
        ReadObject(root, "stats.json", errors);

        // When the index does not read, the match documents and the matches and completeMatches
        // counts are all left unchecked.
        var matches = Rows(root, "matches.json", "matches", errors);
        if (matches == null)
        {
            return;
        }
        var ids = new SortedSet<string>(StringComparer.Ordinal);
        var dupes = new List<string>();
        var missingDeck = new List<string>();
        var noFile = new List<string>();
        int complete = 0;
        foreach (var entry in matches)
        {
            string id = Text(entry, "id");
            // A match with no id skips its deck, file and completion checks, but it is still
            // included in matches.Count.
            if (id == null)
            {
                dupes.Add("a match with no id");
                continue;
            }
            if (!ids.Add(id))
            {
                dupes.Add(id);
            }
            object status = entry.GetValueOrDefault("complete");
            // Only a JSON true counts as complete. A string "true" or the number 1 does not.
            if (status is bool b && b)
            {
                complete++;
            }
            foreach (string field in new[] { "localDeckId", "opponentDeckId" })
            {
                string deckId = Text(entry, field);
                // A match with no deck id in a field is not reported. Only ids that decks.json
                // does not contain are reported.
                if (decks != null && deckId != null && !deckIds.Contains(deckId))
                {
                    missingDeck.Add($"{id}.{field} -> {deckId}");
                }
            }
            string detail = "matches/" + id + ".json";
            // The id is used directly as the file name: a match "m1" must have the file
            // matches/m1.json under the root.
            if (!File.Exists(Path.Combine(root, "matches", id + ".json")))
            {
                noFile.Add(id);
                continue;
            }
            var read = ReadObject(root, detail, errors);
            // The detail document must repeat the index id exactly, using an ordinal comparison. A
            // detail file that does not parse has already been reported by ReadObject.
            if (read != null && !string.Equals(Text(read, "id"), id, StringComparison.Ordinal))
            {
                errors.Add(detail + ": id is " + (Text(read, "id") ?? "missing"));
            }
        }
        Report(errors, "matches.json: duplicate match id", dupes);
        Report(errors, "matches.json: a deck id is not in decks.json", missingDeck);
        Report(errors, "matches/: no document for a match in the index", noFile);
        CheckCount(errors, counts, "matches", matches.Count);
        CheckCount(errors, counts, "completeMatches", complete);
    }

    private static void Ranks(string root, Dictionary<string, object> counts, List<string> errors)
    {
        var document = ReadObject(root, "ranks.json", errors);
        if (document == null)
        {
            return;
        }
        var leagues = document.GetValueOrDefault("leagues") as List<object>;
        if (leagues == null)
        {
            errors.Add("ranks.json: no 'leagues' array");
            return;
        }

        // Divisions can come in any order in the file, so the numbering is
        // checked here instead.
        var orders = new HashSet<long>();
        // Division names must be unique across all leagues together, not just within one league.
        var names = new HashSet<string>(StringComparer.Ordinal);
        int divisions = 0;
        int leagueCount = 0;
        foreach (object rawLeague in leagues)
        {
            var league = rawLeague as Dictionary<string, object>;
            if (league == null)
            {
                errors.Add("ranks.json: a league row is not an object");
                continue;
            }
            // A league row that is an object is counted even when it has no name or no divisions
            // array.
            leagueCount++;
            if (string.IsNullOrWhiteSpace(Text(league, "name")))
            {
                errors.Add("ranks.json: a league has no name");
            }
            var rows = league.GetValueOrDefault("divisions") as List<object>;
            if (rows == null)
            {
                errors.Add("ranks.json: league '" + (Text(league, "name") ?? "?") + "' has no 'divisions' array");
                continue;
            }
            foreach (object rawRow in rows)
            {
                var row = rawRow as Dictionary<string, object>;
                if (row == null)
                {
                    errors.Add("ranks.json: a division row is not an object");
                    continue;
                }
                divisions++;
                // A missing name becomes empty here, so the order message below shows it as ''.
                string name = Text(row, "name") ?? string.Empty;
                if (string.IsNullOrWhiteSpace(name))
                {
                    errors.Add("ranks.json: a division has no name");
                }
                else if (!names.Add(name))
                {
                    errors.Add("ranks.json: division '" + name + "' appears twice");
                }
                long? order = Number(row, "order");
                if (order == null)
                {
                    errors.Add("ranks.json: '" + name + "' has no order");
                }
                else if (!orders.Add(order.Value))
                {
                    errors.Add($"ranks.json: order {order.Value} appears twice");
                }
            }
        }
        // The orders must be exactly 1 to N with no gap. For orders {1,2,4}, the count is 3, so
        // the loop finds 3 missing. For {0,1}, it finds 2 missing. Repeated orders were never
        // added to the set, so they do not widen the range.
        for (long want = 1; want <= orders.Count; want++)
        {
            if (!orders.Contains(want))
            {
                errors.Add($"ranks.json: order {want} is missing");
                // Only the first gap is reported, so that one gap does not produce a long list of
                // errors.
                break;
            }
        }
        CheckCount(errors, counts, "rankLeagues", leagueCount);
        CheckCount(errors, counts, "rankDivisions", divisions);
    }

    private static void Modes(string root, Dictionary<string, object> counts, List<string> errors)
    {
        var document = ReadObject(root, "modes.json", errors);
        if (document == null)
        {
            return;
        }
        var rows = document.GetValueOrDefault("modes") as List<object>;
        if (rows == null)
        {
            errors.Add("modes.json: no 'modes' array");
            return;
        }
        var names = new HashSet<string>(StringComparer.Ordinal);
        // Repeated values are reported where they are found and kept out of this set, so the gap
        // check below sees each value only once.
        var values = new HashSet<long>();
        int count = 0;
        foreach (object raw in rows)
        {
            var row = raw as Dictionary<string, object>;
            if (row == null)
            {
                errors.Add("modes.json: a mode row is not an object");
                continue;
            }
            count++;
            string type = Text(row, "type") ?? string.Empty;
            if (string.IsNullOrWhiteSpace(type))
            {
                errors.Add("modes.json: a mode has no type");
            }
            else if (!names.Add(type))
            {
                errors.Add("modes.json: type '" + type + "' appears twice");
            }
            long? value = Number(row, "value");
            if (value == null)
            {
                errors.Add("modes.json: '" + type + "' has no value");
            }
            else if (!values.Add(value.Value))
            {
                errors.Add($"modes.json: value {value.Value} appears twice");
            }
        }
        // The values have to run from zero with no gap.
        for (long want = 0; want < values.Count; want++)
        {
            if (!values.Contains(want))
            {
                errors.Add($"modes.json: value {want} is missing");
                break;
            }
        }
        // The count includes object rows that have no type or no value.
        CheckCount(errors, counts, "modes", count);
    }

    private static void Locations(string root, Dictionary<string, object> counts,
        SortedSet<string> baseKeys, string manifestVersion, List<string> errors)
    {
        var document = ReadObject(root, "locations.json", errors);
        if (document == null)
        {
            return;
        }
        var rows = document.GetValueOrDefault("locations") as List<object>;
        if (rows == null)
        {
            errors.Add("locations.json: no 'locations' array");
            return;
        }
        // Both arrays are required. Without pools, none of the location rows are checked, because
        // pool references could not be resolved.
        var poolRows = document.GetValueOrDefault("pools") as List<object>;
        if (poolRows == null)
        {
            errors.Add("locations.json: no 'pools' array");
            return;
        }

        var poolKeys = new HashSet<string>(StringComparer.Ordinal);
        var duplicatePools = new List<string>();
        // This set holds every location key named by a pool entry. It can only be checked against
        // the locations after all the rows have been read.
        var dangling = new HashSet<string>(StringComparer.Ordinal);
        foreach (object rawPool in poolRows)
        {
            var pool = rawPool as Dictionary<string, object>;
            if (pool == null)
            {
                errors.Add("locations.json: a pool row is not an object");
                continue;
            }
            string key = Text(pool, "key");
            // A missing pool key and a repeated pool key go into the same list.
            if (key == null || !poolKeys.Add(key))
            {
                duplicatePools.Add(key ?? "a pool with no key");
            }
            var entries = pool.GetValueOrDefault("locations") as List<object>;
            if (entries != null)
            {
                foreach (object rawEntry in entries)
                {
                    var entry = rawEntry as Dictionary<string, object>;
                    if (entry != null)
                    {
                        string entryKey = Text(entry, "key");
                        if (entryKey != null)
                        {
                            // Pool entries that are not objects, or have no key, are ignored
                            // rather than reported.
                            dangling.Add(entryKey);
                        }
                    }
                }
            }
        }
        Report(errors, "locations.json: duplicate pool key", duplicatePools);

        var keys = new SortedSet<string>(StringComparer.Ordinal);
        var duplicates = new List<string>();
        var missingPool = new List<string>();
        var noBase = new List<string>();
        foreach (object rawRow in rows)
        {
            var row = rawRow as Dictionary<string, object>;
            if (row == null)
            {
                errors.Add("locations.json: a location row is not an object");
                continue;
            }
            string key = Text(row, "key");
            if (key == null)
            {
                duplicates.Add("a location with no key");
            }
            else if (!keys.Add(key))
            {
                duplicates.Add(key);
            }
            var pools = row.GetValueOrDefault("pools") as List<object>;
            if (pools != null)
            {
                foreach (object rawPool in pools)
                {
                    var pool = rawPool as Dictionary<string, object>;
                    if (pool == null)
                    {
                        // A pool reference that is not an object is skipped without an error.
                        continue;
                    }
                    string poolKey = Text(pool, "key");
                    // A pool reference with no key is not reported. Only keys missing from pools[]
                    // are reported.
                    if (poolKey != null && !poolKeys.Contains(poolKey))
                    {
                        missingPool.Add((key ?? "?") + " -> " + poolKey);
                    }
                }
            }
            if (baseKeys != null)
            {
                var summons = row.GetValueOrDefault("summons") as List<object>;
                if (summons != null)
                {
                    foreach (object rawSummon in summons)
                    {
                        // Summon entries that are not strings are ignored. Base keys are matched
                        // exactly, as in Cards.
                        if (rawSummon is string summon && !baseKeys.Contains(summon))
                        {
                            noBase.Add((key ?? "?") + " -> " + summon);
                        }
                    }
                }
            }
        }
        Report(errors, "locations.json: duplicate location key", duplicates);
        Report(errors, "locations.json: a location names a pool that is not in pools[]", missingPool);
        Report(errors, "locations.json: a summon names a base that is not in bases.json", noBase);
        // The order here follows a HashSet, which has no defined order, so the five names Report
        // shows are not sorted.
        var entriesWithoutRow = dangling.Where(key => !keys.Contains(key)).ToList();
        Report(errors, "locations.json: a pool entry names a location that is not in locations[]", entriesWithoutRow);
        // Unlike the counts built with Rows, these counts include array entries that are not
        // objects.
        CheckCount(errors, counts, "locations", rows.Count);
        CheckCount(errors, counts, "locationPools", poolRows.Count);
        // Identity columns are game data and change between builds, so a
        // mismatch with the manifest reads as a stale or tampered file.
        string version = Text(document, "gameVersion");
        // The versions are compared only when both files give one. If either is missing, this
        // check is skipped without a note.
        if (version != null && manifestVersion != null && !string.Equals(version, manifestVersion, StringComparison.Ordinal))
        {
            errors.Add("locations.json: gameVersion is " + version + ", manifest.json says " + manifestVersion);
        }
    }

    private static void Art(string folder, SortedSet<string> baseKeys,
        List<string> errors, List<string> notes)
    {
        // A missing art folder is an error, because the caller asked for it to be checked.
        if (!Directory.Exists(folder))
        {
            errors.Add("art folder not found: " + folder);
            return;
        }
        var covered = new HashSet<string>(StringComparer.Ordinal);
        var undecodable = new List<string>();
        int files = 0;
        // Only .png files directly in the folder are read. Subfolders and other extensions are not
        // counted.
        foreach (string path in Directory.EnumerateFiles(folder, "*.png", SearchOption.TopDirectoryOnly))
        {
            files++;
            string stem = Path.GetFileNameWithoutExtension(path);
            // A file that does not map to a source image key is cached under
            // itself and still counts as art keyed by its file name. The name
            // format is defined by CardArtKeys.
            covered.Add(CardArtKeys.FallbackKey(stem) ?? stem);
            try
            {
                // Both sides must equal CardArtComposer.PreviewSize, or the file is listed with
                // the size it actually has.
                PngImage.Decode(File.ReadAllBytes(path), out int width, out int height);
                if (width != CardArtComposer.PreviewSize || height != CardArtComposer.PreviewSize)
                {
                    undecodable.Add($"{stem} is {width}x{height}");
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // Only these exception types are turned into report lines. Any other exception
                // from reading or decoding passes out of Verify.
                undecodable.Add(stem + ": " + ex.GetType().Name);
            }
        }
        Report(errors, "cardart: a picture will not decode at 512x512", undecodable);

        // A null set means the manifest has no cards section, or its bases.json does not read.
        if (baseKeys == null)
        {
            // When there is no base key set, the note gives only the file count and explains why
            // coverage is not checked.
            notes.Add($"art {files} file(s) in {folder}; the card half is not in this dataset or its bases.json does not read, so coverage is unchecked");
            return;
        }
        // A base key counts as covered when its V00000 picture is present.
        int withArt = 0;
        foreach (string baseKey in baseKeys)
        {
            // Only the "_V00000" picture counts. For base "abc", the covered set must hold
            // "abc_V00000", and pictures for other variants do not count.
            if (covered.Contains(baseKey + "_V00000"))
            {
                withArt++;
            }
        }
        // Coverage is a note, not an error, so missing pictures do not make the folder fail.
        notes.Add($"art {withArt}/{baseKeys.Count} base key(s) have a picture, {files} file(s) in {folder}");
    }

    private static Dictionary<string, object> ReadObject(string root, string relative, List<string> errors)
    {
        // Callers pass paths with forward slashes, such as folder + "/bases.json". These are
        // converted to the platform separator, while messages keep the forward-slash form.
        string path = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
        // Each failure adds exactly one error and returns null, which callers treat as "skip this
        // file's checks".
        if (!File.Exists(path))
        {
            errors.Add(relative + ": missing");
            return null;
        }
        // When JsonRead.TryParseLine does not yield a map, the file is reported as not a JSON
        // object.
        if (!JsonRead.TryParseLine(File.ReadAllText(path), out var map))
        {
            errors.Add(relative + ": not a JSON object");
            return null;
        }
        return map;
    }

    private static List<Dictionary<string, object>> Rows(string root, string relative,
        string field, List<string> errors)
    {
        var document = ReadObject(root, relative, errors);
        if (document == null)
        {
            return null;
        }
        // A document whose field is missing or is not an array is reported and returns null, so
        // that file's row and count checks are skipped.
        if (!(document.GetValueOrDefault(field) is List<object> rows))
        {
            errors.Add(relative + ": no '" + field + "' array");
            return null;
        }
        // Entries that are not objects are reported and left out, so callers count only the object
        // rows.
        var result = new List<Dictionary<string, object>>(rows.Count);
        foreach (object raw in rows)
        {
            if (raw is Dictionary<string, object> map)
            {
                result.Add(map);
            }
            else
            {
                errors.Add(relative + ": a '" + field + "' row is not an object");
            }
        }
        return result;
    }

    /// <summary>
    /// The fallback dictionary is empty, so lookups in it find nothing and CheckCount reports
    /// "missing".
    /// </summary>
    private static Dictionary<string, object> Map(Dictionary<string, object> map, string name) =>
        map.TryGetValue(name, out object value) && value is Dictionary<string, object> sub
            ? sub
            : new Dictionary<string, object>(StringComparer.Ordinal);

    /// <summary>
    /// Non-string items are dropped silently, and a missing or non-array field gives an empty list.
    /// </summary>
    private static List<string> Strings(Dictionary<string, object> map, string name)
    {
        var result = new List<string>();
        if (map.TryGetValue(name, out object value) && value is List<object> list)
        {
            foreach (object item in list)
            {
                if (item is string s)
                {
                    result.Add(s);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// A value that is not a string yields null, so a numeric key or id is treated as missing.
    /// </summary>
    private static string Text(Dictionary<string, object> map, string name) =>
        map.TryGetValue(name, out object value) ? value as string : null;

    /// <summary>
    /// A double is cast to long, which cuts off the fraction: 3.9 becomes 3. Any other type, or an
    /// absent name, gives null.
    /// </summary>
    private static long? Number(Dictionary<string, object> map, string name) =>
        map.TryGetValue(name, out object value) ? (value switch
        {
            long l => l,
            double d => (long)d,
            _ => null,
        }) : null;

    /// <summary>
    /// A null claimed count is never equal to an int, so a missing count always produces an error.
    /// </summary>
    private static void CheckCount(List<string> errors, Dictionary<string, object> counts,
        string name, int actual)
    {
        // Counts stored as doubles are truncated by Number before the comparison.
        long? claimed = Number(counts, name);
        if (claimed != actual)
        {
            errors.Add($"manifest.json: counts.{name} is {claimed?.ToString() ?? "missing"}, the files hold {actual}");
        }
    }

    // First five only, because damage is often every row rather than one.
    private static void Report(List<string> errors, string what, List<string> offenders)
    {
        // An empty list adds no error, so callers can call Report without checking the list first.
        if (offenders.Count == 0)
        {
            return;
        }
        var shown = new List<string>(5);
        for (int i = 0; i < offenders.Count && i < 5; i++)
        {
            shown.Add(offenders[i]);
        }
        // For seven offenders a to g, the list reads "a, b, c, d, e, ...".
        string list = string.Join(", ", shown) + (offenders.Count > 5 ? ", ..." : string.Empty);
        // A single offender gives "what: a". Several give "what: 7 (a, b, c, d, e, ...)", where
        // the total is shown before the shortened list.
        errors.Add(offenders.Count == 1 ? what + ": " + list : $"{what}: {offenders.Count} ({list})");
    }
}
