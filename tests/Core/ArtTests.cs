/*
 * Exercises the card art jobs against a temporary export tree: CardArtMiner's Export,
 * IllustratedBases, ExportNameplates, ExportFrames and ExportStats, and ArtWebpConverter.Convert.
 * Each test writes small PNGs or hand-built glb files under the export folder, runs one job into
 * the cardart folder, then checks the counts in its result, its failure messages and the bytes of
 * what it wrote. xUnit builds a new instance for each test, so every test gets its own root, and
 * Dispose deletes it. Corrupt and Glb are internal so that CardFaceTests can build the same broken
 * preset and skin part files.
 */
using System.Text;
using OriginsDeckTracker.Core.Cards;
using OriginsDeckTracker.Core.Output;
using Xunit;

namespace OriginsDeckTracker.Tests.Core;

/// <summary>The art jobs: export from an asset export folder, and WebP conversion.</summary>
public sealed class ArtTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("odt-art-").FullName;
    private string Export => Path.Combine(_root, "export");
    private string Art => Path.Combine(_root, "cardart");

    /// <summary>
    /// The recursive delete removes the export tree and everything a job wrote, including the webp
    /// test's png and webp folders.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void Export_ComposesTheStackedPresetOfEachBaseVariantTo512()
    {
        // Two 2x2 layers, top to bottom: opaque blue, then red at half alpha on the first pixel.
        byte[] blue = [0, 0, 255, 255], clear = [0, 0, 0, 0], halfRed = [255, 0, 0, 128];
        // Width 2 and height 4 stack the two 2x2 layers vertically in row-major order: rows 0-1
        // are the blue layer, and rows 2-3 are the red layer, whose only visible pixel is the
        // first.
        byte[] preset = Png(2, 4, blue, blue, blue, blue, halfRed, clear, clear, clear);
        // Four presets give four keys. The V00002 copy of C00001 lives in another folder and
        // counts only as a skipped variant. C00002's unreadable pixel data makes it the one
        // failure, so two files are written.
        Write("cards/a/C00001_AB_V00000_ArrayPreset.png", preset);
        Write("cards/b/C00001_AB_V00002_ArrayPreset.png", preset);
        Write("cards/C00002_AB_V00000_ArrayPreset.png", Corrupt(preset));
        Write("cards/C00003_AB_V00000_ArrayPreset.png", preset);

        ArtExportResult result = CardArtMiner.Export(Export, Art);

        Assert.Equal((4, 2, 0, 1), (result.Keys, result.Written, result.Present, result.SkippedVariants));
        Assert.StartsWith("C00002_AB_V00000", Assert.Single(result.Failures));
        Assert.True(File.Exists(Path.Combine(Art, "C00003_AB_V00000.png")));
        byte[] pixels = PngImage.Decode(File.ReadAllBytes(Path.Combine(Art, "C00001_AB_V00000.png")), out int width, out int height);
        Assert.Equal((512, 512), (width, height));
        // Straight-alpha "over": half red on opaque blue, then the linear channels encoded as sRGB.
        Assert.Equal(new[] { CardArtComposer.Srgb[128], (byte)0, CardArtComposer.Srgb[127], (byte)255 }, pixels[..4]);
        // The last output pixel maps back to layer pixel (1,1), where the red layer is clear, so
        // the opaque blue passes through unchanged.
        Assert.Equal(blue, pixels[^4..]);
        Assert.False(File.Exists(Path.Combine(Art, "C00001_AB_V00002.png")));

        // A second run finds the two outputs already there and reports them as present. C00002
        // still fails.
        Assert.Equal(2, CardArtMiner.Export(Export, Art).Present);
    }

    [Fact]
    public void IllustratedBases_CollapsesVariantsToTheirCardKey()
    {
        // Each base is reached through a different path. C00001 has presets two folders deep and
        // at two variants, and both collapse to the key "C00001_AB".
        byte[] png = Png(1, 1, [1, 2, 3, 255]);
        Write("x/C00001_AB_V00000_ArrayPreset.png", png);
        Write("x/y/C00001_AB_V00003_ArrayPreset.png", png);
        Write("C00002_CD_V00001_ArrayPreset.png", png);
        // The content is a PNG, but C00003 has only a skin part and no array preset, so it is not
        // an illustrated base.
        Write("C00003_EF_V00000_SkinPart.glb", png);

        // The result is sorted so that the assertion does not depend on the order the folders are
        // walked.
        Assert.Equal(new[] { "C00001_AB", "C00002_CD" }, CardArtMiner.IllustratedBases(Export).Order());
    }

    [Fact]
    public void ExportNameplates_WritesTheImageUnderTheNameplateMaterial()
    {
        byte[] plate = Png(1, 1, [9, 8, 7, 255]);
        // C00002's material ends in "_Body" and so produces the failure. The V00001 skin part of
        // C00001 produces neither a file nor a failure.
        Write("parts/C00001_AB_V00000_SkinPart.glb", Glb("C00001_Nameplate", plate));
        Write("parts/C00002_AB_V00000_SkinPart.glb", Glb("C00002_Body", plate));
        Write("parts/C00001_AB_V00001_SkinPart.glb", Glb("C00001_Nameplate", plate));

        ArtFileResult result = CardArtMiner.ExportNameplates(Export, Art);

        Assert.Equal((1, 0), (result.Written, result.Present));
        // The embedded PNG is written byte for byte, so the image is copied out of the glb rather
        // than re-encoded.
        Assert.Equal(plate, File.ReadAllBytes(Path.Combine(Art, "nameplates", "C00001_AB_V00000.png")));
        Assert.Equal("C00002_AB_V00000: no Nameplate material in the skin part", Assert.Single(result.Failures));
        Assert.Single(Directory.GetFiles(Path.Combine(Art, "nameplates")));
    }

    [Fact]
    public void ExportFrames_ColoursEachMaskFromEveryBandOfTheGradient()
    {
        // Gradient pixel (row, column) = (row * 10, column * 50, 7).
        var gradient = new List<byte[]>();
        // With 16 rows and 4 columns the red channel climbs by 10 per row and the green channel by
        // 50 per column, so every band and column reads back distinctly.
        for (int row = 0; row < 16; row++)
            for (int column = 0; column < 4; column++)
                gradient.Add([(byte)(row * 10), (byte)(column * 50), 7, 255]);
        // Frame ink (gradient column 3 from the second byte, alpha from the third), then the red art window.
        Write("ui/masks/Frame_Minion_Base_Mask.png", Png(2, 1, [0, 3, 200, 255], [255, 0, 0, 255]));
        // The gradient is written only after this call, so the job throws when the gradient is
        // missing instead of reporting a failure.
        Assert.Throws<FileNotFoundException>(() => CardArtMiner.ExportFrames(Export, Art));
        Write("ui/FrameGradient.png", Png(4, 16, gradient.ToArray()));

        ArtFileResult result = CardArtMiner.ExportFrames(Export, Art);

        // The eight written files are the minion frame in eight colours. The spell mask was never
        // written, so it becomes the one failure.
        Assert.Equal((8, 0), (result.Written, result.Present));
        Assert.Equal("Frame_Spell_Base_Mask.png: not in the export", Assert.Single(result.Failures));
        Assert.Equal(8, Directory.GetFiles(Path.Combine(Art, "frames"), "minion_*.png").Length);
        // Band 3 (blue) reads gradient row 6.
        byte[] frame = PngImage.Decode(File.ReadAllBytes(Path.Combine(Art, "frames", "minion_blue.png")), out int width, out _);
        Assert.Equal(2, width);
        // A worked trace: row 6 gives red 6 * 10 = 60, column 3 gives green 3 * 50 = 150, blue is
        // 7, and alpha is the mask's 200. The red art window pixel comes out as fully clear zeros.
        Assert.Equal(new byte[] { 60, 150, 7, 200, 0, 0, 0, 0 }, frame);
    }

    [Fact]
    public void ExportStats_CopiesTheIconsAndNamesTheMissingOne()
    {
        // The icons sit in a subfolder and at the root, and both are found. Health is never
        // written and is named in the failure.
        Write("icons/CardIcon_Mana.png", Png(1, 1, [1, 1, 1, 255]));
        Write("icons/CardIcon_Mana_Legendary.png", Png(1, 1, [2, 2, 2, 255]));
        Write("CardIcon_Power.png", Png(1, 1, [3, 3, 3, 255]));

        ArtFileResult result = CardArtMiner.ExportStats(Export, Art);

        Assert.Equal((3, 0), (result.Written, result.Present));
        Assert.Equal("CardIcon_Health.png: not in the export", Assert.Single(result.Failures));
        // The copy keeps the source bytes and drops the "CardIcon_" prefix, lower-casing the rest
        // to give "power.png".
        Assert.Equal(File.ReadAllBytes(Path.Combine(Export, "CardIcon_Power.png")),
            File.ReadAllBytes(Path.Combine(Art, "stats", "power.png")));
        // On a rerun all three copies already exist, so they count as present.
        Assert.Equal(3, CardArtMiner.ExportStats(Export, Art).Present);
    }

    [Fact]
    public void WebpConvert_KeepsExistingTargetsUnlessToldAndReportsABrokenPng()
    {
        string source = Path.Combine(_root, "png"), target = Path.Combine(_root, "webp");
        Directory.CreateDirectory(Path.Combine(source, "frames"));
        File.WriteAllBytes(Path.Combine(source, "C00001_AB_V00000.png"), Png(2, 2, [255, 0, 0, 255], [0, 255, 0, 255], [0, 0, 255, 255], [9, 9, 9, 0]));
        File.WriteAllBytes(Path.Combine(source, "frames", "minion_gold.png"), Png(1, 1, [200, 150, 0, 255]));
        File.WriteAllBytes(Path.Combine(source, "broken.png"), Encoding.ASCII.GetBytes("not a png"));
        Directory.CreateDirectory(target);
        // A target that already exists keeps its placeholder text. This shows the first run leaves
        // it alone.
        File.WriteAllText(Path.Combine(target, "C00001_AB_V00000.webp"), "kept");

        ArtWebpResult first = ArtWebpConverter.Convert(source, target);

        // One is written (the frame), one is present (the kept target) and one failed
        // (broken.png).
        Assert.Equal((1, 1, 1), (first.Written, first.Present, first.Failed));
        Assert.StartsWith("broken.png: ", Assert.Single(first.Failures));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(target, "C00001_AB_V00000.webp")));
        // The frames subfolder of the source is mirrored under the target.
        using (var image = SixLabors.ImageSharp.Image.Load(Path.Combine(target, "frames", "minion_gold.webp")))
            Assert.Equal(1, image.Width);
        Assert.True(first.Bytes > 0 && first.SourceBytes > 0);

        // With Overwrite the kept target is converted too. The broken source still fails on every
        // run.
        ArtWebpResult again = ArtWebpConverter.Convert(source, target, new ArtWebpOptions(Overwrite: true));

        Assert.Equal((2, 0, 1), (again.Written, again.Present, again.Failed));
        using (var image = SixLabors.ImageSharp.Image.Load(Path.Combine(target, "C00001_AB_V00000.webp")))
            Assert.Equal((2, 2), (image.Width, image.Height));
    }

    /// <summary>
    /// The relative path lands under the export folder.
    /// </summary>
    private void Write(string relative, byte[] bytes) => ReplayFixture.WriteFile(Export, relative, bytes);

    /// <summary>
    /// Each pixel argument is one 4-byte RGBA array, flattened in row-major order.
    /// </summary>
    private static byte[] Png(int width, int height, params byte[][] pixels)
        => PngImage.EncodeRgba(width, height, pixels.SelectMany(pixel => pixel).ToArray());

    /// <summary>The PNG with its deflate data made invalid (reserved block type); its header and CRCs still read.</summary>
    internal static byte[] Corrupt(byte[] png)
    {
        // The clone keeps the caller's array intact, which matters because the same preset bytes
        // are also written unbroken.
        byte[] corrupt = (byte[])png.Clone();
        // Encoding.ASCII maps one byte to one character, so the string index is the byte index.
        // Adding 6 skips the 4-byte chunk type and the 2-byte zlib header, landing on the first
        // deflate block header. 0xFF sets its two type bits to the reserved value.
        corrupt[Encoding.ASCII.GetString(png).IndexOf("IDAT", StringComparison.Ordinal) + 6] = 0xFF;
        return corrupt;
    }

    /// <summary>A glb whose one material, named <paramref name="material"/>, samples <paramref name="image"/>.</summary>
    internal static byte[] Glb(string material, byte[] image)
    {
        // The wanted material is second, after "Other", so a reader has to find it by name.
        // Texture 0 and image 0 point at bufferView 0, which starts 4 bytes into the binary chunk.
        string json = "{\"asset\":{\"version\":\"2.0\"},\"materials\":[{\"name\":\"Other\"},{\"name\":\"" + material
            + "\",\"pbrMetallicRoughness\":{\"baseColorTexture\":{\"index\":0}}}],\"textures\":[{\"source\":0}],"
            + "\"images\":[{\"bufferView\":0,\"mimeType\":\"image/png\"}],"
            + "\"bufferViews\":[{\"buffer\":0,\"byteOffset\":4,\"byteLength\":" + image.Length + "}]}";
        // Pads with spaces to a multiple of 4, because glb chunks are 4-byte aligned.
        byte[] jsonChunk = Encoding.UTF8.GetBytes(json.PadRight((json.Length + 3) / 4 * 4));
        // 4 leading bytes plus the image are rounded up to a multiple of 4, and the padding is
        // zero. For example, a 70-byte image gives (74 + 3) / 4 * 4 = 76.
        byte[] binChunk = new byte[(image.Length + 4 + 3) / 4 * 4];
        // The image starts at offset 4, matching the bufferView's byteOffset.
        image.CopyTo(binChunk, 4);
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(Encoding.ASCII.GetBytes("glTF"));
        writer.Write(2);
        // The total length is the 12-byte header plus an 8-byte header and the body for each of
        // the two chunks.
        writer.Write(12 + 8 + jsonChunk.Length + 8 + binChunk.Length);
        writer.Write(jsonChunk.Length);
        // This is the glb chunk type for the JSON chunk, written little-endian by BinaryWriter.
        // The BIN chunk type follows the same pattern below.
        writer.Write(0x4E4F534A);
        writer.Write(jsonChunk);
        writer.Write(binChunk.Length);
        writer.Write(0x004E4942);
        writer.Write(binChunk);
        return stream.ToArray();
    }
}
