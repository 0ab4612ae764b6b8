// Stands in for the game's card and player data: card data (KoinGames.Maple.Cards), the user's cards, decks and
// battle profiles (KoinGames.Maple.UserData), battle cards (KoinGames.Maple.Battle.Cards), the battle players with
// their hand, deck and graveyard (KoinGames.Maple.Battle.Player) and the state snapshot the rules render
// (KoinGames.Maple.Battle.State). As in Il2CppInterop, the game's read-only interfaces are classes.
using KoinGames.Maple.Battle.Cards;
using KoinGames.Maple.Battle.Player;
using KoinGames.Maple.Cards;
using KoinGames.Maple.UserData;
using Il2CppList = Il2CppSystem.Collections.Generic;

namespace KoinGames.Maple.Cards
{
    /// <summary>One card's definition.</summary>
    public sealed class CardData : Il2CppSystem.Object
    {
        public CardData(IntPtr pointer) : base(pointer) { }

        public CardData(string key, string name, bool isCollectible = true)
        {
            Key = key;
            Name = name;
            IsCollectible = isCollectible;
        }

        public string Key { get => Get<string>(); private set => Set(value); }
        public string Name { get => Get<string>(); private set => Set(value); }
        public bool IsCollectible { get => Get<bool>(); private set => Set(value); }
    }
}

namespace KoinGames.Maple.UserData
{
    /// <summary>A card the user owns.</summary>
    public sealed class UserCardData : Il2CppSystem.Object
    {
        public UserCardData(IntPtr pointer) : base(pointer) { }
        public UserCardData(CardData data) => Data = data;

        public CardData Data { get => Get<CardData>(); private set => Set(value); }
        public string Key => Data?.Key!;
    }

    public sealed class UserDeck : Il2CppSystem.Object
    {
        public UserDeck(IntPtr pointer) : base(pointer) { }

        public UserDeck(string displayName, string strippedCommanderKey)
        {
            DisplayName = displayName;
            StrippedCommanderKey = strippedCommanderKey;
            Cards = new Il2CppList.List<UserCardData>();
        }

        public string DisplayName { get => Get<string>(); private set => Set(value); }
        public string StrippedCommanderKey { get => Get<string>(); private set => Set(value); }
        public Il2CppList.List<UserCardData> Cards { get => Get<Il2CppList.List<UserCardData>>(); private set => Set(value); }
    }

    /// <summary>A player as the battle knows them.</summary>
    public sealed class BattleUserProfile : Il2CppSystem.Object
    {
        public BattleUserProfile(IntPtr pointer) : base(pointer) { }
        public BattleUserProfile() { }

        public string UserId { get => Get<string>(); set => Set(value); }
        public string DisplayName { get => Get<string>(); set => Set(value); }
        public string Rank { get => Get<string>(); set => Set(value); }
        public bool IsBot { get => Get<bool>(); set => Set(value); }
        public UserDeck Deck { get => Get<UserDeck>(); set => Set(value); }
    }
}

namespace KoinGames.Maple.Battle.Cards
{
    public class IReadOnlyBattleCard : Il2CppSystem.Object
    {
        protected IReadOnlyBattleCard() { }
        public IReadOnlyBattleCard(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>One card in a battle, made from a user's card.</summary>
    public sealed class BattleCard : IReadOnlyBattleCard
    {
        public BattleCard(IntPtr pointer) : base(pointer) { }

        public BattleCard(int id, UserCardData userData)
        {
            Id = id;
            UserData = userData;
            Data = userData.Data;
        }

        public int Id { get => Get<int>(); private set => Set(value); }
        public CardData Data { get => Get<CardData>(); private set => Set(value); }
        public UserCardData UserData { get => Get<UserCardData>(); private set => Set(value); }
        public string Key => Data?.Key!;
        public string Name => Data?.Name!;
    }
}

namespace KoinGames.Maple.Battle.Player
{
    /// <summary>One of a player's zones.</summary>
    public class CardZone : Il2CppSystem.Object
    {
        public CardZone() => Cards = new Il2CppList.List<IReadOnlyBattleCard>();
        public CardZone(IntPtr pointer) : base(pointer) { }

        public Il2CppList.List<IReadOnlyBattleCard> Cards { get => Get<Il2CppList.List<IReadOnlyBattleCard>>(); private set => Set(value); }
    }

    public sealed class IReadOnlyBattlePlayerHand : CardZone
    {
        public IReadOnlyBattlePlayerHand() { }
        public IReadOnlyBattlePlayerHand(IntPtr pointer) : base(pointer) { }
    }

    public sealed class IReadOnlyBattlePlayerDeck : CardZone
    {
        public IReadOnlyBattlePlayerDeck() { }
        public IReadOnlyBattlePlayerDeck(IntPtr pointer) : base(pointer) { }
    }

    public sealed class IReadOnlyBattlePlayerGraveyard : CardZone
    {
        public IReadOnlyBattlePlayerGraveyard() { }
        public IReadOnlyBattlePlayerGraveyard(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>
    /// A player in a battle: the deck zone dealt from their profile's deck, in its order; the starting deck lists
    /// the commander first, then those cards.
    /// </summary>
    public sealed class IReadOnlyBattlePlayer : Il2CppSystem.Object
    {
        public IReadOnlyBattlePlayer(IntPtr pointer) : base(pointer) { }

        public IReadOnlyBattlePlayer(int playerIndex, BattleUserProfile profile, int firstCardId)
        {
            PlayerIndex = playerIndex;
            Profile = profile;
            StartingDeck = new UserDeck(profile.Deck.DisplayName, profile.Deck.StrippedCommanderKey);
            StartingDeck.Cards.Add(new UserCardData(new CardData(profile.Deck.StrippedCommanderKey, string.Empty)));
            Hand = new IReadOnlyBattlePlayerHand();
            Deck = new IReadOnlyBattlePlayerDeck();
            Graveyard = new IReadOnlyBattlePlayerGraveyard();
            Board = new CardZone();
            var cards = profile.Deck.Cards;
            for (var index = 0; index < cards.Count; index++)
            {
                StartingDeck.Cards.Add(cards[index]);
                Deck.Cards.Add(new BattleCard(firstCardId + index, cards[index]));
            }
        }

        public int PlayerIndex { get => Get<int>(); private set => Set(value); }
        public int Mana { get => Get<int>(); set => Set(value); }
        public int BaseMana { get => Get<int>(); set => Set(value); }
        public BattleUserProfile Profile { get => Get<BattleUserProfile>(); private set => Set(value); }
        public UserDeck StartingDeck { get => Get<UserDeck>(); private set => Set(value); }
        public IReadOnlyBattlePlayerHand Hand { get => Get<IReadOnlyBattlePlayerHand>(); private set => Set(value); }
        public IReadOnlyBattlePlayerDeck Deck { get => Get<IReadOnlyBattlePlayerDeck>(); private set => Set(value); }
        public IReadOnlyBattlePlayerGraveyard Graveyard { get => Get<IReadOnlyBattlePlayerGraveyard>(); private set => Set(value); }
        public CardZone Board { get => Get<CardZone>(); private set => Set(value); }

        /// <summary>Moves a card from one of this player's zones to another.</summary>
        public void Move(IReadOnlyBattleCard card, CardZone from, CardZone to)
        {
            from.Cards.Remove(card);
            to.Cards.Add(card);
        }
    }
}

namespace KoinGames.Maple.Battle.State
{
    /// <summary>The battle's state: its players and their zones.</summary>
    public sealed class IReadOnlyStateSnapshot : Il2CppSystem.Object
    {
        public IReadOnlyStateSnapshot(IntPtr pointer) : base(pointer) { }
        public IReadOnlyStateSnapshot() => Players = new Il2CppList.List<IReadOnlyBattlePlayer>();

        public Il2CppList.List<IReadOnlyBattlePlayer> Players { get => Get<Il2CppList.List<IReadOnlyBattlePlayer>>(); private set => Set(value); }

        public bool TryGetCardById(int id, out IReadOnlyBattleCard card)
        {
            for (var index = 0; index < Players.Count; index++)
            {
                var player = Players[index];
                foreach (var zone in new CardZone[] { player.Hand, player.Deck, player.Graveyard, player.Board })
                    for (var position = 0; position < zone.Cards.Count; position++)
                        if (zone.Cards[position] is BattleCard found && found.Id == id) { card = found; return true; }
            }
            card = null!;
            return false;
        }
    }
}
