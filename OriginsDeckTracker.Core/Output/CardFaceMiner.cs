using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using OriginsDeckTracker.Core.Cards;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace OriginsDeckTracker.Core.Output;

/// <summary>
/// Reads an exported asset folder, measures its frames, and composes a card
/// face for every base-variant card it finds.
///
/// It touches the file system, so it lives here rather than down in Cards.
/// </summary>
public static class CardFaceMiner
{
    /// <summary>Matches <c>C50032_NA_V00000_ArrayPreset.png</c>; group 1 is the variant key.</summary>
    private static readonly Regex ArrayPreset = new(@"(C\d{5}_[A-Z]{2}_V\d{5})_ArrayPreset\.png$",
        RegexOptions.IgnoreCase);

    /// <summary>Matches <c>C50032_NA_V00000_SkinPart.glb</c>; group 1 is the variant key.</summary>
    private static readonly Regex SkinPart = new(@"(C\d{5}_[A-Z]{2}_V\d{5})_SkinPart\.glb$",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Each frame shape, with the mask that carries its window.
    /// </summary>
    private static readonly (string Kind, string Mask)[] FrameShapes =
    [
        ("minion", "Frame_Minion_Base_Mask.png"),
        ("spell", "Frame_Spell_Base_Mask.png"),
    ];

    /// <summary>The mana plates, then the two stat glyphs; only the plain mana plate is trimmed.</summary>
    private static readonly (string File, string Target)[] StatIcons =
    [
        ("CardIcon_Mana.png", "mana"),
        ("CardIcon_Mana_Legendary.png", "mana_legendary"),
        ("CardIcon_Power.png", "power"),
        ("CardIcon_Health.png", "health"),
    ];

    /// <summary>The suffix of the base variant; only keys ending in it get a face.</summary>
    private const string BaseVariant = "_V00000";

    /// <summary>The material holding the nameplate art in SkinPart.glb.</summary>
    private const string NameplateMaterial = "Nameplate";

    /// <summary>The repo's Montserrat bold, under the working directory.</summary>
    public const string DefaultFont = "src/OriginsDeckTracker.Companion/src/assets/montserrat-bold.ttf";

    /// <summary>
    /// Composes every card the folder has been mined for, writing one image per
    /// key into <paramref name="outFolder"/>.
    ///
    /// <paramref name="cards"/> supplies the numbers. A card without its record,
    /// without a skin part or without a Nameplate material is skipped, and the
    /// reason is added to the failures. Faces already in the folder are counted
    /// and left alone.
    /// </summary>
    public static FacesExportResult ExportFaces(string exportRoot, string outFolder, FaceExportOptions options,
        IReadOnlyDictionary<string, CardFaceCard?> cards)
    {
        // A missing export folder fails the whole run up front; nothing below can be mined without
        // it.
        if (!Directory.Exists(exportRoot))
            throw new DirectoryNotFoundException($"export folder not found: {exportRoot}");

        // An empty or blank font option falls back to the repo font, resolved against the working
        // directory with the platform's separator, so the default only resolves when run from the
        // repo root.
        var fontPath = options.FontPath;
        if (string.IsNullOrWhiteSpace(fontPath))
            fontPath = Path.Combine(Directory.GetCurrentDirectory(), DefaultFont.Replace('/', Path.DirectorySeparatorChar));

        var failures = new List<string>();
        // The font is checked before any image work because every face prints digits with it; one
        // missing font would otherwise fail every card.
        if (!File.Exists(fontPath))
            throw new FileNotFoundException(
                $"the digit font was not found at {fontPath} (pass --font <ttf>)", fontPath);

        var collection = new SixLabors.Fonts.FontCollection();
        var family = collection.Add(fontPath);

        using var assets = new CardFaceAssets();

        // Frames, gradient and icons are shared by all cards, so any of them missing throws rather
        // than being recorded as a per-card failure.
        var gradient = Find(exportRoot, "FrameGradient.png")
            ?? throw new FileNotFoundException("the export has no FrameGradient.png", "FrameGradient.png");
        var gradientBytes = File.ReadAllBytes(gradient);

        foreach (var shape in FrameShapes)
        {
            // Each shape's geometry, frame and art window go to the matching minion or spell
            // slots; a kind other than "minion" lands in the spell slots.
            var (geometry, frame, window) = LoadFrame(exportRoot, gradientBytes, shape, options.Band, failures);
            if (shape.Kind == "minion") { assets.GeometryMinion = geometry; assets.FrameMinion = frame; assets.ArtWindowMinion = window; }
            else { assets.GeometrySpell = geometry; assets.FrameSpell = frame; assets.ArtWindowSpell = window; }
        }

        // Icons load in table order and each missing one throws, so the set on the assets is
        // always complete or the run stops.
        foreach (var (file, target) in StatIcons)
        {
            var image = Find(exportRoot, file) switch
            {
                { } found => SixLabors.ImageSharp.Image.Load<Rgba32>(File.ReadAllBytes(found)),
                _ => throw new FileNotFoundException($"the export has no {file}", file),
            };

            // The plain mana plate is trimmed to its content before it is used.
            if (target == "mana")
                using (var uncentred = image)
                    image = CardFaceComposer.Trim(uncentred);

            // Every image handed to the composer is converted to linear first, frames, icons and
            // nameplates alike, so blending works in one colour space.
            CardFaceComposer.ToLinear(image);
            SetIcon(assets, target, image);
        }

        assets.Font = family;

        // Ordinal sorted keys make the write order and failure order repeatable across runs;
        // TryAdd keeps the first path found when two folders hold the same key.
        var presets = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var path in Directory.EnumerateFiles(exportRoot, "*_ArrayPreset.png", SearchOption.AllDirectories))
        {
            var match = ArrayPreset.Match(Path.GetFileName(path));
            if (match.Success) presets.TryAdd(match.Groups[1].Value, path);
        }

        // Skin parts are indexed the same way so a preset key can look up its nameplate source
        // directly.
        var skinParts = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var path in Directory.EnumerateFiles(exportRoot, "*_SkinPart.glb", SearchOption.AllDirectories))
        {
            var match = SkinPart.Match(Path.GetFileName(path));
            if (match.Success) skinParts.TryAdd(match.Groups[1].Value, path);
        }

        var extension = options.Format == CardFaceFormat.Png ? ".png" : ".webp";
        // Only base-variant keys are counted, matching the loop below, which skips every other
        // variant.
        var baseKeys = presets.Count(pair => pair.Key.EndsWith(BaseVariant, StringComparison.Ordinal));
        Directory.CreateDirectory(outFolder);

        var written = 0;
        var present = 0;
        foreach (var (key, presetPath) in presets)
        {
            if (!key.EndsWith(BaseVariant, StringComparison.Ordinal)) continue;
            var target = Path.Combine(outFolder, key + extension);
            // An existing face is counted and kept, so a rerun only fills gaps; a changed card
            // needs its old file deleted first.
            if (File.Exists(target)) { present++; continue; }

            try
            {
                if (!skinParts.TryGetValue(key, out var skinPath))
                {
                    failures.Add($"{key}: no skin part, so no nameplate");
                    continue;
                }

                var plate = GlbFile.EmbeddedImage(File.ReadAllBytes(skinPath), NameplateMaterial);
                if (plate is null)
                {
                    failures.Add($"{key}: no Nameplate material in the skin part");
                    continue;
                }

                const int artSize = 512;
                // The art is composed before the record check, so a card missing from the cache
                // still costs one composition.
                var composed = CardArtComposer.ComposeLinear(File.ReadAllBytes(presetPath), artSize, out _);
                // The card's record says what the numbers are. Without it there
                // are no cost and stats to print, so the card is skipped and the
                // loss recorded rather than a number guessed.
                if (cards?.GetValueOrDefault(key) is not { } card)
                {
                    failures.Add($"{key}: not in the card cache, so no numbers");
                    continue;
                }

                // The composed buffer is taken as 512 by 512 RGBA pixels, the size passed to
                // ComposeLinear above.
                using var artImage = SixLabors.ImageSharp.Image.LoadPixelData<Rgba32>(composed, artSize, artSize);
                using var plateImage = SixLabors.ImageSharp.Image.Load<Rgba32>(plate);
                CardFaceComposer.ToLinear(plateImage);

                var bytes = CardFaceComposer.Compose(assets, artImage, plateImage, card, options.Width, options.Format);

                Write(target, bytes);
                written++;
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // Only I/O, access, argument and format errors are recorded per card and the loop
                // goes on; any other exception ends the whole export.
                failures.Add($"{key}: {failure.GetType().Name}: {failure.Message}");
            }
        }

        // Keys is the base-variant count, so Written plus Present plus the per-card failures
        // should account for it.
        return new FacesExportResult(baseKeys, written, present, failures, $"minion {Describe(assets.GeometryMinion)}; spell {Describe(assets.GeometrySpell)}");
    }

    /// <summary>One-line geometry description for the mining summary.</summary>
    public static string Describe(CardFaceGeometry geometry) =>
        $"card {geometry.Card.X}..{geometry.Card.Right} x {geometry.Card.Y}..{geometry.Card.Bottom}, " +
        $"art {geometry.Art.X}..{geometry.Art.Right} x {geometry.Art.Y}..{geometry.Art.Bottom} in the {geometry.SourceSize}² mask";

    private static (CardFaceGeometry Geometry, Image<Rgba32> Frame, Image<Rgba32> ArtWindow) LoadFrame(
        string exportRoot, byte[] gradient, (string Kind, string Mask) shape, int band, List<string> failures)
    {
        var pngPath = Find(exportRoot, shape.Mask)
            ?? throw new FileNotFoundException($"the export has no {shape.Mask}", shape.Mask);

        // The mask file is read twice: once for the coloured frame, once here as the source of the
        // measured geometry.
        var composed = CardFrameComposer.Compose(File.ReadAllBytes(pngPath), gradient, band, out var width, out var height);
        var frame = SixLabors.ImageSharp.Image.LoadPixelData<Rgba32>(composed, width, height);
        CardFaceComposer.ToLinear(frame);

        using var mask = SixLabors.ImageSharp.Image.Load<Rgba32>(File.ReadAllBytes(pngPath));
        // The art window is measured from the mask, not assumed.
        var geometry = CardFaceComposer.Measure(mask);
        return (geometry, frame, CardFaceComposer.ArtWindow(mask, geometry));
    }

    private static void SetIcon(CardFaceAssets assets, string target, Image<Rgba32> image)
    {
        switch (target)
        {
            case "mana": assets.ManaPlate = image; break;
            case "mana_legendary": assets.ManaPlateLegendary = image; break;
            case "power": assets.PowerGlyph = image; break;
            // Any target not named above becomes the health glyph, so a new icon entry needs its
            // own case.
            default: assets.HealthGlyph = image; break;
        }
    }

    /// <summary>Finds a file by name anywhere under the export; the section folders keep their own names.</summary>
    private static string? Find(string exportRoot, string fileName)
    {
        // The first match in enumeration order wins; duplicates elsewhere in the export are
        // ignored.
        foreach (var path in Directory.EnumerateFiles(exportRoot, fileName, SearchOption.AllDirectories))
            return path;
        return null;
    }

    /// <summary>Writes through a temp file so a reader never sees half an image.</summary>
    private static void Write(string target, byte[] bytes)
    {
        var temporary = target + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        // Delete then Move leaves a brief moment with no target file, but never a partially
        // written one; a leftover .tmp from a crash is overwritten next time.
        if (File.Exists(target)) File.Delete(target);
        File.Move(temporary, target);
    }
}

/// <summary>
/// The result of <see cref="CardFaceMiner.ExportFaces"/>.
/// </summary>
public sealed record FacesExportResult(int Keys, int Written, int Present, IReadOnlyList<string> Failures, string Geometry);

/// <summary>The faces command's options, gathered so the method takes one argument.</summary>
public sealed record FaceExportOptions(CardFaceFormat Format, int Band, int Width, string FontPath);

/// <summary>
/// Serialises a match state as the versioned JSON document.
/// </summary>
public static class MatchStateJson
{
    /// <summary>The schema version stamped in every document.</summary>
    public const int SchemaVersion = 2;

    /// <summary>
    /// Renders the state as the v2 JSON document.
    /// </summary>
    public static string Serialize(Tracker.MatchState state) => Json.JsonText.Serialize(ToJson(state), true);

    public static Json.JsonObject ToJson(Tracker.MatchState state)
    {
        var players = new List<object?>(state.Players.Count);
        foreach (var player in state.Players)
            players.Add(PlayerJson(state, player));

        var meta = state.Meta;
        // Absent metadata becomes empty strings, false and -1 for the required fields, so readers
        // never meet null there; the remaining fields may be null.
        return new Json.JsonObject()
            .Add("v", SchemaVersion)
            .Add("tool", meta?.ToolVersion ?? string.Empty)
            .Add("gameVersion", meta?.GameVersion)
            .Add("matchId", meta?.MatchId ?? string.Empty)
            .Add("online", meta?.IsOnline ?? false)
            .Add("local", meta?.LocalPlayerIndex ?? -1)
            .Add("opponent", meta?.OpponentPlayerIndex ?? -1)
            .Add("startedUtc", meta?.StartedAtUtc?.ToString("o", System.Globalization.CultureInfo.InvariantCulture))
            .Add("matchType", meta?.MatchType)
            .Add("flags", meta?.Flags is { } flags ? OriginsDeckTracker.Core.Logging.EventLogFormat.FlagsJson(flags) : null)
            .Add("updatedMs", state.AtMilliseconds)
            .Add("ended", state.Ended)
            .Add("endReason", state.EndReason)
            .Add("phase", state.LastPhase)
            .Add("events", state.EventCount)
            .Add("snapshots", state.SnapshotCount)
            .Add("result", ResultJson(state.Result))
            .Add("players", players);
    }

    private static object? ResultJson(Tracker.MatchResultSummary? result)
    {
        if (result is null)
            return null;

        var players = new List<object?>(result.Players.Count);
        foreach (var entry in result.Players)
            players.Add(new Json.JsonObject()
                .Add("index", entry.PlayerIndex)
                .Add("didWin", entry.DidWin)
                .Add("didForfeit", entry.DidForfeit));

        return new Json.JsonObject()
            .Add("source", result.Source)
            .Add("didAbort", result.DidAbort)
            .Add("ms", result.AtMilliseconds)
            .Add("players", players);
    }

    private static Json.JsonObject PlayerJson(Tracker.MatchState state, Tracker.TrackerPlayerState player)
    {
        var decklist = new List<object?>(player.Decklist.Count);
        foreach (var entry in player.Decklist)
        {
            var row = new Json.JsonObject()
                .Add("key", entry.Key)
                .Add("name", entry.Name)
                .Add("copies", entry.Copies)
                .Add("role", entry.Role.ToString());
            // "deduced" and "remaining" appear only when set, so a reader must treat their absence
            // as false and unknown.
            if (entry.Deduced)
                row.Add("deduced", true);
            if (entry.Remaining is { } remaining)
                row.Add("remaining", remaining);
            decklist.Add(row);
        }

        var created = new List<object?>(player.Created.Count);
        foreach (var card in player.Created)
        {
            created.Add(new Json.JsonObject()
                .Add("id", card.CardId)
                .Add("key", card.Key)
                .Add("name", card.Name)
                .Add("creator", card.CreatorName)
                .Add("container", card.Container)
                .Add("ms", card.AtMilliseconds));
        }

        var json = new Json.JsonObject()
            .Add("index", player.PlayerIndex)
            .Add("isLocal", player.PlayerIndex == state.Meta?.LocalPlayerIndex)
            .Add("hidden", player.Hidden)
            .Add("hasSettled", player.HasSettled)
            .Add("beamableId", state.Meta?.User(player.PlayerIndex)?.BeamableId)
            .Add("koinId", state.Meta?.User(player.PlayerIndex)?.KoinId)
            .Add("name", state.Meta?.User(player.PlayerIndex)?.DisplayName)
            .Add("rank", state.Meta?.User(player.PlayerIndex)?.Rank)
            .Add("isBot", state.Meta?.User(player.PlayerIndex)?.IsBot)
            .Add("mana", player.Mana)
            .Add("baseMana", player.BaseMana)
            .Add("deckName", player.DeckName)
            .Add("decklist", decklist)
            .Add("hand", CardsJson(player.Hand))
            .Add("deck", CardsJson(player.Deck))
            .Add("graveyard", CardsJson(player.Graveyard))
            .Add("created", created)
            .Add("lastEvent", player.LastEvent);

        var mulligan = player.Mulligan;
        if (mulligan is not null)
        {
            json.Add("mulligan", new Json.JsonObject()
                .Add("active", mulligan.Active)
                .Add("kept", CardsJson(mulligan.Kept))
                .Add("thrown", CardsJson(mulligan.Thrown)));
        }

        return json;
    }

    private static List<object?> CardsJson(IReadOnlyList<Model.RawCardRef> cards)
    {
        var result = new List<object?>(cards.Count);
        foreach (var card in cards)
            result.Add(new Json.JsonObject().Add("id", card.Id).Add("key", card.Key).Add("name", card.Name));
        return result;
    }
}
