using System.IO;

namespace OriginsDeckTracker.Core.Output;

/// <summary>
/// Where the tracker publishes its documents for the overlay to read.
/// </summary>
/// <remarks>
/// Precedence: an explicit override always wins; otherwise a per-user folder under local app data;
/// and only when there is no local app data at all, the process directory.
/// </remarks>
public static class SessionsRoot
{
    /// <summary>The environment variable that overrides the location.</summary>
    public const string EnvVariable = "ORIGINS2WIN_SESSIONS_ROOT";

    /// <summary>The per-user folder under local app data.</summary>
    public const string FolderName = "Origins2Win";

    /// <summary>The folder under it that holds the documents.</summary>
    public const string SessionsFolderName = "sessions";

    /// <param name="envOverride">the value of <see cref="EnvVariable"/>, or null/blank when unset</param>
    /// <param name="localAppData">
    /// <c>%LOCALAPPDATA%</c>, or null/empty when the environment has none — in which case the process
    /// directory is the only answer left.
    /// </param>
    /// <returns>
    /// The folder documents are published into, and which rule chose it.
    /// </returns>
    public static (string Root, SessionRootOrigin Origin) Resolve(string? envOverride, string? localAppData)
    {
        // The override is returned exactly as given, untrimmed and not combined with FolderName or
        // SessionsFolderName.
        if (!string.IsNullOrWhiteSpace(envOverride))
        {
            return (envOverride, SessionRootOrigin.Override);
        }

        // Only null or empty counts as absent here; a whitespace value for local app data is still
        // used as a path.
        if (!string.IsNullOrEmpty(localAppData))
        {
            // Example: with local app data at C:\Users\x\AppData\Local this gives
            // C:\Users\x\AppData\Local\Origins2Win\sessions.
            return (Path.Combine(Path.Combine(localAppData, FolderName), SessionsFolderName), SessionRootOrigin.UserData);
        }

        // No per-user folder: fall back to the process directory.
        return (".", SessionRootOrigin.ProcessDirectory);
    }
}
