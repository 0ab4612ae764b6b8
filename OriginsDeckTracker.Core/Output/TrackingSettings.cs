using System;
using System.IO;
using OriginsDeckTracker.Core.Json;

namespace OriginsDeckTracker.Core.Output;

/// <summary>
/// The player preference the tracker publishes to the overlay: whether the overlay should hide the
/// opponent while a match is underway.
/// </summary>
public sealed class TrackingSettings
{
    public const int SchemaVersion = 1;
    public const string FileName = "tracking.json";

    /// <summary>Pins the file to a specific path, for the overlay that reads it and for tests.</summary>
    public const string EnvVariable = "ORIGINS2WIN_TRACKER_PREFS";

    public TrackingSettings() { }

    /// <summary>True (the default) hides the opponent.</summary>
    public bool HideOpponent { get; init; } = true;

    /// <summary>
    /// A single shared instance; it is immutable, so handing it out from Load and Parse is fine.
    /// </summary>
    public static TrackingSettings Default { get; } = new();

    /// <summary>Where a tracker with the standard data root publishes it.</summary>
    public static string PathFor(string dataRoot) => System.IO.Path.Combine(dataRoot, FileName);

    /// <summary>
    /// Where to read or publish it: the trimmed override when one is set, else the default location
    /// under <paramref name="dataRoot"/>, else null.
    /// </summary>
    public static string? ResolvePath(string? overridePath, string? dataRoot)
    {
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            // Trimmed so stray whitespace from an environment value does not become part of the
            // file name.
            return overridePath!.Trim();
        }

        return !string.IsNullOrWhiteSpace(dataRoot) ? PathFor(dataRoot!) : null;
    }

    public static TrackingSettings Load(string? path)
    {
        // A missing or unreadable file is the defaults, never an error.
        if (string.IsNullOrWhiteSpace(path))
        {
            return Default;
        }

        try
        {
            return Parse(File.ReadAllText(path));
        }
        catch (Exception)
        {
            return Default;
        }
    }

    public static TrackingSettings Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || !JsonRead.TryParseLine(text!, out var map))
        {
            return Default;
        }

        // A schema version that is not 1 is a file written by a different convention; reading it as ours
        // is how a stale document gets trusted after a format change.
        return JsonValue.Int(map, "v") != SchemaVersion ? Default : new TrackingSettings
        {
            HideOpponent = JsonValue.Bool(map, "hideOpponent") ?? true,
        };
    }

    public string Serialize() => JsonText.Serialize(new JsonObject().Add("v", SchemaVersion).Add("hideOpponent", HideOpponent), indented: true);
}
