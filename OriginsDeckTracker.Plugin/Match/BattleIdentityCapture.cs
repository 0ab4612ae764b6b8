/*
 * Builds a MatchIdentity snapshot from a live BattleParameters: session flags, one entry per
 * non-null user, and a match-type name. Capture returns null only for a null parameters object.
 * Every other read goes through Try or its own try/catch, so a property that throws leaves one
 * field null and the rest of the snapshot is kept. ReadUsers gets the local account id from the
 * static ClientBetterStackLogger fields through LocalKoinId, and gives it only to the seat at
 * LocalPlayerIndex.
 */
using System;
using System.Collections.Generic;
using KoinGames.Game.App.Telemetry;
using KoinGames.Game.Battle.Systems;
using OriginsDeckTracker.Core.Model;
using OriginsDeckTracker.Core.Replay;

namespace OriginsDeckTracker.Plugin.Match;

// Battle identity capture from the battle parameters.
internal static class BattleIdentityCapture
{
    // Fresh read from the live parameters; every member read is
    // independently guarded, so null here means no parameters.
    public static MatchIdentity? Capture(BattleParameters parameters)
    {
        if (parameters == null)
        {
            return null;
        }
        var flags = ReadFlags(parameters);
        var users = ReadUsers(parameters);
        string matchType = ReadMatchType(parameters);
        return new MatchIdentity { MatchType = matchType, Flags = flags, Users = users };
    }

    /// <summary>
    /// Each value is cast to bool? so that Try falls back to null rather than false, and an
    /// unreadable flag stays distinct from one that is really false.
    /// </summary>
    private static SessionFlags ReadFlags(BattleParameters parameters) => new()
    {
        IsBotMatch = Try(() => (bool?)parameters.IsBotMatch),
        IsPracticeBot = Try(() => (bool?)parameters.IsPracticeBot),
        IsTutorial = Try(() => (bool?)parameters.IsTutorial),
        IsSpectator = Try(() => (bool?)parameters.IsSpectator),
        IsReplay = Try(() => (bool?)parameters.IsReplay),
        IsRoomBattle = Try(() => (bool?)parameters.IsRoomBattle),
        HidesRankDisplay = Try(() => (bool?)parameters.HidesRankDisplay),
        IsBossFight = Try(() => (bool?)parameters.IsBossFight),
        AwardsNoVictoryPoints = Try(() => (bool?)parameters.AwardsNoVictoryPoints),
        IsEarlyFtueMatch = Try(() => (bool?)parameters.IsEarlyFtueMatch),
    };

    /// <summary>Local Koin account id.</summary>
    internal static string? LocalKoinId()
    {
        // Null covers both an unset id (_hasKoinId false) and a read that throws, and callers
        // cannot tell the two apart.
        try
        {
            return ClientBetterStackLogger._hasKoinId
                ? ClientBetterStackLogger._koinId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : null;
        }
        catch { return null; }
    }

    /// <summary>Compact account-id state line.</summary>
    internal static string AccountDiagnostics()
    {
        // Each id ends in one of three states: "unknown" if its read throws, "unset" if its
        // has-flag is false, otherwise the number, e.g. "koin=42 beamable=unset".
        var koin = "unknown";
        var beamable = "unknown";
        try
        {
            koin = ClientBetterStackLogger._hasKoinId
                ? ClientBetterStackLogger._koinId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "unset";
        }
        catch { }
        // A separate try block lets one id still be reported when reading the other fails.
        try
        {
            beamable = ClientBetterStackLogger._hasBeamablePlayerId
                ? ClientBetterStackLogger._beamablePlayerId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "unset";
        }
        catch { }
        return "koin=" + koin + " beamable=" + beamable;
    }

    /// <summary>
    /// Empty strings become null so that a blank id, name or rank reads as missing.
    /// </summary>
    private static string? EmptyToNull(string? value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// Swallows any exception and returns default; with T a nullable or reference type, as at every
    /// call here, that is null.
    /// </summary>
    private static T? Try<T>(Func<T?> read)
    {
        try { return read(); }
        catch { return default; }
    }

    internal static string? MatchTypeName(BattleParameters parameters)
    {
        try
        {
            // Known MatchType values by number (None=0 Ranked=1 Casual=2
            // Practice=3 Boss=4 RoomBattle=5); anything else is emitted as
            // its integer.
            return (int)parameters.MatchType switch
            {
                0 => "None",
                1 => "Ranked",
                2 => "Casual",
                3 => "Practice",
                4 => "Boss",
                5 => "RoomBattle",
                int other => other.ToString(System.Globalization.CultureInfo.InvariantCulture),
            };
        }
        catch
        {
            // Null means MatchType could not be read; an unlisted number such as 7 comes back as
            // "7", not null.
            return null;
        }
    }

    private static string? ReadMatchType(BattleParameters parameters) => MatchTypeName(parameters);

    // User order is the BattleParameters.Users list order.
    private static IReadOnlyList<PlayerIdentity> ReadUsers(BattleParameters parameters)
    {
        // If anything throws mid-loop, the catch keeps the entries already added, so the list may
        // be partial; it is empty when Users is null.
        var result = new List<PlayerIdentity>();
        try
        {
            var users = parameters.Users;
            int count = users?.Count ?? 0;
            // An unreadable LocalPlayerIndex becomes -1, which no loop index matches, so then no
            // entry gets a KoinId.
            var local = Try(() => (int?)parameters.LocalPlayerIndex) ?? -1;
            for (var index = 0; index < count; index++)
            {
                var profile = users![index];
                // Skipping a null profile leaves a gap because PlayerIndex is the list position:
                // Users [null, p] yields one entry with PlayerIndex 1.
                if (profile == null)
                {
                    continue;
                }
                result.Add(new PlayerIdentity
                {
                    PlayerIndex = index,
                    BeamableId = Try(() => EmptyToNull(profile.UserId)),
                    // The local Koin account id; the other player's is
                    // unknowable.
                    KoinId = index == local ? LocalKoinId() : null,
                    DisplayName = Try(() => EmptyToNull(profile.DisplayName)),
                    Rank = Try(() => EmptyToNull(profile.Rank)),
                    IsBot = Try(() => (bool?)profile.IsBot),
                });
            }
        }
        catch
        {
        }
        return result;
    }
}
