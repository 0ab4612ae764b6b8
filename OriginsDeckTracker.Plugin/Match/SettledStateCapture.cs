using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using KoinGames.Game.App.MapleIntegration;
using KoinGames.Game.Battle.Rules;
using KoinGames.Maple.Battle.Cards;
using KoinGames.Maple.Battle.Player;
using KoinGames.Maple.Battle.State;
using UnityEngine;
using OriginsDeckTracker.Core.Model;
using OriginsDeckTracker.Core.Tracker;

namespace OriginsDeckTracker.Plugin.Match
{
    // Adapter over the active ClientGameRules' settled display state.
    //
    // The client reads only its own deck. An opponent's held cards are not identified here; only
    // their ids are kept.
    internal static class SettledStateCapture
    {
        // Opponent reads are stripped: an opponent's hand and deck are never named.
        private const bool StrippedOpponentReads = true;
        /// <summary>
        /// Swallows any exception and returns the fallback.
        /// </summary>
        private static T Try<T>(Func<T> read, T fallback)
        {
            try { return read(); }
            catch { return fallback; }
        }

        public static RawStateSnapshot Capture(ClientGameRules rules, string trigger, long atMilliseconds,
            IReadOnlyStateSnapshot rendered = null)
        {
            // The snapshot a callback came with wins; otherwise the settled display state is read.
            IReadOnlyStateSnapshot state = rendered;
            // TryGetSettledDisplayState is only consulted when no rendered state was passed in.
            if (state == null && rules != null)
                rules.TryGetSettledDisplayState(out state);

            if (state == null) return null;

            var players = state.Players;
            int count = CountOf(players);
            // A state with no players gives no snapshot at all, not an empty one.
            if (count == 0) return null;

            int localIndex;
            // With rules absent or unreadable the local index is -1, and MayReadHeldCards decides
            // what that means for each player.
            try { localIndex = rules != null ? rules.LocalPlayerIndex : -1; }
            catch { localIndex = -1; }

            var snapshot = new List<RawPlayerState>(count);
            for (int i = 0; i < count; i++)
                snapshot.Add(CapturePlayer(players[i], localIndex));

            return new RawStateSnapshot
            {
                AtMilliseconds = atMilliseconds,
                Trigger = trigger,
                Players = snapshot
            };
        }

        // Our own hand and deck are identified from our data. An opponent's are kept as ids only.
        // Graveyards are public and always identified.
        private static RawPlayerState CapturePlayer(IReadOnlyBattlePlayer player, int localPlayerIndex)
        {
            int playerIndex = Try(() => player.PlayerIndex, -1);
            bool own = HiddenInfo.MayReadHeldCards(playerIndex, localPlayerIndex, StrippedOpponentReads);

            return new RawPlayerState
            {
                PlayerIndex = playerIndex,
                DeckName = own ? DeckName(player, playerIndex, localPlayerIndex) : string.Empty,
                Mana = Try(() => player.Mana, 0),
                BaseMana = Try(() => player.BaseMana, 0),
                Hand = Cards(player.Hand?.Cards, own),
                Deck = Cards(player.Deck?.Cards, own),
                Graveyard = Cards(player.Graveyard?.Cards, true)
            };
        }

        // The profile's deck name first, then the starting deck's, and for the local player the
        // active deck's as the last resort.
        private static string DeckName(IReadOnlyBattlePlayer player, int playerIndex, int localPlayerIndex)
        {
            string name = Try(() => player.Profile?.Deck?.DisplayName ?? string.Empty, string.Empty);
            if (name.Length == 0)
                name = Try(() => player.StartingDeck?.DisplayName ?? string.Empty, string.Empty);
            // The active deck fallback applies only when the local index is known and matches this
            // player.
            if (name.Length == 0 && localPlayerIndex >= 0 && playerIndex == localPlayerIndex)
                name = Try(() => UnityMaple.LocalUser?.ActiveDeck?.DisplayName ?? string.Empty, string.Empty);
            return name?.Trim() ?? string.Empty;
        }

        private static List<RawCardRef> Cards<T>(Il2CppSystem.Collections.Generic.IReadOnlyList<T> cards,
            bool identify) where T : Il2CppObjectBase
        {
            var refs = new List<RawCardRef>();
            if (cards == null) return refs;
            int count = CountOf(cards);
            for (int i = 0; i < count; i++)
            {
                // Null cards are skipped, so the ref count can be below the list count.
                T card = cards[i];
                if (card != null)
                    refs.Add(CaptureCard(card, identify));
            }
            return refs;
        }

        private static RawCardRef CaptureCard(Il2CppObjectBase card, bool identify)
        {
            BattleCard battleCard;
            // A card that cannot be wrapped yields an empty ref and still occupies a slot in the
            // list.
            try { battleCard = new BattleCard(card.Pointer); }
            catch { return new RawCardRef(); }

            // Id is -1 when it cannot be read.
            int id = Try(() => battleCard.Id, -1);

            // A card that may not be identified is left for the collection delta in the tracker,
            // which trusts only stable server card ids. Guessing here risks planting an opponent's
            // card into our deck as ours and corrupting every cumulative count downstream.
            if (!identify)
                return new RawCardRef { Id = id };

            var (key, name, token) = Identify(battleCard);
            return new RawCardRef { Id = id, Key = key, Name = name, Token = token };
        }

        private static (string Key, string Name, bool Token) Identify(BattleCard battleCard)
        {
            string key = Try(() => battleCard.Data?.Key ?? string.Empty, string.Empty);
            string name = Try(() => battleCard.Data?.Name ?? string.Empty, string.Empty);
            // Null means unknown; only an explicit false marks a token below.
            bool? collectible = Try(() => battleCard.Data?.IsCollectible, (bool?)null);

            // Key and name move to UserData together, so a name from Data is dropped when its key
            // was empty.
            if (key.Length == 0)
            {
                key = Try(() => battleCard.UserData?.Data?.Key ?? string.Empty, string.Empty);
                name = Try(() => battleCard.UserData?.Data?.Name ?? string.Empty, string.Empty);
            }

            // Collectible falls back to UserData even when the key came from Data.
            collectible = collectible ?? Try(() => battleCard.UserData?.Data?.IsCollectible, (bool?)null);

            // The card's own name is the last resort for display.
            if (name.Length == 0)
                name = Try(() => battleCard.Name ?? string.Empty, string.Empty);

            return (key, name, collectible == false);
        }

        private static int CountOf<T>(Il2CppSystem.Collections.Generic.IReadOnlyList<T> list)
            where T : Il2CppObjectBase
        {
            if (list == null) return 0;
            // Count comes through the collection interface; a list that will not cast reads as 0
            // and is treated as empty.
            var asCollection = list.TryCast<Il2CppSystem.Collections.Generic.IReadOnlyCollection<T>>();
            return asCollection?.Count ?? 0;
        }

        // Names one card by id from the settled display state, the same way CaptureCard does.
        public static bool TryReadPublicCard(ClientGameRules rules, int cardId, out RawCardRef card)
        {
            card = new RawCardRef();
            try
            {
                IReadOnlyStateSnapshot state = null;
                // Always reads the settled state, unlike Capture, which prefers the rendered
                // snapshot.
                if (rules == null || !rules.TryGetSettledDisplayState(out state) || state == null)
                    return false;

                IReadOnlyBattleCard found;
                if (!state.TryGetCardById(cardId, out found) || found == null)
                    return false;

                // Falls back to wrapping the pointer when the cast returns null.
                var battleCard = found.TryCast<BattleCard>() ?? new BattleCard(found.Pointer);
                var (key, name, token) = Identify(battleCard);
                // A card without a key counts as not found, even if it has a name.
                if (key.Length == 0)
                    return false;

                card = new RawCardRef { Id = cardId, Key = key, Name = name, Token = token };
                return true;
            }
            catch { return false; }
        }
    }
}
