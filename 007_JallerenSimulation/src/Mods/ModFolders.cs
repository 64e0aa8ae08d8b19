namespace Jalleren.Simulation.Mods;

/// <summary>
/// Where the mods named with --mod or in the settings file lie, and their manifests as read from disk.
/// </summary>
public static class ModFolders
{
    /// <summary>
    /// The folder of the mod named: the folder as given (relative to <paramref name="linkBase"/>), else
    /// <c>mods/&lt;name&gt;</c> next to the program, in the game folder or next to it; only a folder
    /// holding a mod.json counts. Null when none does.
    /// </summary>
    public static string? Find(string named, string gameRoot, string linkBase)
        => new[]
            {
                Path.Combine(linkBase, named),
                Path.Combine(AppContext.BaseDirectory, "mods", named),
                Path.Combine(gameRoot, "mods", named),
                Path.Combine(gameRoot, "..", "mods", named),
            }
            .Select(Path.GetFullPath)
            .FirstOrDefault(folder => File.Exists(Path.Combine(folder, ModFolder.ManifestName)));

    /// <summary>The manifest of a mod folder: its mod.json read as text, or why it could not be.</summary>
    public static ModManifest Read(string folder)
    {
        var id = Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)));
        var file = Path.Combine(folder, ModFolder.ManifestName);
        if (!File.Exists(file)) return new ModManifest(folder, id, null, null);
        try
        {
            return new ModManifest(folder, id, File.ReadAllText(file), null);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return new ModManifest(folder, id, null, $"{id}: {ModFolder.ManifestName} cannot be read: {error.Message}");
        }
    }
}
