using OriginsDeckTracker.Core.Cards;
using OriginsDeckTracker.Core.Output;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace OriginsDeckTracker.Tests.Core;

public sealed class CardFaceTests : IDisposable
{
    private const string Font = "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf";
    private static readonly Rgba32 ManaColour = new(0, 0, 255), LegendaryColour = new(255, 0, 255),
        PowerColour = new(255, 0, 0), HealthColour = new(0, 255, 255);

    private readonly string root = Path.Combine(Path.GetTempPath(), "facetest-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(root, true);

    private static readonly Dictionary<string, CardFaceCard?> Cards = new()
    {
        ["C10001_NA_V00000"] = new("C10001_NA_V00000", "3", "4", "5", Minion: true, Legendary: false),
        ["C10002_NA_V00000"] = new("C10002_NA_V00000", "7", "", "", Minion: false, Legendary: true),
        ["C10003_NA_V00000"] = new("C10003_NA_V00000", "1", "1", "1", Minion: true, Legendary: false),
        ["C10004_NA_V00000"] = new("C10004_NA_V00000", "2", "2", "2", Minion: true, Legendary: false),
    };

    [Theory]
    [InlineData(CardFaceFormat.Png, ".png")]
    [InlineData(CardFaceFormat.WebpLossless, ".webp")]
    public void ExportFacesComposesEachCardWithItsDigitsOnItsPlates(CardFaceFormat format, string extension)
    {
        var export = MakeExport();
        var faces = Path.Combine(root, "faces");

        var result = CardFaceMiner.ExportFaces(export, faces, new FaceExportOptions(format, 0, 192, Font), Cards);

        Assert.Equal((4, 2, 0), (result.Keys, result.Written, result.Present));
        Assert.Equal("C10003_NA_V00000: no skin part, so no nameplate", result.Failures[0]);
        Assert.StartsWith("C10004_NA_V00000: ArgumentException", result.Failures[1]);

        using var minion = Image.Load<Rgba32>(Path.Combine(faces, "C10001_NA_V00000" + extension));
        using var spell = Image.Load<Rgba32>(Path.Combine(faces, "C10002_NA_V00000" + extension));
        // The face is 192 px wide (1.356 units); the legendary plate reaches 0.180 left and 0.179 up, and
        // the pads add 15 and 19 px.
        Assert.Equal((233, 325), (minion.Width, minion.Height));
        Assert.Equal((233, 325), (spell.Width, spell.Height));

        AssertInkOnPlates(minion, [ManaColour, PowerColour, HealthColour], [LegendaryColour]);
        AssertInkOnPlates(spell, [LegendaryColour], [ManaColour, PowerColour, HealthColour]);
    }

    [Fact]
    public void AMissingSharedAssetStopsTheRunNamingIt()
    {
        var export = MakeExport();
        File.Delete(Path.Combine(export, "icons", "CardIcon_Power.png"));

        var error = Assert.Throws<FileNotFoundException>(() => CardFaceMiner.ExportFaces(
            export, Path.Combine(root, "faces"), new FaceExportOptions(CardFaceFormat.Png, 0, 192, Font), Cards));
        Assert.Contains("CardIcon_Power.png", error.Message);
    }

    /// <summary>
    /// Every opaque grey pixel (the digits' fill and outline; nothing else on the face is grey) lies within the
    /// bounds of a plate the card shows, each of those plates carries ink, and the others are not drawn.
    /// </summary>
    private static void AssertInkOnPlates(Image<Rgba32> face, Rgba32[] shown, Rgba32[] absent)
    {
        var plates = shown.Select(colour => Bounds(face, pixel => Near(pixel, colour))).ToArray();
        foreach (var colour in absent)
            Assert.True(Bounds(face, pixel => Near(pixel, colour)).IsEmpty);
        var inked = new bool[plates.Length];
        var ink = 0;
        for (var y = 0; y < face.Height; y++)
            for (var x = 0; x < face.Width; x++)
            {
                var p = face[x, y];
                if (p.A < 255 || Math.Abs(p.R - p.G) > 8 || Math.Abs(p.G - p.B) > 8) continue;
                ink++;
                var on = Array.FindIndex(plates, plate => plate.Contains(x, y));
                Assert.True(on >= 0, $"ink at {x},{y} is off the plates");
                inked[on] = true;
            }
        Assert.True(ink > 0 && inked.All(b => b), "a plate carries no digit");
    }

    private static bool Near(Rgba32 pixel, Rgba32 colour)
        => pixel.A == 255 && Math.Abs(pixel.R - colour.R) <= 8 && Math.Abs(pixel.G - colour.G) <= 8 && Math.Abs(pixel.B - colour.B) <= 8;

    private static Rectangle Bounds(Image<Rgba32> image, Func<Rgba32, bool> hit)
    {
        int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
        for (var y = 0; y < image.Height; y++)
            for (var x = 0; x < image.Width; x++)
                if (hit(image[x, y]))
                    (minX, minY, maxX, maxY) = (Math.Min(minX, x), Math.Min(minY, y), Math.Max(maxX, x), Math.Max(maxY, y));
        return maxX < 0 ? Rectangle.Empty : Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1);
    }

    /// <summary>
    /// An export tree as the game's asset export lays it out: frame masks (card green-blue, art window red) and
    /// the gradient, the four stat icons, and per card an array preset and a skin part carrying its nameplate.
    /// </summary>
    private string MakeExport()
    {
        var export = Path.Combine(root, "export");
        ReplayFixture.WriteFile(export, "frames/Frame_Minion_Base_Mask.png", Mask(30));
        ReplayFixture.WriteFile(export, "frames/Frame_Spell_Base_Mask.png", Mask(36));
        ReplayFixture.WriteFile(export, "frames/FrameGradient.png", Png(256, 16, (_, _) => new Rgba32(30, 180, 60)));
        // The plain mana plate has a clear border, which the miner trims.
        ReplayFixture.WriteFile(export, "icons/CardIcon_Mana.png", Png(24, 28, (x, y) => x is < 3 or > 20 || y is < 3 or > 24 ? default : ManaColour));
        ReplayFixture.WriteFile(export, "icons/CardIcon_Mana_Legendary.png", Png(30, 30, (_, _) => LegendaryColour));
        ReplayFixture.WriteFile(export, "icons/CardIcon_Power.png", Png(20, 28, (_, _) => PowerColour));
        ReplayFixture.WriteFile(export, "icons/CardIcon_Health.png", Png(28, 24, (_, _) => HealthColour));
        // Two layers: an opaque blue under a clear one. C10004's pixel data is corrupt, which fails that card only.
        var preset = Png(8, 16, (_, y) => y < 8 ? new Rgba32(0, 40, 120) : default);
        foreach (var key in Cards.Keys)
            ReplayFixture.WriteFile(export, $"cards/{key}_ArrayPreset.png", key == "C10004_NA_V00000" ? ArtTests.Corrupt(preset) : preset);
        var nameplate = Png(40, 10, (_, _) => new Rgba32(255, 255, 0));
        ReplayFixture.WriteFile(export, "cards/C10001_NA_V00000_SkinPart.glb", ArtTests.Glb("Skin_Nameplate", nameplate));
        ReplayFixture.WriteFile(export, "cards/C10002_NA_V00000_SkinPart.glb", ArtTests.Glb("Skin_Nameplate", nameplate));
        ReplayFixture.WriteFile(export, "cards/C10004_NA_V00000_SkinPart.glb", ArtTests.Glb("Skin_Nameplate", nameplate));
        return export;
    }

    /// <summary>A 64² mask with the card at 10..43 x 5..54 and the art window from 9 down to <paramref name="artBottom"/>.</summary>
    private static byte[] Mask(int artBottom) => Png(64, 64, (x, y) =>
        x is >= 14 and <= 39 && y >= 9 && y <= artBottom ? new Rgba32(255, 0, 0)
        : x is >= 10 and <= 43 && y is >= 5 and <= 54 ? new Rgba32(0, 128, 255)
        : new Rgba32(0, 0, 0));

    private static byte[] Png(int width, int height, Func<int, int, Rgba32> pixel)
    {
        var rgba = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var p = pixel(x, y);
                var at = (y * width + x) * 4;
                (rgba[at], rgba[at + 1], rgba[at + 2], rgba[at + 3]) = (p.R, p.G, p.B, p.A);
            }
        return PngImage.EncodeRgba(width, height, rgba);
    }
}
