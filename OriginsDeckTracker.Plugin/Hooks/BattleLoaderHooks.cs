/*
 * Reports the battle loader's lifecycle to MatchObserver. Two postfixes announce that a load has
 * begun, tagged "offline" or "assets". Three more announce that loading ended, each tagged with
 * the name of the loader method that ran.
 */
using HarmonyLib;
using KoinGames.Game.Battle.Systems;
using OriginsDeckTracker.Plugin.Match;

namespace OriginsDeckTracker.Plugin.Hooks
{
    [HarmonyPatch(typeof(ClientBattleLoader), nameof(ClientBattleLoader.LoadOfflineBattle))]
    internal static class OfflineBattleLoadPatch
    {
        [HarmonyPostfix]
        private static void AfterLoadStarts(ClientBattleLoader __instance, BattleParameters __0)
        {
            MatchObserver.OnBattleLoading(__instance, __0, "offline");
        }
    }

    [HarmonyPatch(typeof(ClientBattleLoader), nameof(ClientBattleLoader.WaitForLoadBattleAssets))]
    internal static class BattleAssetsLoadPatch
    {
        [HarmonyPostfix]
        private static void AfterLoadStarts(ClientBattleLoader __instance, BattleParameters __0)
        {
            // Same observer call as the offline patch, with a different tag so MatchObserver can
            // tell which entry point began the load.
            MatchObserver.OnBattleLoading(__instance, __0, "assets");
        }
    }

    // Every exit from a loading match; nothing else is guaranteed to end a game that failed
    // before Initialize.
    [HarmonyPatch(typeof(ClientBattleLoader), nameof(ClientBattleLoader.Release))]
    internal static class BattleLoaderReleasePatch
    {
        [HarmonyPostfix]
        private static void AfterRelease() => MatchObserver.OnBattleLoadingEnded("Release");
    }

    [HarmonyPatch(typeof(ClientBattleLoader), nameof(ClientBattleLoader.ReportLoadFailed))]
    internal static class BattleLoadFailedPatch
    {
        [HarmonyPostfix]
        private static void AfterFailure() => MatchObserver.OnBattleLoadingEnded("ReportLoadFailed");
    }

    [HarmonyPatch(typeof(ClientBattleLoader), nameof(ClientBattleLoader.OnServerAbortMatch))]
    internal static class ServerAbortMatchPatch
    {
        [HarmonyPostfix]
        private static void AfterAbort() => MatchObserver.OnBattleLoadingEnded("OnServerAbortMatch");
    }
}
