/*
 * Reads a colour-coded card mask to find the card and art bounds, turns the red art region into a
 * slightly dilated white stencil, and supplies the pieces used to paint stat plates and digits
 * onto a face canvas. Plate rectangles are fixed in face units, shrunk about their centres, and
 * unioned with the face so plates that stick past its edge still fit on the canvas. Text is drawn
 * into a padded scratch cell, cropped to its ink, then placed on the canvas. A finished canvas is
 * encoded as lossy WebP, lossless WebP or PNG.
 */
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace OriginsDeckTracker.Core.Cards;

public static partial class CardFaceComposer
{
    /// <summary>
    /// Face size in the same units as the plate rectangles; Centered measures offsets from its
    /// centre (0.678, 0.988), which is half of each.
    /// </summary>
    public const float FaceWidth = 1.356f;
    public const float FaceHeight = 1.976f;

    /// <summary>
    /// Plates keep 80% of their width and height, losing 10% on each side around the same centre.
    /// </summary>
    private const float PlateShrink = 0.8f;

    /// <summary>
    /// Worked example: the centre lands at x = 0.678 - 0.564 = 0.114 and y = 0.988 - 0.872 = 0.116,
    /// so the unshrunk left edge is 0.114 - 0.2005 = -0.0865, past the face's left edge.
    /// </summary>
    public static readonly SixLabors.ImageSharp.RectangleF Mana = Shrink(Centered(0.564f, 0.872f, 0.40105695f, 0.47610375f), PlateShrink);
    public static readonly SixLabors.ImageSharp.RectangleF ManaLegendary = Shrink(Centered(0.563f, 0.872f, 0.73846155f, 0.73846155f), PlateShrink);
    public static readonly SixLabors.ImageSharp.RectangleF Power = Shrink(Centered(0.21f, -0.827f, 0.25768873f, 0.36411375f), PlateShrink);
    public static readonly SixLabors.ImageSharp.RectangleF Health = Shrink(Centered(-0.23f, -0.826f, 0.27778473f, 0.239965f), PlateShrink);
    public static readonly SixLabors.ImageSharp.RectangleF Nameplate = NameplateRect();

    /// <summary>
    /// Bounding box of the face and all four plates, so a plate with a negative or oversized
    /// coordinate still falls inside the canvas.
    /// </summary>
    private static readonly SixLabors.ImageSharp.RectangleF Canvas = Union(
        Union(new SixLabors.ImageSharp.RectangleF(0, 0, FaceWidth, FaceHeight), Mana),
        Union(ManaLegendary, Union(Power, Health)));

    /// <summary>
    /// Opaque white digit fill with a near-black outline.
    /// </summary>
    private static readonly SixLabors.ImageSharp.Color DigitFill = new(new SixLabors.ImageSharp.PixelFormats.Rgba32(0xff, 0xff, 0xff));
    private static readonly SixLabors.ImageSharp.Color DigitOutline = new(new SixLabors.ImageSharp.PixelFormats.Rgba32(0x1a, 0x1a, 0x1a));

    private const float NameplateMarginFraction = 0.01953125f;
    private const float NameplateGapFraction = 0.009765625f;

    private const float PadRightFraction = 0.078125f;
    private const float PadBottomFraction = 0.09765625f;

    private const float ManaDigitCapFraction = 0.42f;
    private const float StatDigitCapFraction = 0.8112f;
    // The font's cap height as a share of the size it is asked for.
    private const float DigitCapToEm = 0.7f;
    private const float StatDigitGapFraction = 0.1f;
    /// <summary>
    /// The outline pen is 12% of the cap height, and never thinner than one pixel.
    /// </summary>
    private const float StatOutlineFraction = 0.12f;

    /// <summary>
    /// Pixels added on every side of the art rectangle; it is also the radius of the neighbourhood
    /// that ArtWindow samples.
    /// </summary>
    private const int ArtOverdraw = 2;

    public static CardFaceGeometry Measure(Image<Rgba32> mask)
    {
        // Any non-black pixel counts as card, and strongly red pixels (R ≥ 128, G and B < 128)
        // count as art.
        var card = Bounds(mask, p => p.R > 0 || p.G > 0 || p.B > 0);
        var art = Bounds(mask, p => p.R >= 128 && p.G < 128 && p.B < 128);
        return new CardFaceGeometry(mask.Width, card, art);
    }

    public static Image<Rgba32> ArtWindow(Image<Rgba32> mask, CardFaceGeometry geometry)
    {
        // With no red pixels there is nothing to cut out, so a 1×1 opaque white image stands in
        // for the window.
        if (geometry.Art.IsEmpty)
            return Image.LoadPixelData<Rgba32>(new Rgba32[] { new(0xff, 0xff, 0xff, 0xff) }, 1, 1);

        // The window may begin at -2 when the art touches the mask edge; AnyWindowPixel skips
        // samples outside the mask.
        var window = ArtRect(geometry);
        var cropped = new Rgba32[window.Width * window.Height];
        for (var y = 0; y < window.Height; y++)
            for (var x = 0; x < window.Width; x++)
                cropped[y * window.Width + x] = AnyWindowPixel(mask, window.X + x, window.Y + y)
                    ? new Rgba32(0xff, 0xff, 0xff, 0xff) : default;
        return Image.LoadPixelData<Rgba32>(cropped, window.Width, window.Height);
    }

    /// <summary>
    /// The art rectangle inflated by ArtOverdraw on every side; an empty one stays empty.
    /// </summary>
    public static Rectangle ArtRect(CardFaceGeometry geometry)
        => geometry.Art.IsEmpty ? geometry.Art : Rectangle.Inflate(geometry.Art, ArtOverdraw, ArtOverdraw);

    private static bool AnyWindowPixel(Image<Rgba32> mask, int x, int y)
    {
        // Scans the 5×5 block centred on (x, y) and returns at the first red pixel it finds.
        for (var dy = -ArtOverdraw; dy <= ArtOverdraw; dy++)
            for (var dx = -ArtOverdraw; dx <= ArtOverdraw; dx++)
            {
                var ix = x + dx;
                var iy = y + dy;
                if (ix < 0 || iy < 0 || ix >= mask.Width || iy >= mask.Height)
                    continue;
                var px = mask[ix, iy];
                if (px.R >= 128 && px.G < 128 && px.B < 128)
                    return true;
            }
        return false;
    }

    /// <summary>The sRGB table applied over every pixel, alpha left where it was.</summary>
    public static void ToLinear(Image<Rgba32> image)
    {
        // Each byte channel indexes the table directly, so it needs an entry for every value from
        // 0 to 255.
        var table = CardArtComposer.SrgbInverse;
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

    private static RectangleF Union(RectangleF a, RectangleF b)
    {
        // Smallest rectangle covering both; for example (0,0,1,1) with (-0.5,0.2,1,1) gives
        // (-0.5,0,1.5,1.2).
        var x = MathF.Min(a.X, b.X);
        var y = MathF.Min(a.Y, b.Y);
        return new RectangleF(x, y, MathF.Max(a.Right, b.Right) - x, MathF.Max(a.Bottom, b.Bottom) - y);
    }

    private static RectangleF Shrink(RectangleF rect, float factor)
        => new(rect.X + rect.Width * (1 - factor) / 2, rect.Y + rect.Height * (1 - factor) / 2,
            rect.Width * factor, rect.Height * factor);

    /// <summary>
    /// Crops the image to its own alpha bounds.
    /// </summary>
    public static Image<Rgba32> Trim(Image<Rgba32> source)
    {
        var ink = Bounds(source, pixel => pixel.A > 0);
        // Returns a clone in every branch, so the caller always owns and disposes a new image,
        // even when nothing is cropped.
        if (ink.IsEmpty || (ink.Width == source.Width && ink.Height == source.Height))
            return source.Clone();
        return source.Clone(context => context.Crop(ink));
    }

    private static RectangleF Centered(float x, float y, float width, float height)
        => new(0.678f - x - width / 2, 0.988f - y - height / 2, width, height);

    private static PointF Center(RectangleF rect, RectangleF bounds, float scale)
        => new((rect.X + rect.Width / 2 - bounds.X) * scale, (rect.Y + rect.Height / 2 - bounds.Y) * scale);

    private static void BlitScaled(Image<Rgba32> canvas, Image<Rgba32> source, RectangleF rect, RectangleF bounds, float scale)
    {
        var x = (int)MathF.Round((rect.X - bounds.X) * scale);
        var y = (int)MathF.Round((rect.Y - bounds.Y) * scale);
        // Position and size are rounded separately, and the size is held to at least one pixel so
        // Resize never gets a zero dimension.
        var w = Math.Max(1, (int)MathF.Round(rect.Width * scale));
        var h = Math.Max(1, (int)MathF.Round(rect.Height * scale));
        // Resizes a clone, leaving the source image as it was.
        using var scaled = source.Clone(context => context.Resize(w, h));
        Blit(canvas, scaled, x, y);
    }

    /// <summary>
    /// Parts past the canvas are dropped.
    /// </summary>
    private static void Blit(Image<Rgba32> canvas, Image<Rgba32> source, int x, int y)
    {
        var placed = new Rectangle(x, y, source.Width, source.Height);
        // Example: source 10 px wide at x = -3 on a 100 px canvas gives visible X 0, width 7, and
        // the crop starts 3 px into the source.
        var visible = Rectangle.Intersect(placed, new Rectangle(0, 0, canvas.Width, canvas.Height));
        if (visible.IsEmpty)
            return;
        using var piece = source.Clone(context => context.Crop(new Rectangle(
            visible.X - x, visible.Y - y, visible.Width, visible.Height)));
        // Drawn at full opacity and blended over what the canvas already holds.
        canvas.Mutate(context => context.DrawImage(piece, visible.Location, 1f));
    }

    private static void DrawDigit(
        Image<Rgba32> canvas, FontFamily family, string text, float capPx, bool outline,
        PointF center, float? inkLeft = null, float? inkRight = null)
    {
        // The font size is scaled so that its cap height is the cap asked for.
        var size = capPx / DigitCapToEm;
        // Example: capPx 28 gives size 40, pad 24, and a cell 88 px tall and 40·length + 48 px
        // wide.
        var font = new Font(family, size);
        var pad = (int)MathF.Ceiling(size * 0.6f);
        var width = (int)MathF.Ceiling(size * Math.Max(1, text.Length)) + pad * 2;
        var height = (int)MathF.Ceiling(size * 1.6f) + pad;
        using var cell = new Image<Rgba32>(width, height);
        // Drawing starts at (pad, pad) in a transparent cell so side bearings and the outline stay
        // inside it before cropping.
        cell.Mutate(context =>
        {
            var options = new SixLabors.ImageSharp.Drawing.Processing.RichTextOptions(font) { Origin = new PointF(pad, pad) };
            if (outline)
                context.DrawText(options, text, SixLabors.ImageSharp.Drawing.Processing.Brushes.Solid(DigitFill),
                    SixLabors.ImageSharp.Drawing.Processing.Pens.Solid(DigitOutline, MathF.Max(1, capPx * StatOutlineFraction)));
            else
                context.DrawText(options, text, SixLabors.ImageSharp.Drawing.Processing.Brushes.Solid(DigitFill));
        });

        // The glyph's own ink.
        var ink = Bounds(cell, pixel => pixel.A > 0);
        // A string with no visible ink, such as spaces, draws nothing.
        if (ink.IsEmpty)
            return;
        using var printed = cell.Clone(context => context.Crop(ink));

        // Banked to the given left or right edge and kept on the canvas, centred otherwise;
        // the ink is centred vertically.
        var x = inkLeft.HasValue ? (int)MathF.Round(inkLeft.Value)
            : inkRight.HasValue ? (int)MathF.Round(inkRight.Value) - ink.Width
            : (int)MathF.Round(center.X - ink.Width / 2f);
        // Only banked digits are clamped to the canvas; a centred digit that overhangs is cut off
        // by Blit.
        if (inkLeft.HasValue || inkRight.HasValue)
            x = Math.Clamp(x, 0, canvas.Width - printed.Width);
        var y = (int)MathF.Round(center.Y - ink.Height / 2f);
        Blit(canvas, printed, x, y);
    }

    private static Rectangle Bounds(Image<Rgba32> image, Func<Rgba32, bool> hit)
    {
        // Sentinels stay in place when nothing matches, and maxX < 0 then reports an empty
        // rectangle.
        var minX = int.MaxValue;
        var minY = int.MaxValue;
        var maxX = -1;
        var maxY = -1;
        image.ProcessPixelRows(accessor =>
        {
            for (var y = 0; y < image.Height; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                    if (hit(row[x]))
                    {
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
            }
        });
        // Bounds are inclusive, so hits in columns 3 through 7 give a width of 5.
        return maxX < 0 ? Rectangle.Empty : new(minX, minY, maxX - minX + 1, maxY - minY + 1);
    }

    /// <summary>
    /// Any format other than the two named ones is encoded as lossy WebP.
    /// </summary>
    private static byte[] Encode(Image<Rgba32> canvas, CardFaceFormat format) => format switch
    {
        CardFaceFormat.WebpLossless => Lossless(canvas),
        CardFaceFormat.Png => PngBytes(canvas),
        _ => Lossy(canvas),
    };

    private static byte[] Lossless(Image<Rgba32> canvas)
    {
        using var stream = new MemoryStream();
        canvas.Save(stream, new SixLabors.ImageSharp.Formats.Webp.WebpEncoder
        {
            FileFormat = SixLabors.ImageSharp.Formats.Webp.WebpFileFormatType.Lossless,
        });
        // The stream is copied out before disposal, so the caller receives an independent array.
        return stream.ToArray();
    }

    private static byte[] PngBytes(Image<Rgba32> canvas)
    {
        using var stream = new MemoryStream();
        canvas.Save(stream, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
        return stream.ToArray();
    }

    /// <summary>Lossy webp: quality 60, method 5.</summary>
    private static byte[] Lossy(Image<Rgba32> canvas)
    {
        using var stream = new MemoryStream();
        canvas.Save(stream, new SixLabors.ImageSharp.Formats.Webp.WebpEncoder
        {
            FileFormat = SixLabors.ImageSharp.Formats.Webp.WebpFileFormatType.Lossy,
            Quality = 60,
            Method = SixLabors.ImageSharp.Formats.Webp.WebpEncodingMethod.Level5,
        });
        return stream.ToArray();
    }
}
