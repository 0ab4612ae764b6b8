namespace OriginsDeckTracker.Core.Output;

/// <summary>WebP encoding options for card art: quality, method and whether existing files are overwritten.</summary>
public sealed record ArtWebpOptions(int Quality = 60, int Method = 5, bool Overwrite = false);
