using System;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace OriginsDeckTracker.Core.Output;

/// <summary>
/// The tracker's verdict that its data holds a localized, offline-usable card pack, published where
/// the overlay reads it.
/// </summary>
public static class SyncMarker
{
    public const string FileName = "synced.json";

    /// <summary>Pins the marker to a specific file, for the overlay that reads it and for tests.</summary>
    public const string EnvVariable = "ORIGINS2WIN_SYNC_MARKER";

    /// <summary>Where a tracker with the standard data root publishes it.</summary>
    public static string PathFor(string dataRoot) => Path.Combine(dataRoot, FileName);

    /// <summary>
    /// Where to read or publish the marker: the explicit path when one is set, else the default
    /// location under <paramref name="dataRoot"/>, else null.
    /// </summary>
    public static string? ResolvePath(string? dataRoot)
    {
        // This process-wide environment variable takes precedence over the dataRoot argument.
        var overridden = Environment.GetEnvironmentVariable(EnvVariable);
        if (!string.IsNullOrWhiteSpace(overridden))
        {
            // Trimmed, as TrackingSettings.ResolvePath trims its override.
            return overridden.Trim();
        }

        return !string.IsNullOrWhiteSpace(dataRoot) ? PathFor(dataRoot) : null;
    }

    /// <summary>
    /// Whether the marker at <paramref name="path"/> vouches for a localized pack. A missing file, an
    /// unreadable one, malformed JSON and a marker whose <c>ok</c> is not exactly true all answer false.
    /// </summary>
    public static bool IsSynced(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            return Parse(File.ReadAllText(path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A missing file, or one being replaced at that instant, has not vouched for anything.
            return false;
        }
    }

    /// <summary>True only for a v1 document whose <c>ok</c> is true.</summary>
    public static bool Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("v", out var version) && version.ValueKind == JsonValueKind.Number
                && version.TryGetInt32(out var value) && value == 1
                && root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static string Serialize(DateTimeOffset checkedAt) =>
        "{\"v\":1,\"ok\":true,\"at\":\"" + checkedAt.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) + "\"}\n";
}
