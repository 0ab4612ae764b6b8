namespace OriginsDeckTracker.Core.Output;


/// What the card art export wrote: the card-lookup keys found, the files written and already present, the
/// non-base variants skipped, and the failures.
public sealed record ArtExportResult(int Keys, int Written, int Present, int SkippedVariants, IReadOnlyList<string> Failures);

/// What one of the secondary art exports (nameplates, frames, stat icons) wrote.
public sealed record ArtFileResult(int Written, int Present, IReadOnlyList<string> Failures);

/// Pulls the card art out of an export tree: one PNG per card for its base animation variant, plus the
/// nameplates, frame bands and stat icons, each in its own folder under the art folder.
public static class CardArtMiner
{
    const string BaseVariant = "_V00000";
    const string VariantSeparator = "_V";

    /// The card keys, without their variant suffix, for which the export holds an array preset PNG.
    public static HashSet<string> IllustratedBases(string exportRoot)
    {
        // Ordinal comparison, even though the file-name regex matches case-insensitively, so keys
        // differing only in case stay apart.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(exportRoot) || !Directory.Exists(exportRoot)) return keys;
        foreach (var file in Directory.EnumerateFiles(exportRoot, "*_ArrayPreset.png", SearchOption.AllDirectories))
        {
            var m = ArrayPreset.Match(Path.GetFileName(file));
            if (!m.Success) continue;
            var stem = m.Groups[1].Value;
            var at = stem.LastIndexOf(VariantSeparator, StringComparison.Ordinal);
            // The variant suffix is removed, so every variant of one card collapses into one base
            // key.
            keys.Add(at > 0 ? stem[..at] : stem);
        }
        return keys;
    }

    /// Composes a 512px PNG for each base-variant card from its array preset PNG into
    /// <paramref name="artFolder"/>/{key}.png. Other variants are counted as skipped; existing files are kept.
    public static ArtExportResult Export(string exportRoot, string artFolder)
    {
        if (!Directory.Exists(exportRoot)) throw new DirectoryNotFoundException("export folder not found: " + exportRoot);
        // Sorted keys give a stable processing order. With TryAdd, the first file found for a stem
        // wins and later duplicates are ignored.
        var presets = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var file in Directory.EnumerateFiles(exportRoot, "*_ArrayPreset.png", SearchOption.AllDirectories))
        {
            var m = ArrayPreset.Match(Path.GetFileName(file));
            if (m.Success) presets.TryAdd(m.Groups[1].Value, file);
        }
        int written = 0, present = 0, skipped = 0;
        var failures = new List<string>();
        Directory.CreateDirectory(artFolder);
        foreach (var (stem, preset) in presets)
        {
            // The case-sensitive suffix test skips a stem such as "..._v00000" that the
            // case-insensitive regex accepted.
            if (!stem.EndsWith(BaseVariant, StringComparison.Ordinal)) { skipped++; continue; }
            var target = CardArtFolder.PathFor(artFolder, stem);
            // An existing file is kept as it is and never recomposed, so deleting it is the only
            // way to refresh it.
            if (File.Exists(target)) { present++; continue; }
            try
            {
                int size = OriginsDeckTracker.Core.Cards.CardArtComposer.PreviewSize;
                var pixels = OriginsDeckTracker.Core.Cards.CardArtComposer.Compose(File.ReadAllBytes(preset), size, out _);
                Write(target, PngImage.EncodeRgba(size, size, pixels));
                written++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                failures.Add($"{stem}: {e.GetType().Name}: {e.Message}");
            }
        }
        // Keys counts every preset found, including the skipped variants.
        return new ArtExportResult(presets.Count, written, present, skipped, failures);
    }

    /// Every base-variant card's nameplate: the image embedded under the <c>Nameplate</c> material of the card's
    /// skin part, written into the nameplates folder.
    public static ArtFileResult ExportNameplates(string exportRoot, string artFolder)
    {
        if (!Directory.Exists(exportRoot)) throw new DirectoryNotFoundException("export folder not found: " + exportRoot);
        var skinParts = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var file in Directory.EnumerateFiles(exportRoot, "*_SkinPart.glb", SearchOption.AllDirectories))
        {
            var m = SkinPart.Match(Path.GetFileName(file));
            if (m.Success) skinParts.TryAdd(m.Groups[1].Value, file);
        }
        var folder = Path.Combine(artFolder, NameplateFolder);
        Directory.CreateDirectory(folder);
        int written = 0, present = 0;
        var failures = new List<string>();
        foreach (var (stem, glb) in skinParts)
        {
            // Variants are skipped without being counted, unlike in Export.
            if (!stem.EndsWith(BaseVariant, StringComparison.Ordinal)) continue;
            var target = CardArtFolder.PathFor(folder, stem);
            if (File.Exists(target)) { present++; continue; }
            try
            {
                var png = OriginsDeckTracker.Core.Cards.GlbFile.EmbeddedImage(File.ReadAllBytes(glb), NameplateMaterial);
                // A skin part without the material counts as a failure but does not stop the loop.
                if (png is null) { failures.Add(stem + ": no " + NameplateMaterial + " material in the skin part"); continue; }
                Write(target, png);
                written++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                failures.Add($"{stem}: {e.GetType().Name}: {e.Message}");
            }
        }
        return new ArtFileResult(written, present, failures);
    }

    /// The card frames, one PNG per card type and band inside <paramref name="artFolder"/>/frames, composed from
    /// the type's mask and the shared frame gradient (<see cref="OriginsDeckTracker.Core.Cards.CardFrameComposer"/>).
    public static ArtFileResult ExportFrames(string exportRoot, string artFolder)
    {
        if (!Directory.Exists(exportRoot)) throw new DirectoryNotFoundException("export folder not found: " + exportRoot);
        // The gradient is shared by every frame, so without it no frame can be made and the export
        // throws.
        var gradient = Find(exportRoot, "FrameGradient.png");
        if (gradient is null) throw new FileNotFoundException("the export has no FrameGradient.png", "FrameGradient.png");
        var gradientBytes = File.ReadAllBytes(gradient);
        var folder = Path.Combine(artFolder, FrameFolder);
        Directory.CreateDirectory(folder);
        int written = 0, present = 0;
        var failures = new List<string>();
        foreach (var (key, mask) in FrameShapes)
        {
            var found = Find(exportRoot, mask);
            if (found is null) { failures.Add(mask + ": not in the export"); continue; }
            var maskBytes = File.ReadAllBytes(found);
            // Eight bands per mask, each indexing BandNames, so each card type yields eight files.
            for (int band = 0; band < OriginsDeckTracker.Core.Cards.CardFrameComposer.Bands; band++)
            {
                var name = key + "_" + OriginsDeckTracker.Core.Cards.CardFrameComposer.BandNames[band];
                var target = Path.Combine(folder, name + ".png");
                // Existing frames are kept, so a mask change needs the old files removed first.
                if (File.Exists(target)) { present++; continue; }
                try
                {
                    var pixels = OriginsDeckTracker.Core.Cards.CardFrameComposer.Compose(maskBytes, gradientBytes, band, out var w, out var h);
                    Write(target, PngImage.EncodeRgba(w, h, pixels));
                    written++;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                    failures.Add($"{name}: {e.GetType().Name}: {e.Message}");
                }
            }
        }
        return new ArtFileResult(written, present, failures);
    }

    /// The stat icons (mana gem, legendary mana, power and health), by their export file name and the name they
    /// are written under.
    static readonly (string Source, string Name)[] StatIcons =
    {
        ("CardIcon_Mana.png", "mana"),
        ("CardIcon_Mana_Legendary.png", "mana_legendary"),
        ("CardIcon_Power.png", "power"),
        ("CardIcon_Health.png", "health"),
    };

    /// Copies the stat icons as-is into the stats folder.
    public static ArtFileResult ExportStats(string exportRoot, string artFolder)
    {
        if (!Directory.Exists(exportRoot)) throw new DirectoryNotFoundException("export folder not found: " + exportRoot);
        var folder = Path.Combine(artFolder, StatFolder);
        Directory.CreateDirectory(folder);
        int written = 0, present = 0;
        var failures = new List<string>();
        foreach (var (source, name) in StatIcons)
        {
            var found = Find(exportRoot, source);
            // A missing icon is checked before the target, so it is reported even when an older
            // copy already exists.
            if (found is null) { failures.Add(source + ": not in the export"); continue; }
            var target = Path.Combine(folder, name + ".png");
            if (File.Exists(target)) { present++; continue; }
            try
            {
                Write(target, File.ReadAllBytes(found));
                written++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                failures.Add($"{name}: {e.GetType().Name}: {e.Message}");
            }
        }
        return new ArtFileResult(written, present, failures);
    }

    /// The first file in the export with this exact name, wherever it sits, or null.
    static string? Find(string exportRoot, string fileName)
    {
        // The search order decides which file wins when the name occurs more than once.
        foreach (var found in Directory.EnumerateFiles(exportRoot, fileName, SearchOption.AllDirectories))
            return found;
        return null;
    }

    /// <summary>
    /// A partial PNG is never left under the final name: the bytes go to a temp file first and are
    /// then moved in. The delete and the move are two steps, though, so a crash between them can
    /// leave the target missing.
    /// </summary>
    static void Write(string target, byte[] png)
    {
        var partial = target + ".tmp";
        File.WriteAllBytes(partial, png);
        if (File.Exists(target)) File.Delete(target);
        File.Move(partial, target);
    }

    const string NameplateFolder = "nameplates";
    const string FrameFolder = "frames";
    const string StatFolder = "stats";
    const string NameplateMaterial = "Nameplate";

    /// The frame masks, one per card type, with the key the type's frame files are named under.
    static readonly (string Key, string Mask)[] FrameShapes =
    {
        ("minion", "Frame_Minion_Base_Mask.png"),
        ("spell", "Frame_Spell_Base_Mask.png"),
    };

    /// The card-lookup key from a preset array file's name (<c>{cardLookupKey}_ArrayPreset.png</c>).
    static readonly System.Text.RegularExpressions.Regex ArrayPreset = new(
        @"(C\d{5}_[A-Z]{2}_V\d{5})_ArrayPreset\.png$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// The card-lookup key from a skin part file's name (<c>{cardLookupKey}_SkinPart.glb</c>).
    static readonly System.Text.RegularExpressions.Regex SkinPart = new(
        @"(C\d{5}_[A-Z]{2}_V\d{5})_SkinPart\.glb$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
