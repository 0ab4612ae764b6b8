using System;
using HarmonyLib;
using KoinGames.Game.Home.Navigation;
using KoinGames.Game.Home.Shell;
using OriginsDeckTracker.Plugin.Match;

namespace OriginsDeckTracker.Plugin.Hooks
{
    // The tab is taken from the navigation calls themselves. The covered state is tracked too: a
    // cover sits over the home scene without replacing it, so Current alone would keep reporting
    // the tab underneath.
    internal static class HomeScreenHooks
    {
        // Every setter can run more than once for the same state; only a change is written.
        private static void Mark(HomeNavigator navigator)
        {
            // Any failure reading the navigator is swallowed, so the screen state stays at its
            // last written value.
            if (navigator == null) return;
            try
            {
                var current = navigator.Current;
                // Home counts only while uncovered; a covered home is reported as other with the
                // Home tab.
                if (current == HomeTab.Home && !navigator.IsCovered)
                    ScreenState.Home(current.ToString());
                else
                    ScreenState.Other(current.ToString());
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Marks the starting tab, since no setter may run before the first navigation.
        /// </summary>
        [HarmonyPatch(typeof(HomeShellController), nameof(HomeShellController.Initialize))]
        internal static class InitializePatch
        {
            private static void Postfix(HomeShellController __instance)
                => HomeScreenHooks.Mark(__instance._navigator);
        }

        [HarmonyPatch(typeof(HomeShellController), nameof(HomeShellController.OpenTab))]
        internal static class OpenTabPatch
        {
            private static void Postfix(HomeShellController __instance, HomeTab __0)
            {
                // Mark returns at once without a navigator, so the branch below handles that case
                // alone.
                HomeScreenHooks.Mark(__instance._navigator);
                // No navigator: the opened tab alone names the screen.
                if (__instance._navigator == null)
                {
                    if (__0 == HomeTab.Home) ScreenState.Home(__0.ToString());
                    else ScreenState.Other(__0.ToString());
                }
            }
        }

        /// <summary>
        /// Patched by name because OnDestroy is not public; leaving the home shell reports other
        /// with no tab.
        /// </summary>
        [HarmonyPatch(typeof(HomeShellController), "OnDestroy")]
        internal static class DestroyPatch
        {
            private static void Postfix() => ScreenState.Away();
        }

        // The setters carry the navigation itself, so reading both back afterwards is complete.
        [HarmonyPatch(typeof(HomeNavigator), nameof(HomeNavigator.Current), MethodType.Setter)]
        internal static class CurrentChangedPatch
        {
            private static void Postfix(HomeNavigator __instance)
                => HomeScreenHooks.Mark(__instance);
        }

        [HarmonyPatch(typeof(HomeNavigator), nameof(HomeNavigator.IsCovered), MethodType.Setter)]
        internal static class CoveredChangedPatch
        {
            private static void Postfix(HomeNavigator __instance)
                => HomeScreenHooks.Mark(__instance);
        }
    }
}
