using System;
using BepInEx.Logging;
using OriginsDeckTracker.Core.Output;

namespace OriginsDeckTracker.Plugin.Match
{
    // The home screen names its tab so the panel can pick a view to feed; "other" is any other screen.
    internal static class ScreenState
    {
        private static ManualLogSource _log;
        private static bool _failureLogged;

        /// <summary>
        /// Resets the last written key and the one-time warning, so a re-initialize writes again
        /// and can warn again.
        /// </summary>
        public static void Initialize(ManualLogSource log, string sessionsRoot)
        {
            _log = log;
            _root = sessionsRoot;
            _last = string.Empty;
            _failureLogged = false;
        }

        // Left behind by a client that died without telling us, and nothing writes the file until a
        // tab is clicked.
        public static void ClearLeftover()
        {
            // Without a root nothing is cleared and _last stays as it was.
            if (string.IsNullOrEmpty(_root)) return;
            ScreenMarker.Clear(_root);
            // Forgetting the last key makes the next write go through even if it matches the
            // cleared state.
            _last = string.Empty;
        }

        public static void Battle() => Write("battle", string.Empty);

        public static void Away() => Write("other", string.Empty);

        // The home scene stays up while a tab cover sits over it, so the tab names the screen.
        public static void Home(string tab) => Write("home", tab);

        public static void Other(string tab) => Write("other", tab);

        public static void Write(string screen, string tab)
        {
            if (string.IsNullOrEmpty(_root)) return;
            string key = screen + "|" + tab;
            // Screen and tab joined with "|" form the dedupe key, so "other" with different tabs
            // counts as different.
            if (key == _last) return;
            try
            {
                ScreenMarker.Write(_root, screen, tab);
                // Set only after a successful write, so a failed write is retried on the next call
                // with the same state.
                _last = key;
            }
            catch (Exception ex)
            {
                // Only the first failure is logged until Initialize runs again.
                if (_failureLogged) return;
                _failureLogged = true;
                _log?.LogWarning($"[screen] marker write failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        private static string _root = string.Empty;
        private static string _last = string.Empty;
    }
}
