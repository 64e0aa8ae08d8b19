using Jalleren.Platform;
using Jalleren.Presentation.Graphics;

namespace Jalleren.Presentation;

/// <summary>The opening's own track, and the way through it: which file a sequence plays and how far in.</summary>
public static class OpeningTiming
{
    /// <summary>The opening's file for a picture or map: 0 is the animatic, CASTLE and LOCALE; 1 is MULT.</summary>
    public static readonly IReadOnlyList<(int File, int Frame)> Files =
    [
        (0, 32), (1, 43), (0, 42), (0, 43), (0, 40), (0, 40), (0, 33),
    ];

    static TimerTrack? _track;
    public static TimerTrack Track => _track ??= Load();

    /// <summary>
    /// If the resource is missing this throws from the Track getter, _track stays null, and the
    /// next access tries again.
    /// </summary>
    static TimerTrack Load()
    {
        using Stream stream = typeof(OpeningTiming).Assembly.GetManifestResourceStream("Jalleren.Presentation.Resources.OpeningTimer.txt") ?? throw new InvalidOperationException("the opening's timer track is missing from the assembly");
        using StreamReader reader = new(stream);
        // Lines starting with '#' are comments.
        string digits = string.Concat(reader.ReadToEnd().Split('\n').Where(line => !line.StartsWith('#')));
        // Only lines with '#' in the first column are dropped. The rest are joined with nothing
        // between them, so the track reads as one run of digits.
        return TimerTrack.FromDigits("opening", digits);
    }
}
