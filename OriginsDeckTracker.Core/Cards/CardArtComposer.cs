using OriginsDeckTracker.Core.Output;

namespace OriginsDeckTracker.Core.Cards {
    /// <summary>
    /// Collapses a card's array art into one square image. The atlas is a stack of square layers,
    /// top to bottom; each layer is drawn over the ones before it and the result is box-resampled
    /// to the requested size.
    /// </summary>
    public static class CardArtComposer {
        /// <summary>The edge of a preview image.</summary>
        public const int PreviewSize = 512;

        /// <summary>
        /// The square art with its layers composited with a straight alpha and resampled to
        /// <paramref name="size"/>, its colour channels left as composited.
        /// </summary>
        public static byte[] ComposeLinear(byte[] arrayPng, int size, out int depth) {
            if (size <= 0) throw new ArgumentOutOfRangeException(nameof(size), size, "Size must be positive.");
            var pixels = PngImage.Decode(arrayPng, out var width, out var height);
            if (height % width != 0) {
                throw new ArgumentException($"an array atlas is whole square layers, got {width}x{height}.", nameof(arrayPng));
            }
            // An atlas 64 wide and 256 high is four layers of 64 by 64, and layer 0 is drawn
            // first, at the bottom.
            depth = height / width;
            var layerLength = width * width * 4;
            // What is stacked so far, with a straight alpha.
            var stacked = new float[layerLength];
            for (var layer = 0; layer < depth; layer++) {
                var at = layer * layerLength;
                for (var px = 0; px < layerLength; px += 4) {
                    var overAlpha = pixels[at + px + 3] / 255f;
                    // A fully transparent pixel leaves what is under it untouched.
                    if (overAlpha <= 0) continue;
                    var underAlpha = stacked[px + 3] / 255f;
                    var blendedAlpha = overAlpha + underAlpha * (1 - overAlpha);
                    if (blendedAlpha <= 0) continue;
                    var underWeight = underAlpha * (1 - overAlpha);
                    for (var channel = 0; channel < 3; channel++) {
                        // This is straight-alpha "over": 0.5 alpha red over opaque blue gives
                        // alpha 1 and a colour halfway between the two.
                        stacked[px + channel] = (pixels[at + px + channel] * overAlpha + stacked[px + channel] * underWeight) / blendedAlpha;
                    }
                    stacked[px + 3] = blendedAlpha * 255;
                }
            }
            return Resample(stacked, width, size);
        }

        /// <summary>
        /// The colour channels are re-encoded from linear to sRGB; alpha is left as it is.
        /// </summary>
        public static byte[] Compose(byte[] arrayPng, int size, out int depth) {
            var linear = ComposeLinear(arrayPng, size, out depth);
            for (var i = 0; i < linear.Length; i += 4) {
                linear[i] = Srgb[linear[i]];
                linear[i + 1] = Srgb[linear[i + 1]];
                linear[i + 2] = Srgb[linear[i + 2]];
            }
            return linear;
        }

        /// <summary>Linear RGBA in <c>[0, 255]</c> back to the 8-bit sRGB it would have been.</summary>
        public static readonly byte[] Srgb = BuildSrgb();
        /// <summary>The inverse of <see cref="Srgb"/>: for every byte, the linear value whose encoding is nearest to it.</summary>
        public static readonly byte[] SrgbInverse = BuildSrgbInverse();

        // Nearest under the encoding, not the curve rounded.
        private static byte[] BuildSrgbInverse() {
            var table = new byte[256];
            var below = 0;
            for (var value = 0; value < table.Length; value++) {
                while (below < 255 && Srgb[below + 1] <= value) below++;
                // Ties go to the lower linear value.
                table[value] = below < 255 && Srgb[below + 1] - value < value - Srgb[below]
                    ? (byte)(below + 1) : (byte)below;
            }
            return table;
        }

        private static byte[] Resample(float[] source, int edge, int size) {
            var destination = new byte[size * size * 4];
            for (var dy = 0; dy < size; dy++) {
                // Each output pixel averages the source span it covers, at least one pixel wide:
                // 512 down to 256 averages 2 by 2 blocks, while upsizing repeats source pixels.
                var y0 = (int)((long)dy * edge / size);
                var y1 = Math.Max(y0 + 1, (int)((dy + 1L) * edge / size));
                for (var dx = 0; dx < size; dx++) {
                    var x0 = (int)((long)dx * edge / size);
                    var x1 = Math.Max(x0 + 1, (int)((dx + 1L) * edge / size));
                    float r = 0, g = 0, b = 0, a = 0;
                    var count = 0;
                    for (var sy = y0; sy < y1; sy++) {
                        for (var sx = x0; sx < x1; sx++) {
                            // The sums are not weighted by alpha, so transparent pixels pull the
                            // averaged colour toward their stored values.
                            var px = (sy * edge + sx) * 4;
                            r += source[px];
                            g += source[px + 1];
                            b += source[px + 2];
                            a += source[px + 3];
                            count++;
                        }
                    }
                    var dAt = (dy * size + dx) * 4;
                    destination[dAt] = Channel(r / count);
                    destination[dAt + 1] = Channel(g / count);
                    destination[dAt + 2] = Channel(b / count);
                    destination[dAt + 3] = Channel(a / count);
                }
            }
            return destination;
        }

        private static byte Channel(float value)
            => value <= 0 ? (byte)0 : value >= 255 ? (byte)255 : (byte)(value + 0.5f);

        private static byte[] BuildSrgb() {
            var table = new byte[256];
            for (var i = 0; i < table.Length; i++) {
                var linear = i / 255.0;
                // This is the standard sRGB transfer function, with a linear part near black.
                var encoded = linear <= 0.0031308 ? 12.92 * linear : 1.055 * Math.Pow(linear, 1 / 2.4) - 0.055;
                table[i] = (byte)Math.Clamp(Math.Round(encoded * 255), 0, 255);
            }
            return table;
        }
    }
}
