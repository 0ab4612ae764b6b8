using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace OriginsDeckTracker.Core.Cards;

public static partial class CardFaceComposer
{
    /// <summary>
    /// One card face, encoded. The face is <paramref name="width"/> pixels wide; the canvas is the union of
    /// the face and every plate at that scale, padded at the right and bottom by PadRight and PadBottom of the
    /// width. The art (cut to the frame's window), the frame, the nameplate and the plates are laid in linear
    /// light, as the miner hands them over; the canvas then goes back to sRGB and the digits are printed last.
    /// </summary>
    public static byte[] Compose(CardFaceAssets assets, Image<Rgba32> art, Image<Rgba32> nameplate, CardFaceCard card,
        int width, CardFaceFormat format)
    {
        var geometry = card.Minion ? assets.GeometryMinion : assets.GeometrySpell;
        var window = card.Minion ? assets.ArtWindowMinion : assets.ArtWindowSpell;

        // The card as the mask shows it: the art covers its window and is cut to the window's shape, and the
        // frame, whose window is see-through, goes over it.
        using var face = new Image<Rgba32>(geometry.Card.Width, geometry.Card.Height);
        var artRect = ArtRect(geometry);
        using (var windowed = art.Clone(context => context
            .Resize(new ResizeOptions { Size = window.Size(), Mode = ResizeMode.Crop })
            .DrawImage(window, PixelColorBlendingMode.Normal, PixelAlphaCompositionMode.DestIn, 1f)))
            Blit(face, windowed, artRect.X - geometry.Card.X, artRect.Y - geometry.Card.Y);
        Blit(face, card.Minion ? assets.FrameMinion : assets.FrameSpell, -geometry.Card.X, -geometry.Card.Y);

        var scale = width / FaceWidth;
        using var canvas = new Image<Rgba32>(
            (int)MathF.Ceiling(Canvas.Width * scale) + (int)MathF.Round(width * PadRightFraction),
            (int)MathF.Ceiling(Canvas.Height * scale) + (int)MathF.Round(width * PadBottomFraction));
        BlitScaled(canvas, face, new RectangleF(0, 0, FaceWidth, FaceHeight), Canvas, scale);

        // The nameplate keeps its own proportions, as large as fits and centred in its box.
        var fit = MathF.Min(Nameplate.Width / nameplate.Width, Nameplate.Height / nameplate.Height);
        BlitScaled(canvas, nameplate, new RectangleF(
            Nameplate.X + (Nameplate.Width - nameplate.Width * fit) / 2, Nameplate.Y + (Nameplate.Height - nameplate.Height * fit) / 2,
            nameplate.Width * fit, nameplate.Height * fit), Canvas, scale);

        var mana = card.Legendary ? ManaLegendary : Mana;
        BlitScaled(canvas, card.Legendary ? assets.ManaPlateLegendary : assets.ManaPlate, mana, Canvas, scale);
        // Spells carry no power or health.
        if (card.Minion)
        {
            BlitScaled(canvas, assets.PowerGlyph, Power, Canvas, scale);
            BlitScaled(canvas, assets.HealthGlyph, Health, Canvas, scale);
        }
        ToSrgb(canvas);

        // The mana digit is as tall on either plate: its cap is a share of the plain plate's height.
        DrawDigit(canvas, assets.Font, card.Mana, ManaDigitCapFraction * Mana.Height * scale, false, Center(mana, Canvas, scale));
        if (card.Minion)
        {
            // Both stats print at one size, a share of the lower plate's height, so either fits its plate.
            var cap = StatDigitCapFraction * MathF.Min(Power.Height, Health.Height) * scale;
            DrawStat(canvas, assets.Font, card.Power, cap, Center(Power, Canvas, scale));
            DrawStat(canvas, assets.Font, card.Health, cap, Center(Health, Canvas, scale));
        }
        return Encode(canvas, format);
    }

    /// <summary>
    /// The box the nameplate is fitted into, in face units: the face's width less a margin on either side,
    /// from a gap under the larger mana plate to a gap above the higher stat plate. Margin and gap are shares
    /// of the face's width.
    /// </summary>
    public static RectangleF NameplateRect()
    {
        var margin = FaceWidth * NameplateMarginFraction;
        var gap = FaceWidth * NameplateGapFraction;
        var top = MathF.Max(Mana.Bottom, ManaLegendary.Bottom) + gap;
        var bottom = MathF.Min(Power.Top, Health.Top) - gap;
        return new RectangleF(margin, top, FaceWidth - 2 * margin, bottom - top);
    }

    /// <summary>
    /// A stat of two digits is printed as two outlined digits banked either side of the plate's centre,
    /// StatDigitGap of the cap apart; any other stat is centred whole.
    /// </summary>
    private static void DrawStat(Image<Rgba32> canvas, FontFamily family, string text, float capPx, PointF center)
    {
        if (text.Length != 2)
        {
            DrawDigit(canvas, family, text, capPx, true, center);
            return;
        }
        var half = capPx * StatDigitGapFraction / 2;
        DrawDigit(canvas, family, text[..1], capPx, true, center, inkRight: center.X - half);
        DrawDigit(canvas, family, text[1..], capPx, true, center, inkLeft: center.X + half);
    }

    /// <summary>The inverse of <see cref="ToLinear"/>: the sRGB encoding over every pixel, alpha left where it was.</summary>
    private static void ToSrgb(Image<Rgba32> image)
    {
        var table = CardArtComposer.Srgb;
        image.ProcessPixelRows(accessor =>
        {
            for (var y = 0; y < accessor.Height; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                    row[x] = new Rgba32(table[row[x].R], table[row[x].G], table[row[x].B], row[x].A);
            }
        });
    }
}
