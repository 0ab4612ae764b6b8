/*
 * Turns a MatchCorpus into the JSON documents of a published dataset: a per-match index, a
 * per-match detail, distinct decks, players, aggregate stats, and a table of match modes. Most
 * builders walk corpus.Matches once and gather counts in ordinal SortedDictionary buckets, keyed
 * by deck id, opponent key, mode, version or matchup, so output order depends on the keys and not
 * on match order. Opponent-side tallies count the inverted outcome, so they read from the
 * opponent's side. ResultTally, DeckTally and PlayerTally hold the running counts. Opponent ids
 * come from an HMAC whose key exists only in process memory, so the same opponent gets the same id
 * only within one run.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using OriginsDeckTracker.Core.Cards;
using OriginsDeckTracker.Core.Json;
using OriginsDeckTracker.Core.Model;
using OriginsDeckTracker.Core.Replay;
using OriginsDeckTracker.Core.Tracker;

namespace OriginsDeckTracker.Core.Dataset;

/// <summary>
/// Builds the matches dataset files: <c>matches.json</c>, <c>decks.json</c>,
/// <c>players.json</c> and <c>stats.json</c>. Assembled from the matches
/// of a <see cref="MatchCorpus"/>.
/// </summary>
public static class MatchDataset
{
    /// <summary><c>matches.json</c>: one compact summary per match.</summary>
    public static JsonObject Index(MatchCorpus corpus)
    {
        // Unlike the other documents, the index keeps corpus order. The list is sized up front
        // because there is exactly one entry per match.
        var matches = new List<object?>(corpus.Matches.Count);
        foreach (var match in corpus.Matches)
        {
            // localDeckId and opponentDeckId are written as null when the tracker has no deck
            // identity for that side. This is the only place the index links a match to
            // decks.json.
            matches.Add(new JsonObject()
                .Add("id", match.Id)
                .Add("matchId", match.MatchId)
                .Add("startedUtc", Iso(match.StartedUtc))
                .Add("matchType", match.MatchType)
                .Add("gameVersion", match.GameVersion)
                .Add("online", match.Online)
                .Add("bot", match.Bot)
                .Add("outcome", OutcomeName(match.Outcome))
                .Add("aborted", match.Aborted)
                .Add("durationMs", match.DurationMs)
                .Add("events", match.Events)
                .Add("localDeckId", match.LocalDeck?.Id)
                .Add("opponentDeckId", match.OpponentDeck?.Id)
                .Add("complete", match.Complete)
                .Add("missing", Strings(match.Missing)));
        }

        return new JsonObject().Add("matches", matches);
    }

    /// <summary>
    /// <c>matches/&lt;matchId&gt;.json</c>: the whole normalized replay — both players'
    /// identities, their zones, created cards, the ordered timeline and the reconciliation.
    /// <paramref name="publicProfile"/> nulls the opponents' identities.
    /// </summary>
    public static JsonObject Detail(MatchSummary match, bool publicProfile)
    {
        // The replay state is read once and only feeds the players section. The timeline and
        // reconciliation sections read match.Replay directly.
        var state = match.Replay.State;
        // Repeats the index fields except the two deck ids, which appear per player under players
        // instead.
        return new JsonObject()
            .Add("id", match.Id)
            .Add("matchId", match.MatchId)
            .Add("startedUtc", Iso(match.StartedUtc))
            .Add("matchType", match.MatchType)
            .Add("gameVersion", match.GameVersion)
            .Add("online", match.Online)
            .Add("bot", match.Bot)
            .Add("outcome", OutcomeName(match.Outcome))
            .Add("aborted", match.Aborted)
            .Add("durationMs", match.DurationMs)
            .Add("events", match.Events)
            .Add("complete", match.Complete)
            .Add("missing", Strings(match.Missing))
            .Add("players", Players(match, state, publicProfile))
            .Add("timeline", Timeline(match))
            .Add("reconciliation", Reconciled(match))
            .Add("warnings", Strings(match.Warnings));
    }

    /// <summary>
    /// <c>decks.json</c>: every distinct deck with its composition, as the tracker
    /// last saw it. Local decks tally the user's results; opponent decks tally the inverted
    /// outcome.
    /// </summary>
    public static JsonObject Decks(MatchCorpus corpus)
    {
        // Local and opponent sightings of the same deck id merge into one entry. Ordinal sorting
        // keeps decks.json in a stable order from run to run.
        var decks = new SortedDictionary<string, DeckTally>(StringComparer.Ordinal);
        foreach (var match in corpus.Matches)
        {
            // The local side counts the user's outcome and the opponent side counts the inverse.
            // For example, a user Win adds a win to the local deck and a loss to the opponent
            // deck, while Draw and unknown count the same on both.
            AddDeck(decks, match.LocalDeck, match.Outcome, local: true);
            AddDeck(decks, match.OpponentDeck, Inverted(match.Outcome), local: false);
        }

        var values = new List<object?>(decks.Count);
        foreach (var tally in decks.Values)
        {
            // Each card entry carries both its full key and its base key. baseKeys keeps the
            // composition order, which is the order passed to DeckCode.Encode.
            var cards = new List<object?>(tally.Cards.Count);
            var baseKeys = new List<string>(tally.Cards.Count);
            foreach (var entry in tally.Cards)
            {
                // The same base-key mapping is used by Inclusion, so code and inclusion rates
                // agree on card identity.
                var baseKey = MatchCorpus.BaseKeyOf(entry.Key);
                baseKeys.Add(baseKey);
                cards.Add(new JsonObject().Add("key", entry.Key).Add("baseKey", baseKey)
                    .Add("copies", entry.Copies).Add("role", entry.Role.ToString()));
            }

            // n counts matches where the deck appeared on either side. No aborted or complete
            // counts are written, because DeckTally only counts outcomes through
            // Count(MatchOutcome).
            values.Add(new JsonObject()
                .Add("id", tally.Id)
                .Add("name", tally.Name)
                .Add("commander", tally.Commander)
                .Add("local", tally.Local)
                .Add("cards", cards)
                .Add("code", DeckCode.Encode(baseKeys))
                .Add("n", tally.N)
                .Add("wins", tally.Wins)
                .Add("losses", tally.Losses)
                .Add("draws", tally.Draws)
                .Add("unknown", tally.Unknown));
        }

        return new JsonObject().Add("decks", values);
    }

    /// <summary>
    /// <c>players.json</c>: the user's own identity — the name appearing most often
    /// across their matches, since it is singular even for someone who changed it mid-corpus —
    /// followed by every distinct opponent with their tally. Opponent ids are hashed, so a
    /// published copy cannot be mapped back to an account.
    /// </summary>
    public static JsonObject PlayersDocument(MatchCorpus corpus)
    {
        // The local tally has no Id; its published id is the literal "local".
        var local = new PlayerTally();
        var opponents = new SortedDictionary<string, PlayerTally>(StringComparer.Ordinal);
        foreach (var match in corpus.Matches)
        {
            var meta = match.Replay.State.Meta;
            // Name ignores null or blank names, so a match without meta adds no name. Count still
            // runs, so the local n always equals the number of matches.
            local.Name(meta?.User(match.LocalIndex)?.DisplayName);
            local.Count(match.Outcome);

            // A null meta gives a null opponent, so such a match adds to the local tally but to no
            // opponent.
            var opponent = meta?.User(meta.OpponentPlayerIndex);
            if (opponent is null)
            {
                continue;
            }

            // The non-empty account id is preferred, with the name only as a fallback. The "u:"
            // and "n:" prefixes keep an id and a name with the same text apart. Opponents with
            // neither an id nor a name all share the key "n:unknown" and merge into one tally.
            var key = !string.IsNullOrEmpty(opponent.BeamableId) ? "u:" + opponent.BeamableId
                : "n:" + (opponent.DisplayName ?? "unknown");
            if (!opponents.TryGetValue(key, out var tally))
            {
                // The published id derives from the key, not from the dictionary position, so it
                // does not shift when other opponents sort in ahead of it.
                tally = new PlayerTally { Id = "p" + ShortHash(key) };
                opponents[key] = tally;
            }

            // Names are counted even when the key came from the account id, so a renamed opponent
            // keeps all names and MostCommonName picks one.
            tally.Name(opponent.DisplayName);
            // Inverted, as in Decks: a user loss is counted as an opponent win.
            tally.Count(Inverted(match.Outcome));
        }

        // The local entry comes first and opponents follow in ordinal key order. Under
        // PublicProfile only the opponents' names become null; the user's own name is still
        // written.
        var values = new List<object?>(opponents.Count + 1) { local.Json("local", local: true,
            local.MostCommonName()) };
        foreach (var tally in opponents.Values)
        {
            values.Add(tally.Json(tally.Id, local: false,
                name: corpus.PublicProfile ? null : tally.MostCommonName()));
        }

        return new JsonObject().Add("players", values);
    }

    /// <summary>
    /// <c>stats.json</c>: overall and per-mode/version/deck tallies, plus deck
    /// matchups and card inclusion rates over the locally built decks.
    /// </summary>
    public static JsonObject Stats(MatchCorpus corpus)
    {
        // Every match feeds overall, byMode and byVersion. byDeck needs a known local deck, and
        // matchups need both decks. These tallies count the user's outcome and are never inverted.
        var overall = new ResultTally();
        var byMode = new SortedDictionary<string, ResultTally>(StringComparer.Ordinal);
        var byVersion = new SortedDictionary<string, ResultTally>(StringComparer.Ordinal);
        var byDeck = new SortedDictionary<string, ResultTally>(StringComparer.Ordinal);
        var matchups = new SortedDictionary<string, (string Local, string Opponent, ResultTally Tally)>(
            StringComparer.Ordinal);
        foreach (var match in corpus.Matches)
        {
            overall.Count(match);
            // A null MatchType or GameVersion is bucketed under "unknown".
            For(byMode, match.MatchType ?? "unknown").Count(match);
            For(byVersion, match.GameVersion ?? "unknown").Count(match);
            if (match.LocalDeck is not null)
            {
                For(byDeck, match.LocalDeck.Id).Count(match);
                if (match.OpponentDeck is not null)
                {
                    // The key joins both ids with ":". The tuple also stores the ids separately,
                    // so the output never has to split the key.
                    var key = match.LocalDeck.Id + ":" + match.OpponentDeck.Id;
                    if (!matchups.TryGetValue(key, out var entry))
                    {
                        entry = (match.LocalDeck.Id, match.OpponentDeck.Id, new ResultTally());
                        matchups[key] = entry;
                    }

                    // The tuple is a copy, but Tally is a reference to the same ResultTally stored
                    // in the dictionary, so this count is not lost.
                    entry.Tally.Count(match);
                }
            }
        }

        // Each bucket's counts are emitted first and then labelled with its key. The lists come
        // out in ordinal key order.
        var modes = new List<object?>(byMode.Count);
        foreach (var (type, tally) in byMode)
        {
            modes.Add(tally.Json().Add("mode", type));
        }

        var versions = new List<object?>(byVersion.Count);
        foreach (var (version, tally) in byVersion)
        {
            versions.Add(tally.Json().Add("gameVersion", version));
        }

        var decks = new List<object?>(byDeck.Count);
        foreach (var (id, tally) in byDeck)
        {
            decks.Add(tally.Json().Add("deckId", id));
        }

        var matchupValues = new List<object?>(matchups.Count);
        foreach (var entry in matchups.Values)
        {
            matchupValues.Add(entry.Tally.Json().Add("localDeckId", entry.Local)
                .Add("opponentDeckId", entry.Opponent));
        }

        return new JsonObject()
            .Add("overall", overall.Json())
            .Add("byMode", modes)
            .Add("byVersion", versions)
            .Add("byDeck", decks)
            .Add("matchups", matchupValues)
            .Add("cardInclusion", Inclusion(corpus));
    }

    /// <summary>
    /// Adds one sighting of a deck; a null identity is ignored.
    /// </summary>
    private static void AddDeck(SortedDictionary<string, DeckTally> decks, DeckIdentity? identity,
        MatchOutcome outcome, bool local)
    {
        if (identity is null)
        {
            return;
        }

        if (!decks.TryGetValue(identity.Id, out var tally))
        {
            tally = new DeckTally { Id = identity.Id };
            decks[identity.Id] = tally;
        }

        // Name, commander and cards are overwritten on each sighting, so the last match in corpus
        // order decides the composition written out.
        tally.Name = identity.Name;
        tally.Commander = identity.Commander;
        tally.Cards = identity.Cards;
        // OR keeps the flag set once the deck has been seen locally, even if later sightings are
        // on the opponent side.
        tally.Local |= local;
        tally.Count(outcome);
    }

    /// <summary>
    /// Gets the bucket for a key, creating and storing an empty tally on first use.
    /// </summary>
    private static ResultTally For(SortedDictionary<string, ResultTally> source, string key)
    {
        if (!source.TryGetValue(key, out var tally))
        {
            tally = new ResultTally();
            source[key] = tally;
        }

        return tally;
    }

    /// <summary>
    /// One entry per player in the replay state. Any player whose index differs from LocalIndex is
    /// treated as the opponent for deckId.
    /// </summary>
    private static List<object?> Players(MatchSummary match, MatchState state, bool publicProfile)
    {
        var values = new List<object?>(state.Players.Count);
        foreach (var player in state.Players)
        {
            bool local = player.PlayerIndex == match.LocalIndex;
            // own is true for the local player, or for anyone when not publishing. Otherwise name,
            // beamableId, koinId and rank are written as null, while isBot is still written.
            bool own = local || !publicProfile;
            var identity = state.Meta?.User(player.PlayerIndex);
            var json = new JsonObject()
                .Add("index", player.PlayerIndex)
                .Add("isLocal", local)
                .Add("hidden", player.Hidden)
                .Add("name", own ? identity?.DisplayName : null)
                .Add("beamableId", own ? identity?.BeamableId : null)
                .Add("koinId", own ? identity?.KoinId : null)
                .Add("rank", own ? identity?.Rank : null)
                .Add("isBot", identity?.IsBot)
                .Add("deckName", string.IsNullOrWhiteSpace(player.DeckName) ? null : player.DeckName)
                .Add("deckId", local ? match.LocalDeck?.Id : match.OpponentDeck?.Id)
                .Add("zones", Zones(player));
            // A mulligan section is written only when the player has one; kept and thrown go
            // through Cards, which keeps entries without a key.
            if (player.Mulligan is { } m)
            {
                json.Add("mulligan", new JsonObject().Add("active", m.Active)
                    .Add("kept", Cards(m.Kept)).Add("thrown", Cards(m.Thrown)));
            }

            values.Add(json);
        }

        return values;
    }

    private static JsonObject Zones(TrackerPlayerState player)
    {
        return new JsonObject()
            .Add("hand", Zone(player.Hand))
            .Add("deck", Zone(player.Deck))
            .Add("graveyard", Zone(player.Graveyard))
            .Add("created", Created(player.Created));
    }

    /// <summary>
    /// count includes every card, but the array lists only cards with a key. For example, 3 cards
    /// with one unknown key give a count of 3 and 2 entries.
    /// </summary>
    private static JsonObject Zone(IReadOnlyList<RawCardRef> cards)
    {
        var array = new List<object?>(cards.Count);
        foreach (var card in cards)
        {
            if (!string.IsNullOrEmpty(card.Key))
            {
                array.Add(new JsonObject().Add("key", card.Key).Add("name", card.Name));
            }
        }

        return new JsonObject().Add("count", cards.Count).Add("cards", array);
    }

    /// <summary>
    /// Uses the same count-versus-listed rule as Zone, with the creator's name added to each entry.
    /// </summary>
    private static JsonObject Created(IReadOnlyList<CreatedCard> cards)
    {
        var array = new List<object?>(cards.Count);
        foreach (var card in cards)
        {
            if (!string.IsNullOrEmpty(card.Key))
            {
                array.Add(new JsonObject().Add("key", card.Key).Add("name", card.Name)
                    .Add("creator", card.CreatorName));
            }
        }

        return new JsonObject().Add("count", cards.Count).Add("cards", array);
    }

    /// <summary>
    /// Marker and Grouping events are left out. seq keeps the original Sequence, so skipped events
    /// show up as gaps.
    /// </summary>
    private static List<object?> Timeline(MatchSummary match)
    {
        var values = new List<object?>(match.Replay.Timeline.Count);
        foreach (var ev in match.Replay.Timeline)
        {
            // The is/or pattern tests the event kind against both values in one check.
            if (ev.Kind is TrackerEventKind.Marker or TrackerEventKind.Grouping)
            {
                continue;
            }

            values.Add(new JsonObject()
                .Add("seq", ev.Sequence)
                .Add("ms", ev.AtMilliseconds)
                .Add("kind", ev.Kind.ToString())
                .Add("type", ev.Type)
                .Add("player", ev.PlayerIndex)
                .Add("key", ev.Key)
                .Add("name", ev.Name)
                .Add("label", ev.Label));
        }

        return values;
    }

    /// <summary>
    /// Copies the reconciliation lists of mismatches, unknown event types and unattributed card ids
    /// as they stand.
    /// </summary>
    private static JsonObject Reconciled(MatchSummary match)
    {
        var reconciliation = match.Replay.Reconciliation;
        return new JsonObject()
            .Add("mismatches", Strings(reconciliation.Mismatches))
            .Add("unknownEventTypes", Strings(reconciliation.UnknownEventTypes))
            .Add("unattributedCardIds", Ints(reconciliation.UnattributedCardIds));
    }

    /// <summary>
    /// How often each card appears across the distinct decks the tracker built locally — a
    /// pool statistic rather than a per-match one.
    /// </summary>
    private static List<object?> Inclusion(MatchCorpus corpus)
    {
        // Deduplicates local decks by id. A later match overwrites an earlier one, so the last
        // identity seen wins, as in Decks.
        var decks = new Dictionary<string, DeckIdentity>(StringComparer.Ordinal);
        foreach (var match in corpus.Matches)
        {
            if (match.LocalDeck is { } local)
            {
                decks[local.Id] = local;
            }
        }

        var totals = new SortedDictionary<string, (int Decks, int Copies)>(StringComparer.Ordinal);
        foreach (var deck in decks.Values)
        {
            // Each base key is counted once per deck. Later entries that share a base key are
            // skipped and their copies are not added. For example, entries A1 with 2 copies and A2
            // with 1 copy, both with base A, give decks 1 and copies 2.
            var counted = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in deck.Cards)
            {
                var baseKey = MatchCorpus.BaseKeyOf(entry.Key);
                if (!counted.Add(baseKey))
                {
                    continue;
                }

                // When the key is new, current stays default, (0, 0), so the first deck stores (1,
                // copies).
                totals.TryGetValue(baseKey, out var current);
                totals[baseKey] = (current.Decks + 1, current.Copies + entry.Copies);
            }
        }

        var values = new List<object?>(totals.Count);
        foreach (var (baseKey, total) in totals)
        {
            values.Add(new JsonObject().Add("baseKey", baseKey).Add("decks", total.Decks)
                .Add("copies", total.Copies));
        }

        return values;
    }

    /// <summary>
    /// Swaps Win and Loss; Draw and any other value pass through unchanged.
    /// </summary>
    private static MatchOutcome Inverted(MatchOutcome outcome)
    {
        return outcome switch
        {
            MatchOutcome.Win => MatchOutcome.Loss,
            MatchOutcome.Loss => MatchOutcome.Win,
            _ => outcome,
        };
    }

    /// <summary>
    /// A null input stays null. The value is converted to UTC and written to whole seconds with a
    /// literal Z, so an offset of +02:00 at 14:30:05.7 becomes 12:30:05Z. The invariant culture
    /// keeps the digits and separators fixed.
    /// </summary>
    private static string? Iso(DateTimeOffset? value)
    {
        return value?.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
            CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Any value other than Win, Loss or Draw is written as "unknown", matching where ResultTally
    /// counts it.
    /// </summary>
    private static string OutcomeName(MatchOutcome outcome)
    {
        return outcome switch
        {
            MatchOutcome.Win => "win",
            MatchOutcome.Loss => "loss",
            MatchOutcome.Draw => "draw",
            _ => "unknown",
        };
    }

    /// <summary>
    /// Copies the values into a List&lt;object?&gt;, the same element type the other arrays in
    /// these documents use.
    /// </summary>
    private static List<object?> Strings(IReadOnlyList<string> values)
    {
        var array = new List<object?>(values.Count);
        foreach (var value in values)
        {
            array.Add(value);
        }

        return array;
    }

    private static List<object?> Ints(IReadOnlyList<int> values)
    {
        var array = new List<object?>(values.Count);
        foreach (var value in values)
        {
            array.Add(value);
        }

        return array;
    }

    /// <summary>
    /// Unlike Zone, keeps entries whose key is null or empty.
    /// </summary>
    private static List<object?> Cards(IReadOnlyList<RawCardRef> cards)
    {
        var values = new List<object?>(cards.Count);
        foreach (var card in cards)
        {
            values.Add(new JsonObject().Add("key", card.Key).Add("name", card.Name));
        }

        return values;
    }

    /// <summary>Secret key of the de-identified ids: random per process and never written.</summary>
    private static readonly byte[] IdKey = RandomNumberGenerator.GetBytes(32);

    /// <summary>Short keyed hash for de-identified ids.</summary>
    private static string ShortHash(string text)
    {
        var digest = HMACSHA256.HashData(IdKey, Encoding.UTF8.GetBytes(text));
        // Keeps the first 5 bytes of the HMAC-SHA-256 digest as 10 lowercase hex chars (40 bits),
        // e.g. "u:abc" becomes "p" plus 10 hex chars. The same key yields the same id within a run,
        // but without the secret key an id can't be recomputed from an account id or a name.
        // Distinct opponents can collide.
        return Convert.ToHexString(digest, 0, 5).ToLowerInvariant();
    }

    /// <summary>Shared win/loss/draw tally shape.</summary>
    private class ResultTally
    {
        /// <summary>
        /// N counts every call. Aborted and Complete are counted apart from the outcome, so an
        /// aborted win adds to both Aborted and Wins.
        /// </summary>
        public int N { get; private set; }
        public int Wins { get; private set; }
        public int Losses { get; private set; }
        public int Draws { get; private set; }
        public int Unknown { get; private set; }
        public int Aborted { get; private set; }
        public int Complete { get; private set; }

        public void Count(MatchSummary match)
        {
            if (match.Aborted)
            {
                Aborted++;
            }

            if (match.Complete)
            {
                Complete++;
            }

            CountOutcome(match.Outcome);
        }

        /// <summary>
        /// Protected so DeckTally can count outcomes without the aborted and complete flags of a
        /// MatchSummary.
        /// </summary>
        protected void CountOutcome(MatchOutcome outcome)
        {
            N++;
            switch (outcome)
            {
                case MatchOutcome.Win:
                    Wins++;
                    break;
                case MatchOutcome.Loss:
                    Losses++;
                    break;
                case MatchOutcome.Draw:
                    Draws++;
                    break;
                default:
                    Unknown++;
                    break;
            }
        }

        public JsonObject Json()
        {
            return new JsonObject()
                .Add("n", N)
                .Add("wins", Wins)
                .Add("losses", Losses)
                .Add("draws", Draws)
                .Add("unknown", Unknown)
                .Add("aborted", Aborted)
                .Add("complete", Complete);
        }
    }

    /// <summary>
    /// Its Count(MatchOutcome) is an overload next to the inherited Count(MatchSummary), not an
    /// override.
    /// </summary>
    private sealed class DeckTally : ResultTally
    {
        public string Id { get; init; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Commander { get; set; }
        public bool Local { get; set; }
        public IReadOnlyList<DeckCompositionEntry> Cards { get; set; } = Array.Empty<DeckCompositionEntry>();

        public void Count(MatchOutcome outcome) => CountOutcome(outcome);
    }

    private sealed class PlayerTally
    {
        /// <summary>
        /// Maps each distinct non-blank name to how many matches reported it.
        /// </summary>
        private readonly Dictionary<string, int> _names = new(StringComparer.Ordinal);
        private int _matches, _wins, _losses, _draws, _unknown;
        public string Id { get; init; } = string.Empty;

        public void Name(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            // Adds one to an existing name, or starts a new name at 1.
            _names[name] = _names.TryGetValue(name, out var count) ? count + 1 : 1;
        }

        public void Count(MatchOutcome outcome)
        {
            _matches++;
            switch (outcome)
            {
                case MatchOutcome.Win:
                    _wins++;
                    break;
                case MatchOutcome.Loss:
                    _losses++;
                    break;
                case MatchOutcome.Draw:
                    _draws++;
                    break;
                default:
                    _unknown++;
                    break;
            }
        }

        /// <summary>The name seen most often — ties break alphabetically for a stable output.</summary>
        public string? MostCommonName()
        {
            // Starting from null and 0, the first name met always wins because every stored count
            // is at least 1. A tie goes to the ordinally smaller name, so {"b":2,"a":2} yields
            // "a". With no names the result is null.
            string? best = null;
            int bestCount = 0;
            foreach (var (name, count) in _names)
            {
                if (count > bestCount || (count == bestCount && string.CompareOrdinal(name, best) < 0))
                {
                    best = name;
                    bestCount = count;
                }
            }

            return best;
        }

        public JsonObject Json(string id, bool local, string? name)
        {
            return new JsonObject()
                .Add("id", id)
                .Add("local", local)
                .Add("name", name)
                .Add("n", _matches)
                .Add("wins", _wins)
                .Add("losses", _losses)
                .Add("draws", _draws)
                .Add("unknown", _unknown);
        }
    }
}

/// <summary>
/// Builds <c>modes.json</c>: every match type, with its Prestige XP base values.
/// The matches detail file carries only the type string, so this table explains what an
/// xp estimate was assumed from.
/// </summary>
public static class MatchModeDataset
{
    /// <summary>
    /// Entries follow the order of modes.Modes. Nullable XP fields are written as null when absent.
    /// The content version is written once, at the top level.
    /// </summary>
    public static JsonObject Document(MatchModes modes)
    {
        var values = new List<object?>(modes.Modes.Count);
        foreach (var mode in modes.Modes)
        {
            values.Add(new JsonObject()
                .Add("type", mode.Type)
                .Add("value", mode.Value)
                .Add("enabled", mode.Enabled)
                .Add("xpForWin", mode.XpForWin)
                .Add("xpPerRound", mode.XpPerRound)
                .Add("xpPerTowerDestroyed", mode.XpPerTowerDestroyed)
                .Add("baseXpPerWin", mode.BaseXpPerWin)
                .Add("weeklyBonus", mode.WeeklyBonus));
        }

        return new JsonObject().Add("prestigeXpVersion", modes.ContentVersion).Add("modes", values);
    }
}

/// <summary>One assignable match type and its Prestige XP base values.</summary>
public sealed class MatchMode
{
    public string Type { get; init; } = string.Empty;
    public int Value { get; init; }
    public bool? Enabled { get; init; }
    public long? XpForWin { get; init; }
    public long? XpPerRound { get; init; }
    public long? XpPerTowerDestroyed { get; init; }
    public long? BaseXpPerWin { get; init; }
    public bool? WeeklyBonus { get; init; }
}
