/*
 * Holds the images, geometry and font family used to draw card faces. Minion and spell cards each
 * get their own frame, art window and geometry, and mana plates come in plain and legendary forms.
 * The properties start as null and are filled in by whatever loads the assets. Disposing the
 * object releases each image that was set.
 */
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace OriginsDeckTracker.Core.Cards;

public sealed class CardFaceAssets : IDisposable
{
    public Image<Rgba32> FrameMinion { get; set; } = null!;
    public Image<Rgba32> FrameSpell { get; set; } = null!;
    public CardFaceGeometry GeometryMinion { get; set; } = null!;
    public CardFaceGeometry GeometrySpell { get; set; } = null!;
    public Image<Rgba32> ArtWindowMinion { get; set; } = null!;
    public Image<Rgba32> ArtWindowSpell { get; set; } = null!;
    public Image<Rgba32> ManaPlate { get; set; } = null!;
    public Image<Rgba32> ManaPlateLegendary { get; set; } = null!;
    public Image<Rgba32> PowerGlyph { get; set; } = null!;
    public Image<Rgba32> HealthGlyph { get; set; } = null!;
    /// <summary>
    /// Dispose releases only the eight image properties, not this font family.
    /// </summary>
    public FontFamily Font { get; set; }

    /// <summary>
    /// Image properties never set (a run stopped by a missing asset) are skipped.
    /// </summary>
    public void Dispose()
    {
        FrameMinion?.Dispose();
        FrameSpell?.Dispose();
        ArtWindowMinion?.Dispose();
        ArtWindowSpell?.Dispose();
        ManaPlate?.Dispose();
        ManaPlateLegendary?.Dispose();
        PowerGlyph?.Dispose();
        HealthGlyph?.Dispose();
    }
}
