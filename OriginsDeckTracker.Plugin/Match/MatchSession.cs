/*
 * Records one match of an IL2CPP game from inside a BepInEx plugin. Start reads the match identity
 * from the rules object, opens a per-match session folder (which also backfills the game's event
 * history), logs the roster and takes a baseline snapshot. After that, callers feed it game
 * events, phase and mulligan callbacks and render ticks. Each stored event or changed snapshot
 * goes to three places: in-memory recording lists, the event log writer, and a MatchTracker whose
 * BuildState is serialized to state.json. End can be reached from ExitBattle, supersession,
 * match-end teardown or a match result; it closes the writers and replays the recording into
 * upload.json. Start must run first, because event capture, snapshots and decklists are all
 * dropped while the event log writer is null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using OriginsDeckTracker.Core.Json;
using OriginsDeckTracker.Core.Logging;
using OriginsDeckTracker.Core.Model;
using OriginsDeckTracker.Core.Output;
using OriginsDeckTracker.Core.Replay;
using OriginsDeckTracker.Core.Tracker;
using KoinGames.Game.Battle.Rules;
using KoinGames.Maple.Battle.Cards;
using KoinGames.Maple.Battle.Events;
using KoinGames.Maple.Battle.Player;
using KoinGames.Maple.Battle.Rules;
using KoinGames.Maple.Battle.State;
using KoinGames.Maple.UserData;
using UnityEngine;

namespace OriginsDeckTracker.Plugin.Match;

/// <summary>
/// One match from the moment the overlay spawns until ExitBattle: it owns the event log,
/// the state snapshots, the deck line and the end reason. The session only writes reports.
/// </summary>
internal sealed class MatchSession
{
    /// <summary>
    /// The game rules object this session observes; Owns matches on its Unity instance id, and
    /// every game read goes through it.
    /// </summary>
    private readonly ClientGameRules _rules;
    private readonly ManualLogSource _log;
    private readonly string _sessionsRoot;
    private readonly string _toolVersion;
    private readonly string _gameVersion;
    /// <summary>
    /// When true, events HiddenInfo judges hidden are dropped, snapshots are filtered before
    /// storage, and the opponent's decklist shrinks to its commander.
    /// </summary>
    private readonly bool _hideOpponent;
    /// <summary>
    /// A card's public key, display name and token flag, remembered per card id so later public
    /// events can carry them.
    /// </summary>
    private readonly record struct CardIdentity(string Key, string Name, bool Token);
    /// <summary>
    /// Every timestamp and throttle in the session is in milliseconds since construction, not
    /// wall-clock time.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Per-type event counts; only the number of distinct types is reported when the log closes.
    /// </summary>
    private readonly Dictionary<string, int> _eventTypes =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Set after the first public identity attachment is logged, so that line appears once per
    /// match.
    /// </summary>
    private bool _publicIdentityProbeLogged;
    /// <summary>
    /// Null until OpenEventLog succeeds and again after FinishEventLog; RecordEvent, CaptureState
    /// and decklist recording do nothing while it is null.
    /// </summary>
    private EventLogWriter? _events;
    /// <summary>
    /// Pre-incremented per capture attempt, so the first event gets 1. Hidden or failed events
    /// still consume a number, and the end record's Captured counts them.
    /// </summary>
    private int _eventSequence;
    private int _payloadlessEvents;
    private bool _mulliganActive;
    /// <summary>
    /// Stays -1 until Start reads LocalPlayerIndex; HiddenInfo uses it to tell which player is the
    /// opponent.
    /// </summary>
    private int _localIndex = -1;
    /// <summary>
    /// Set only in OpenEventLog after the log opens; together with the recording lists below, it is
    /// the input MatchReplay replays to build upload.json.
    /// </summary>
    private SessionMeta? _recordingMeta;
    private readonly List<DecklistRecord> _recordingDecklists = new();
    private readonly List<RawGameEvent> _recordingEvents = new();
    private readonly List<RawStateSnapshot> _recordingSnapshots = new();
    private SessionEnd? _recordingEnd;
    private bool _payloadProbeLogged;
    private bool _eventCaptureFailureLogged;
    private bool _artQueueFailureLogged;
    /// <summary>
    /// Card id to last known public identity, filled from snapshots, from reads of settled state,
    /// and from summons of created cards.
    /// </summary>
    private readonly Dictionary<int, CardIdentity> _cardIdentity = new();
    /// <summary>
    /// Keyed by the Id of a CardCreated event and looked up later by a summon's CreateEventId.
    /// </summary>
    private readonly Dictionary<int, CardIdentity> _createdCardIdentity = new();
    /// <summary>
    /// A snapshot is stored only when its signature differs from the one kept here.
    /// </summary>
    private string _stateSignature = string.Empty;
    /// <summary>
    /// long.MinValue means no capture has been attempted, so the first throttled capture always
    /// goes ahead.
    /// </summary>
    private long _stateAttemptAtMs = long.MinValue;
    private int _stateSnapshots;
    private bool _stateCaptureFailureLogged;
    private bool _stateProbeLogged;
    private bool _renderArgLogged;
    /// <summary>
    /// Name of the last logged phase type; repeated notifications for the same phase class are
    /// ignored.
    /// </summary>
    private string _phaseName = string.Empty;
    private bool _rosterLogged;
    private bool _ended;
    private MatchTracker? _tracker;
    private StateFileWriter? _stateFile;
    private string? _statePath;
    /// <summary>
    /// Set whenever the tracker receives new input; cleared only by a successful PublishState.
    /// </summary>
    private bool _trackerDirty;
    private long _statePublishedAtMs = long.MinValue;
    /// <summary>
    /// Minimum gap between throttled render-path capture attempts; forced edges such as phase,
    /// mulligan and end ignore it.
    /// </summary>
    private const int StateSnapshotIntervalMs = 750;
    private bool _phasePublishPending;
    /// <summary>
    /// Minimum gap between unforced rebuilds of state.json.
    /// </summary>
    private const int StateFileIntervalMs = 500;
    /// <summary>
    /// Starts at zero, so the first flush happens once the session clock passes one second.
    /// </summary>
    private long _lastEventFlushMs;
    private bool _stateFileFailureLogged;
    private bool _pointerFailureLogged;

    /// <summary>
    /// Stores configuration only; nothing is read from the game or opened on disk until Start.
    /// </summary>
    public MatchSession(
        ClientGameRules rules,
        ManualLogSource log,
        string sessionsRoot,
        string toolVersion,
        string gameVersion,
        bool hideOpponent)
    {
        _rules = rules;
        _log = log;
        _sessionsRoot = sessionsRoot;
        _toolVersion = toolVersion;
        _gameVersion = gameVersion;
        _hideOpponent = hideOpponent;
    }

    /// <summary>
    /// Compares Unity instance ids, so a rules object belonging to a new game never matches; a null
    /// argument never matches either.
    /// </summary>
    public bool Owns(ClientGameRules rules)
        => rules != null && _rules.GetInstanceID() == rules.GetInstanceID();

    /// <summary>
    /// Reads identity from the rules, creates the tracker, and opens the session before any event
    /// or snapshot can be stored.
    /// </summary>
    public void Start(MatchIdentity? identity)
    {
        var online = Try(() => _rules.IsOnlineMatch, false);
        // The online id is preferred and the analytics id is the fallback; if both are empty,
        // SessionName falls back to a timestamp folder.
        var matchId = Try(() => _rules.OnlineMatchId, string.Empty);
        if (string.IsNullOrEmpty(matchId))
        {
            matchId = Try(() => _rules.AnalyticsMatchId, string.Empty);
        }
        var local = Try(() => _rules.LocalPlayerIndex, -1);
        var opponent = Try(() => _rules.OpponentPlayerIndex, -1);
        _localIndex = local;
        var startedAtUtc = DateTimeOffset.UtcNow;
        _log.LogInfo($"[match] start local={local} opponent={opponent} online={online} " +
                     $"id=\"{matchId}\" matchType={identity?.MatchType ?? "unknown"} " +
                     $"hideOpponent={_hideOpponent}");
        // The users line is written only when the identity carries at least one user.
        if (identity?.Users is { Count: > 0 })
        {
            var parts = new List<string>(identity.Users.Count);
            foreach (var user in identity.Users)
            {
                // A user with no display name, no bot flag and no rank renders as p1 "?" and
                // nothing more.
                parts.Add($"p{user.PlayerIndex} \"{user.DisplayName ?? "?"}\"" +
                          (user.IsBot is { } bot ? $" bot={bot}" : string.Empty) +
                          (string.IsNullOrEmpty(user.Rank) ? string.Empty : $" rank={user.Rank}"));
            }
            _log.LogInfo($"[match] users: {string.Join("; ", parts)}");
        }
        _log.LogInfo($"[account] {BattleIdentityCapture.AccountDiagnostics()}");

        // The tracker exists before the log opens, so backfilled history events and the first
        // decklists also reach it.
        _tracker = new MatchTracker();
        // These fields match the _recordingMeta built in OpenEventLog, so the live state and the
        // replayed upload start from the same meta.
        _tracker.SetMeta(new SessionMeta
        {
            Schema = 2,
            ToolVersion = _toolVersion,
            MatchId = matchId,
            IsOnline = online,
            LocalPlayerIndex = local,
            OpponentPlayerIndex = opponent,
            StartedAtUtc = startedAtUtc,
            MatchType = identity?.MatchType,
            GameVersion = _gameVersion,
            Flags = identity?.Flags,
            Users = identity?.Users ?? System.Array.Empty<PlayerIdentity>(),
            HideOpponent = _hideOpponent
        });
        // Order matters: OpenEventLog backfills history, LogRoster needs the open log to record
        // decklists, and the baseline capture and forced publish then give state.json a first
        // document.
        OpenEventLog(matchId, online, local, opponent, startedAtUtc, identity);
        LogRoster();
        CaptureState(trigger: "start");
        PublishState(force: true);
    }

    /// <summary>Another game spawned an overlay: this match is over on its own authority.</summary>
    public void Superseded()
        => End("superseded");

    /// <summary>Store one event. True when it was stored.</summary>
    public bool RecordEvent(GameEvent? gameEvent, string source)
    {
        // Rejects null events, any event after End, and every event when the log failed to open.
        if (gameEvent is null || _ended || _events is null)
        {
            return false;
        }
        try
        {
            // The sequence advances before capture, so an event whose capture throws still uses up
            // a number.
            var record = GameEventCapture.Capture(
                gameEvent, ++_eventSequence, _clock.ElapsedMilliseconds, source);
            var translated = EventTranslator.Translate(record);
            // The hide check uses the translated form. A hidden event is not stored, counted,
            // tracked or art-queued, and the caller receives false.
            if (_hideOpponent && HiddenInfo.IsHiddenEvent(translated, _localIndex))
            {
                return false;
            }
            // Created identities are remembered before attachment, so a summon of a created card
            // receives its identity in the same call.
            RememberCreatedIdentity(translated);
            record = AttachPublicIdentity(record, translated);
            _recordingEvents.Add(record);
            _events.WriteLine(EventLogFormat.Raw(record));
            _tracker?.OnEvent(record);
            _trackerDirty = true;
            _eventTypes[record.Type] = _eventTypes.TryGetValue(record.Type, out var count)
                ? count + 1
                : 1;
            // Events with an empty payload are counted for the closing summary line.
            if (record.Data.Count == 0)
            {
                _payloadlessEvents++;
            }
            // Art for a created card's key is queued whether or not a public identity gets
            // attached.
            QueueCreatedCardArt(record);
            ProbePayload(record);
            return true;
        }
        catch (Exception ex)
        {
            // After the first logged failure, later failures return false silently.
            if (_eventCaptureFailureLogged)
            {
                return false;
            }
            _eventCaptureFailureLogged = true;
            _log.LogWarning($"[events] capture failed; later failures are not logged: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Decides which translated events may expose a card's identity. Draws, mulligans, discards,
    /// reveals and shuffles always qualify. Moves qualify only when the container is neither Hand
    /// nor Deck, and a null container counts only for PlayerMoveCardActionEvent. Summons need a
    /// known container other than Hand or Deck.
    /// </summary>
    private static bool IsPublicCardEvent(TrackerEvent translated)
        => translated.Kind switch
        {
            TrackerEventKind.CardDrawn => true,
            TrackerEventKind.CardMulliganed => true,
            TrackerEventKind.CardDiscarded => true,
            TrackerEventKind.CardRevealed => true,
            TrackerEventKind.DeckShuffled => true,
            TrackerEventKind.CardMoved =>
                translated.Container != "Hand" && translated.Container != "Deck"
                && (translated.Container is not null || translated.Type == "PlayerMoveCardActionEvent"),
            TrackerEventKind.CardSummoned =>
                translated.Container != "Hand" && translated.Container != "Deck" && translated.Container is not null,
            _ => false
        };

    /// <summary>
    /// Works as a two-step link. Example: a CardCreated event with Id 40 and key K is stored under
    /// 40. A later CardSummoned with CreateEventId 40 and CardId 7 sets _cardIdentity[7] to K.
    /// </summary>
    private void RememberCreatedIdentity(TrackerEvent translated)
    {
        if (translated.Kind == TrackerEventKind.CardCreated && !string.IsNullOrEmpty(translated.Key))
        {
            _createdCardIdentity[translated.Id] = new CardIdentity(translated.Key, translated.Name ?? string.Empty, translated.Token);
        }
        if (translated.Kind == TrackerEventKind.CardSummoned && translated.CardId is int resultCardId
            && translated.CreateEventId is int createEventId && _createdCardIdentity.TryGetValue(createEventId, out var identity))
        {
            _cardIdentity[resultCardId] = identity;
        }
    }

    /// <summary>
    /// Tries three sources in order: the key on the translated event itself, then the remembered
    /// identity, then a read of the card from current settled state, whose result is cached.
    /// Non-public events, events without a card id, face-down events and identities without a key
    /// all return the record unchanged.
    /// </summary>
    private RawGameEvent AttachPublicIdentity(RawGameEvent record, TrackerEvent translated)
    {
        if (!(IsPublicCardEvent(translated) && translated.CardId is int cardId))
            return record;

        if (JsonValue.Bool(record.Data, "IsFaceDown") is true)
        {
            return record;
        }
        CardIdentity identity;
        if (!string.IsNullOrEmpty(translated.Key))
        {
            // The token flag is sticky: a card once seen as a token stays marked as one, even if a
            // later keyed event lacks the flag.
            var carriesToken = translated.Token || _cardIdentity.TryGetValue(cardId, out var previous) && previous.Token;
            identity = new CardIdentity(translated.Key, translated.Name ?? string.Empty, carriesToken);
        }
        else if (!_cardIdentity.TryGetValue(cardId, out identity))
        {
            // If the card cannot be read from settled state, the record is left without an
            // identity.
            if (!SettledStateCapture.TryReadPublicCard(_rules, cardId, out var card))
                return record;
            identity = new CardIdentity(card.Key, card.Name, card.Token);
            _cardIdentity[cardId] = identity;
        }
        if (string.IsNullOrEmpty(identity.Key))
        {
            return record;
        }
        if (!_publicIdentityProbeLogged)
        {
            _publicIdentityProbeLogged = true;
            _log.LogInfo($"[decklist] public identity: {translated.Type} card {cardId} -> {identity.Key} ({identity.Name}{(identity.Token ? ", token" : string.Empty)})");
        }
        // Every attachment queues art for the key, including cards seen before.
        QueueCardArt(identity.Key);
        return record.WithCardIdentity(identity.Key, identity.Name, identity.Token);
    }

    /// <summary>
    /// Runs on the raw snapshot before any opponent filtering, so the map covers cards of every
    /// player the snapshot names.
    /// </summary>
    private void RememberCardIdentities(RawStateSnapshot snapshot)
    {
        foreach (var player in snapshot.Players)
        {
            RememberCards(player.Hand);
            RememberCards(player.Deck);
            RememberCards(player.Graveyard);
        }
    }

    private void RememberCards(IReadOnlyList<RawCardRef> cards)
    {
        foreach (var card in cards)
        {
            // Cards without a key never overwrite an identity learned earlier.
            if (!string.IsNullOrEmpty(card.Key)) _cardIdentity[card.Id] = new CardIdentity(card.Key, card.Name, card.Token);
        }
    }

    /// <summary>
    /// Any failure goes to the shared once-only warning, so art export cannot interrupt event
    /// capture.
    /// </summary>
    private void QueueCreatedCardArt(RawGameEvent record)
    {
        try
        {
            var key = EventTranslator.CreatedCardKey(record);
            if (!string.IsNullOrEmpty(key)) CardArtExporter.QueueKeys(_log, _sessionsRoot, new[] { key });
        }
        catch (Exception ex)
        {
            ReportArtQueueFailure(ex);
        }
    }

    private void QueueCardArt(string key)
    {
        try { if (!string.IsNullOrEmpty(key)) CardArtExporter.QueueKeys(_log, _sessionsRoot, new[] { key }); }
        catch (Exception ex) { ReportArtQueueFailure(ex); }
    }

    /// <summary>
    /// Shared by both art-queue paths, so at most one art warning is logged per match.
    /// </summary>
    private void ReportArtQueueFailure(Exception ex)
    {
        if (_artQueueFailureLogged) return;
        _artQueueFailureLogged = true;
        _log.LogWarning($"[cardart] art queue failed; later failures are not logged: {ex.GetType().Name}: {ex.Message}");
    }

    /// <summary>
    /// One line the first time an event of a concrete type comes through, listing the
    /// payload fields it carries.
    /// </summary>
    private void ProbePayload(RawGameEvent record)
    {
        // Plain "GameEvent" records are skipped, so the single probe line describes a concrete
        // event type.
        if (_payloadProbeLogged || record.Type == "GameEvent")
        {
            return;
        }
        _payloadProbeLogged = true;
        var fields = record.Data.Count == 0 ? "none" : string.Join(", ", record.Data.Keys);
        _log.LogInfo($"[events] payload probe: {record.Type} -> {record.Data.Count} field(s): {fields}");
    }

    private void OpenEventLog(
        string matchId,
        bool online,
        int local,
        int opponent,
        DateTimeOffset startedAtUtc,
        MatchIdentity? identity)
    {
        // TryOpen returns null with a reason on failure; the session then has no state file, no
        // recording meta and no backfill, and it stores nothing.
        _events = EventLogWriter.TryOpen(_sessionsRoot, SessionName(matchId), out var reason);
        if (_events is null)
        {
            _log.LogWarning($"[events] capture disabled for this match: {reason}");
            return;
        }
        _log.LogInfo("[events] release build: no events.jsonl; the session folder keeps state.json and upload.json only");
        try
        {
            // _statePath is assigned only after the writer is built, so a failure here also
            // disables upload.json, because WriteUploadPayload needs that path.
            _stateFile = new StateFileWriter(Path.Combine(_events.SessionDirectory, "state.json"));
            _statePath = _stateFile.Path;
            _log.LogInfo($"[state] writing {_stateFile.Path}");
            // Writes the current-session pointer only after state.json is set up.
            WriteCurrentPointer(_events.SessionDirectory);
        }
        catch (Exception ex)
        {
            _stateFile = null;
            _log.LogWarning($"[state] state.json disabled for this match: {ex.GetType().Name}: {ex.Message}");
        }
        try
        {
            // Meta is set before the meta line is written, so a failed write leaves the meta in
            // place but skips the backfill.
            _recordingMeta = new SessionMeta
            {
                Schema = 2,
                ToolVersion = _toolVersion,
                MatchId = matchId,
                IsOnline = online,
                LocalPlayerIndex = local,
                OpponentPlayerIndex = opponent,
                StartedAtUtc = startedAtUtc,
                MatchType = identity?.MatchType,
                Flags = identity?.Flags,
                Users = identity?.Users ?? System.Array.Empty<PlayerIdentity>(),
                HideOpponent = _hideOpponent,
                GameVersion = _gameVersion
            };
            _events.WriteLine(EventLogFormat.Meta(
                _toolVersion,
                matchId,
                online,
                local,
                opponent,
                startedAtUtc,
                identity?.MatchType,
                identity?.Flags,
                identity?.Users,
                _hideOpponent,
                _gameVersion));
            // History is backfilled after the meta line, so recovered events follow it in the log.
            BackfillHistory();
        }
        catch (Exception ex)
        {
            _log.LogWarning($"[events] could not start the log: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Atomically writes the session folder's name, not its full path, to a file named "current"
    /// under the sessions root; only the first failure is logged.
    /// </summary>
    private void WriteCurrentPointer(string sessionDirectory)
    {
        try
        {
            AtomicTextFile.Write(Path.Combine(_sessionsRoot, "current"), Path.GetFileName(sessionDirectory));
        }
        catch (Exception ex)
        {
            if (_pointerFailureLogged)
            {
                return;
            }
            _pointerFailureLogged = true;
            _log.LogWarning($"[state] could not update the current-session pointer: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Events that fired before the plugin attached, recovered from the tail the game
    /// keeps.
    /// </summary>
    private void BackfillHistory()
    {
        var count = 0;
        try
        {
            var history = _rules.EventHistory;
            if (history is null)
            {
                return;
            }
            // The count is read once, and each entry goes through RecordEvent with source
            // "history", so hiding and sequencing apply as for live events. The logged count is
            // the history length, not the number of events stored. A throw mid-loop abandons the
            // rest and skips the info line.
            count = history.Count;
            for (var index = 0; index < count; index++)
            {
                RecordEvent(history[index], "history");
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning($"[events] history backfill failed: {ex.GetType().Name}: {ex.Message}");
            return;
        }
        if (count > 0)
        {
            _log.LogInfo($"[events] backfilled {count} events from EventHistory");
        }
    }

    /// <summary>
    /// Session directory name: the sanitized match id, or the local time stamp when the
    /// match has no id.
    /// </summary>
    private static string SessionName(string matchId)
    {
        // Example: the id "AB:12/x" sanitizes to "AB_12_x", giving "session_AB_12_x". Without an
        // id, the local time is used in year-month-day-hour-minute-second form.
        var part = string.IsNullOrWhiteSpace(matchId)
            ? DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
            : Sanitize(matchId);
        return "session_" + part;
    }

    /// <summary>
    /// Keeps letters, digits, '-' and '_', replaces every other character with '_', and trims
    /// underscores at both ends. The id "::" becomes empty after trimming and turns into "unknown".
    /// Results longer than 64 characters are cut to 64.
    /// </summary>
    private static string Sanitize(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            builder.Append(char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_');
        }
        var trimmed = builder.ToString().Trim('_');
        if (trimmed.Length == 0)
        {
            trimmed = "unknown";
        }
        return trimmed.Length <= 64 ? trimmed : trimmed[..64];
    }

    /// <summary>Full snapshot when the flow moves on: mulligan and turn boundaries.</summary>
    public void OnPhaseChanged(Phase phase)
    {
        // Phases are compared by type name, so consecutive phases of the same class count as one
        // change.
        var name = Try(() => phase?.GetType().Name ?? "<null phase>", "<unreadable phase>");
        if (name == _phaseName)
        {
            return;
        }
        _phaseName = name;
        _log.LogInfo($"[match] phase {name}");
        // The roster is retried at each new phase until a settled display state with players is
        // available.
        if (!_rosterLogged)
        {
            LogRoster();
        }
        // The snapshot for this edge is deferred to the next OnRenderState, which takes it
        // unthrottled and publishes it.
        _phasePublishPending = true;
    }

    public void OnMulliganEnter()
    {
        if (_ended)
        {
            return;
        }
        // From here on, selections are attributed to the mulligan; the snapshot and forced publish
        // put the pre-mulligan hand on record at once.
        _mulliganActive = true;
        _tracker?.BeginMulligan();
        CaptureState("mulligan");
        PublishState(force: true);
    }

    public void OnMulliganSelection(int cardId, bool selected)
    {
        // Attribute only while the mulligan browser is open.
        if (!_mulliganActive || _ended)
        {
            return;
        }
        _tracker?.SetMulliganSelection(cardId, selected);
        // Forced, so each toggle shows in state.json without waiting for the throttle.
        PublishState(force: true);
    }

    public void OnMulliganExit()
    {
        // Without a matching enter, exit does nothing, so repeated exits are harmless.
        if (!_mulliganActive)
        {
            return;
        }
        _mulliganActive = false;
        // The first render after leaving already shows the dealt hand: it is the post-mulligan
        // hand, and it must become the baseline the local mulligan record compares against.
        CaptureState("mulligan");
        // EndMulligan runs after the capture, so the tracker already holds the dealt hand when it
        // closes the mulligan.
        _tracker?.EndMulligan();
        PublishState(force: true);
        var mulligan = _tracker?.LocalMulligan;
        if (mulligan is not null)
        {
            var names = new List<string>(mulligan.Thrown.Count);
            foreach (var card in mulligan.Thrown)
            {
                // Falls back to the card key when the name is empty.
                names.Add(card.Name.Length > 0 ? card.Name : card.Key);
            }
            var thrown = string.Join(", ", names);
            _log.LogInfo($"[mulligan] local kept {mulligan.Kept.Count}, threw {mulligan.Thrown.Count}" +
                         (thrown.Length > 0 ? $": {thrown}" : string.Empty));
        }
    }

    /// <summary>
    /// Only observes the game. Exceptions and half-written state are tolerated: this must
    /// never change game behaviour.
    /// </summary>
    public void OnRenderState(IReadOnlyStateSnapshot? rendered)
    {
        if (_ended)
        {
            return;
        }
        try
        {
            // Teardown is checked first. Once it has begun, the session ends here and no render
            // snapshot is taken; End takes its own final capture.
            if (_rules.HasMatchEndTeardownBegun)
            {
                End("HasMatchEndTeardownBegun");
                return;
            }
        }
        catch
        {
            // an unreadable member must never stop the snapshot path
        }

        // A pending phase edge gets an exact, forced capture and publish. The throttled render
        // capture just after it then usually returns early, because the attempt time was just
        // reset.
        if (_phasePublishPending)
        {
            _phasePublishPending = false;
            CaptureState("phase", rendered: rendered);
            PublishState(force: true);
        }
        CaptureState("render", throttle: true, rendered: rendered);
        PublishState();
        // Buffered event output is flushed at most once per second of session clock.
        if (_clock.ElapsedMilliseconds - _lastEventFlushMs >= 1000)
        {
            _lastEventFlushMs = _clock.ElapsedMilliseconds;
            _events?.Flush();
        }
    }

    /// <summary>
    /// Capture a snapshot; it is stored only when its signature changed, and hidden opponent
    /// information is stripped before storage.
    /// </summary>
    private void CaptureState(string trigger, bool throttle = false, IReadOnlyStateSnapshot? rendered = null)
    {
        // No snapshots are taken while the log is closed, so nothing is captured after
        // FinishEventLog.
        if (_events is null) return;
        var now = _clock.ElapsedMilliseconds;
        // the render path is frame-rate bound; the baseline and phase edges stay exact
        if (throttle && _stateAttemptAtMs != long.MinValue
                     && now - _stateAttemptAtMs < StateSnapshotIntervalMs)
        {
            return;
        }
        _stateAttemptAtMs = now;
        try
        {
            var snapshot = SettledStateCapture.Capture(_rules, trigger, now, rendered);
            // A null capture stores nothing, but it still counts as an attempt for the throttle.
            if (snapshot is null) return;
            RememberCardIdentities(snapshot);
            // Filtering happens before the signature is taken, so changes limited to hidden
            // opponent data never produce a new stored snapshot.
            if (_hideOpponent) snapshot = HiddenInfo.Snapshot(snapshot, _localIndex);
            var signature = snapshot.Signature;
            if (signature == _stateSignature) return;
            _stateSignature = signature;
            _recordingSnapshots.Add(snapshot);
            _events.WriteLine(EventLogFormat.State(snapshot));
            _stateSnapshots++;
            ProbeState(snapshot);
            ProbeRenderArg(rendered, snapshot);
            _tracker?.OnSnapshot(snapshot);
            _trackerDirty = true;
        }
        catch (Exception ex)
        {
            if (_stateCaptureFailureLogged) return;
            _stateCaptureFailureLogged = true;
            _log.LogWarning($"[state] capture failed; later failures are not logged: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Summary of the first stored snapshot only; never repeated.
    /// </summary>
    private void ProbeState(RawStateSnapshot snapshot)
    {
        // Describes the filtered snapshot. Example: a hand of three cards where two carry keys,
        // plus empty deck and graveyard, reports keys=2/3.
        if (_stateProbeLogged)
        {
            return;
        }
        _stateProbeLogged = true;
        var parts = new List<string>(snapshot.Players.Count);
        foreach (var player in snapshot.Players)
        {
            var cards = player.Hand.Count + player.Deck.Count + player.Graveyard.Count;
            var keys = 0;
            keys += CountNamed(player.Hand);
            keys += CountNamed(player.Deck);
            keys += CountNamed(player.Graveyard);
            var hiddenOpponent = _hideOpponent && HiddenInfo.IsOpponent(player.PlayerIndex, _localIndex);
            parts.Add($"p{player.PlayerIndex} deck=\"{player.DeckName}\" hand={player.Hand.Count} " +
                      $"deck={player.Deck.Count} grave={player.Graveyard.Count} keys={keys}/{cards}" +
                      (hiddenOpponent ? " (opponent hidden)" : string.Empty));
        }
        _log.LogInfo($"[state] first snapshot: {string.Join("; ", parts)}");
    }

    /// <summary>One line the first time a snapshot is captured from the render argument.</summary>
    private void ProbeRenderArg(IReadOnlyStateSnapshot? rendered, RawStateSnapshot snapshot)
    {
        // Fires on the first stored snapshot that was captured with a render argument, not
        // necessarily the first snapshot overall.
        if (_renderArgLogged || rendered is null)
        {
            return;
        }
        _renderArgLogged = true;
        var parts = new List<string>(snapshot.Players.Count);
        foreach (var player in snapshot.Players)
        {
            parts.Add($"p{player.PlayerIndex} hand={player.Hand.Count}");
        }
        _log.LogInfo($"[state] capturing the OnRenderState argument: " +
                     $"{string.Join("; ", parts)}");
    }

    private static int CountNamed(IReadOnlyList<RawCardRef> cards)
    {
        var count = 0;
        foreach (var card in cards)
        {
            // Assumes every card reference has a non-null Key.
            if (card.Key.Length > 0)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>ExitBattle: the last authoritative signal before the overlay is destroyed.</summary>
    public void OnExitBattle(bool userWantsToPlayAgain)
        => End("ExitBattle", userWantsToPlayAgain);

    /// <summary>
    /// _ended makes this idempotent. The final capture must come before FinishEventLog, which nulls
    /// the log and would make CaptureState return immediately. The tracker receives its end record
    /// and a forced publish before the writers close, and the upload is built last from the
    /// finished recording.
    /// </summary>
    private void End(string reason, bool? userWantsToPlayAgain = null)
    {
        if (_ended)
        {
            return;
        }
        _ended = true;
        _log.LogInfo($"[match] end via {reason}" +
                     (userWantsToPlayAgain is { } again ? $", playAgain={again}" : string.Empty));
        CaptureState("end");
        // A match that ends during the mulligan closes it, so the tracker's mulligan record is
        // completed.
        if (_mulliganActive)
        {
            _mulliganActive = false;
            _tracker?.EndMulligan();
        }

        // final hand/deck/graveyard counts
        _ = Try(() =>
        {
            if (!_rules.TryGetSettledDisplayState(out var state))
            {
                _log.LogInfo("[match] no settled state at end");
                return true;
            }
            var players = state!.Players;
            var count = CountOf(players);
            for (var index = 0; index < count; index++)
            {
                var player = players![index]!;
                _log.LogInfo($"[match] player {player.PlayerIndex} final: hand={Count(player.Hand)} " +
                             $"deck={Count(player.Deck)} graveyard={Count(player.Graveyard)}");
            }
            return true;
        }, false);

        // History is -1 when it cannot be read and 0 when the game has none.
        var history = Try(() => _rules.EventHistory?.Count ?? 0, -1);
        // Unlike _recordingEnd, the tracker's end record carries no mulligan.
        _tracker?.OnEnd(new SessionEnd
        {
            AtMilliseconds = _clock.ElapsedMilliseconds,
            Reason = reason,
            Captured = _eventSequence,
            History = history,
            Snapshots = _stateSnapshots
        });
        _trackerDirty = true;
        PublishState(force: true);
        FinishEventLog(reason, history);
        FinishStateFile();
        WriteUploadPayload();
    }

    /// <summary>
    /// Records who won. A session still open closes right here; a session already closed by
    /// another signal gets its state file rewritten and its upload payload rebuilt with the result.
    /// </summary>
    public void OnMatchResults(MatchResults? results, string source)
    {
        // A null results object throws inside ReadResult; Try logs the failure and yields null,
        // which is reported as carrying no players.
        var summary = Try(() => ReadResult(results, source), (MatchResultSummary?)null);
        if (summary is null || summary.Players.Count == 0)
        {
            _log.LogInfo($"[match] result via {source} carried no players");
            return;
        }
        // While the session is still open, the result is set before End runs, so End's forced
        // publish and upload already include it.
        _tracker?.SetResult(summary);
        _trackerDirty = true;
        var parts = new StringBuilder();
        foreach (var result in summary.Players)
        {
            if (parts.Length > 0) parts.Append(", ");
            parts.Append($"p{result.PlayerIndex} win={result.DidWin} forfeit={result.DidForfeit}");
        }
        _log.LogInfo($"[match] result via {source}: abort={summary.DidAbort}; {parts}");
        // After End, the state writer is gone, so state.json is rewritten directly. That rewrite
        // must come before WriteUploadPayload, which reads the result back from state.json. An
        // open session closes with the source as its end reason.
        if (_ended)
        {
            WriteFinalState();
            WriteUploadPayload();
        }
        else
        {
            End(source);
        }
    }

    private MatchResultSummary ReadResult(MatchResults? results, string source)
    {
        // PlayerIndex is the entry's position in the results list, and a null entry counts as no
        // win and no forfeit.
        var entries = results!.Players;
        var count = entries?.Count ?? 0;
        var players = new List<MatchResultPlayer>(count);
        for (var index = 0; index < count; index++)
        {
            var entry = entries![index];
            players.Add(new MatchResultPlayer
            {
                PlayerIndex = index,
                DidWin = entry?.DidWin ?? false,
                DidForfeit = entry?.DidForfeit ?? false
            });
        }
        return new MatchResultSummary
        {
            Source = source,
            DidAbort = results.DidAbort,
            AtMilliseconds = _clock.ElapsedMilliseconds,
            Players = players
        };
    }

    /// <summary>
    /// The session has closed: rewrite state.json once more so it carries the result that
    /// arrived after it.
    /// </summary>
    private void WriteFinalState()
    {
        var path = _statePath;
        var tracked = _tracker;
        if (path is null || tracked is null)
        {
            return;
        }
        try
        {
            // Bypasses the StateFileWriter, which FinishStateFile has already disposed and
            // cleared.
            AtomicTextFile.Write(path, MatchStateJson.Serialize(tracked.BuildState()));
            _log.LogInfo($"[state] result arrived after the session closed; rewrote {path}");
        }
        catch (Exception ex)
        {
            _log.LogWarning($"[state] could not rewrite the final document with the result: " +
                            $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    private void FinishEventLog(string reason, int history)
    {
        // The writer is detached before its last line is written, so no other path can reach a
        // writer that is about to be disposed. Dispose in finally runs even if the end line fails.
        var writer = _events;
        _events = null;
        if (writer is null)
        {
            return;
        }
        // This end record also stores the local mulligan, and it is the one WriteUploadPayload
        // hands to the replay.
        _recordingEnd = new SessionEnd
        {
            AtMilliseconds = _clock.ElapsedMilliseconds,
            Reason = reason,
            Captured = _eventSequence,
            History = history,
            Snapshots = _stateSnapshots,
            Mulligan = _tracker?.LocalMulligan
        };
        try
        {
            writer.WriteLine(EventLogFormat.End(
                _recordingEnd.AtMilliseconds, reason, _eventSequence, history, _stateSnapshots, _recordingEnd.Mulligan));
        }
        catch (Exception ex)
        {
            _log.LogWarning($"[events] could not close the log: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            writer.Dispose();
        }
        _log.LogInfo($"[events] captured {_eventSequence} raw events, {_eventTypes.Count} types, " +
                     $"{_payloadlessEvents} without payload, {_stateSnapshots} state snapshots; " +
                     $"history={history}");
    }

    private void WriteUploadPayload()
    {
        // Requires a state path, meaning state.json was set up, and recording meta, meaning the
        // log opened.
        var statePath = _statePath;
        if (statePath is null)
        {
            return;
        }
        var sessionDirectory = Path.GetDirectoryName(statePath) ?? string.Empty;
        if (_recordingMeta is null)
        {
            _log.LogInfo("[upload] no recording to build a payload from");
            return;
        }
        try
        {
            // Builds the payload by replaying the in-memory recording rather than by rereading
            // files.
            var result = MatchReplay.Run(new SessionRecording
            {
                Meta = _recordingMeta,
                Decklists = _recordingDecklists,
                Events = _recordingEvents,
                Snapshots = _recordingSnapshots,
                End = _recordingEnd
            });
            var matchType = result.State.Meta?.MatchType;
            // Match types that MatchUpload rejects stay local, and no upload.json is written for
            // them.
            if (!MatchUpload.Uploadable(matchType))
            {
                _log.LogInfo($"[upload] {matchType} match; staying local");
                return;
            }
            if (string.IsNullOrWhiteSpace(result.State.Meta?.MatchId))
            {
                _log.LogInfo("[upload] no match id; nothing to upload");
                return;
            }
            // The result is taken from state.json on disk, which is why a late result rewrites
            // that file first.
            var stateFile = MatchStateFile.TryRead(Path.Combine(sessionDirectory, "state.json"));
            var payload = MatchUpload.Build(result, _toolVersion, stateFile?.Result);
            AtomicTextFile.Write(Path.Combine(sessionDirectory, "upload.json"),
                JsonText.Serialize(payload, indented: true));
            _log.LogInfo($"[upload] wrote upload.json for match {result.State.Meta!.MatchId}");
        }
        catch (Exception ex)
        {
            _log.LogWarning($"[upload] could not build the payload: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Close state.json and log its write counts and final size.</summary>
    private void FinishStateFile()
    {
        var writer = _stateFile;
        _stateFile = null;
        if (writer is null)
        {
            return;
        }
        writer.Dispose();
        // The size is read after Dispose; a missing or unreadable file reports zero bytes.
        var bytes = Try(() => File.Exists(writer.Path) ? new FileInfo(writer.Path).Length : 0L, 0L);
        _log.LogInfo($"[state] {writer.Writes} update(s), {writer.Failures} failed, " +
                     $"final file {bytes} bytes: {writer.Path}");
        var error = writer.LastError;
        if (error is not null)
        {
            _log.LogWarning($"[state] last write failed: {error}");
        }
    }

    /// <summary>
    /// Roster from the settled display state; a hidden opponent lists only the commander.
    /// </summary>
    private void LogRoster()
    {
        // Returns true only when a settled state with at least one player was read. Otherwise the
        // roster is retried on later phase changes.
        var settled = Try(() =>
        {
            if (!_rules.TryGetSettledDisplayState(out var state))
            {
                _log.LogInfo("[match] roster: settled display state not ready yet");
                return false;
            }
            var players = state!.Players;
            var count = CountOf(players);
            if (count == 0)
            {
                _log.LogInfo("[match] roster: no players in state");
                return false;
            }
            for (var index = 0; index < count; index++)
            {
                LogPlayerDeck(players![index]!);
            }
            return true;
        }, false);
        if (settled)
        {
            _rosterLogged = true;
        }
    }

    private void LogPlayerDeck(IReadOnlyBattlePlayer player)
    {
        var deck = player.StartingDeck;
        // A missing starting deck reports zero cards, and no decklist is recorded for that player.
        var cards = deck is null ? 0 : deck.Cards.Count;
        var deckLine = new List<(string Key, string Name)>(cards);
        var name = Try(() => deck?.DisplayName ?? string.Empty, string.Empty);
        var index = Try(() => player.PlayerIndex, -1);
        // For a hidden opponent, the card list is not logged, and the deck line later shrinks to
        // the first card whose role is Commander.
        var hidden = _hideOpponent && HiddenInfo.IsOpponent(index, _localIndex);
        if (hidden)
        {
            _log.LogInfo($"[match] player {index} starting deck hidden (opponent; commander kept)");
        }
        else
        {
            _log.LogInfo($"[match] player {index} starting deck ({cards} cards)" +
                         (name.Length > 0 ? $" \"{name}\"" : string.Empty));
        }
        if (deck is null)
        {
            return;
        }
        for (var position = 0; position < deck.Cards.Count; position++)
        {
            var card = deck.Cards[position];
            // Unreadable or null cards stay in the deck line under placeholder strings rather than
            // being dropped.
            var key = Try(() => card?.Key ?? "<null>", "<unreadable>");
            var cardName = Try(() => card?.Data?.Name ?? string.Empty, string.Empty);
            if (!hidden)
            {
                _log.LogInfo($"[match]   {position + 1}. {key}  {cardName}");
            }
            deckLine.Add((key, cardName));
        }
        if (hidden)
        {
            string commanderKey = string.Empty, commanderName = string.Empty;
            foreach (var card in deckLine)
            {
                if (DeckComposition.RoleOf(card.Key) == DeckCardRole.Commander)
                {
                    commanderKey = card.Key;
                    commanderName = card.Name;
                    break;
                }
            }
            deckLine.Clear();
            // If no commander is found, the deck line is empty and no decklist is recorded for the
            // opponent.
            if (commanderKey.Length > 0) deckLine.Add((commanderKey, commanderName));
        }
        // Decklists are recorded only while the log is open; each one goes to the recording, the
        // log and the tracker.
        if (_events is not null && deckLine.Count > 0)
        {
            try
            {
                var keys = new List<DecklistCard>(deckLine.Count);
                foreach (var card in deckLine)
                {
                    keys.Add(new DecklistCard { Key = card.Key, Name = card.Name });
                }
                var record = new DecklistRecord
                {
                    AtMilliseconds = _clock.ElapsedMilliseconds,
                    PlayerIndex = player.PlayerIndex,
                    Cards = keys
                };
                _recordingDecklists.Add(record);
                _events.WriteLine(EventLogFormat.Deck(_clock.ElapsedMilliseconds, player.PlayerIndex, deckLine));
                _tracker?.SetDecklist(record);
                _trackerDirty = true;
            }
            catch (Exception ex)
            {
                _log.LogWarning($"[events] deck line failed: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Rebuild state.json when forced, or when the tracker changed and the throttle has
    /// elapsed. A failure is logged once.
    /// </summary>
    private void PublishState(bool force = false)
    {
        var tracked = _tracker;
        var sink = _stateFile;
        // Without a tracker or a state writer, nothing is published.
        if (tracked is null || sink is null) return;
        var now = _clock.ElapsedMilliseconds;
        if (!force)
        {
            if (!_trackerDirty)
            {
                return;
            }
            // Example: after a publish at 2000 ms, a dirty call at 2300 is skipped and a call at
            // 2500 publishes.
            if (_statePublishedAtMs != long.MinValue && now - _statePublishedAtMs < StateFileIntervalMs)
            {
                return;
            }
        }
        try
        {
            sink.Publish(MatchStateJson.Serialize(tracked.BuildState()));
            // On failure, the dirty flag and the publish time stay unchanged, so the next call
            // retries.
            _trackerDirty = false;
            _statePublishedAtMs = now;
        }
        catch (Exception ex)
        {
            if (_stateFileFailureLogged)
            {
                return;
            }
            _stateFileFailureLogged = true;
            _log.LogWarning($"[state] could not build state.json; later failures are not logged: " +
                            $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    private static int Count(IReadOnlyBattlePlayerHand? hand) => CountOf(hand?.Cards);
    private static int Count(IReadOnlyBattlePlayerDeck? deck) => CountOf(deck?.Cards);
    private static int Count(IReadOnlyBattlePlayerGraveyard? graveyard) => CountOf(graveyard?.Cards);

    /// <summary>
    /// Count through the IL2CPP collection interface; a null or unconvertible list counts as zero.
    /// </summary>
    private static int CountOf<T>(Il2CppSystem.Collections.Generic.IReadOnlyList<T>? list)
        where T : Il2CppObjectBase
    {
        if (list is null)
        {
            return 0;
        }
        // Count is declared on IReadOnlyCollection<T>, so TryCast asks the IL2CPP runtime for that
        // interface view of the list.
        return ((Il2CppObjectBase)list).TryCast<Il2CppSystem.Collections.Generic.IReadOnlyCollection<T>>()?.Count ?? 0;
    }

    /// <summary>
    /// Unlike the once-only flags elsewhere, every failed read is logged before the fallback is
    /// returned.
    /// </summary>
    private T Try<T>(Func<T> read, T fallback)
    {
        try
        {
            return read();
        }
        catch (Exception ex)
        {
            _log.LogWarning($"[match] read failed: {ex.GetType().Name}: {ex.Message}");
            return fallback;
        }
    }
}
