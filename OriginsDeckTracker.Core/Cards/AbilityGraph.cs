using OriginsDeckTracker.Core.Json;

namespace OriginsDeckTracker.Core.Cards {
    /// <summary>
    /// What one card document's abilities summon. A summon names its target as a
    /// <c>CardKeyFormula</c>; a formula with a placeholder is skipped and a <c>_V</c> suffix is
    /// dropped, so what is left is the card's key. Actions nest, so the whole tree is walked.
    /// </summary>
    internal static class AbilityGraph {
        private static readonly IReadOnlyList<object> NoChildren = Array.Empty<object>();

        /// <summary>Everything the card can summon, and the subsets that land in the hand and in a deck.</summary>
        public static (IReadOnlyList<string> All, IReadOnlyList<string> Hand, IReadOnlyList<string> Deck)
            Summons(IReadOnlyDictionary<string, object?> raw) {
            var all = new SortedSet<string>(StringComparer.Ordinal);
            var hand = new SortedSet<string>(StringComparer.Ordinal);
            var deck = new SortedSet<string>(StringComparer.Ordinal);
            // A missing Abilities or Activators array counts as empty, and entries that are not
            // objects are skipped.
            foreach (var reference in JsonValue.Array(raw, "Abilities") ?? NoChildren) {
                if (reference is not IReadOnlyDictionary<string, object?> ability) continue;
                foreach (var activator in JsonValue.Array(ability, "Activators") ?? NoChildren) {
                    if (activator is not IReadOnlyDictionary<string, object?> block
                        || !block.TryGetValue("Actions", out var actions)
                        || actions is not IReadOnlyDictionary<string, object?> tree) continue;
                    Walk(tree, all, hand, deck);
                }
            }
            // The sorted sets give each list a stable ordinal order with no duplicates.
            return (new List<string>(all), new List<string>(hand), new List<string>(deck));
        }

        private static void Walk(IReadOnlyDictionary<string, object?> actions, SortedSet<string> all,
            SortedSet<string> hand, SortedSet<string> deck) {
            foreach (var entry in actions.Values) {
                if (entry is not IReadOnlyDictionary<string, object?> action) continue;
                // A formula with a "{" is filled in at run time, so no fixed card key can be taken
                // from it.
                if (action.GetValueOrDefault("ActionType") as string == "SummonCard"
                    && action.GetValueOrDefault("CardKeyFormula") is string formula
                    && !formula.Contains('{')) {
                    // A `_V' suffix marks a variant; the card itself is what comes.
                    var suffixAt = formula.LastIndexOf("_V", StringComparison.Ordinal);
                    // A "_V" at position 0 is kept, so the key is never empty.
                    var key = suffixAt > 0 ? formula[..suffixAt] : formula;
                    all.Add(key);
                    // Other container types appear only in All.
                    switch (action.GetValueOrDefault("TargetContainerType") as string) {
                        case "Deck": deck.Add(key); break;
                        case "Hand": hand.Add(key); break;
                    }
                }
                // Nested actions are walked whether or not the parent action is a summon.
                if (action.TryGetValue("Actions", out var child)
                    && child is IReadOnlyDictionary<string, object?> children) Walk(children, all, hand, deck);
            }
        }
    }
}
