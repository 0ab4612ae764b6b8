using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace OriginsDeckTracker.Core.Cards;

// PLACEHOLDER until the card faces issue fills it in.
public static partial class CardFaceComposer
{
    public static byte[] Compose(CardFaceAssets assets, Image<Rgba32> art, Image<Rgba32> nameplate, CardFaceCard card,
        int width, CardFaceFormat format) => throw new NotImplementedException();

    public static RectangleF NameplateRect() => throw new NotImplementedException();
}
