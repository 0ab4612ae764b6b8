/*
 * Builds the match-mode list from a content-cache JSON file: Read finds the first content entry
 * with this contentId and hands its data string, itself JSON, to Parse. Parse indexes the
 * MatchTypeXp rows by MatchType, then walks the fixed Enum list, so a returned result has one
 * entry per Enum name in Enum order, whatever the rows hold. Each failure the reader handles, from
 * a missing file to an absent property, yields the bare list from EnumRows plus an Error text.
 */
using System.Text.Json;

namespace OriginsDeckTracker.Core.Dataset {
    /// <summary>
    /// The match modes and their XP rules, read from the <c>properties.MatchTypeXp.data</c> rows of
    /// <c>Configuration.PrestigeXpConfig.DefaultPrestigeXpConfig</c> in the content cache.
    /// <c>Type</c> is the mode's name and <c>Value</c> its position in the known list of modes; the
    /// XP fields are null where the row does not give them.
    /// </summary>
    public sealed class MatchModes {
        public const string ContentId = "Configuration.PrestigeXpConfig.DefaultPrestigeXpConfig";

        /// <summary>
        /// A name's position in this array becomes MatchMode.Value, so reordering or inserting
        /// names shifts every later mode's Value; Casual is Value 2 because it sits third.
        /// </summary>
        private static readonly string[] Enum = { "None", "Ranked", "Casual", "Practice", "Boss", "RoomBattle" };

        public IReadOnlyList<MatchMode> Modes { get; init; } = Array.Empty<MatchMode>();
        public string? ContentVersion { get; init; }
        /// Null when the row was read; set when it could not be read or is absent, so <c>Modes</c> is
        /// then the bare list of modes and rendering it tells the operator what is wrong.
        public string? Error { get; init; }

        /// <summary>
        /// A null path and a whitespace-only one both land in this first branch but get different
        /// messages: null reads as no cache found, while whitespace is quoted as a path. Only the
        /// first content entry with the matching contentId is used.
        /// </summary>
        public static MatchModes Read(string path) {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) {
                return new MatchModes {
                    Modes = EnumRows(),
                    Error = path == null ? "no Beamable content cache found; the modes are listed without their XP rules"
                        : $"no Beamable content cache at \"{path}\"; the modes are listed without their XP rules"
                };
            }
            try {
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                var root = document.RootElement;
                if (!root.TryGetProperty("content", out var elements) || elements.ValueKind != JsonValueKind.Array) {
                    return new MatchModes { Modes = EnumRows(), Error = $"{path}: no content array" };
                }
                foreach (var element in elements.EnumerateArray()) {
                    if (Str(element, "contentId") != ContentId) continue;
                    var data = Str(element, "data");
                    // Parse runs inside the try, so malformed JSON in the nested data string
                    // surfaces as a JsonException and is reported below as a file that could not
                    // be read.
                    return data != null ? Parse(data) : new MatchModes {
                        Modes = EnumRows(),
                        Error = $"{path}: {ContentId} has no data"
                    };
                }
                return new MatchModes {
                    Modes = EnumRows(),
                    Error = $"{path}: {ContentId} is not in the content cache; the modes are listed without their XP rules"
                };
            } catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) {
                return new MatchModes { Modes = EnumRows(), Error = $"could not read {path}: {e.Message}" };
            }
        }

        private static MatchModes Parse(string json) {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (!root.TryGetProperty("properties", out var properties)
                || !properties.TryGetProperty("MatchTypeXp", out var xp)
                || !xp.TryGetProperty("data", out var rows) || rows.ValueKind != JsonValueKind.Array) {
                return new MatchModes {
                    Modes = EnumRows(),
                    ContentVersion = Str(root, "version"),
                    Error = $"{ContentId}: no properties.MatchTypeXp.data"
                };
            }
            // A later row with the same MatchType replaces an earlier one, and rows whose
            // MatchType is not an Enum name are never read.
            var byType = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var row in rows.EnumerateArray()) {
                var type = Str(row, "MatchType");
                if (type != null) byType[type] = row;
            }
            var rules = new List<MatchMode>(Enum.Length);
            for (var i = 0; i < Enum.Length; i++) {
                var name = Enum[i];
                // A name with no row keeps every XP field null, as EnumRows gives, but unlike the
                // failure paths no Error is set.
                if (!byType.TryGetValue(name, out var row)) {
                    rules.Add(new MatchMode { Type = name, Value = i });
                    continue;
                }
                rules.Add(new MatchMode {
                    Type = name,
                    Value = i,
                    Enabled = Bool(row, "Enabled"),
                    XpForWin = Long(row, "XpForWin"),
                    XpPerRound = Long(row, "XpPerRound"),
                    XpPerTowerDestroyed = Long(row, "XpPerTowerDestroyed"),
                    BaseXpPerWin = Long(row, "BaseXpPerWin"),
                    WeeklyBonus = Bool(row, "AppliesWeeklyBonusMultiplier")
                });
            }
            return new MatchModes { Modes = rules, ContentVersion = Str(root, "version") };
        }

        /// <summary>
        /// A fresh list on each call, with Type and Value set and every XP field left null.
        /// </summary>
        private static List<MatchMode> EnumRows() {
            var list = new List<MatchMode>(Enum.Length);
            for (var i = 0; i < Enum.Length; i++) list.Add(new MatchMode { Type = Enum[i], Value = i });
            return list;
        }

        private static string? Str(JsonElement parent, string name)
            => parent.ValueKind == JsonValueKind.Object
               && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() : null;

        /// <summary>
        /// Null unless the property is a JSON number that TryGetInt64 accepts, so 1.5 or a quoted
        /// "10" comes back null rather than failing the read.
        /// </summary>
        private static long? Long(JsonElement parent, string name)
            => parent.ValueKind == JsonValueKind.Object
               && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
               && value.TryGetInt64(out var number) ? number : null;

        /// <summary>
        /// Only JSON true or false count; a string such as "true" or a 0 or 1 number yields null.
        /// </summary>
        private static bool? Bool(JsonElement parent, string name)
            => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value)
               && (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False)
                ? value.GetBoolean() : null;
    }
}
