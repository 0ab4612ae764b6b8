// Stands in for the game's battle events (KoinGames.Maple.Battle.Events): GameEvent with its envelope (Id,
// EventType, DebugName, Tags, Parent) and one class per event the tracker's EventTranslator table names, with the
// payload properties that table reads. The plug-in reads the payload by reflection, so these live in the same
// assembly as GameEvent and each has a public (IntPtr) constructor.
using KoinGames.Maple.Battle.Cards;
using KoinGames.Maple.UserData;

namespace KoinGames.Maple.Battle.Events
{
    public enum GameEventType { Action, Trigger, System }

    public enum GameEventTagType { Private, Public, FromServer }

    public sealed class GameEventTag : Il2CppSystem.Object
    {
        public GameEventTag(IntPtr pointer) : base(pointer) { }
        public GameEventTag(GameEventTagType type) => Type = type;

        public GameEventTagType Type { get => Get<GameEventTagType>(); private set => Set(value); }
    }

    public class GameEvent : Il2CppSystem.Object
    {
        public GameEvent(IntPtr pointer) : base(pointer) { }

        protected GameEvent(int id)
        {
            Id = id;
            Tags = new Il2CppSystem.Collections.Generic.List<GameEventTag>();
        }

        public int Id { get => Get<int>(); private set => Set(value); }
        public GameEventType EventType { get => Get<GameEventType>(); set => Set(value); }
        public string DebugName { get => Get<string>(); set => Set(value); }
        public Il2CppSystem.Collections.Generic.List<GameEventTag> Tags { get => Get<Il2CppSystem.Collections.Generic.List<GameEventTag>>(); private set => Set(value); }
        public GameEvent Parent { get => Get<GameEvent>(); set => Set(value); }
    }

    /// <summary>The battle's card zones.</summary>
    public enum CardContainer { Deck, Hand, Board, Graveyard, SpellArea, CommanderLounge, Purgatory }

    /// <summary>An event about one card of one player.</summary>
    public abstract class CardEvent : GameEvent
    {
        protected CardEvent(IntPtr pointer) : base(pointer) { }
        protected CardEvent(int id) : base(id) { }

        public BattleCard Card { get => Get<BattleCard>(); set => Set(value); }
        public int PlayerIndex { get => Get<int>(); set => Set(value); }
    }

    /// <summary>A card event that puts the card into a zone.</summary>
    public abstract class CardMoveEvent : CardEvent
    {
        protected CardMoveEvent(IntPtr pointer) : base(pointer) { }
        protected CardMoveEvent(int id) : base(id) { }

        public CardContainer ToContainer { get => Get<CardContainer>(); set => Set(value); }
    }

    public sealed class DrawCardEvent : CardMoveEvent
    {
        public DrawCardEvent(IntPtr pointer) : base(pointer) { }
        public DrawCardEvent(int id) : base(id) { }
    }

    public sealed class SummonCardEvent : CardMoveEvent
    {
        public SummonCardEvent(IntPtr pointer) : base(pointer) { }
        public SummonCardEvent(int id) : base(id) { }

        /// <summary>The creation a created card was summoned from; null for a card from the deck.</summary>
        public GameEvent CreateEvent { get => Get<GameEvent>(); set => Set(value); }
    }

    public sealed class MoveCardEvent : CardMoveEvent
    {
        public MoveCardEvent(IntPtr pointer) : base(pointer) { }
        public MoveCardEvent(int id) : base(id) { }
    }

    public sealed class PlayerMoveCardActionEvent : CardMoveEvent
    {
        public PlayerMoveCardActionEvent(IntPtr pointer) : base(pointer) { }
        public PlayerMoveCardActionEvent(int id) : base(id) { }
    }

    public sealed class MulliganCardEvent : CardEvent
    {
        public MulliganCardEvent(IntPtr pointer) : base(pointer) { }
        public MulliganCardEvent(int id) : base(id) { }
    }

    public sealed class DiscardCardEvent : CardEvent
    {
        public DiscardCardEvent(IntPtr pointer) : base(pointer) { }
        public DiscardCardEvent(int id) : base(id) { }
    }

    public sealed class BurnCardEvent : CardEvent
    {
        public BurnCardEvent(IntPtr pointer) : base(pointer) { }
        public BurnCardEvent(int id) : base(id) { }
    }

    public sealed class RevealCardEvent : CardEvent
    {
        public RevealCardEvent(IntPtr pointer) : base(pointer) { }
        public RevealCardEvent(int id) : base(id) { }
    }

    public sealed class PlaceCardEvent : CardEvent
    {
        public PlaceCardEvent(IntPtr pointer) : base(pointer) { }
        public PlaceCardEvent(int id) : base(id) { }

        public string Slot { get => Get<string>(); set => Set(value); }
    }

    public sealed class TransformCardEvent : CardEvent
    {
        public TransformCardEvent(IntPtr pointer) : base(pointer) { }
        public TransformCardEvent(int id) : base(id) { }

        public UserCardData NewCard { get => Get<UserCardData>(); set => Set(value); }
    }

    public sealed class CopyCardEvent : CardEvent
    {
        public CopyCardEvent(IntPtr pointer) : base(pointer) { }
        public CopyCardEvent(int id) : base(id) { }

        public BattleCard Copy { get => Get<BattleCard>(); set => Set(value); }
    }

    public sealed class SwapCardsEvent : CardEvent
    {
        public SwapCardsEvent(IntPtr pointer) : base(pointer) { }
        public SwapCardsEvent(int id) : base(id) { }

        public BattleCard OtherCard { get => Get<BattleCard>(); set => Set(value); }
    }

    public sealed class CreateCardEvent : GameEvent
    {
        public CreateCardEvent(IntPtr pointer) : base(pointer) { }
        public CreateCardEvent(int id) : base(id) { }

        /// <summary>The card created, as its card data.</summary>
        public UserCardData Card { get => Get<UserCardData>(); set => Set(value); }
        public int CreatedCardId { get => Get<int>(); set => Set(value); }
        public int PlayerIndex { get => Get<int>(); set => Set(value); }
        public BattleCard Creator { get => Get<BattleCard>(); set => Set(value); }
    }

    public sealed class KillCardEvent : GameEvent
    {
        public KillCardEvent(IntPtr pointer) : base(pointer) { }
        public KillCardEvent(int id) : base(id) { }

        public BattleCard Card { get => Get<BattleCard>(); set => Set(value); }
        public BattleCard Killer { get => Get<BattleCard>(); set => Set(value); }
    }

    /// <summary>An amount one card deals to another.</summary>
    public abstract class CardAmountEvent : GameEvent
    {
        protected CardAmountEvent(IntPtr pointer) : base(pointer) { }
        protected CardAmountEvent(int id) : base(id) { }

        public BattleCard Target { get => Get<BattleCard>(); set => Set(value); }
        public BattleCard Source { get => Get<BattleCard>(); set => Set(value); }
        public int Amount { get => Get<int>(); set => Set(value); }
    }

    public sealed class HealCardEvent : CardAmountEvent
    {
        public HealCardEvent(IntPtr pointer) : base(pointer) { }
        public HealCardEvent(int id) : base(id) { }
    }

    public sealed class DamageCardEvent : CardAmountEvent
    {
        public DamageCardEvent(IntPtr pointer) : base(pointer) { }
        public DamageCardEvent(int id) : base(id) { }
    }

    public sealed class CombatEvent : GameEvent
    {
        public CombatEvent(IntPtr pointer) : base(pointer) { }
        public CombatEvent(int id) : base(id) { }

        public BattleCard Attacker { get => Get<BattleCard>(); set => Set(value); }
        public BattleCard Defender { get => Get<BattleCard>(); set => Set(value); }
    }

    public sealed class AbilityResolvedEvent : GameEvent
    {
        public AbilityResolvedEvent(IntPtr pointer) : base(pointer) { }
        public AbilityResolvedEvent(int id) : base(id) { }

        public BattleCard Source { get => Get<BattleCard>(); set => Set(value); }
        public string AbilityName { get => Get<string>(); set => Set(value); }
    }

    public sealed class LocationRevealedEvent : GameEvent
    {
        public LocationRevealedEvent(IntPtr pointer) : base(pointer) { }
        public LocationRevealedEvent(int id) : base(id) { }

        public UserCardData Location { get => Get<UserCardData>(); set => Set(value); }
    }

    public sealed class TowerUpgradedEvent : GameEvent
    {
        public TowerUpgradedEvent(IntPtr pointer) : base(pointer) { }
        public TowerUpgradedEvent(int id) : base(id) { }

        public BattleCard Tower { get => Get<BattleCard>(); set => Set(value); }
        public int PlayerIndex { get => Get<int>(); set => Set(value); }
        public int Level { get => Get<int>(); set => Set(value); }
    }

    public sealed class ShuffleDeckEvent : GameEvent
    {
        public ShuffleDeckEvent(IntPtr pointer) : base(pointer) { }
        public ShuffleDeckEvent(int id) : base(id) { }

        public int PlayerIndex { get => Get<int>(); set => Set(value); }
    }

    /// <summary>A turn boundary of one player.</summary>
    public abstract class TurnEvent : GameEvent
    {
        protected TurnEvent(IntPtr pointer) : base(pointer) { }
        protected TurnEvent(int id) : base(id) { }

        public int PlayerIndex { get => Get<int>(); set => Set(value); }
        public int TurnNumber { get => Get<int>(); set => Set(value); }
    }

    public sealed class TurnStartedEvent : TurnEvent
    {
        public TurnStartedEvent(IntPtr pointer) : base(pointer) { }
        public TurnStartedEvent(int id) : base(id) { }
    }

    public sealed class TurnEndedEvent : TurnEvent
    {
        public TurnEndedEvent(IntPtr pointer) : base(pointer) { }
        public TurnEndedEvent(int id) : base(id) { }
    }

    public sealed class MatchStartedEvent : GameEvent
    {
        public MatchStartedEvent(IntPtr pointer) : base(pointer) { }
        public MatchStartedEvent(int id) : base(id) { }
    }

    public sealed class MatchEndedEvent : GameEvent
    {
        public MatchEndedEvent(IntPtr pointer) : base(pointer) { }
        public MatchEndedEvent(int id) : base(id) { }

        public string Reason { get => Get<string>(); set => Set(value); }
    }

    public sealed class SimulationEndedEvent : GameEvent
    {
        public SimulationEndedEvent(IntPtr pointer) : base(pointer) { }
        public SimulationEndedEvent(int id) : base(id) { }
    }

    public sealed class MulliganStartedEvent : GameEvent
    {
        public MulliganStartedEvent(IntPtr pointer) : base(pointer) { }
        public MulliganStartedEvent(int id) : base(id) { }
    }

    public sealed class MarkerEvent : GameEvent
    {
        public MarkerEvent(IntPtr pointer) : base(pointer) { }
        public MarkerEvent(int id) : base(id) { }

        public string Label { get => Get<string>(); set => Set(value); }
    }

    public sealed class EventGroupEvent : GameEvent
    {
        public EventGroupEvent(IntPtr pointer) : base(pointer) { }
        public EventGroupEvent(int id) : base(id) { }

        public string GroupName { get => Get<string>(); set => Set(value); }
    }
}
