using System.Security.Cryptography;
using System.Text;
using OriginsDeckTracker.Core.Replay;
using OriginsDeckTracker.Core.Tracker;

namespace OriginsDeckTracker.Core.Dataset;

/// <summary>
/// Every captured match that a profile's session folder holds. Read-only: nothing is written into
/// the sessions root.
/// </summary>
public sealed class MatchCorpus
{
    /// <summary>The resolved sessions root.</summary>
    public string Root { get; init; } = string.Empty;

    /// <summary>True when the corpus was read for the public (share-safe) profile.</summary>
    public bool PublicProfile { get; init; }

    /// <summary>Every parsed match, oldest first.</summary>
    public IReadOnlyList<MatchSummary> Matches { get; init; } = Array.Empty<MatchSummary>();

    /// <summary>Corpus-level warnings (unreadable folder, no sessions root, and similar).</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>Reads every match under <paramref name="root"/>.</summary>
    /// <param name="root">Sessions root holding one folder per match.</param>
    /// <param name="publicProfile">Whether the corpus belongs to the public profile.</param>
    public static MatchCorpus Read(string root, bool publicProfile)
    {
        List<string> warnings = new();
        List<MatchSummary> matches = new();

        if (!Directory.Exists(root))
        {
            warnings.Add("sessions root does not exist: " + root);
            // A missing root is reported as a warning with an empty match list rather than thrown.
            return new MatchCorpus { Root = root, PublicProfile = publicProfile, Warnings = warnings };
        }

        // Only folders named "session_*" count as matches; anything else under the root is
        // ignored.
        string[] folders = Directory.GetDirectories(root, "session_*");
        // Ordinal sort so the order is reproducible on every machine.
        Array.Sort(folders, StringComparer.Ordinal);
        foreach (string folder in folders)
        {
            MatchSummary? summary = ReadOne(folder, warnings);
            if (summary != null)
            {
                matches.Add(summary);
            }
        }

        // Oldest first by match start, folder name breaking ties: clock readings can collide.
        matches.Sort((left, right) =>
        {
            // A match with no start time sorts as long.MinValue, ahead of every dated match, and
            // then by folder name among themselves.
            long l = left.StartedUtc?.UtcTicks ?? long.MinValue;
            long r = right.StartedUtc?.UtcTicks ?? long.MinValue;
            // Ties fall back to the ordinal folder name, so the final order never depends on the
            // order the list was built in.
            return l != r ? l.CompareTo(r) : string.CompareOrdinal(left.Id, right.Id);
        });

        return new MatchCorpus { Root = root, PublicProfile = publicProfile, Matches = matches, Warnings = warnings };
    }

    /// <summary>One match, or null when events.jsonl cannot be read.</summary>
    private static MatchSummary? ReadOne(string folder, List<string> corpusWarnings)
    {
        string id = Path.GetFileName(folder);
        string events = Path.Combine(folder, "events.jsonl");

        ReplayResult replay;
        try
        {
            replay = MatchReplay.RunFile(events);
        }
        catch (IOException ex)
        {
            corpusWarnings.Add($"{id}: events.jsonl could not be read ({ex.Message})");
            return null;
        }
        catch (UnauthorizedAccessException ex)
        {
            corpusWarnings.Add($"{id}: events.jsonl could not be read ({ex.Message})");
            return null;
        }

        MatchState state = replay.State;
        SessionMeta? meta = state.Meta;
        MatchStateFile? snapshot = MatchStateFile.TryRead(Path.Combine(folder, "state.json"));
        MatchResultSummary? result = snapshot?.Result;

        // -1 never matches a player index, so without meta neither player is found and both decks
        // stay null.
        int localIndex = meta?.LocalPlayerIndex ?? -1;
        int opponentIndex = meta?.OpponentPlayerIndex ?? -1;
        // Either the replayed log or the snapshot can show that the match ended; one is enough.
        bool completed = state.Ended || (snapshot?.Ended ?? false);

        List<string> parseWarnings = new();
        if (replay.Recording.SkippedLines > 0)
        {
            parseWarnings.Add($"{replay.Recording.SkippedLines} unreadable line(s) skipped");
        }
        if (replay.Reconciliation.UnknownEventTypes.Count > 0)
        {
            parseWarnings.Add("untranslated event type(s): " + string.Join(", ", replay.Reconciliation.UnknownEventTypes));
        }
        if (replay.Reconciliation.Mismatches.Count > 0)
        {
            parseWarnings.Add($"{replay.Reconciliation.Mismatches.Count} reconciliation mismatch(es)");
        }

        List<string> missing = new();
        if (result == null)
        {
            missing.Add("result");
        }
        if (!completed)
        {
            missing.Add("end");
        }
        if (meta?.StartedAtUtc == null)
        {
            missing.Add("startedUtc");
        }
        TrackerPlayerState? local = state.Players.FirstOrDefault(player => player.PlayerIndex == localIndex);
        TrackerPlayerState? opponent = state.Players.FirstOrDefault(player => player.PlayerIndex == opponentIndex);
        // A missing opponent counts as not hidden, so it leaves "opponentDecklist" out of Missing
        // and only yields a null deck.
        bool opponentHidden = opponent?.Hidden ?? false;
        if (opponentHidden)
        {
            missing.Add("opponentDecklist");
        }

        return new MatchSummary
        {
            Id = id,
            MatchId = meta?.MatchId,
            StartedUtc = meta?.StartedAtUtc,
            MatchType = meta?.MatchType,
            GameVersion = meta?.GameVersion,
            Online = meta?.IsOnline ?? false,
            Bot = meta?.Flags?.IsBotMatch == true,
            Outcome = OutcomeOf(result, localIndex),
            Aborted = result?.DidAbort ?? false,
            // Duration is the larger of the replayed clock and the snapshot's last update.
            DurationMs = Math.Max(state.AtMilliseconds, snapshot?.UpdatedMs ?? 0L),
            Events = state.EventCount,
            LocalIndex = localIndex,
            Complete = completed && result != null,
            Missing = missing,
            LocalDeck = DeckIdentityOf(local),
            OpponentDeck = opponentHidden ? null : DeckIdentityOf(opponent),
            OpponentHidden = opponentHidden,
            Warnings = parseWarnings,
            Replay = replay,
            Result = result
        };
    }

    /// <summary>The local player's outcome, read from the recorded result.</summary>
    private static MatchOutcome OutcomeOf(MatchResultSummary? result, int localIndex)
    {
        // An aborted match has no meaningful winner, so its outcome is Unknown even when players
        // are listed.
        if (result == null || result.DidAbort)
        {
            return MatchOutcome.Unknown;
        }
        bool? local = null;
        bool? opposing = null;
        foreach (MatchResultPlayer player in result.Players)
        {
            if (player.PlayerIndex == localIndex)
            {
                local = player.DidWin;
            }
            else
            {
                // Every non-local entry overwrites this, so with several opponents only the last
                // one listed counts.
                opposing = player.DidWin;
            }
        }
        // A local win is checked first, so it takes precedence even if an opposing entry also
        // claims a win.
        if (local == true)
        {
            return MatchOutcome.Win;
        }
        if (opposing == true)
        {
            return MatchOutcome.Loss;
        }
        // A draw means a result listed players but nobody won; with no players at all the outcome
        // stays Unknown.
        return local != null || opposing != null ? MatchOutcome.Draw : MatchOutcome.Unknown;
    }

    /// <summary>
    /// The grouping identity of one player's deck: cohort key plus the order-stable count of each
    /// card, so a decklist edit or version change starts a new cohort while draw order noise does
    /// not. Towers stay out of the fingerprint (cape/tower selection must not split an identity);
    /// every other card keeps its version-stripped key, so an upgraded copy joins its old cohort.
    /// Null when the deck is hidden, empty, or any card rests on a tracker deduction, so that no
    /// identity is built on a guessed card.
    /// </summary>
    private static DeckIdentity? DeckIdentityOf(TrackerPlayerState? player)
    {
        if (player == null || player.Hidden || player.Decklist.Count == 0)
        {
            return null;
        }
        // One deduced card is enough to drop the whole identity, so no cohort rests on a guess.
        foreach (DeckCompositionEntry entry in player.Decklist)
        {
            if (entry.Deduced)
            {
                return null;
            }
        }
        string fingerprint = FingerprintOf(player.Decklist);
        string? commander = null;
        // The first commander entry names the deck when the player gave no deck name.
        foreach (DeckCompositionEntry entry in player.Decklist)
        {
            if (entry.Role == DeckCardRole.Commander)
            {
                commander = BaseKeyOf(entry.Key);
                break;
            }
        }
        return new DeckIdentity
        {
            Id = "d" + Hash(fingerprint),
            Fingerprint = fingerprint,
            Name = !string.IsNullOrWhiteSpace(player.DeckName) ? player.DeckName! : commander ?? "Unknown deck",
            Commander = commander,
            Cards = player.Decklist
        };
    }

    /// <summary>The fingerprint: sorted non-tower cards as baseKey*copies, joined by semicolons.</summary>
    private static string FingerprintOf(IReadOnlyList<DeckCompositionEntry> cards)
    {
        List<string> parts = new(cards.Count);
        foreach (DeckCompositionEntry card in cards)
        {
            if (card.Role != DeckCardRole.Tower)
            {
                // Invariant culture keeps copy counts as plain ASCII digits whatever the machine's
                // locale, so hashes agree across machines.
                parts.Add(BaseKeyOf(card.Key) + "*" + card.Copies.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }
        // Sorting after stripping versions makes the fingerprint independent of decklist order, so
        // the same cards always hash to the same id.
        parts.Sort(StringComparer.Ordinal);
        return string.Join(";", parts);
    }

    /// <summary>A card key with any trailing _VN version suffix removed.</summary>
    public static string BaseKeyOf(string key)
    {
        int underscore = key.LastIndexOf('_');
        // A versioned suffix is exactly "_V" plus five digits, seven characters counting the
        // underscore; "Card_V00012" becomes "Card", while "Card_V12" or "Card_X00012" stay as they
        // are.
        if (underscore < 0 || key.Length - underscore != 7)
        {
            return key;
        }
        string suffix = key[(underscore + 1) ..];
        if (suffix[0] != 'V')
        {
            return key;
        }
        for (int i = 1; i < suffix.Length; i++)
        {
            if (!char.IsDigit(suffix[i]))
            {
                return key;
            }
        }
        return key[..underscore];
    }

    /// <summary>First ten hex digits of the fingerprint's SHA-256: enough to tell cohorts apart.</summary>
    private static string Hash(string fingerprint)
    {
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint));
        // Five bytes give ten lowercase hex digits, so every deck id is "d" followed by ten
        // characters.
        return Convert.ToHexString(digest, 0, 5).ToLowerInvariant();
    }
}
