using BepInEx.Logging;
using KoinGames.Game.Battle;
using KoinGames.Game.Battle.Rules;
using KoinGames.Game.Battle.Systems;
using KoinGames.Maple.Battle.Events;
using KoinGames.Maple.Battle.Rules;
using KoinGames.Maple.Battle.State;
using OriginsDeckTracker.Core.Cards;
using OriginsDeckTracker.Core.Model;
using OriginsDeckTracker.Core.Output;
using UnityEngine;

namespace OriginsDeckTracker.Plugin.Match;

/// <summary>
/// The BepInEx-side observer behind the match patches: gathers what the
/// patches see and hands it to the session of the current match. Nothing is
/// observed while the app reports no working sync.
/// </summary>
internal static class MatchObserver
{
    private static ManualLogSource? _log;
    private static string _sessionsRoot = string.Empty;
    private static string _toolVersion = string.Empty;
    private static string? _gameVersion;
    private static TrackingSettings _tracking = TrackingSettings.Default;
    private static MatchSession? _session;
    private static string? _trackingPath;
    private static string? _syncMarkerPath;
    private static bool _syncDisabledLogged;
    private static bool _trackingLogged;
    private static bool _pendingAnnounced;
    private static bool _pendingFailureLogged;

    // An event recorded singly arrives again in a later batch. They are matched
    // by fingerprint and counted, so equal events of one match both survive.
    private static readonly Dictionary<string, int> RecordedSingles =
        new(StringComparer.Ordinal);

    // When the pending-match marker was first written; reported with the
    // match-start line.
    private static long _pendingTick = long.MinValue;

    public static void Initialize(
        ManualLogSource log, string sessionsRoot, string toolVersion,
        string trackingPath, string syncMarkerPath)
    {
        _log = log;
        _sessionsRoot = sessionsRoot;
        _toolVersion = toolVersion;
        _trackingPath = trackingPath;
        _syncMarkerPath = syncMarkerPath;
        _gameVersion = CardCacheVersion.ResolveDefault();
        log.LogInfo($"[match] game version {_gameVersion ?? "unknown (no card cache found)"}");
        TrackingSettings settings = ReloadTracking("plugin load");
        log.LogInfo($"[tracking] file={trackingPath ?? "<unresolved>"}; " +
            $"opponent hidden info {(settings.HideOpponent ? "on" : "off")}");
    }

    /// True while the sync marker says the running app has a working tracker
    /// credential and target; otherwise nothing is observed.
    private static bool TrackingEnabled()
    {
        // This is checked on every call, so a sync that breaks or returns mid-process takes effect
        // at the next loading or match start. The "disabled" line is logged once per lapse.
        if (SyncMarker.IsSynced(_syncMarkerPath))
        {
            _syncDisabledLogged = false;
            return true;
        }
        if (!_syncDisabledLogged)
        {
            _syncDisabledLogged = true;
            _log!.LogInfo($"[match] tracking disabled: no working tracker.example sync ({_syncMarkerPath ?? "no marker path"}); open Settings, save a tracker token and press Test connection");
        }
        return false;
    }

    /// Re-reads the tracking settings, so a settings change mid-session takes
    /// effect from the next match.
    private static TrackingSettings ReloadTracking(string when)
    {
        TrackingSettings settings = TrackingSettings.Load(_trackingPath);
        // This only labels the log line. Load receives the path whatever it is.
        bool configured = _trackingPath is not null && File.Exists(_trackingPath);
        // The line is logged on the first load and after that only when the opponent setting
        // flips, not on every reload.
        if (!_trackingLogged || settings.HideOpponent != _tracking.HideOpponent)
        {
            _trackingLogged = true;
            _log!.LogInfo($"[tracking] opponent hidden info: {(settings.HideOpponent ? "on" : "off")} " +
                $"({(configured ? "file" : "default")}, {when})");
        }
        _tracking = settings;
        return settings;
    }

    /// <summary>
    /// A battle is loading (trigger "offline" or "assets"). Writes the
    /// pending-match marker for the app; on "assets" the decks' card art keys
    /// are queued as well.
    /// </summary>
    public static void OnBattleLoading(ClientBattleLoader? loader, BattleParameters? parameters, string trigger)
    {
        if (string.IsNullOrEmpty(_sessionsRoot))
        {
            return;
        }
        if (!TrackingEnabled())
        {
            return;
        }

        ScreenState.Battle();
        try
        {
            TrackingSettings tracking = ReloadTracking(trigger);
            PendingCapture capture = PendingMatchCapture.Capture(
                parameters, loader, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                tracking.HideOpponent);
            PendingMatch? pending = capture.Match;
            if (pending is null)
            {
                _log!.LogDebug($"[loading] {trigger}: no battle parameters, nothing to announce");
                return;
            }
            PendingMarker.Write(_sessionsRoot, pending);
            // Only the first write of a load starts the stopwatch.
            if (_pendingTick == long.MinValue)
            {
                _pendingTick = Environment.TickCount64;
            }
            // Later writes in the same load only refresh the marker at debug level. The info line
            // is reset when the marker is cleared.
            if (_pendingAnnounced)
            {
                _log!.LogDebug($"[loading] {trigger}: marker refreshed");
            }
            else
            {
                _pendingAnnounced = true;
                _log!.LogInfo($"[loading] {trigger}: {pending.Source} {pending.MatchType ?? "unknown"} " +
                    $"marker written ({pending.Players.Count} player(s)): {PendingMatch.Describe(pending.Players)}");
            }
            // Card art keys are queued only on "assets", which presumably is when the decks'
            // assets are loaded.
            if (string.Equals(trigger, "assets", StringComparison.Ordinal))
            {
                CardArtExporter.QueueKeys(_log!, _sessionsRoot, capture.DeckKeys);
            }
        }
        catch (Exception exc)
        {
            // Once: a missing marker is harmless, so a broken field must not
            // be a line per loading frame.
            if (_pendingFailureLogged)
            {
                return;
            }
            _pendingFailureLogged = true;
            _log!.LogWarning($"[loading] marker could not be written; later failures are not logged: {exc.GetType().Name}: {exc.Message}");
        }
    }

    /// <summary>
    /// The loading is over (a match started, the load ended without one, or
    /// the plugin just loaded): the pending-match marker is removed.
    /// </summary>
    public static void OnBattleLoadingEnded(string reason)
    {
        // Clearing is not gated on a working sync, so a marker from before sync was lost still
        // gets removed.
        if (string.IsNullOrEmpty(_sessionsRoot))
        {
            return;
        }
        try
        {
            if (PendingMarker.Clear(_sessionsRoot))
            {
                _log!.LogInfo($"[loading] marker cleared ({reason})");
            }
            else
            {
                _log!.LogDebug($"[loading] nothing to clear ({reason})");
            }
            // This is only reset on a successful clear, so a failed clear keeps later writes at
            // debug level.
            _pendingAnnounced = false;
        }
        catch (Exception exc)
        {
            if (_pendingFailureLogged)
            {
                return;
            }
            _pendingFailureLogged = true;
            _log!.LogWarning($"[loading] marker could not be cleared; it will go stale on its own: {exc.GetType().Name}: {exc.Message}");
        }
    }

    /// A marker left over from an earlier process must not survive a relaunch.
    public static void ClearLeftoverMarker()
    {
        OnBattleLoadingEnded("plugin load");
        // This resets the stopwatch even if the clear failed, so a stale tick from before never
        // reaches the first match.
        _pendingTick = long.MinValue;
    }

    /// Match start: a new rules instance supersedes the previous session and
    /// starts a new one.
    public static void OnMatchInitialized(ClientGameRules rules, BattleParameters? parameters)
    {
        if (rules == null)
        {
            return;
        }
        if (!TrackingEnabled())
        {
            return;
        }
        ScreenState.Battle();
        try
        {
            // Sessions are keyed by the rules instance. The same instance keeps its session and
            // its recorded events, and only a different instance ends it.
            if (_session is not null && _session.Owns(rules))
            {
                // A repeated Initialize within one match keeps the session.
                _log!.LogInfo("[match] Initialize called again for the current match; ignoring");
                return;
            }
            // A new rules instance means a new match: the previous session is
            // superseded before the next one starts.
            if (_session is not null)
            {
                // The old session is told first, so its data is closed out before the new session
                // replaces it.
                _session.Superseded();
            }

            TrackingSettings tracking = ReloadTracking("match start");
            MatchIdentity? identity = null;
            // A failed identity capture is logged and the match starts with a null identity
            // instead of no session at all.
            try
            {
                identity = BattleIdentityCapture.Capture(parameters);
            }
            catch (Exception exc)
            {
                _log!.LogWarning($"[match] identity capture failed: {exc.GetType().Name}: {exc.Message}");
            }

            var session = new MatchSession(
                rules, _log!, _sessionsRoot, _toolVersion, _gameVersion,
                tracking.HideOpponent);
            _session = session;
            // Leftover fingerprints from the previous match would otherwise suppress equal events
            // of this one.
            RecordedSingles.Clear();
            session.Start(identity);
            // This has to come after Start, so the logged delay covers the whole load up to the
            // session existing.
            FinishPendingLoad();
            // The queued card art is exported from the render tick.
            PendingCapture seen = PendingMatchCapture.Capture(parameters, null, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), tracking.HideOpponent);
            CardArtExporter.QueueKeys(_log!, _sessionsRoot, seen.DeckKeys);
        }
        catch (Exception exc)
        {
            _log!.LogError($"[match] match start failed: {exc}");
        }
    }

    /// <summary>
    /// A single game event. Once recorded, its fingerprint is counted so the
    /// same event arriving again in a batch is not recorded twice.
    /// </summary>
    public static void OnGameEvent(ClientGameRules? rules, GameEvent? gameEvent)
    {
        MatchSession? session = Current(rules);
        if (session is null)
        {
            return;
        }
        try
        {
            // The fingerprint is only counted when the session actually recorded the event. An
            // event the session rejected must not cause its batch copy to be skipped.
            if (session.RecordEvent(gameEvent, "single"))
            {
                string? fingerprint = GameEventCapture.Fingerprint(gameEvent);
                if (fingerprint is not null)
                {
                    // Counted rather than flagged, so two equal events recorded singly in one
                    // match each cancel one batch copy. For example, two identical singles leave a
                    // count of 2, and a batch carrying both skips exactly two.
                    RecordedSingles[fingerprint] = RecordedSingles.GetValueOrDefault(fingerprint) + 1;
                    // The map is cleared before the next match only if it grows past 8192
                    // fingerprints. After this wholesale clear, batch copies of events already
                    // recorded singly are no longer skipped and are recorded again.
                    if (RecordedSingles.Count > 8192)
                    {
                        RecordedSingles.Clear();
                    }
                }
            }
        }
        catch (Exception exc)
        {
            _log!.LogWarning($"[events] single event failed: {exc.GetType().Name}: {exc.Message}");
        }
    }

    /// <summary>
    /// A batch of game events, read through IReadOnlyList. Events already
    /// recorded singly are skipped.
    /// </summary>
    public static void OnGameEvents(ClientGameRules? rules, Il2CppSystem.Collections.Generic.IEnumerable<GameEvent>? gameEvents)
    {
        MatchSession? session = Current(rules);
        if (session is null || gameEvents is null)
        {
            return;
        }
        try
        {
            // Only list-shaped batches can be indexed. Any other enumerable is logged and dropped
            // without recording.
            Il2CppSystem.Collections.Generic.IReadOnlyList<GameEvent>? batch =
                gameEvents.TryCast<Il2CppSystem.Collections.Generic.IReadOnlyList<GameEvent>>();
            if (batch is null)
            {
                _log!.LogWarning("[events] batch argument is not a readable list; its events are not recorded");
                return;
            }
            // The count comes from IReadOnlyCollection.
            int count = batch.TryCast<Il2CppSystem.Collections.Generic.IReadOnlyCollection<GameEvent>>()?.Count ?? 0;
            for (int i = 0; i < count; i++)
            {
                GameEvent? gameEvent = batch[i];
                if (gameEvent is null)
                {
                    continue;
                }
                string? fingerprint = GameEventCapture.Fingerprint(gameEvent);
                // An event without a fingerprint can never be matched to a single, so it is always
                // recorded from the batch.
                if (fingerprint is null || !TakeRecordedSingle(fingerprint))
                {
                    session.RecordEvent(gameEvent, "batch");
                }
            }
        }
        catch (Exception exc)
        {
            _log!.LogWarning($"[events] batch failed: {exc.GetType().Name}: {exc.Message}");
        }
    }

    private static bool TakeRecordedSingle(string fingerprint)
    {
        // A fingerprint never seen singly, or already fully consumed, returns false so the batch
        // event is recorded.
        if (!RecordedSingles.TryGetValue(fingerprint, out int count) || count <= 0)
        {
            return false;
        }
        // The entry is removed at its last use rather than left at zero, so the map only holds
        // fingerprints still owed a skip.
        if (count == 1)
        {
            RecordedSingles.Remove(fingerprint);
        }
        else
        {
            RecordedSingles[fingerprint] = count - 1;
        }
        return true;
    }

    /// <summary>
    /// A phase change of the current match.
    /// </summary>
    public static void OnPhaseChanged(ClientGameRules? rules, Phase? phase)
    {
        MatchSession? session = Current(rules);
        if (session is null)
        {
            return;
        }
        try
        {
            session.OnPhaseChanged(phase);
        }
        catch (Exception exc)
        {
            _log!.LogWarning($"[match] phase change failed: {exc.GetType().Name}: {exc.Message}");
        }
    }

    /// The mulligan callbacks go to whichever session is current.
    public static void OnMulliganEnter()
    {
        // These callbacks carry no rules instance, so they cannot be checked against ownership and
        // go to the latest session, even one from a finished match.
        MatchSession? session = _session;
        if (session is null)
        {
            return;
        }
        try
        {
            session.OnMulliganEnter();
        }
        catch (Exception exc)
        {
            _log!.LogWarning($"[mulligan] enter failed: {exc.GetType().Name}: {exc.Message}");
        }
    }

    public static void OnMulliganExit()
    {
        MatchSession? session = _session;
        if (session is null)
        {
            return;
        }
        try
        {
            session.OnMulliganExit();
        }
        catch (Exception exc)
        {
            _log!.LogWarning($"[mulligan] exit failed: {exc.GetType().Name}: {exc.Message}");
        }
    }

    public static void OnMulliganSelection(int cardId, bool selected)
    {
        MatchSession? session = _session;
        if (session is null)
        {
            return;
        }
        try
        {
            session.OnMulliganSelection(cardId, selected);
        }
        catch (Exception exc)
        {
            _log!.LogWarning($"[mulligan] selection failed: {exc.GetType().Name}: {exc.Message}");
        }
    }

    /// <summary>
    /// Leaving the battle: the screen state goes back to away, then the
    /// current session is told.
    /// </summary>
    public static void OnExitBattle(ClientGameRules? rules, bool userWantsToPlayAgain)
    {
        // The battle is over, whether or not a session is current.
        ScreenState.Away();
        MatchSession? session = Current(rules);
        if (session is null)
        {
            return;
        }
        try
        {
            session.OnExitBattle(userWantsToPlayAgain);
        }
        catch (Exception exc)
        {
            _log!.LogWarning($"[match] exit battle failed: {exc.GetType().Name}: {exc.Message}");
        }
    }

    public static void OnMatchResults(ClientGameRules? rules, MatchResults? results, string source)
    {
        MatchSession? session = Current(rules);
        if (session is null || results is null)
        {
            return;
        }
        try
        {
            session.OnMatchResults(results, source);
        }
        catch (Exception exc)
        {
            _log!.LogWarning($"[match] match result failed: {exc.GetType().Name}: {exc.Message}");
        }
    }

    public static void OnRenderState(ClientGameRules? rules, IReadOnlyStateSnapshot? state)
    {
        // This is pumped on every render tick before the session check, so queued art is exported
        // even between matches or with no current session.
        CardArtExporter.Pump(_log!);
        try
        {
            Current(rules)?.OnRenderState(state);
        }
        catch (Exception exc)
        {
            _log!.LogWarning($"[match] render state failed: {exc.GetType().Name}: {exc.Message}");
        }
    }

    /// Logs how long the match start came after the first marker write, then
    /// clears the marker.
    private static void FinishPendingLoad()
    {
        long start = _pendingTick;
        _pendingTick = long.MinValue;
        if (start != long.MinValue)
        {
            _log!.LogInfo($"[match] beginning {Environment.TickCount64 - start} ms after the loader signalled");
        }
        OnBattleLoadingEnded("match start");
    }

    private static MatchSession? Current(ClientGameRules? rules)
    {
        MatchSession? session = _session;
        // Events from a rules instance other than the current session's are ignored, as is a null
        // or destroyed Unity object, since the check uses Unity's == operator.
        return session is not null && rules != null && session.Owns(rules) ? session : null;
    }
}
