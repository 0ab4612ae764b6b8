/*
 * Recolours a frame mask with one band of a gradient image and returns an RGBA byte array the size
 * of the mask. For each pixel, the mask's green value selects a column in the band's gradient row,
 * and the larger of green and blue becomes the output alpha. Pixels where both are zero stay fully
 * transparent.
 */
namespace OriginsDeckTracker.Core.Cards;

/// <summary>
/// Colours a frame mask from one band of a gradient image, as straight-alpha 8-bit RGBA.
/// </summary>
public static class CardFrameComposer
{
    public const int Bands = 8;

    /// <summary>
    /// band must lie from 0 to 7; width and height are taken from the mask, not from the gradient.
    /// </summary>
    public static byte[] Compose(byte[] maskPng, byte[] gradientPng, int band, out int width, out int height)
    {
        if (band < 0 || band >= Bands)
            throw new ArgumentOutOfRangeException(nameof(band), band, $"Bands run 0..{Bands - 1}.");
        var mask = OriginsDeckTracker.Core.Output.PngImage.Decode(maskPng, out width, out height);
        var gradient = OriginsDeckTracker.Core.Output.PngImage.Decode(gradientPng, out var gradientWidth, out var gradientHeight);
        // Band 3 reads gradient row 6; a gradient only 4 rows tall clamps this to row 3.
        var start = Math.Min(band * 2, gradientHeight - 1);
        var output = new byte[width * height * 4];
        // Both buffers are read four bytes per pixel, red first and alpha fourth.
        for (var i = 0; i < output.Length; i += 4)
        {
            var green = mask[i + 1];
            var alpha = Math.Max(green, (int)mask[i + 2]);
            if (alpha == 0)
                continue;
            // Green 200 on a 128-wide gradient is clamped to column 127.
            var pixel = start * gradientWidth + Math.Min(green, gradientWidth - 1);
            var offset = pixel * 4;
            output[i] = gradient[offset];
            output[i + 1] = gradient[offset + 1];
            output[i + 2] = gradient[offset + 2];
            // Colour is copied unscaled, so the output holds straight, not premultiplied, alpha.
            output[i + 3] = (byte)alpha;
        }
        return output;
    }

    /// <summary>Band labels, band 0 gold through 7 white.</summary>
    public static readonly IReadOnlyList<string> BandNames = new[]
    {
        "gold", "purple", "silver", "blue", "green", "magenta", "yellow", "white",
    };
}
