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

    /// <summary>
    /// Writes <paramref name="text"/> to a temp file beside <paramref name="path"/>, then moves it
    /// over the target, creating the folder first. A replace that fails (the target held open by a
    /// reader) is retried; the last failure is thrown.
    /// </summary>
    public static void Write(string path, string text)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(folder);
        var temp = Path.Combine(folder, Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllText(temp, text, Utf8);
        try
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    File.Move(temp, path, overwrite: true);
                    return;
                }
                catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && attempt < ReplaceAttempts)
                {
                    Thread.Sleep(ReplaceRetryDelayMs);
                }
            }
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
