namespace OriginsDeckTracker.Core.Output;


/// The <c>cardart</c> folder, beside <c>sessions</c>, holding one file per card key.
public static class CardArtFolder
{
    /// The folder's name, relative to the image root.
    public const string FolderName = "cardart";

    /// The file extension of every card file under <see cref="FolderName"/>.
    public const string Extension = ".png";

    /// The folder for a given sessions root: the sibling of <c>sessions</c> one level up (a null or empty root
    /// resolves to the bare name).
    public static string Resolve(string? sessionsRoot)
    {
        // Whitespace counts as empty here too, which gives the relative folder name.
        if (string.IsNullOrWhiteSpace(sessionsRoot)) return FolderName;
        // The trailing separator is trimmed first, so that "x/sessions/" yields "x" as its parent
        // and not "x/sessions".
        var normalized = Path.TrimEndingDirectorySeparator(sessionsRoot);
        var parent = Path.GetDirectoryName(normalized);
        // A root with no parent, such as a bare "sessions", puts the folder inside that root.
        return Path.Combine(string.IsNullOrEmpty(parent) ? normalized : parent, FolderName);
    }

    /// One card's file under the folder.
    public static string PathFor(string folder, string key) => Path.Combine(folder, SafeKey(key) + Extension);

    /// Copies one card's bytes to another key's file through a temp file, replacing an existing target. On failure
    /// the temp file is removed and the error is reported.
    public static bool Copy(string folder, string sourceKey, string key, out string? error)
    {
        error = null;
        var source = PathFor(folder, sourceKey);
        var target = PathFor(folder, key);
        // The temp file sits beside the target, so the final move stays in the same directory.
        var partial = target + ".tmp";
        try
        {
            if (!File.Exists(source)) { error = "source missing"; return false; }
            Directory.CreateDirectory(folder);
            File.Copy(source, partial, overwrite: true);
            if (File.Exists(target))
            {
                // The target is deleted before the move because File.Move without overwrite fails
                // when the target exists.
                File.Delete(target);
            }
            File.Move(partial, target);
            return true;
        }
        catch (Exception e)
        {
            error = e.GetType().Name + ": " + e.Message;
            // Cleanup errors are swallowed so that the first error stays the one reported.
            try { if (File.Exists(partial)) File.Delete(partial); } catch { }
            return false;
        }
    }

    /// A key as a file name: letters, digits, '-' and '_' are kept, anything else becomes an underscore.
    public static string SafeKey(string key)
    {
        // An empty key still maps to a usable file name, "_.png".
        if (string.IsNullOrEmpty(key)) return "_";
        var buffer = new System.Text.StringBuilder(key.Length);
        // char.IsLetterOrDigit accepts any Unicode letter, so non-ASCII letters pass through
        // unchanged.
        foreach (var ch in key) buffer.Append(char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_');
        return buffer.ToString();
    }
}


/// The key's name for the same card under its base animation variant.
public static class CardArtKeys
{
    public const string BaseSuffix = "_V00000";

    /// The base-variant key the card falls back to, or null when there is none: the key has no variant suffix,
    /// or its suffix is not digits.
    public static string? FallbackKey(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        // The last "_V" is used, so in "A_V1_V2" only "_V2" counts as the suffix.
        var i = key.LastIndexOf("_V", StringComparison.Ordinal);
        // There must be a stem before "_V" and at least one character after it.
        if (i <= 0 || i + 2 >= key.Length) return null;
        for (var j = i + 2; j < key.Length; j++)
            if (key[j] is < '0' or > '9') return null;
        // For example, "C00012_AB_V00003" becomes "C00012_AB_V00000". A base key maps to itself.
        return key[..i] + BaseSuffix;
    }
}
