// Stands in for the game's battle client: the battle parameters and loader (KoinGames.Game.Battle.Systems), the
// client rules (KoinGames.Game.Battle.Rules) with their event history and settled display state, the mulligan
// phase controller (KoinGames.Game.Battle.Rules.Standard) that accepts and refuses mulligan commands, phases and
// match results (KoinGames.Maple.Battle.Rules) and the client's phases (KoinGames.Game.Battle). The methods the
// plug-in patches are declared on their own class, one overload each, not inlined.
using System.Runtime.CompilerServices;
using KoinGames.Game.Battle.Rules;
using KoinGames.Game.Battle.Systems;
using KoinGames.Maple.Battle.Events;
using KoinGames.Maple.Battle.Player;
using KoinGames.Maple.Battle.Rules;
using KoinGames.Maple.Battle.State;
using KoinGames.Maple.UserData;
using Il2CppList = Il2CppSystem.Collections.Generic;

namespace KoinGames.Game.Battle.Systems
{
    public enum MatchType { None = 0, Ranked = 1, Casual = 2, Practice = 3, Boss = 4, RoomBattle = 5 }

    public sealed class BattleParameters : Il2CppSystem.Object
    {
        public BattleParameters(IntPtr pointer) : base(pointer) { }
        public BattleParameters() => Users = new Il2CppList.List<BattleUserProfile>();

        public MatchType MatchType { get => Get<MatchType>(); set => Set(value); }
        public int LocalPlayerIndex { get => Get<int>(); set => Set(value); }
        public Il2CppList.List<BattleUserProfile> Users { get => Get<Il2CppList.List<BattleUserProfile>>(); private set => Set(value); }
        public bool IsBotMatch { get => Get<bool>(); set => Set(value); }
        public bool IsPracticeBot { get => Get<bool>(); set => Set(value); }
        public bool IsTutorial { get => Get<bool>(); set => Set(value); }
        public bool IsSpectator { get => Get<bool>(); set => Set(value); }
        public bool IsReplay { get => Get<bool>(); set => Set(value); }
        public bool IsRoomBattle { get => Get<bool>(); set => Set(value); }
        public bool HidesRankDisplay { get => Get<bool>(); set => Set(value); }
        public bool IsBossFight { get => Get<bool>(); set => Set(value); }
        public bool AwardsNoVictoryPoints { get => Get<bool>(); set => Set(value); }
        public bool IsEarlyFtueMatch { get => Get<bool>(); set => Set(value); }
    }

    /// <summary>Loads a battle's assets; an online load is flagged by the matchmaking that started it.</summary>
    public sealed class ClientBattleLoader : UnityEngine.MonoBehaviour
    {
        public ClientBattleLoader() { }
        public ClientBattleLoader(IntPtr pointer) : base(pointer) { }

        public bool _isOnlineLoad { get => Get<bool>(); set => Set(value); }
        public BattleParameters? Loading { get => Get<BattleParameters>(); private set => Set(value); }
        public string? FailureReason { get => Get<string>(); private set => Set(value); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadOfflineBattle(BattleParameters parameters)
        {
            _isOnlineLoad = false;
            WaitForLoadBattleAssets(parameters);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WaitForLoadBattleAssets(BattleParameters parameters) => Loading = parameters;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Release() => Loading = null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReportLoadFailed(string reason) => FailureReason = reason;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnServerAbortMatch() => Loading = null;
    }
}

namespace KoinGames.Maple.Battle.Rules
{
    public class Phase : Il2CppSystem.Object
    {
        public Phase() { }
        public Phase(IntPtr pointer) : base(pointer) { }
    }

    public sealed class MatchPlayerResult : Il2CppSystem.Object
    {
        public MatchPlayerResult(IntPtr pointer) : base(pointer) { }

        public MatchPlayerResult(bool didWin, bool didForfeit = false)
        {
            DidWin = didWin;
            DidForfeit = didForfeit;
        }

        public bool DidWin { get => Get<bool>(); private set => Set(value); }
        public bool DidForfeit { get => Get<bool>(); private set => Set(value); }
    }

    /// <summary>The outcome of a match, one entry per player index.</summary>
    public sealed class MatchResults : Il2CppSystem.Object
    {
        public MatchResults(IntPtr pointer) : base(pointer) { }
        public MatchResults() => Players = new Il2CppList.List<MatchPlayerResult>();

        public bool DidAbort { get => Get<bool>(); set => Set(value); }
        public Il2CppList.List<MatchPlayerResult> Players { get => Get<Il2CppList.List<MatchPlayerResult>>(); private set => Set(value); }
    }
}

namespace KoinGames.Game.Battle
{
    public sealed class MulliganPhase : Phase { }

    public sealed class TurnPhase : Phase { }
}

namespace KoinGames.Game.Battle.Rules
{
    /// <summary>
    /// One match on the client: Initialize deals each user's deck to a player in the state; events go into the
    /// history; the state last rendered is the settled display state.
    /// </summary>
    public sealed class ClientGameRules : UnityEngine.MonoBehaviour
    {
        public ClientGameRules(IntPtr pointer) : base(pointer) { }
        public ClientGameRules() => EventHistory = new Il2CppList.List<GameEvent>();

        public bool IsOnlineMatch { get => Get<bool>(); private set => Set(value); }
        public string OnlineMatchId { get => Get<string>(); set => Set(value); }
        public string AnalyticsMatchId { get => Get<string>(); set => Set(value); }
        public int LocalPlayerIndex { get => Get<int>(); private set => Set(value); }
        public int OpponentPlayerIndex { get => Get<int>(); private set => Set(value); }
        public bool HasMatchEndTeardownBegun { get => Get<bool>(); private set => Set(value); }
        public Il2CppList.List<GameEvent> EventHistory { get => Get<Il2CppList.List<GameEvent>>(); private set => Set(value); }
        public IReadOnlyStateSnapshot State { get => Get<IReadOnlyStateSnapshot>(); private set => Set(value); }
        public Phase? CurrentPhase { get => Get<Phase>(); private set => Set(value); }
        public MatchResults? Results { get => Get<MatchResults>(); private set => Set(value); }
        private IReadOnlyStateSnapshot? Settled { get => Get<IReadOnlyStateSnapshot>(); set => Set(value); }

        public bool TryGetSettledDisplayState(out IReadOnlyStateSnapshot state)
        {
            state = Settled!;
            return state is not null;
        }

        /// <summary>Player n's cards get ids from (n + 1) * 100 on, in deck order.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(ClientBattleLoader loader, BattleParameters parameters)
        {
            IsOnlineMatch = loader._isOnlineLoad;
            LocalPlayerIndex = parameters.LocalPlayerIndex;
            OpponentPlayerIndex = 1 - parameters.LocalPlayerIndex;
            State = new IReadOnlyStateSnapshot();
            for (var index = 0; index < parameters.Users.Count; index++)
                State.Players.Add(new IReadOnlyBattlePlayer(index, parameters.Users[index], (index + 1) * 100));
        }

        /// <summary>The phase machine moves on.</summary>
        public void EnterPhase(Phase phase) => OnPhaseChanged(phase);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnPhaseChanged(Phase newPhase) => CurrentPhase = newPhase;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRenderState(IReadOnlyStateSnapshot state) => Settled = state;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddGameEvent(GameEvent gameEvent) => EventHistory.Add(gameEvent);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddGameEvents(Il2CppList.IEnumerable<GameEvent> gameEvents)
        {
            var events = gameEvents.TryCast<Il2CppList.IReadOnlyList<GameEvent>>()!;
            for (var index = 0; index < events.Count; index++) EventHistory.Add(events[index]);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndMatch(MatchResults matchResults) => Results = matchResults;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndMatchEarly(MatchResults matchResults) => Results = matchResults;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExitBattle(bool userWantsToPlayAgain) => HasMatchEndTeardownBegun = true;
    }
}

namespace KoinGames.Game.Battle.Rules.Standard
{
    /// <summary>
    /// The local player's mulligan: while entered, a card in hand can be selected once and unselected; on exit
    /// each selected card goes under the deck and the top card is drawn in its place.
    /// </summary>
    public sealed class MulliganPhaseController : Il2CppSystem.Object
    {
        public MulliganPhaseController(IntPtr pointer) : base(pointer) { }

        public MulliganPhaseController(ClientGameRules rules)
        {
            Rules = rules;
            Selected = new List<int>();
        }

        private ClientGameRules Rules { get => Get<ClientGameRules>(); set => Set(value); }
        private List<int> Selected { get => Get<List<int>>(); set => Set(value); }
        public bool IsActive { get => Get<bool>(); private set => Set(value); }

        private IReadOnlyBattlePlayer Local => Rules.State.Players[Rules.LocalPlayerIndex];

        /// <summary>The phase machine enters and leaves the mulligan.</summary>
        public void Enter() => OnEnter();

        public void Exit() => OnExit();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnter()
        {
            Selected.Clear();
            IsActive = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnExit()
        {
            IsActive = false;
            foreach (var cardId in Selected)
            {
                Local.Move(InHand(cardId)!, Local.Hand, Local.Deck);
                Local.Move(Local.Deck.Cards[0], Local.Deck, Local.Hand);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryAddMulliganCommand(int cardId)
        {
            if (!IsActive || InHand(cardId) is null || Selected.Contains(cardId)) return false;
            Selected.Add(cardId);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryRemoveMulliganCommand(int cardId) => IsActive && Selected.Remove(cardId);

        private KoinGames.Maple.Battle.Cards.BattleCard? InHand(int cardId)
        {
            var hand = Local.Hand.Cards;
            for (var index = 0; index < hand.Count; index++)
                if (hand[index] is KoinGames.Maple.Battle.Cards.BattleCard card && card.Id == cardId) return card;
            return null;
        }
    }
}
