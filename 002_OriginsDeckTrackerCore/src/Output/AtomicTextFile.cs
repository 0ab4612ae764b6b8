namespace OriginsDeckTracker.Core.Output;


/// Same-directory temp + rename, so a file is either its old self or its new self.
public static class AtomicTextFile
{
    /// <summary>
    /// Six attempts ten milliseconds apart allow about 60 ms of retries in total.
    /// </summary>
    const int ReplaceAttempts = 6;
    const int ReplaceRetryDelayMs = 10;
    /// <summary>
    /// UTF-8 without a byte order mark.
    /// </summary>
    static readonly System.Text.UTF8Encoding Utf8 = new(false);
}
