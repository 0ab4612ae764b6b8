/*
 * Checks the small files and settings that the plug-in and the overlay exchange inside a sessions
 * folder. Each MarkerTests instance makes its own temp root in the constructor and deletes it in
 * Dispose, and xUnit builds a fresh instance per test, so every test starts from an empty folder.
 * The tests write markers and read them back: pending match, sync and screen markers, and tracking
 * settings. They also check that malformed or foreign documents fall back to defaults, and walk
 * the sessions-root fallback order and the closing of an interrupted session.
 * MarkerEnvironmentTests changes a process environment variable and restores it in a finally
 * block.
 */
using OriginsDeckTracker.Core.Json;
using OriginsDeckTracker.Core.Output;
using OriginsDeckTracker.Core.Replay;
using OriginsDeckTracker.Core.Tracker;
using Xunit;

namespace OriginsDeckTracker.Tests.Core;

/// <summary>
/// The marker files and settings the plug-in and the overlay share, the sessions root, and the
/// closing of a session an earlier run left open, each in a temp sessions folder.
/// </summary>
public sealed class MarkerTests : IDisposable
{
    /// <summary>
    /// A fresh GUID in the name keeps runs and parallel tests from sharing a folder.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "odt-markers-" + Guid.NewGuid().ToString("N"));

    public MarkerTests() => Directory.CreateDirectory(root);

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void PendingMarkerIsWrittenParsedBackAndCleared()
    {
        // The quoted card name checks that escaping survives the round trip, and the hidden player
        // carries no deck at all.
        var match = new PendingMatch
        {
            Source = "LoadOfflineBattle",
            AtMs = 1_700_000_000_123,
            MatchType = "Ranked",
            Local = 0,
            Players = new[]
            {
                new PendingPlayer
                {
                    Index = 0, IsLocal = true, DeckName = "Embers", DeckSize = 3, Decklist = new[]
                    {
                        new DeckCompositionEntry { Key = "A1", Name = "Ember \"Whelp\"", Copies = 2 },
                        new DeckCompositionEntry { Key = "C1", Name = "Chief", Copies = 1, Role = DeckCardRole.Commander }
                    }
                },
                new PendingPlayer { Index = 1, Hidden = true }
            }
        };

        PendingMarker.Write(root, match);
        var back = PendingMatch.TryParse(File.ReadAllText(PendingMarker.PathFor(root)));

        Assert.NotNull(back);
        Assert.Equal(("LoadOfflineBattle", 1_700_000_000_123L, "Ranked", 0), (back.Source, back.AtMs, back.MatchType, back.Local));
        Assert.Equal(2, back.Players.Count);
        var local = back.Players[0];
        Assert.Equal((0, true, false, "Embers", 3), (local.Index, local.IsLocal, local.Hidden, local.DeckName, local.DeckSize));
        // A role left unset reads back as Main.
        Assert.Equal(new[] { ("A1", "Ember \"Whelp\"", 2, DeckCardRole.Main), ("C1", "Chief", 1, DeckCardRole.Commander) },
            local.Decklist.Select(entry => (entry.Key, entry.Name, entry.Copies, entry.Role)));
        Assert.Equal((1, false, true), (back.Players[1].Index, back.Players[1].IsLocal, back.Players[1].Hidden));
        // Each player is described as index, quoted deck name, decklist entry count and deck size,
        // so the hidden player reads as an empty name with 0 keys/0.
        Assert.Equal("p0 \"Embers\" 2 keys/3; p1 \"\" 0 keys/0", PendingMatch.Describe(back.Players));

        // Clear reports whether it removed a file, so a second call returns false.
        Assert.True(PendingMarker.Clear(root));
        Assert.False(File.Exists(PendingMarker.PathFor(root)));
        Assert.False(PendingMarker.Clear(root));
    }

    /// <summary>
    /// The cases are empty text, truncated JSON, an array, a state that differs only in case, and a
    /// document with no state; each must parse as no pending match.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("{ \"state\": \"loading\"")]
    [InlineData("[1, 2]")]
    [InlineData("{ \"v\": 1, \"state\": \"Loading\" }")]
    [InlineData("{ \"v\": 1, \"players\": [] }")]
    public void AnythingButALoadingLineParsesAsNoPendingMatch(string text)
    {
        Assert.Null(PendingMatch.TryParse(text));
    }

    [Fact]
    public void TrackingSettingsReadBackAndFallBackToHidingTheOpponent()
    {
        // With no override, the settings path is FileName under the sessions root.
        var path = TrackingSettings.ResolvePath(null, root);
        Assert.Equal(Path.Combine(root, TrackingSettings.FileName), path);
        File.WriteAllText(path!, new TrackingSettings { HideOpponent = false }.Serialize());
        Assert.False(TrackingSettings.Load(path).HideOpponent);

        // A missing file, another schema version, a file without the flag, or no JSON at all: the default.
        Assert.True(TrackingSettings.Load(Path.Combine(root, "missing.json")).HideOpponent);
        // A schema version other than 1 is ignored entirely, so its false flag does not apply.
        Assert.True(TrackingSettings.Parse("{ \"v\": 2, \"hideOpponent\": false }").HideOpponent);
        Assert.True(TrackingSettings.Parse("{ \"v\": 1 }").HideOpponent);
        Assert.True(TrackingSettings.Parse("hideOpponent=false").HideOpponent);

        // A non-blank override is trimmed and used as given, whatever the root; a blank override
        // with no root resolves to null.
        Assert.Equal("/pinned/prefs.json", TrackingSettings.ResolvePath("  /pinned/prefs.json ", root));
        Assert.Null(TrackingSettings.ResolvePath(" ", null));
    }

    [Fact]
    public void SyncMarkerAsTheCompanionAppWritesItVouchesForTheSync()
    {
        var path = SyncMarker.PathFor(root);
        // The document written here carries the current time, as the companion app would write it.
        File.WriteAllText(path, SyncMarker.Serialize(DateTimeOffset.UtcNow));

        Assert.True(SyncMarker.IsSynced(path));
        // A missing file and a null path both count as not synced.
        Assert.False(SyncMarker.IsSynced(Path.Combine(root, "missing.json")));
        Assert.False(SyncMarker.IsSynced(null));
    }

    /// <summary>
    /// A false ok, version 2, and truncated JSON must each fail to vouch.
    /// </summary>
    [Theory]
    [InlineData("{\"v\":1,\"ok\":false}")]
    [InlineData("{\"v\":2,\"ok\":true}")]
    [InlineData("{\"v\":1,\"ok\":true")]
    public void SyncMarkerThatIsNotAV1OkDocumentDoesNotVouch(string text)
    {
        var path = SyncMarker.PathFor(root);
        File.WriteAllText(path, text);

        Assert.False(SyncMarker.IsSynced(path));
    }

    [Fact]
    public void ScreenMarkerNamesTheScreenAndTabAndIsCleared()
    {
        // The tab name loses its spaces, quotes and punctuation, so "Deck \"Builder\"!" is stored
        // as DeckBuilder, while the screen name is kept as given.
        ScreenMarker.Write(root, "Home", "Deck \"Builder\"!");

        Assert.True(JsonRead.TryParseLine(File.ReadAllText(ScreenMarker.PathFor(root)), out var screen));
        Assert.Equal((1, "Home", "DeckBuilder"), (JsonValue.Int(screen, "v"), JsonValue.String(screen, "screen"), JsonValue.String(screen, "tab")));
        Assert.True(screen["atMs"] is long at && at > 0);

        Assert.True(ScreenMarker.Clear(root));
        Assert.False(File.Exists(ScreenMarker.PathFor(root)));
        Assert.False(ScreenMarker.Clear(root));
    }

    [Fact]
    public void SessionsRootFallsBackFromOverrideToLocalAppDataToTheProcessDirectory()
    {
        var appData = Path.Combine(root, "Local");

        // A non-blank override wins; a whitespace one falls back to Origins2Win/sessions under
        // local app data; with no override and empty app data the result is the current directory.
        Assert.Equal((root, SessionRootOrigin.Override), SessionsRoot.Resolve(root, appData));
        Assert.Equal((Path.Combine(appData, "Origins2Win", "sessions"), SessionRootOrigin.UserData), SessionsRoot.Resolve("  ", appData));
        Assert.Equal((".", SessionRootOrigin.ProcessDirectory), SessionsRoot.Resolve(null, ""));
    }

    [Fact]
    public void InterruptedSessionIsClosedOnceAsInterrupted()
    {
        // The "current" file names the session folder that a run left open.
        var state = Path.Combine(root, "session_m1", "state.json");
        AtomicTextFile.Write(Path.Combine(root, "current"), "session_m1");
        AtomicTextFile.Write(state, MatchStateJson.Serialize(new MatchState { AtMilliseconds = 42, LastPhase = "Main" }));

        // Close returns the name of the folder it closed and marks its state ended as interrupted,
        // with UpdatedMs taken from the state's own AtMilliseconds of 42.
        Assert.Equal("session_m1", InterruptedSession.Close(root));

        var closed = MatchStateFile.TryRead(state);
        Assert.NotNull(closed);
        Assert.Equal((true, "interrupted", 42L), (closed.Ended, closed.EndReason, closed.UpdatedMs));
        // Once ended, the session is left alone.
        var text = File.ReadAllText(state);
        // A second call finds the session already ended, returns null and leaves the file
        // byte-for-byte unchanged.
        Assert.Null(InterruptedSession.Close(root));
        Assert.Equal(text, File.ReadAllText(state));
    }

    [Fact]
    public void InterruptedSessionFindsNothingToCloseWithoutASafePointer()
    {
        // Neither a root with no "current" file nor a null root has anything to close.
        Assert.Null(InterruptedSession.Close(root));
        Assert.Null(InterruptedSession.Close(null));

        var outside = Path.Combine(root, "outside");
        AtomicTextFile.Write(Path.Combine(outside, "state.json"), MatchStateJson.Serialize(new MatchState()));
        // This pointer climbs out with ".." and back into the same root, and must still be
        // rejected, so the outside state stays open.
        File.WriteAllText(Path.Combine(root, "current"), "../" + Path.GetFileName(root) + "/outside");
        Assert.Null(InterruptedSession.Close(root));
        // A pointer to a folder that does not exist also closes nothing.
        File.WriteAllText(Path.Combine(root, "current"), "session_gone");
        Assert.Null(InterruptedSession.Close(root));
        Assert.False(MatchStateFile.TryRead(Path.Combine(outside, "state.json"))!.Ended);
    }
}

/// <summary>The sync marker's path with no override set, as the plug-in resolves it when it loads.</summary>
[Collection("Plugin")]
public sealed class MarkerEnvironmentTests
{
    [Fact]
    public void SyncMarkerPathFallsBackToTheDataRootWithoutAnOverride()
    {
        // The variable is process-wide, so its value is saved here and restored afterwards for
        // other tests.
        var saved = Environment.GetEnvironmentVariable(SyncMarker.EnvVariable);
        try
        {
            // With the override cleared, the marker path falls back to FileName under the data
            // root, and to null when there is no data root.
            Environment.SetEnvironmentVariable(SyncMarker.EnvVariable, null);
            Assert.Equal(Path.Combine("/data", SyncMarker.FileName), SyncMarker.ResolvePath("/data"));
            Assert.Null(SyncMarker.ResolvePath(null));
        }
        finally
        {
            Environment.SetEnvironmentVariable(SyncMarker.EnvVariable, saved);
        }
    }
}
