/*
 * Passes game events added to the client rules on to MatchObserver. AddGameEvent events go one at
 * a time, and AddGameEvents collections are passed whole.
 */
using System.Collections.Generic;
using HarmonyLib;
using KoinGames.Game.Battle.Rules;
using KoinGames.Maple.Battle.Events;
using OriginsDeckTracker.Plugin.Match;
using Il2CppInterop.Runtime;

namespace OriginsDeckTracker.Plugin.Hooks
{
    [HarmonyPatch(typeof(ClientGameRules), nameof(ClientGameRules.AddGameEvent))]
    internal static class AddGameEventPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ClientGameRules __instance, GameEvent gameEvent)
        {
            MatchObserver.OnGameEvent(__instance, gameEvent);
        }
    }

    // Some events land through this batch form instead of AddGameEvent, so we hear them too.
    [HarmonyPatch(typeof(ClientGameRules), nameof(ClientGameRules.AddGameEvents))]
    internal static class AddGameEventsPatch
    {
        /// <summary>
        /// A prefix, unlike the single-event postfix, so the observer receives the collection
        /// before AddGameEvents itself runs over it.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(ClientGameRules __instance, Il2CppSystem.Collections.Generic.IEnumerable<GameEvent> gameEvents)
        {
            MatchObserver.OnGameEvents(__instance, gameEvents);
        }
    }
}
