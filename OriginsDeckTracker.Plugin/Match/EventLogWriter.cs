using System;
using System.IO;

namespace OriginsDeckTracker.Plugin.Match;

/// <summary>
/// Diagnostic-only capture: one raw event per line in
/// sessions/&lt;stamp&gt;/events.jsonl.
/// </summary>
internal sealed class EventLogWriter : IDisposable
{
    /// <summary>
    /// Null when TryOpen created the writer, so every write below does nothing.
    /// </summary>
    private readonly StreamWriter _writer;
    private readonly string _directory;

    private EventLogWriter(StreamWriter writer, string directory)
    {
        _writer = writer;
        _directory = directory;
    }

    public string Path => System.IO.Path.Combine(_directory, "events.jsonl");

    public string SessionDirectory => _directory;

    // False while no event file is open.
    public bool WritesFile => _writer != null;

    /// <summary>
    /// Creates the sessions root and a fresh session directory beneath it.
    /// Returns null and describes the failure in <paramref name="error"/> when
    /// either directory cannot be created.
    /// </summary>
    public static EventLogWriter TryOpen(string sessionsRoot, string sessionName, out string error)
    {
        try
        {
            Directory.CreateDirectory(sessionsRoot);
            var directory = UniqueDirectory(sessionsRoot, sessionName);
            Directory.CreateDirectory(directory);
            error = null;
            // Only the session directory is made here; the writer is null, so WritesFile is false
            // and WriteLine and Flush do nothing.
            return new EventLogWriter(null, directory);
        }
        catch (Exception failure)
        {
            // Produces text such as "UnauthorizedAccessException: <message>" for the caller to
            // report.
            error = failure.GetType().Name + ": " + failure.Message;
            return null;
        }
    }

    /// <summary>No-op while no file is open.</summary>
    public void WriteLine(string line) => _writer?.WriteLine(line);

    /// <summary>No-op while no file is open.</summary>
    public void Flush() => _writer?.Flush();

    public void Dispose()
    {
        // Disposing flushes any buffered lines, and that flush is what can throw.
        try { _writer?.Dispose(); }
        catch { /* flushing the last lines may fail at exit; nothing to report to */ }
    }

    // One session per launch; a name already taken gets a numeric suffix.
    private static string UniqueDirectory(string root, string name)
    {
        var candidate = System.IO.Path.Combine(root, name);
        // Starts at 2, so if "run" is taken the next names tried are "run_2", then "run_3", until
        // a free name is found.
        for (int suffix = 2; Directory.Exists(candidate); suffix++)
            candidate = System.IO.Path.Combine(root, name + "_" + suffix);
        return candidate;
    }
}
