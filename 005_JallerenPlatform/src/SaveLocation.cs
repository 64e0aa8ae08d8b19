namespace Jalleren.Platform;

/// <summary>The folder the game will use for saves, and whether it had to give one up.</summary>
public sealed record SaveLocationChoice(string Folder, bool FellBack);

/// <summary>
/// Decides where game data goes. 1992 game data went next to the executable and did not say so
/// when it failed; a folder that cannot be written must not be an invisible starting point.
/// Whether the folder can be written is a question the filesystem answers, not a setting,
/// so it is asked live. The one decision left in this class is which folder to offer.
/// </summary>
public static class SaveLocation
{
    /// <summary>
    /// This build's default place for data, under the user's profile. The name carries the prefix
    /// on purpose: every file in it is ours.
    /// </summary>
    public static string UserFolder(string? appData = null)
        => Path.Combine(appData ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "JallerenRestoration", "SAVES");

    /// <param name="configured">
    /// What -saves or JALLEREN_SAVES named. Never reroute around an explicit request.
    /// </param>
    /// <param name="gameSaves">The SAVES folder inside the game, which is what a 1992 install used.</param>
    /// <param name="userFolder">Where to look instead. <paramref name="canWrite"/> decides.</param>
    public static SaveLocationChoice Choose(string? configured, string gameSaves, string userFolder, Func<string, bool> canWrite)
    {
        // An explicit folder is returned unprobed, and FellBack stays false even if it cannot be
        // written.
        if (configured is not null)
            return new SaveLocationChoice(configured, FellBack: false);
        // Only the game's folder is probed. The user folder is returned as given.
        if (!canWrite(gameSaves))
            return new SaveLocationChoice(userFolder, FellBack: true);
        return new SaveLocationChoice(gameSaves, FellBack: false);
    }

    /// <summary>
    /// Whether <paramref name="folder"/> can take a new file. A folder that does not exist yet is
    /// judged by its nearest existing parent. The probe file is opened with
    /// <c>FileOptions.DeleteOnClose</c>, which both proves the create was allowed and leaves no trace.
    /// </summary>
    public static bool CanWrite(string folder)
    {
        // Walk up to something real. Creating a directory with a read-only parent would itself
        // throw, and the folder is going to be created on our way in anyway.
        string existing = Path.GetFullPath(folder);
        // GetDirectoryName returns null at a root, so a path whose root does not exist, such as a
        // missing drive, answers false.
        while (!Directory.Exists(existing))
        {
            string? parent = Path.GetDirectoryName(existing);
            if (parent is null) return false;
            existing = parent;
        }

        // One name per call. They arrive from worker threads and must not collide, and the
        // create cannot replace what it finds, so the game's own files are never at risk.
        string probe = Path.Combine(existing, ".jalleren-write-probe-" + Guid.NewGuid().ToString("N"));
        // Only IOException and UnauthorizedAccessException mean the folder cannot be written. Any
        // other exception reaches the caller.
        try
        {
            // CreateNew throws rather than overwrite, and FileShare.None keeps anything else from
            // opening the probe before it is deleted.
            using var _ = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
