/*
 * Immutable record pairing a source size with the card and art rectangles.
 */
using SixLabors.ImageSharp;

namespace OriginsDeckTracker.Core.Cards;

public sealed record CardFaceGeometry(int SourceSize, Rectangle Card, Rectangle Art);
