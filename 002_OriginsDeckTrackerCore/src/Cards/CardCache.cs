namespace OriginsDeckTracker.Core.Cards {
    /// <summary>
    /// A card cache: where it is and the source its bytes come from.
    /// </summary>
    public sealed class CardCache {
        /// <summary>
        /// Neither argument is checked; a null path is stored as given.
        /// </summary>
        public CardCache(string path, CardCacheSource source) {
            Path = path;
            Source = source;
        }

        /// <summary>Where the cache is.</summary>
        public string Path { get; }
        /// <summary>Where the bytes come from.</summary>
        public CardCacheSource Source { get; }
    }
}
