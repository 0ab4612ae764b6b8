/*
 * Forwards the client game rules' lifecycle to MatchObserver: initialization, phase changes, each
 * rendered state, leaving the battle, and match results, plus entering and leaving the mulligan
 * phase. Each rules patch passes its instance straight through. EndMatch and EndMatchEarly share
 * one observer call and are told apart only by a string tag.
 */
using HarmonyLib;
using KoinGames.Game.Battle.Rules;
using KoinGames.Game.Battle.Rules.Standard;
using KoinGames.Game.Battle.Systems;
using KoinGames.Maple.Battle.Events;
using KoinGames.Maple.Battle.Rules;
using KoinGames.Maple.Battle.State;
using OriginsDeckTracker.Plugin.Match;

namespace OriginsDeckTracker.Plugin.Hooks
{
    [HarmonyPatch(typeof(ClientGameRules), nameof(ClientGameRules.Initialize))]
    internal static class MatchInitializePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ClientGameRules __instance, BattleParameters __1)
        {
            MatchObserver.OnMatchInitialized(__instance, __1);
        }
    }

    [HarmonyPatch(typeof(ClientGameRules), "OnPhaseChanged")]
    internal static class PhaseChangedPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ClientGameRules __instance, Phase newPhase)
        {
            MatchObserver.OnPhaseChanged(__instance, newPhase);
        }
    }

    [HarmonyPatch(typeof(ClientGameRules), nameof(ClientGameRules.ExitBattle))]
    internal static class ExitBattlePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ClientGameRules __instance, bool userWantsToPlayAgain)
        {
            MatchObserver.OnExitBattle(__instance, userWantsToPlayAgain);
        }
    }

    // The state just rendered, passed on together with the rules.
    [HarmonyPatch(typeof(ClientGameRules), nameof(ClientGameRules.OnRenderState))]
    internal static class RenderStatePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ClientGameRules __instance, IReadOnlyStateSnapshot __0)
        {
            MatchObserver.OnRenderState(__instance, __0);
        }
    }

    [HarmonyPatch(typeof(ClientGameRules), nameof(ClientGameRules.EndMatch))]
    internal static class EndMatchPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ClientGameRules __instance, MatchResults matchResults)
        {
            MatchObserver.OnMatchResults(__instance, matchResults, "EndMatch");
        }
    }

    [HarmonyPatch(typeof(ClientGameRules), nameof(ClientGameRules.EndMatchEarly))]
    internal static class EndMatchEarlyPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ClientGameRules __instance, MatchResults matchResults)
        {
            MatchObserver.OnMatchResults(__instance, matchResults, "EndMatchEarly");
        }
    }

    [HarmonyPatch(typeof(MulliganPhaseController), "OnEnter")]
    internal static class MulliganEnterPatch
    {
        [HarmonyPostfix]
        private static void Postfix() => MatchObserver.OnMulliganEnter();
    }

    // Runs before the mulligan phase is left.
    [HarmonyPatch(typeof(MulliganPhaseController), "OnExit")]
    internal static class MulliganExitPatch
    {
        [HarmonyPrefix]
        private static void Prefix() => MatchObserver.OnMulliganExit();
    }
}
