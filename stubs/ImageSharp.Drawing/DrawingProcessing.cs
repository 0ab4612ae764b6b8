// Stand-in for the text drawing members of SixLabors.ImageSharp.Drawing, which is not used here.
// PLACEHOLDER: signatures only until the card faces issue fills it in.
using SixLabors.Fonts;
using SixLabors.ImageSharp.Processing;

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
        => throw new NotImplementedException();

    public static IImageProcessingContext DrawText(this IImageProcessingContext context, RichTextOptions options, string text, Brush brush, Pen pen)
        => throw new NotImplementedException();
}
