/*
 * Bundles what the launcher screen is given: the settings, the reason for opening, and callbacks
 * for checking folders, describing ROMs and opening links, plus optional pack and preview hooks
 * that stay null unless supplied. Code that uses those optional hooks must check them for null
 * first. PackStatus.Count walks a folder tree once, collects every file extension, and tallies
 * pictures and sounds from that single list.
 */
using Jalleren.Platform;

namespace Jalleren.Launcher;

/// <param name="Problem">What went wrong to bring us here; null on a
///        normal open.</param>
public sealed record LauncherContext(GameSettings Settings,
                                     IReadOnlyDictionary<string, string> FixedKeys,
                                     string Version,
                                     LauncherReason Reason,
                                     string? Problem,
                                     Func<string, string> CheckGameFolder,
                                     Func<IReadOnlyList<(string Path, string Version)>>
                                         FoundGameFolders,
                                     Func<string, RomStatus> DescribeRoms,
                                     ISoundTest SoundTest,
                                     string ReleaseNotes,
                                     Action<string> OpenLink,
                                     string? ReleaseNotesLink = null,
                                     Func<string, IReadOnlyList<string>>? FindPacks = null,
                                     Func<string, PackStatus>? DescribePack = null,
                                     string? PackGuide = null,
                                     string? GivenGameFolder = null,
                                     Func<string, string>? FindSoundFont = null,
                                     Func<string?>? ReportProblem = null,
                                     IFilterPreviews? Previews = null);

/// <summary>
/// The record keeps the Argb array by reference, so later writes to the array show through it, and
/// record equality compares that array by reference, not by its contents.
/// </summary>
public sealed record FilterPreview(int Width,
                                   int Height,
                                   uint[] Argb,
                                   bool FromGame);

/// <summary>
/// What is in a pack folder: how many pictures and sounds it holds.
/// <see cref="Problem"/> says why the folder could not be read, when it could not.
/// </summary>
public sealed record PackStatus(int Pictures, int Sounds, string? Problem)
{
    /// <summary>Count a folder — what is in it, not whether it stands up as a pack.</summary>
    public static PackStatus Count(string folder)
    {
        // Only I/O, access and bad-path errors become a Problem. Any other exception still
        // propagates to the caller.
        try
        {
            // Enumeration is lazy, so a missing or unreadable folder fails during ToList, still
            // inside the try. Building the list once lets both counts below reuse it without
            // walking the disk twice.
            var extensions = Directory.EnumerateFiles(
                    folder, "*", SearchOption.AllDirectories)
                .Select(Path.GetExtension)
                .ToList();

            // Matching ignores case. For a.PNG, b.ogg, c.midi and d.txt this gives 1 picture and 2
            // sounds, and d.txt counts as neither.
            return new PackStatus(
                Pictures: extensions.Count(e => string.Equals(
                    e, ".png", StringComparison.OrdinalIgnoreCase)),
                Sounds: extensions.Count(e => string.Equals(
                            e, ".ogg", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(
                            e, ".wav", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(
                            e, ".mid", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(
                            e, ".midi", StringComparison.OrdinalIgnoreCase)),
                Problem: null);
        }
        catch (Exception e) when (e is IOException
                               or UnauthorizedAccessException
                               or ArgumentException)
        {
            // Counts found before the failure are dropped, so a folder that could not be read
            // always reports zero of each.
            return new PackStatus(0, 0, e.Message);
        }
    }
}
