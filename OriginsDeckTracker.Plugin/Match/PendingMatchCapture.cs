using System;
using System.Collections.Generic;
using KoinGames.Game.Battle.Systems;
using KoinGames.Game.App.MapleIntegration;
using KoinGames.Maple.UserData;
using UnityEngine;
using OriginsDeckTracker.Core.Output;
using OriginsDeckTracker.Core.Replay;
using OriginsDeckTracker.Core.Tracker;

namespace OriginsDeckTracker.Plugin.Match
{
    // Both profiles are defined by the time Initialize runs, so this is the earliest point both
    // decklists exist. A later read risks the opponent not having loaded yet.
    internal sealed class PendingCapture
    {
        /// <summary>
        /// Empty when Capture got no parameters; the caller must allow for a null Match.
        /// </summary>
        public PendingMatch Match { get; init; }

        // Raw Key|hits for both players, local first. The hub builds the per player summary from
        // this; the very profiles it was made from are discarded on return, so reading them again
        // at end of match only ever finds them empty.
        public IReadOnlyList<string> DeckKeys { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// Every read of game objects goes through Try, so one unreadable field costs that value alone,
    /// never the whole capture.
    /// </summary>
    internal static class PendingMatchCapture
    {
        public static PendingCapture Capture(BattleParameters parameters, ClientBattleLoader loader, long atMs,
            bool hideOpponent = false)
        {
            // Null parameters yield a capture with no match and no keys rather than an exception.
            if (parameters == null) return new PendingCapture();

            // An unreadable or negative local index falls back to 0, so the first profile is
            // treated as local.
            int local = Try(() => parameters.LocalPlayerIndex, -1);
            if (local < 0) local = 0;

            var players = new List<PendingPlayer>();
            var keys = new List<string>();
            try
            {
                var users = parameters.Users;
                int count = users != null ? users.Count : 0;
                for (int i = 0; i < count; i++)
                {
                    // A null slot is skipped, so Players may hold fewer entries than Users and
                    // Index keeps the original slot number.
                    var profile = users != null ? users[i] : null;
                    if (profile == null) continue;
                    var (player, deckKeys) = CapturePlayer(profile, i, i == local, hideOpponent);
                    players.Add(player);
                    keys.AddRange(deckKeys);
                }
            }
            catch { /* Users unreadable; an empty player list beats no match */ }

            // A null loader or unreadable flag counts as offline.
            bool online = Try(() => loader?._isOnlineLoad ?? false, false);

            return new PendingCapture
            {
                Match = new PendingMatch
                {
                    Source = online ? "online" : "offline",
                    AtMs = atMs,
                    MatchType = BattleIdentityCapture.MatchTypeName(parameters),
                    Local = local,
                    Players = players
                },
                DeckKeys = keys
            };
        }

        // Returns the player and its Key|hits entries. Those go to the hub alone.
        private static (PendingPlayer, List<string>) CapturePlayer(BattleUserProfile profile, int index, bool isLocal,
            bool hideOpponent)
        {
            // Only the local player falls back to the active deck; an opponent with no readable
            // cards keeps an empty list.
            var deck = Try(() => profile.Deck, null);
            // The backend profile is read at this point and citizen cards came up empty; the local
            // user's deck holds the decrypted copies.
            if (isLocal && (deck == null || DeckKeys(deck).Count == 0))
                deck = Try(() => UnityMaple.LocalUser?.ActiveDeck, null) ?? deck;

            // Only opponents are hidden; the local player is always shown in full.
            bool hidden = hideOpponent && !isLocal;
            var composed = Compose(deck);

            // Only entries with a key go to the hub, so an inserted commander with a key is
            // included.
            var deckKeys = new List<string>(composed.Count);
            foreach (var entry in composed)
                if (!string.IsNullOrEmpty(entry.Key)) deckKeys.Add(entry.Key);

            var player = new PendingPlayer
            {
                Index = index,
                IsLocal = isLocal,
                Hidden = hidden,
                DeckSize = DeckComposition.TotalCopies(composed),
                DeckName = hidden ? string.Empty : Try(() => deck?.DisplayName?.Trim() ?? string.Empty, string.Empty),
                Decklist = hidden ? HiddenInfo.Decklist(composed) : composed
            };
            return (player, deckKeys);
        }

        // The commander is not among the deck's cards, so it is put on the list here when no entry
        // already holds that role.
        private static IReadOnlyList<DeckCompositionEntry> Compose(UserDeck deck)
        {
            var entries = new List<DeckCompositionEntry>(DeckComposition.FromDecklist(DeckKeys(deck)));

            // Trimmed, so a key of only whitespace is treated as no commander.
            string commander = Try(() => deck?.StrippedCommanderKey?.Trim() ?? string.Empty, string.Empty);
            if (commander.Length > 0
                && !entries.Exists(entry => entry.Role == DeckCardRole.Commander))
            {
                // Inserted at index 0 so the commander always leads the list.
                entries.Insert(0, new DeckCompositionEntry
                {
                    Key = commander,
                    Name = string.Empty,
                    Copies = 1,
                    Role = DeckCardRole.Commander
                });
            }
            return entries;
        }

        /// <summary>
        /// Returns one entry per card object in the deck, duplicates included; cards without a key
        /// are dropped.
        /// </summary>
        private static List<DecklistCard> DeckKeys(UserDeck deck)
        {
            var keys = new List<DecklistCard>();
            if (deck == null) return keys;
            var cards = Try(() => deck.Cards, null);
            if (cards == null) return keys;

            // An unreadable count reads as 0, giving an empty list.
            int count = Try(() => cards.Count, 0);
            for (int i = 0; i < count; i++)
            {
                var card = Try(() => cards[i], null);
                string key = Try(() => card?.Key ?? string.Empty, string.Empty);
                if (key.Length == 0) continue;
                // Key and name are read apart, so a card whose name cannot be read keeps its key.
                keys.Add(new DecklistCard
                {
                    Key = key,
                    Name = Try(() => card?.Data?.Name ?? string.Empty, string.Empty)
                });
            }
            return keys;
        }

        /// <summary>
        /// Any exception from the read returns the fallback; nothing is logged.
        /// </summary>
        private static T Try<T>(Func<T> read, T fallback)
        {
            try { return read(); }
            catch { return fallback; }
        }
    }
}
