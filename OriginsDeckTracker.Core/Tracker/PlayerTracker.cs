using OriginsDeckTracker.Core.Model;
using OriginsDeckTracker.Core.Replay;

namespace OriginsDeckTracker.Core.Tracker;

/// <summary>
/// Everything known about one player: the decklist, the mulligan, and the
/// zones as the last snapshot saw them together with every event that moved a
/// card.
/// </summary>
public sealed class PlayerTracker
{
    /// <summary>
    /// Null until the first selection change or the end of the mulligan, then frozen so later hand
    /// snapshots do not rewrite the opening hand.
    /// </summary>
    private List<RawCardRef>? _mulliganOpening;
    private bool _mulliganActive;
    private readonly List<CreatedCard> _created = [];
    private readonly List<TrackerEvent> _events = [];
    /// <summary>
    /// Kept in arrival order with repeats; the reconciliation dedupes and sorts before reporting.
    /// </summary>
    private readonly List<int> _killed = [];
    private readonly List<int> _placed = [];
    /// <summary>
    /// Keeps order and repeats for reporting, while the set beside it answers membership lookups.
    /// </summary>
    private readonly List<int> _leftCapturedZones = [];
    private readonly HashSet<int> _leftCapturedZoneIds = [];
    private readonly HashSet<int> _observed = [];
    /// <summary>
    /// Overwritten on every snapshot, so it holds the latest time a card sat in a hand, deck or
    /// graveyard.
    /// </summary>
    private readonly Dictionary<int, long> _lastSeenAtMs = [];
    private readonly Dictionary<int, long> _killAtMs = [];
    // face-up public cards found anywhere in the match, keyed by the card key
    private readonly Dictionary<string, ObservedCard> _observedCards = new(StringComparer.Ordinal);
    // per observed key, the distinct card instance ids known spent
    private readonly Dictionary<string, HashSet<int>> _spentByKey = new(StringComparer.Ordinal);
    // hand | deck | graveyard: the last captured public snapshot
    private IReadOnlyList<RawCardRef> _hand = Array.Empty<RawCardRef>();
    private IReadOnlyList<RawCardRef> _deck = Array.Empty<RawCardRef>();
    private IReadOnlyList<RawCardRef> _graveyard = Array.Empty<RawCardRef>();
    /// <summary>
    /// Ids marked for the mulligan; only ones present in the hand at selection time can be added,
    /// though removal needs no such check.
    /// </summary>
    private readonly HashSet<int> _mulliganThrown = [];

    public IReadOnlyList<DeckCompositionEntry> Composition { get; private set; } = Array.Empty<DeckCompositionEntry>();
    public string DeckName { get; private set; } = string.Empty;

    internal PlayerTracker(int playerIndex) => PlayerIndex = playerIndex;

    public int PlayerIndex { get; }

    public DecklistRecord? Decklist { get; private set; }

    public IReadOnlyList<RawCardRef> Hand => _hand;

    public MulliganRecord? Mulligan { get; private set; }

    public IReadOnlyList<RawCardRef> Deck => _deck;

    public IReadOnlyList<RawCardRef> Graveyard => _graveyard;

    public int Mana { get; private set; }

    public int BaseMana { get; private set; }

    /// <summary>The deck as it was dealt: the first captured zone snapshot.</summary>
    public IReadOnlyList<RawCardRef>? OpeningDeck { get; private set; }

    public string? OpeningTrigger { get; private set; }

    public bool HasSettled { get; private set; }

    public long SettledAtMilliseconds { get; private set; }

    public int SnapshotCount { get; private set; }

    public IReadOnlyList<CreatedCard> Created => _created;

    public IReadOnlyList<int> Killed => _killed;

    public IReadOnlyList<int> Placed => _placed;

    /// <summary>Cards that left the captured zones for a container the capture does not cover.</summary>
    public IReadOnlyList<int> LeftCapturedZones => _leftCapturedZones;

    public IReadOnlyCollection<int> ObservedIds => _observed;

    public IReadOnlyList<TrackerEvent> Events => _events;

    public int CapturedCardCount => _hand.Count + _deck.Count + _graveyard.Count;

    internal void SetDecklist(DecklistRecord decklist)
    {
        Decklist = decklist;
        Composition = DeckComposition.FromDecklist(decklist.Cards);
    }

    internal void BeginMulligan()
    {
        _mulliganActive = true;
        _mulliganOpening = null;
        _mulliganThrown.Clear();
        Mulligan = null;
    }

    /// <summary>
    /// Ignored outside a mulligan. A selection that changes nothing leaves the verdict untouched,
    /// so repeated toggles cost nothing.
    /// </summary>
    internal void SetMulliganSelection(int cardId, bool selected)
    {
        if (!_mulliganActive)
        {
            return;
        }

        // only cards that are in the hand
        if (selected && !_hand.Any(card => card.Id == cardId))
        {
            return;
        }

        var changed = selected ? _mulliganThrown.Add(cardId) : _mulliganThrown.Remove(cardId);
        if (!changed)
        {
            return;
        }

        // The hand at the first real change becomes the opening, so a card drawn later is not
        // mistaken for one dealt.
        _mulliganOpening ??= [.. _hand];
        Mulligan = BuildMulligan();
    }

    /// <summary>
    /// Repeat calls are no-ops once the mulligan is closed. If nothing was ever selected, the
    /// current hand becomes the opening and everything is kept.
    /// </summary>
    internal void EndMulligan()
    {
        if (!_mulliganActive)
        {
            return;
        }

        _mulliganActive = false;
        _mulliganOpening ??= [.. _hand];
        Mulligan = BuildMulligan();
    }

    /// <summary>Sets the mulligan verdict directly.</summary>
    internal void SetMulligan(MulliganRecord mulligan) => Mulligan = mulligan;

    /// <summary>
    /// Splits the opening hand into kept and thrown in hand order; a card counts once even if it
    /// appears in both lists.
    /// </summary>
    private MulliganRecord BuildMulligan()
    {
        var opening = _mulliganOpening ?? [.. _hand];
        var kept = new List<RawCardRef>(opening.Count);
        var thrown = new List<RawCardRef>(_mulliganThrown.Count);
        var placed = new HashSet<int>();
        foreach (var card in opening)
        {
            placed.Add(card.Id);
            if (_mulliganThrown.Contains(card.Id))
            {
                thrown.Add(card);
            }
            else
            {
                kept.Add(card);
            }
        }

        // a thrown card that was not in the opening hand still belongs in the verdict
        foreach (var id in _mulliganThrown)
        {
            if (placed.Add(id))
            {
                thrown.Add(new RawCardRef { Id = id });
            }
        }

        // Active stays true for verdicts built mid-mulligan, so readers can tell a provisional
        // choice from a final one.
        return new MulliganRecord { Active = _mulliganActive, Kept = kept, Thrown = thrown };
    }

    /// <summary>
    /// The first snapshot fixes the opening deck and its trigger for good; later snapshots replace
    /// the zones wholesale.
    /// </summary>
    internal void ApplySnapshot(RawStateSnapshot snapshot, RawPlayerState player)
    {
        if (OpeningDeck is null)
        {
            OpeningDeck = player.Deck;
            OpeningTrigger = snapshot.Trigger;
        }

        _hand = player.Hand;
        _deck = player.Deck;
        _graveyard = player.Graveyard;
        Mana = player.Mana;
        BaseMana = player.BaseMana;

        // An empty name never overwrites one learned earlier.
        if (player.DeckName.Length > 0)
        {
            DeckName = player.DeckName;
        }

        HasSettled = true;
        SettledAtMilliseconds = snapshot.AtMilliseconds;
        SnapshotCount++;

        foreach (var card in player.Hand)
        {
            Observe(card.Id, snapshot.AtMilliseconds);
        }

        foreach (var card in player.Deck)
        {
            Observe(card.Id, snapshot.AtMilliseconds);
        }

        foreach (var card in player.Graveyard)
        {
            Observe(card.Id, snapshot.AtMilliseconds);
        }
    }

    internal void AddEvent(TrackerEvent trackerEvent) => _events.Add(trackerEvent);

    internal void AddCreated(CreatedCard card) => _created.Add(card);

    /// <summary>
    /// A card may be killed more than once; every kill is listed, but the timing check compares
    /// against the first.
    /// </summary>
    internal void AddKilled(int cardId, long atMilliseconds)
    {
        _killed.Add(cardId);
        // the first kill sticks
        _killAtMs.TryAdd(cardId, atMilliseconds);
    }

    internal void AddPlaced(int cardId)
    {
        _placed.Add(cardId);
        // a placed card has left the captured zones
        _leftCapturedZones.Add(cardId);
        _leftCapturedZoneIds.Add(cardId);
    }

    /// <summary>
    /// A null container or a captured one is not a departure, so only moves into an uncovered
    /// container are recorded.
    /// </summary>
    internal void AddLeftCapturedZones(int cardId, string? container)
    {
        if (container is not null && !Containers.IsCaptured(container))
        {
            _leftCapturedZones.Add(cardId);
            _leftCapturedZoneIds.Add(cardId);
        }
    }

    internal bool HasLeftCapturedZones(int cardId) => _leftCapturedZoneIds.Contains(cardId);

    /// <summary>
    /// Records a face-up public card under its key, and its instance id when the
    /// card is known spent. A token's key is taken back out instead. A card from
    /// a creation event is recorded only when its key is already observed or is
    /// a commander of the composition.
    /// </summary>
    internal void ObservePublicCard(string key, string name, int cardId, bool spent, long atMilliseconds, bool created = false, bool token = false)
    {
        if (string.IsNullOrEmpty(key))
        {
            return;
        }

        // A token is not part of any decklist, so its key is dropped from both the seen cards and
        // the spent counts.
        if (token)
        {
            ForgetObservedCard(key);
            return;
        }

        // True for any card not from a creation, or one whose key is already known or is a
        // commander; only unseen created main-deck cards are skipped.
        var shouldRecord = !created
            || _observedCards.ContainsKey(key)
            || Composition.Any(entry => entry.Key == key && entry.Role == DeckCardRole.Commander);
        if (shouldRecord)
        {
            if (!_observedCards.TryGetValue(key, out var observed))
            {
                observed = new ObservedCard { Key = key, Name = name ?? string.Empty, FirstSeenAtMilliseconds = atMilliseconds };
                _observedCards[key] = observed;
            }
            else if (observed.Name.Length == 0 && !string.IsNullOrEmpty(name))
            {
                observed.Name = name;
            }
        }

        // Ids of 0 or below are not counted as spent, so a spent card without a real instance id
        // lowers no remaining count.
        if (!spent || cardId <= 0)
        {
            return;
        }

        if (!_spentByKey.TryGetValue(key, out var ids))
        {
            ids = [];
            _spentByKey[key] = ids;
        }
        // A set, so the same instance reported spent twice counts once.
        ids.Add(cardId);
    }

    /// <summary>Takes a key back out of the observation pool.</summary>
    private void ForgetObservedCard(string key)
    {
        _observedCards.Remove(key);
        _spentByKey.Remove(key);
    }

    /// <summary>
    /// The commanders of the composition, followed by the observed main-deck
    /// cards in first-seen order, each with its copies and how many remain
    /// after the spent ones, floored at 0.
    /// </summary>
    internal IReadOnlyList<DeckCompositionEntry> DeducedDecklist()
    {
        var entries = new List<DeckCompositionEntry>(Composition.Count + _observedCards.Count);
        var listed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in Composition)
        {
            // a commander is a decklist card by definition, kept under its own role
            if (entry.Role == DeckCardRole.Commander)
            {
                entries.Add(entry);
                listed.Add(entry.Key);
            }
        }

        // Sorting by first sight gives a stable, play-ordered list; ties keep no guaranteed order.
        var observed = new List<ObservedCard>(_observedCards.Values);
        observed.Sort((left, right) => left.FirstSeenAtMilliseconds.CompareTo(right.FirstSeenAtMilliseconds));
        foreach (var card in observed)
        {
            // Commanders are already listed, and keys whose role is not main-deck are left out.
            if (listed.Contains(card.Key) || DeckComposition.RoleOf(card.Key) != DeckCardRole.Main)
            {
                continue;
            }

            // Each creation of this key adds a copy. Example: 2 listed copies, 1 created and 4
            // spent ids gives Remaining max(0, 3 - 4) = 0.
            var copies = DeckComposition.CopiesOf(card.Key) + CreatedCopiesOf(card.Key);
            var spent = _spentByKey.TryGetValue(card.Key, out var spentIds) ? spentIds.Count : 0;
            entries.Add(new DeckCompositionEntry
            {
                Key = card.Key,
                Name = card.Name,
                Copies = copies,
                Role = DeckCardRole.Main,
                Deduced = true,
                Remaining = Math.Max(0, copies - spent)
            });
            listed.Add(card.Key);
        }

        return entries;
    }

    private int CreatedCopiesOf(string key)
    {
        var copies = 0;
        foreach (var created in _created)
        {
            if (string.Equals(created.Key, key, StringComparison.Ordinal))
            {
                copies++;
            }
        }

        return copies;
    }

    /// <summary>
    /// Card ids we once saw but that are in none of the captured zones now.
    /// </summary>
    internal IReadOnlyList<int> Departures()
    {
        var current = new HashSet<int>();
        foreach (var card in _hand)
        {
            current.Add(card.Id);
        }

        foreach (var card in _deck)
        {
            current.Add(card.Id);
        }

        foreach (var card in _graveyard)
        {
            current.Add(card.Id);
        }

        var departed = new List<int>();
        foreach (var id in _observed)
        {
            if (!current.Contains(id))
            {
                departed.Add(id);
            }
        }

        departed.Sort();
        return departed;
    }

    /// <summary>True when the card was seen in a zone at or after its first kill.</summary>
    internal bool WasSeenAfterKill(int cardId, out long lastSeenAtMs, out long killedAtMs)
    {
        lastSeenAtMs = _lastSeenAtMs.TryGetValue(cardId, out var seen) ? seen : -1;
        killedAtMs = _killAtMs.TryGetValue(cardId, out var killed) ? killed : -1;
        // Equal times count as after the kill, because a snapshot at the kill instant already
        // shows where the card landed.
        return lastSeenAtMs >= 0 && lastSeenAtMs >= killedAtMs;
    }

    internal bool WasEverObserved(int cardId) => _observed.Contains(cardId);

    private void Observe(int cardId, long atMilliseconds)
    {
        _observed.Add(cardId);
        _lastSeenAtMs[cardId] = atMilliseconds;
    }
}
