using OriginsDeckTracker.Core.Json;

namespace OriginsDeckTracker.Core.Cards {
    /// <summary>
    /// Names the card cache that is in use: the newest <c>Manifest/Version.json</c> under the data
    /// root, labelled by the level's own versions. Every level holding a
    /// <c>Manifest/Version.json</c>, four levels down from the root at most, is a candidate; the
    /// newest mtime wins, with a larger name breaking a tie so the pick stays deterministic.
    /// Failure never throws: the answer is simply that no level was chosen.
    /// </summary>
    public static class CardCacheVersion {
        private const string ManifestDir = "Manifest";
        private const string VersionFile = "Version.json";
        private const int MaxDepth = 4;

        /// <summary>
        /// The default: <c>%LOCALAPPDATA%/../LocalLow/Koin Games/Origins TCG/Data</c>. Null where the
        /// platform reports no local application-data root at all.
        /// </summary>
        public static string ResolveDefault() {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // An empty folder path means no local root exists; in that case there is nothing to
            // resolve.
            if (appData.Length == 0) return null;
            return Resolve(Path.Combine(Path.GetFullPath(Path.Combine(appData, "..", "LocalLow")),
                "Koin Games", "Origins TCG", "Data"));
        }

        /// <summary>
        /// <paramref name="dataRoot"/> is the game's <c>Data</c> folder as given.
        /// Returns the level's directory name with whichever markers it holds appended
        /// (<c>001+b826</c>, <c>004+v15</c>, <c>001+b826.v15</c>), or null when nothing under the
        /// root names a version.
        /// </summary>
        public static string Resolve(string dataRoot) {
            if (string.IsNullOrEmpty(dataRoot) || !Directory.Exists(dataRoot)) return null;
            string best = null;
            var bestTime = DateTime.MinValue;
            foreach (var dir in Levels(dataRoot)) {
                var time = VersionMtime(dir);
                // A later write time wins; on a tie the ordinal-larger path wins, so the order of
                // the directory listing cannot change the pick.
                if (best == null || time > bestTime || (time == bestTime && string.CompareOrdinal(dir, best) > 0)) {
                    best = dir;
                    bestTime = time;
                }
            }
            if (best == null) return null;
            // Either version may be null, and the label then carries only the markers that were
            // found.
            var (baseVersion, variantVersion) = CardCatalogReader.ManifestVersions(best, null);
            return Label(Path.GetFileName(best), baseVersion, variantVersion);
        }

        /// <summary>
        /// The printable name of one level: its directory name with whichever markers it holds.
        /// </summary>
        public static string Label(string level, long? baseVersion, long? variantVersion) {
            if (string.IsNullOrEmpty(level)) return null;
            var markers = new List<string>(2);
            if (baseVersion.HasValue) markers.Add("b" + baseVersion.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (variantVersion.HasValue) markers.Add("v" + variantVersion.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Markers join with "." after a single "+", giving, for example, "001+b826.v15".
            return markers.Count > 0 ? level + "+" + string.Join(".", markers) : level;
        }

        /// <summary>Every level directory at or below <paramref name="dir"/>, four levels down at most.</summary>
        private static IEnumerable<string> Levels(string dir, int depth = 0) {
            if (File.Exists(Path.Combine(dir, ManifestDir, VersionFile))) {
                yield return dir;
                // Stopping here means a level nested inside another level is never a candidate.
                yield break; // a version directory holds no further children worth a walk
            }
            if (depth >= MaxDepth) yield break;
            string[] children;
            // A directory that cannot be listed is passed over rather than ending the walk.
            try { children = Directory.GetDirectories(dir); } catch { yield break; }
            foreach (var child in children)
                foreach (var level in Levels(child, depth + 1)) yield return level;
        }

        private static DateTime VersionMtime(string level) {
            // A level whose file cannot be stat'ed sorts as oldest.
            try { return File.GetLastWriteTimeUtc(Path.Combine(level, ManifestDir, VersionFile)); } catch { return DateTime.MinValue; }
        }
    }

}
