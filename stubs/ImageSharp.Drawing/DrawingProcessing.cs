// Stand-in for the text drawing members of SixLabors.ImageSharp.Drawing, which is not used here:
// RichTextOptions, Brushes.Solid, Pens.Solid and DrawText with and without a pen. The glyph outlines
// come from SixLabors.Fonts; SkiaSharp rasterizes them, anti-aliased, and the result is drawn over the image.
using System.Numerics;
using System.Runtime.InteropServices;
using SixLabors.Fonts;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SkiaSharp;

namespace SixLabors.ImageSharp.Drawing.Processing;

public sealed class RichTextOptions : TextOptions
{
    public RichTextOptions(Font font) : base(font) { }
}

public sealed class Brush
{
    public Brush(Color color) => Color = color;
    public Color Color { get; }
}

public sealed class Pen
{
    public Pen(Color color, float width) { Color = color; Width = width; }
    public Color Color { get; }
    public float Width { get; }
}

public static class Brushes
{
    public static Brush Solid(Color color) => new(color);
}

public static class Pens
{
    public static Pen Solid(Color color, float width) => new(color, width);
}

public static class DrawTextExtensions
{
    public static IImageProcessingContext DrawText(this IImageProcessingContext context, RichTextOptions options, string text, Brush brush)
        => Draw(context, options, text, brush, null);

    public static IImageProcessingContext DrawText(this IImageProcessingContext context, RichTextOptions options, string text, Brush brush, Pen pen)
        => Draw(context, options, text, brush, pen);

    /// <summary>
    /// Fills the text's outlines (nonzero winding) with the brush, then strokes them with the pen centred on the
    /// outline, on a layer the size of the image that is then drawn over it.
    /// </summary>
    private static IImageProcessingContext Draw(IImageProcessingContext context, RichTextOptions options, string text, Brush brush, Pen? pen)
    {
        var outlines = new Outlines();
        TextRenderer.RenderTextTo(outlines, text, options);
        using var path = outlines.Builder.Detach();

        var size = context.GetCurrentSize();
        using var bitmap = new SKBitmap(new SKImageInfo(size.Width, size.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = Sk(brush.Color) };
            canvas.DrawPath(path, fill);
            if (pen is not null)
            {
                using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = pen.Width, Color = Sk(pen.Color) };
                canvas.DrawPath(path, stroke);
            }
        }

        // Read back with straight alpha, as ImageSharp's Rgba32 holds it.
        var pixels = new byte[size.Width * size.Height * 4];
        var pinned = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            using var drawn = bitmap.PeekPixels();
            drawn.ReadPixels(new SKImageInfo(size.Width, size.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul),
                pinned.AddrOfPinnedObject(), size.Width * 4, 0, 0);
        }
        finally
        {
            pinned.Free();
        }
        using var layer = Image.LoadPixelData<Rgba32>(pixels, size.Width, size.Height);
        return context.DrawImage(layer, 1f);
    }

    private static SKColor Sk(Color color)
    {
        var pixel = color.ToPixel<Rgba32>();
        return new SKColor(pixel.R, pixel.G, pixel.B, pixel.A);
    }

    /// <summary>Collects the glyph outlines SixLabors.Fonts lays out into one path.</summary>
    private sealed class Outlines : IGlyphRenderer
    {
        public SKPathBuilder Builder { get; } = new();

        public void BeginText(in FontRectangle bounds) { }
        public void EndText() { }
        public bool BeginGlyph(in FontRectangle bounds, in GlyphRendererParameters parameters) => true;
        public void EndGlyph() { }
        public void BeginFigure() { }
        public void MoveTo(Vector2 point) => Builder.MoveTo(point.X, point.Y);
        public void LineTo(Vector2 point) => Builder.LineTo(point.X, point.Y);
        public void QuadraticBezierTo(Vector2 secondControlPoint, Vector2 point)
            => Builder.QuadTo(secondControlPoint.X, secondControlPoint.Y, point.X, point.Y);
        public void CubicBezierTo(Vector2 secondControlPoint, Vector2 thirdControlPoint, Vector2 point)
            => Builder.CubicTo(secondControlPoint.X, secondControlPoint.Y, thirdControlPoint.X, thirdControlPoint.Y, point.X, point.Y);
        public void EndFigure() => Builder.Close();
        public TextDecorations EnabledDecorations() => TextDecorations.None;
        public void SetDecoration(TextDecorations textDecorations, Vector2 start, Vector2 end, float thickness) { }
    }
}
