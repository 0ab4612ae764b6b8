/*
 * Harmony postfixes on the mulligan phase controller report each accepted add or remove command to
 * MatchObserver, passing the command's first argument (bound by position through __0) and true for
 * an add or false for a remove.
 */
using HarmonyLib;
using KoinGames.Game.Battle.Rules.Standard;
using OriginsDeckTracker.Plugin.Match;

namespace OriginsDeckTracker.Plugin.Hooks;

[HarmonyPatch(typeof(MulliganPhaseController), nameof(MulliganPhaseController.TryAddMulliganCommand))]
internal static class MulliganAddPatch
{
    [HarmonyPostfix]
    private static void Postfix(int __0, bool __result)
    {
        // Postfixes run after the original method, so __result holds its outcome; failed commands
        // are skipped and the observer sees only accepted changes.
        if (__result) MatchObserver.OnMulliganSelection(__0, true);
    }
}

[HarmonyPatch(typeof(MulliganPhaseController), nameof(MulliganPhaseController.TryRemoveMulliganCommand))]
internal static class MulliganRemovePatch
{
    [HarmonyPostfix]
    private static void Postfix(int __0, bool __result)
    {
        if (__result) MatchObserver.OnMulliganSelection(__0, false);
    }
}
