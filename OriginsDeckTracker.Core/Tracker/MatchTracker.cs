/*
 * Builds a running model of one match from two inputs. OnEvent translates, logs, routes and
 * applies raw game events, and OnSnapshot applies per-player state snapshots and learns card
 * owners from them. Card ownership is the shared state: _ownerByCardId is filled by snapshots,
 * placements and summons, and it resolves events that carry a card id but no player index. Kills
 * of cards with no known owner are parked and replayed once RememberOwner learns the owner.
 * Creations recorded on CardCreated are completed when a CardSummoned event points back to them by
 * CreateEventId. Mulligan calls reach only the local player named in Meta, so SetMeta must come
 * first for them to have any effect.
 */
using OriginsDeckTracker.Core.Model;
using OriginsDeckTracker.Core.Replay;

namespace OriginsDeckTracker.Core.Tracker;

/// The per-match tracking state machine. Consumes the normalized game event timeline
/// plus raw state snapshots, and attributes cards to players from that same stream.
public sealed class MatchTracker
{
    /// <summary>
    /// Players are added lazily by Player(), so any lookup by index registers that player.
    /// </summary>
    private readonly Dictionary<int, PlayerTracker> _players = new();
    private readonly List<TrackerEvent> _timeline = new();
    /// <summary>
    /// Count of Unknown-kind events per Type; only the keys are exposed.
    /// </summary>
    private readonly Dictionary<string, int> _unknownTypes = new(StringComparer.Ordinal);
    private readonly Dictionary<TrackerEventKind, int> _kindCounts = new();
    /// <summary>
    /// Last write wins, so a later snapshot or placement can reassign a card to another player.
    /// </summary>
    private readonly Dictionary<int, int> _ownerByCardId = new();
    /// <summary>
    /// Keyed by the CardCreated event's own Id, which a later CardSummoned refers to through
    /// CreateEventId.
    /// </summary>
    private readonly Dictionary<int, CreatedCard> _createdByEventId = new();
    /// <summary>
    /// Card ids known to come from a creation; they supply the created flag passed to
    /// ObservePublicCard.
    /// </summary>
    private readonly HashSet<int> _createdCardIds = new();
    /// <summary>
    /// Kill times, in arrival order, for card ids whose owner was unknown when the kill arrived.
    /// </summary>
    private readonly Dictionary<int, List<long>> _pendingKills = new();
    /// <summary>
    /// Card ids seen with no resolvable owner; an id leaves this set as soon as RememberOwner
    /// records an owner for it.
    /// </summary>
    private readonly HashSet<int> _unattributedCardIds = new();

    public SessionMeta? Meta { get; private set; }
    public SessionEnd? End { get; private set; }
    public MatchResultSummary? Result { get; private set; }
    public bool Ended => End is not null;
    /// <summary>
    /// Never decreases, since events and snapshots both update it through Math.Max.
    /// </summary>
    public long AtMilliseconds { get; private set; }

    /// Events in arrival order.
    public IReadOnlyList<TrackerEvent> Timeline => _timeline;
    public int EventCount => _timeline.Count;
    public int SnapshotCount { get; private set; }
    public IReadOnlyDictionary<TrackerEventKind, int> KindCounts => _kindCounts;

    /// Event types seen that were translated as unknown, in ordinal order.
    public IReadOnlyList<string> UnknownEventTypes =>
        _unknownTypes.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray();

    public IReadOnlyCollection<int> UnattributedCardIds => _unattributedCardIds;

    /// Creations not yet attributed to any player.
    public int UnattributedCreationCount
    {
        get
        {
            var count = 0;
            foreach (var created in _createdByEventId.Values)
                if (created.PlayerIndex < 0) count++;
            return count;
        }
    }
    public string? LastPhase { get; private set; }

    /// <summary>
    /// Builds a new sorted array on each read.
    /// </summary>
    public IReadOnlyList<PlayerTracker> Players =>
        _players.Values.OrderBy(p => p.PlayerIndex).ToArray();

    public void SetMeta(SessionMeta meta) => Meta = meta;

    /// <summary>
    /// These calls do nothing when Meta is unset or its LocalPlayerIndex is negative, because
    /// LocalPlayer() then returns null.
    /// </summary>
    public void BeginMulligan() => LocalPlayer()?.BeginMulligan();
    public void SetMulliganSelection(int cardId, bool selected) =>
        LocalPlayer()?.SetMulliganSelection(cardId, selected);
    public void EndMulligan() => LocalPlayer()?.EndMulligan();
    public void SetMulligan(MulliganRecord mulligan) => LocalPlayer()?.SetMulligan(mulligan);
    public MulliganRecord? LocalMulligan => LocalPlayer()?.Mulligan;

    private PlayerTracker? LocalPlayer()
    {
        var index = Meta?.LocalPlayerIndex ?? -1;
        return index >= 0 ? Player(index) : null;
    }

    /// <summary>
    /// A decklist with a negative player index is dropped.
    /// </summary>
    public void SetDecklist(DecklistRecord decklist)
    {
        if (decklist.PlayerIndex >= 0) Player(decklist.PlayerIndex).SetDecklist(decklist);
    }

    public void OnEnd(SessionEnd end) => End = end;

    public void SetResult(MatchResultSummary result) => Result = result;

    /// <summary>
    /// Order per player: apply the snapshot, observe graveyard cards as public, then record the
    /// owner of every deck, hand and graveyard card. Recording owners can flush kills that were
    /// parked for those cards.
    /// </summary>
    public void OnSnapshot(RawStateSnapshot snapshot)
    {
        SnapshotCount++;
        AtMilliseconds = Math.Max(AtMilliseconds, snapshot.AtMilliseconds);
        foreach (var playerState in snapshot.Players)
        {
            // Entries with a negative index have no player to attach to and are skipped.
            if (playerState.PlayerIndex < 0) continue;
            var player = Player(playerState.PlayerIndex);
            player.ApplySnapshot(snapshot, playerState);
            foreach (var card in playerState.Graveyard)
            {
                // Graveyard cards without a key are not observed, but their owner is still
                // recorded below.
                if (!string.IsNullOrEmpty(card.Key))
                    player.ObservePublicCard(card.Key, card.Name, card.Id, true, snapshot.AtMilliseconds, WasCreated(card.Id), card.Token);
            }
            RememberOwner(playerState.Deck, playerState.PlayerIndex);
            RememberOwner(playerState.Hand, playerState.PlayerIndex);
            RememberOwner(playerState.Graveyard, playerState.PlayerIndex);
        }
    }

    public void OnEvent(RawGameEvent gameEvent)
    {
        // 1. Interpret the raw game event into a normalized tracker event.
        var trackerEvent = EventTranslator.Translate(gameEvent);

        // 2. Log it to the tracker timeline.
        _timeline.Add(trackerEvent);
        // Keeps a running count of events per kind.
        _kindCounts[trackerEvent.Kind] = _kindCounts.TryGetValue(trackerEvent.Kind, out var seen) ? seen + 1 : 1;
        AtMilliseconds = Math.Max(AtMilliseconds, trackerEvent.AtMilliseconds);
        if (trackerEvent.Kind == TrackerEventKind.Phase) LastPhase = trackerEvent.Type;
        if (trackerEvent.Kind == TrackerEventKind.Unknown)
            _unknownTypes[trackerEvent.Type] = _unknownTypes.TryGetValue(trackerEvent.Type, out var unknownSeen) ? unknownSeen + 1 : 1;

        // 3. Attach it to the owning player's event log.
        var owner = OwnerOf(trackerEvent);
        // Events with neither a player index nor a known card owner stay only in the timeline, and
        // their card id is flagged as unattributed.
        if (owner is not null) owner.AddEvent(trackerEvent);
        else if (trackerEvent.CardId is { } unresolvedId) _unattributedCardIds.Add(unresolvedId);

        // 4. Apply the tracker event to update the normalized decklists.
        Apply(trackerEvent, owner);
    }

    /// Per-player projection, deck display names included. This is the single object the
    /// view needs - it holds no tracker reference.
    /// A concealed view shows the opponent's decklist as deduced from the cards seen;
    /// the local player's view is unaffected.
    public MatchState BuildState()
    {
        var localIndex = Meta?.LocalPlayerIndex ?? -1;
        var concealed = Meta?.HideOpponent ?? false;
        var states = new List<TrackerPlayerState>();
        foreach (var player in Players)
        {
            // Nothing is hidden without Meta or with HideOpponent off. Otherwise a player is
            // hidden only when HiddenInfo.IsOpponent holds for its index against the local index.
            var hidden = concealed && HiddenInfo.IsOpponent(player.PlayerIndex, localIndex);
            states.Add(new TrackerPlayerState
            {
                PlayerIndex = player.PlayerIndex,
                Hidden = hidden,
                HasSettled = player.HasSettled,
                Mana = player.Mana,
                BaseMana = player.BaseMana,
                DeckName = player.DeckName,
                Hand = player.Hand,
                Deck = player.Deck,
                Graveyard = player.Graveyard,
                Created = player.Created,
                Mulligan = player.Mulligan,
                Decklist = hidden ? player.DeducedDecklist() : player.Composition,
                LastEvent = player.Events.Count > 0 ? player.Events[^1].Describe() : null,
            });
        }
        return new MatchState
        {
            Meta = Meta,
            AtMilliseconds = AtMilliseconds,
            Ended = Ended,
            EndReason = End?.Reason,
            EventCount = EventCount,
            SnapshotCount = SnapshotCount,
            LastPhase = LastPhase,
            Result = Result,
            Players = states,
        };
    }

    public ReconciliationReport Reconcile() => Reconciliation.Build(this);

    /// <summary>
    /// Null when no snapshot, placement or summon has yet tied this card id to a player.
    /// </summary>
    internal int? OwnerOfCard(int cardId) =>
        _ownerByCardId.TryGetValue(cardId, out var owner) ? owner : null;

    /// <summary>
    /// Get-or-create, so callers never receive null, and each new index appears from then on in
    /// Players and in BuildState.
    /// </summary>
    internal PlayerTracker Player(int playerIndex)
    {
        if (!_players.TryGetValue(playerIndex, out var player))
        {
            player = new PlayerTracker(playerIndex);
            _players[playerIndex] = player;
        }
        return player;
    }

    /// <summary>
    /// Events whose owner is null mostly change nothing. The exceptions are CardCreated, which is
    /// recorded regardless; CardSummoned, whose owner can still come from its creation record; and
    /// CardKilled, which is parked.
    /// </summary>
    private void Apply(TrackerEvent trackerEvent, PlayerTracker? owner)
    {
        switch (trackerEvent.Kind)
        {
            case TrackerEventKind.CardCreated:
                RememberCreation(trackerEvent);
                break;
            case TrackerEventKind.CardSummoned:
                RememberSummon(trackerEvent, owner);
                // Only summons not linked to a creation are observed here, with the created flag
                // false. The card counts as public unless its container is Hand or Deck, so a null
                // container also counts as public.
                if (trackerEvent.CreateEventId is null && owner is not null)
                                        owner.ObservePublicCard(
                                                trackerEvent.Key,
                                                trackerEvent.Name,
                                                trackerEvent.CardId ?? -1,
                                                trackerEvent.Container is not "Hand" and not "Deck",
                                                trackerEvent.AtMilliseconds,
                                                false,
                                                trackerEvent.Token);
                break;
            case TrackerEventKind.CardPlaced:
                if (trackerEvent.CardId is { } placedId && owner is not null)
                {
                    // Recording the owner here can release kills that were parked for this card.
                    owner.AddPlaced(placedId);
                    RememberOwner(placedId, owner.PlayerIndex);
                }
                break;
            case TrackerEventKind.CardMoved:
                if (trackerEvent.CardId is { } movedId && owner is not null)
                {
                    // The zone is recorded before observing, and the observation's public flag
                    // follows the same Hand/Deck rule as for summons.
                    owner.AddLeftCapturedZones(movedId, trackerEvent.Container);
                    owner.ObservePublicCard(
                        trackerEvent.Key,
                        trackerEvent.Name,
                        movedId,
                        trackerEvent.Container is not "Hand" and not "Deck",
                        trackerEvent.AtMilliseconds,
                        WasCreated(movedId),
                        trackerEvent.Token);
                }
                break;
            case TrackerEventKind.CardKilled:
                if (trackerEvent.CardId is { } killedId)
                {
                    if (owner is not null)
                    {
                        owner.AddKilled(killedId, trackerEvent.AtMilliseconds);
                        owner.ObservePublicCard(
                            trackerEvent.Key,
                            trackerEvent.Name,
                            killedId,
                            true,
                            trackerEvent.AtMilliseconds,
                            WasCreated(killedId),
                            trackerEvent.Token);
                    }
                    else PendingKill(killedId, trackerEvent.AtMilliseconds);
                }
                break;
            case TrackerEventKind.CardRevealed:
                if (trackerEvent.CardId is { } revealedId && owner is not null)
                    owner.ObservePublicCard(
                        trackerEvent.Key,
                        trackerEvent.Name,
                        revealedId,
                        owner.HasLeftCapturedZones(revealedId),
                        trackerEvent.AtMilliseconds,
                        WasCreated(revealedId),
                        trackerEvent.Token);
                break;
        }
    }

    /// <summary>
    /// The owner is -1 when the event has none, and the record joins a player's list only when the
    /// owner is known. The related card id, if present, marks that card as created.
    /// </summary>
    private void RememberCreation(TrackerEvent trackerEvent)
    {
        // The record is completed when CardSummoned supplies the instance.
        var created = new CreatedCard
        {
            Key = trackerEvent.Key ?? string.Empty,
            Name = trackerEvent.Name ?? string.Empty,
            PlayerIndex = trackerEvent.PlayerIndex ?? -1,
            CreatorName = trackerEvent.CreatorName,
            AtMilliseconds = trackerEvent.AtMilliseconds,
            CardId = trackerEvent.RelatedCardId,
        };
        // TryAdd keeps the first record if an event id repeats, and the repeat adds nothing.
        if (!_createdByEventId.TryAdd(trackerEvent.Id, created)) return;
        if (created.PlayerIndex >= 0) Player(created.PlayerIndex).AddCreated(created);
        if (created.CardId is { } relatedId) _createdCardIds.Add(relatedId);
    }

    private bool WasCreated(int cardId) => _createdCardIds.Contains(cardId);

    /// <summary>
    /// Owner precedence, for example: a creation record owned by player 1 wins over an event owned
    /// by player 0, which gives 1. Without such a record, the owner resolved by OwnerOf is used,
    /// then the event's player index, then -1.
    /// </summary>
    private void RememberSummon(TrackerEvent trackerEvent, PlayerTracker? owner)
    {
        if (trackerEvent.CardId is not { } cardId) return;
        // A linked summon marks its card as created before the owner check, so this happens even
        // if the summon is then left unattributed.
        if (trackerEvent.CreateEventId is not null) _createdCardIds.Add(cardId);
        CreatedCard? created = trackerEvent.CreateEventId is int eventId &&
            _createdByEventId.TryGetValue(eventId, out var recordedCreation)
            ? recordedCreation
            : null;
        var ownerIndex = created is { PlayerIndex: >= 0 }
            ? created.PlayerIndex
            : owner?.PlayerIndex ?? trackerEvent.PlayerIndex ?? -1;
        // A summon with no owner is only flagged as unattributed; unlike a kill, nothing is parked
        // for replay.
        if (ownerIndex < 0)
        {
            _unattributedCardIds.Add(cardId);
            return;
        }

        // A deck card played from hand is not a created card: only its zones and owner are kept.
        if (trackerEvent.CreateEventId is null)
        {
            Player(ownerIndex).AddLeftCapturedZones(cardId, trackerEvent.Container);
            RememberOwner(cardId, ownerIndex);
            return;
        }

        // A summon linked to a creation with no matching record still gets one, so the card shows
        // up among the owner's created cards.
        if (created is null)
        {
            // This fallback record already carries its owner, so the PlayerIndex < 0 branch below
            // does not add it a second time.
            created = new CreatedCard
            {
                Key = trackerEvent.Key ?? string.Empty,
                Name = trackerEvent.Name ?? string.Empty,
                PlayerIndex = ownerIndex,
                AtMilliseconds = trackerEvent.AtMilliseconds,
                Container = trackerEvent.Container,
            };
            Player(ownerIndex).AddCreated(created);
        }
        // A card id taken from the creation's related card is kept, and the summoned id only fills
        // an empty slot.
        if (created.CardId is null)
        {
            created.CardId = cardId;
        }
        // The container always reflects the latest summon of this creation.
        created.Container = trackerEvent.Container;
        // A creation recorded without an owner gets one here and joins that player's list, which
        // removes it from UnattributedCreationCount.
        if (created.PlayerIndex < 0)
        {
            created.PlayerIndex = ownerIndex;
            Player(ownerIndex).AddCreated(created);
        }
        Player(ownerIndex).AddLeftCapturedZones(cardId, trackerEvent.Container);
        RememberOwner(cardId, ownerIndex);
    }

    private PlayerTracker? OwnerOf(TrackerEvent trackerEvent)
    {
        // The event's own index wins. A non-null negative index does not fall back to the card
        // map, since ?? only replaces null, so the result is then null.
        var ownerIndex = trackerEvent.PlayerIndex ??
            (trackerEvent.CardId is { } cardId ? OwnerOfCard(cardId) : null);
        return ownerIndex is >= 0 ? Player(ownerIndex.Value) : null;
    }

    private void RememberOwner(IReadOnlyList<RawCardRef> cards, int playerIndex)
    {
        foreach (var card in cards)
            RememberOwner(card.Id, playerIndex);
    }

    /// <summary>
    /// Reassigning an owner also clears the unattributed flag and replays every parked kill time,
    /// in order, onto the new owner.
    /// </summary>
    private void RememberOwner(int cardId, int playerIndex)
    {
        _ownerByCardId[cardId] = playerIndex;
        _unattributedCardIds.Remove(cardId);
        if (_pendingKills.Remove(cardId, out var killMoments))
        {
            var player = Player(playerIndex);
            foreach (var atMilliseconds in killMoments)
                player.AddKilled(cardId, atMilliseconds);
        }
    }

    /// <summary>
    /// Repeated kills of the same card id all keep their times, in arrival order.
    /// </summary>
    private void PendingKill(int cardId, long atMilliseconds)
    {
        if (!_pendingKills.TryGetValue(cardId, out var moments))
        {
            moments = new List<long>(1);
            _pendingKills[cardId] = moments;
        }
        moments.Add(atMilliseconds);
    }
}
