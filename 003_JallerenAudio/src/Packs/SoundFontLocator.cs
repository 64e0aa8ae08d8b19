namespace Jalleren.Audio.Packs;

/// <summary>
/// Where a MIDI set's SoundFont is looked for, and which file wins.
/// </summary>
public static class SoundFontLocator
{
    /// <summary>The game's SOUNDFONT folder.</summary>
    public const string FolderName = "SOUNDFONT";

    /// <summary>The fallback when a pack does not name one: the first .sf2 in the game's
    /// SOUNDFONT folder, case aside and path as the tiebreak.</summary>
    public static string? DefaultIn(string programFolder)
    {
        string folder = Path.Combine(programFolder, FolderName);

        if (!Directory.Exists(folder))
        {
            return null;
        }

        try
        {
            // Sorting first without case and then by ordinal makes the pick independent of
            // enumeration order, so "A.sf2" comes before "a.sf2".
            return Directory.EnumerateFiles(folder, "*.sf2")
                .Order(StringComparer.OrdinalIgnoreCase)
                .ThenBy(p => p, StringComparer.Ordinal)
                .FirstOrDefault();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A folder that cannot be listed counts as having no SoundFont.
            return null;
        }
    }

    /// <summary>The pack's own bank first, then the chosen one, then the game's SOUNDFONT folder.</summary>
    /// <remarks>A named file that is not there is reported through problem.</remarks>
    public static string? Find(string? packChoice, string? packFolder, string? chosen,
        string programFolder, Action<string> problem)
    {
        // A blank or whitespace-only name counts as not given.
        if (!string.IsNullOrWhiteSpace(packChoice))
        {
            // A rooted packChoice is used as it stands; without a pack folder, a relative one
            // resolves against the current directory.
            string own = Path.GetFullPath(Path.Combine(packFolder ?? "", packChoice));

            if (File.Exists(own))
            {
                return own;
            }

            // A missing named file does not end the search, and the next choice is tried.
            problem($"SoundFont: the pack names {own}, which does not exist");
        }

        if (!string.IsNullOrWhiteSpace(chosen))
        {
            string picked = Path.GetFullPath(chosen);

            if (File.Exists(picked))
            {
                return picked;
            }

            problem($"SoundFont: {picked} (--soundfont or the settings file) does not exist");
        }

        return SoundFontLocator.DefaultIn(programFolder);
    }
}
