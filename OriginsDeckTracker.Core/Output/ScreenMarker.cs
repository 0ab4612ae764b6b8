using System;
using System.IO;
using OriginsDeckTracker.Core.Json;

namespace OriginsDeckTracker.Core.Output;

/// <summary>
/// The marker file that says which screen the player is on and which tab it has open.
/// </summary>
/// <remarks>
/// Strings rather than enums, cleaned down to letters, digits, '_' and '-' so the hand-built JSON
/// stays valid.
/// </remarks>
public static class ScreenMarker
{
    public const string FileName = "screen.json";

    public static string PathFor(string sessionsRoot) => Path.Combine(sessionsRoot, FileName);

    public static void Write(string sessionsRoot, string screen, string tab)
    {
        // No root means nothing is written, silently, rather than a file in the current directory.
        if (string.IsNullOrWhiteSpace(sessionsRoot))
        {
            return;
        }

        var at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Clean leaves only characters that need no JSON escaping, which is what makes this string
        // concatenation valid JSON.
        var json = "{\"v\":1,\"screen\":\"" + Clean(screen) + "\",\"tab\":\"" + Clean(tab) + "\",\"atMs\":" + at + "}";
        AtomicTextFile.Write(PathFor(sessionsRoot), json);
    }

    /// <summary>
    /// Removes the marker. Returns false when there was nothing to remove or it could not be removed.
    /// </summary>
    public static bool Clear(string sessionsRoot)
    {
        try
        {
            var path = PathFor(sessionsRoot);
            // An existing file that cannot be deleted is also reported as false, through the
            // catch.
            if (!File.Exists(path))
            {
                return false;
            }

            File.Delete(path);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static string Clean(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var kept = new char[value.Length];
        var length = 0;
        foreach (var c in value)
        {
            // char.IsLetterOrDigit accepts Unicode letters as well as ASCII, so non-ASCII names
            // survive cleaning.
            if (char.IsLetterOrDigit(c) || c == '_' || c == '-')
            {
                kept[length++] = c;
            }
        }

        return new string(kept, 0, length);
    }
}
