/*
 * Reads the ranked ladder from a content-cache JSON file: Read finds the first content entry with
 * the rank config's contentId and hands its data string to Parse, which turns each
 * properties.Leagues.data row into a RankLeague with its RankDivision list. A single counter runs
 * across all leagues, so divisions get a ladder-wide Order. Each handled failure, from a missing
 * path to malformed nested JSON, returns a RankLadder with only Error set and no leagues, so
 * callers check Error before using Leagues.
 */
using System.Text.Json;

namespace OriginsDeckTracker.Core.Dataset {
    public sealed class RankLadder {
        public const string ContentId = "RankConfig.DefaultRankConfig";

        // In the document's order.
        public IReadOnlyList<RankLeague> Leagues { get; init; } = Array.Empty<RankLeague>();
        public string? ContentVersion { get; init; }
        /// <summary>Set when the ladder could not be read; the other fields then hold what was known.</summary>
        public string? Error { get; init; }
        /// <summary>
        /// Summed over every league; after a successful Parse it equals the last division's Order,
        /// e.g. leagues with 5, 5 and 4 divisions give 14.
        /// </summary>
        public int DivisionCount {
            get { var n = 0; foreach (var l in Leagues) n += l.Divisions.Count; return n; }
        }

        /// <summary>
        /// A null or whitespace path means no cache was located and gets the launch-the-game hint;
        /// a real path that does not exist is quoted instead. Parse is called inside the try, so a
        /// JsonException from the nested data string is reported as a file that could not be read.
        /// </summary>
        public static RankLadder Read(string path) {
            if (string.IsNullOrWhiteSpace(path)) {
                return new RankLadder { Error = "no Beamable content cache found; launch the game once so the ranked content downloads" };
            }
            if (!File.Exists(path)) {
                return new RankLadder { Error = $"no Beamable content cache at \"{path}\"" };
            }
            try {
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                var root = document.RootElement;
                if (!root.TryGetProperty("content", out var elements) || elements.ValueKind != JsonValueKind.Array) {
                    return new RankLadder { Error = $"{path}: no content array" };
                }
                foreach (var element in elements.EnumerateArray()) {
                    if (Str(element, "contentId") != ContentId) continue;
                    var data = Str(element, "data");
                    return data != null ? Parse(data) : new RankLadder { Error = $"{path}: {ContentId} has no data" };
                }
                return new RankLadder { Error = $"{path}: {ContentId} is not in the content cache" };
            } catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) {
                return new RankLadder { Error = $"could not read {path}: {e.Message}" };
            }
        }

        private static RankLadder Parse(string json) {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (!root.TryGetProperty("properties", out var properties)
                || !properties.TryGetProperty("Leagues", out var leagues)
                || !leagues.TryGetProperty("data", out var data)
                || data.ValueKind != JsonValueKind.Array) {
                return new RankLadder { Error = $"{ContentId}: no properties.Leagues.data" };
            }

            // Declared outside the league loop so numbering continues across leagues: with three
            // divisions in the first league and two in the second, Order runs 1, 2, 3, then 4, 5.
            var order = 0;
            var all = new List<RankLeague>();
            foreach (var league in data.EnumerateArray()) {
                var divisions = new List<RankDivision>();
                // A league with no Divisions array is still added, with an empty list, and uses up
                // no Order numbers.
                if (league.TryGetProperty("Divisions", out var divs) && divs.ValueKind == JsonValueKind.Array) {
                    foreach (var div in divs.EnumerateArray()) {
                        divisions.Add(new RankDivision {
                            Order = ++order,
                            Index = (int?)Long(div, "DivisionIndex"),
                            Name = Str(div, "DisplayName") ?? string.Empty,
                            MinimumVp = Long(div, "MinimumVP")
                        });
                    }
                }
                // Missing string fields become empty strings while missing numbers stay null, so a
                // caller can tell an absent VP value from zero.
                all.Add(new RankLeague {
                    Id = Str(league, "LeagueId") ?? string.Empty,
                    Name = Str(league, "DisplayName") ?? string.Empty,
                    WinVp = Long(league, "WinVP"),
                    LossVp = Long(league, "LossVP"),
                    ProtectedFloorVp = Long(league, "ProtectedFloorVP"),
                    VpDecay = Long(league, "VPDecay"),
                    Divisions = divisions
                });
            }
            // ContentVersion is only set on this path; every error return leaves it null.
            return new RankLadder { ContentVersion = Str(root, "version"), Leagues = all };
        }

        private static string? Str(JsonElement parent, string name)
            => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        /// <summary>
        /// Null unless the value is a JSON number that TryGetInt64 accepts, so fractions and
        /// out-of-range numbers read as absent.
        /// </summary>
        private static long? Long(JsonElement parent, string name)
            => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : null;
    }

    public sealed class RankLeague {
        public string Id { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public long? WinVp { get; init; }
        public long? LossVp { get; init; }
        public long? ProtectedFloorVp { get; init; }
        public long? VpDecay { get; init; }
        public IReadOnlyList<RankDivision> Divisions { get; init; } = Array.Empty<RankDivision>();
    }

    // Index is the wire's DivisionIndex and null where it is absent; Order counts the divisions
    // from 1 across the whole ladder.
    public sealed class RankDivision {
        public int Order { get; init; }
        public int? Index { get; init; }
        public string Name { get; init; } = string.Empty;
        public long? MinimumVp { get; init; }
    }
}
