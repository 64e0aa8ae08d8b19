using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using Jalleren.Platform;

namespace Jalleren.Launcher;

/// <summary>
/// The settings the launcher window offers, validated, with every choice kept as a plain
/// item so the window need not know how to draw any of it.
/// </summary>
internal sealed class LauncherModel
{
    public const int BaseWidth = 720, BaseHeight = 400;

    /// <summary>The sound cards the game understands, in its own order.</summary>
    public static readonly IReadOnlyList<(string Key, string Label)> SoundCards =
    [
        ("config", "As in the game's setup"),
        ("adlib", "AdLib"),
        ("sb", "Sound Blaster"),
        ("sbpro2", "Sound Blaster Pro 2"),
        ("mt32", "Roland MT-32"),
        ("cm32l", "Roland CM-32L"),
        ("none", "No sound")
    ];

    private readonly LauncherContext _context;
    public IReadOnlyList<(string Key, string Label)> Found { get; }
    private readonly string? _automatic;
    private readonly (string? GameFolder, (int Width, int Height) Window, bool Fullscreen, string Filter, string? HdPack,
             string SoundCard, string? Mt32Roms, (string? Audio, string? Font, bool Banner, bool Intro,
             bool MouseWheel, bool CardMenu) Others) _initial;

    /// <summary>Every picture filter, whether it can be relied on or not.</summary>
    public static readonly IReadOnlyList<(string Key, string Label)> Filters =
        new List<(string, string)>(Enum.GetValues<PictureFilter>().Select(filter =>
            (PictureFilters.Name(filter), PictureFilters.Label(filter))));

    public LauncherModel(LauncherContext context, (int Width, int Height)? display)
    {
        _context = context;
        var s = context.Settings;
        Windows = WindowChoices(display, CurrentWindow(s));
        // WindowChoices always contains the current size, so IndexOf never returns -1 here.
        WindowIndex = Windows.IndexOf(CurrentWindow(s));
        // An unset fullscreen means windowed, while the options below count as on unless they are
        // explicitly false.
        Fullscreen = s.Fullscreen == true;
        // An unknown or missing filter name falls back to the enum's default value.
        Filter = PictureFilters.Name(PictureFilters.Parse(s.Filter) ?? default);
        HdPack = string.IsNullOrWhiteSpace(s.HdPack) ? null : s.HdPack;
        // An unknown sound card becomes "config".
        SoundCard = SoundCards.Any(c => c.Key == s.SoundCard) ? s.SoundCard! : "config";
        Mt32Roms = string.IsNullOrWhiteSpace(s.Mt32Roms) ? null : s.Mt32Roms;
        AudioPack = string.IsNullOrWhiteSpace(s.AudioPack) ? null : s.AudioPack;
        SoundFont = string.IsNullOrWhiteSpace(s.SoundFont) ? null : s.SoundFont;
        Banner = s.Banner != false;
        Intro = s.Intro != false;
        MouseWheel = s.MouseWheel != false;
        CardMenuKeys = s.CardMenuKeys != false;
        Found = context.FoundGameFolders();

        var saved = string.IsNullOrWhiteSpace(s.GameFolder) ? null : s.GameFolder;
        var given = string.IsNullOrWhiteSpace(context.GivenGameFolder) ? null : context.GivenGameFolder;
        // A folder given at the start wins over the saved one. Only a given folder carries a
        // source.
        SetGameFolder(given ?? saved, given is null ? null : "given at the start");
        // The first folder found is the fallback when neither a given nor a saved folder checks
        // out.
        if (GameFolderChecked is null && Found.Count > 0)
            SetGameFolder(Found[0].Key, Found[0].Label);

        // This records the saved folder, not the chosen one. A folder given at the start or picked
        // from those found therefore counts as a change.
        _initial = (saved, Windows[WindowIndex], Fullscreen, Filter, HdPack, SoundCard, Mt32Roms,
            (AudioPack, SoundFont, Banner, Intro, MouseWheel, CardMenuKeys));
        // This is the folder chosen without the user. Changes(false) leaves it unwritten unless
        // the user moved away from it.
        _automatic = GameFolder;
    }

    public string? GameFolder { get; private set; }
    public string? GameFolderChecked { get; private set; }
    public string? GameFolderSource { get; private set; }
    public List<(int Width, int Height)> Windows { get; }
    public int WindowIndex { get; set; }
    public bool Fullscreen { get; set; }
    public string Filter { get; set; }
    /// <summary>What the filter is called, or what the first filter is called.</summary>
    public string FilterLabel => Filters.FirstOrDefault(f => f.Key == Filter).Label ?? Filters[0].Label;

    /// <summary>Move to the next or previous filter, wrapping around past either end.</summary>
    public void StepFilter(int step) =>
        Filter = Filters[((Math.Max(0, Filters.ToList().FindIndex(f => f.Key == Filter)) + step) % Filters.Count + Filters.Count)
            % Filters.Count].Key;

    public string? HdPack { get; set; }
    public string SoundCard { get; set; }
    private readonly Dictionary<string, PackStatus> _packs = new(StringComparer.Ordinal);

    /// <summary>The HD pictures folder or the audio pack folder, per kind.</summary>
    public string? PackOf(PackKind kind) => kind == PackKind.Pictures ? HdPack : AudioPack;

    /// <summary>Choose the folder for a kind of pack.</summary>
    public void SetPack(PackKind kind, string? folder)
    {
        if (kind == PackKind.Pictures)
            HdPack = folder;
        else
            AudioPack = folder;
    }

    /// <summary>What is in a folder to use as a pack, remembered while the window is open.</summary>
    public PackStatus Pack(string folder)
    {
        // Results are kept per exact folder string for as long as the model lives. A folder
        // created after the first ask is still reported as missing.
        if (!_packs.TryGetValue(folder, out var status))
            _packs[folder] = status = Directory.Exists(folder)
                ? (_context.DescribePack is { } describe ? describe(folder) : PackStatus.Count(folder))
                : new PackStatus(0, 0, "The folder does not exist.");
        return status;
    }

    /// <summary>Whether it holds pictures or audio, per what the pack is for.</summary>
    public bool Holds(string folder, PackKind kind) =>
        kind == PackKind.Pictures ? Pack(folder).Pictures > 0 : Pack(folder).Sounds > 0;

    /// <summary>The folders for a kind of pack that could be chosen now.</summary>
    public IReadOnlyList<string?> PackChoices(PackKind kind)
    {
        var found = _context.FindPacks?.Invoke(GameFolderChecked) ?? [];
        // A null entry always comes first and stands for "None".
        var choices = new List<string?> { null };
        choices.AddRange(found.Where(f => Holds(f, kind)));

        var set = PackOf(kind);
        // The folder already set stays selectable even if it was not found or holds nothing of
        // this kind. Because of this, CyclePack finds its position.
        if (set != null && !choices.Contains(set))
            choices.Add(set);
        return choices;
    }

    /// <summary>Move to the next or previous folder for a kind of pack.</summary>
    public void CyclePack(PackKind kind, int step)
    {
        var choices = PackChoices(kind);
        var at = Math.Max(0, choices.ToList().IndexOf(PackOf(kind)));
        SetPack(kind, choices[(at + step + choices.Count) % choices.Count]);
    }

    /// <summary>What a pack folder is called, or what names it absent.</summary>
    public static string PackLabel(string? folder) =>
        folder is null ? "None" : Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));

    private string? _mt32Roms;

    /// <summary>
    /// Setting the ROM folder drops the cached status, so Roms describes the new folder.
    /// </summary>
    public string? Mt32Roms { get => _mt32Roms; set { _mt32Roms = value; _roms = null; } }
    public string? AudioPack { get; set; }
    public string? SoundFont { get; set; }

    /// <summary>The sound font that will be used, if one is found.</summary>
    public string? SoundFontFound => _context.FindSoundFont is { } find
        ? find(SoundFont)
        : SoundFont is not null && File.Exists(SoundFont) ? SoundFont : null;

    public bool Banner { get; set; }
    public bool Intro { get; set; }
    public bool MouseWheel { get; set; }
    public bool CardMenuKeys { get; set; }

    /// <summary>A launch is only offered when the folder is one.</summary>
    public bool CanPlay => GameFolderChecked is not null;

    private RomStatus? _roms;

    /// <summary>What the folder of ROM images is, or what is wrong with it.</summary>
    public RomStatus Roms => _roms ??= _context.DescribeRoms(Mt32Roms);

    /// <summary>Whether a setting was asked for through the environment, and of what.</summary>
    public bool IsFixed(string key, out string by) => _context.FixedKeys.TryGetValue(key, out by!);

    /// <summary>Choose a folder, and with it what was said about it when it was found.</summary>
    public void SetGameFolder(string? folder, string? source = null)
    {
        GameFolder = folder;
        GameFolderChecked = folder is null ? null : _context.CheckGameFolder(folder);
        // A source is kept only for a folder that checks out.
        GameFolderSource = GameFolderChecked is null ? null : source;
    }

    /// <summary>Move to the next or previous folder that was found, if there is one.</summary>
    public void CycleFoundFolder(int step)
    {
        if (Found.Count == 0)
            return;

        // A folder not among those found jumps to the first one, whatever the step.
        var at = Found.ToList().FindIndex(f => f.Key == GameFolder);
        at = at < 0 ? 0 : (at + step + Found.Count) % Found.Count;
        SetGameFolder(Found[at].Key, Found[at].Label);
    }

    /// <summary>Move to the next or previous sound card.</summary>
    public void CycleSoundCard(int step)
    {
        var at = SoundCards.ToList().FindIndex(c => c.Key == SoundCard);
        SoundCard = SoundCards[(at + step + SoundCards.Count) % SoundCards.Count].Key;
    }

    /// <summary>Move to the next or previous window size.</summary>
    public void CycleWindow(int step) => WindowIndex = (WindowIndex + step + Windows.Count) % Windows.Count;

    /// <summary>A window size as it is shown.</summary>
    public static string SizeLabel((int Width, int Height) size) => $"{size.Width} × {size.Height}";

    /// <summary>What the sound card is called.</summary>
    public string SoundCardLabel => SoundCards.First(c => c.Key == SoundCard).Label;

    /// <summary>Only what was changed, keyed by where it sits in the settings file.</summary>
    public IReadOnlyDictionary<string, JsonNode?> Changes(bool playing = true)
    {
        Dictionary<string, JsonNode?> changes = new(StringComparer.Ordinal);

        // A folder that would not work is never written.
        if (GameFolder != _initial.GameFolder && GameFolderChecked is not null &&
            (_initial.GameFolder is null || !IsFixed("gameFolder", out _)))
            if (playing || GameFolder != _automatic)
                changes["gameFolder"] = GameFolder!.Replace('\\', '/');

        var (width, height) = Windows[WindowIndex];
        if ((width, height) != _initial.Window)
        {
            // A size is written as a scale only when it is an exact multiple of the base in both
            // directions. For example, 1440 × 800 becomes scale 2, while 1080 × 600 (factor 1.5)
            // is written as the resolution "1080x600".
            if (width % BaseWidth == 0 && height == width / BaseWidth * BaseHeight)
            {
                changes["display.scale"] = width / BaseWidth;
                // The resolution is cleared because CurrentWindow reads a resolution before the
                // scale, so a leftover one would override the new scale.
                changes["display.resolution"] = "";
            }
            else
                changes["display.resolution"] = $"{width}x{height}";
        }

        if (Fullscreen != _initial.Fullscreen)
            changes["display.fullscreen"] = Fullscreen;
        if (Filter != _initial.Filter)
            changes["display.filter"] = Filter;
        // An empty string clears the setting. Backslashes become forward slashes in every stored
        // path.
        if (HdPack != _initial.HdPack)
            changes["display.hdPack"] = HdPack?.Replace('\\', '/') ?? "";
        if (SoundCard != _initial.SoundCard)
            changes["sound.card"] = SoundCard;
        if (Mt32Roms != _initial.Mt32Roms)
            changes["sound.mt32Roms"] = Mt32Roms?.Replace('\\', '/') ?? "";
        if (AudioPack != _initial.Others.Audio)
            changes["sound.audioPack"] = AudioPack?.Replace('\\', '/') ?? "";
        if (SoundFont != _initial.Others.Font)
            changes["sound.soundFont"] = SoundFont?.Replace('\\', '/') ?? "";
        if (Banner != _initial.Others.Banner)
            changes["startup.banner"] = Banner;
        if (Intro != _initial.Others.Intro)
            changes["startup.intro"] = Intro;
        if (MouseWheel != _initial.Others.MouseWheel)
            changes["input.mouseWheel"] = MouseWheel;
        if (CardMenuKeys != _initial.Others.CardMenu)
            changes["input.cardMenuKeys"] = CardMenuKeys;

        return changes;
    }

    /// <summary>What would be written now, for a preview of where every launch puts it.</summary>
    public GameSettings Settings()
    {
        var copy = _context.Settings.Copy();
        var (width, height) = Windows[WindowIndex];

        // A game folder that would not work is never saved.
        copy.GameFolder = GameFolderChecked is not null ? GameFolder : copy.GameFolder;

        // The window sizes that scale cleanly are written as a scale, those that do not as a resolution.
        var scale = width % BaseWidth == 0 && height == width / BaseWidth * BaseHeight;
        copy.Scale = scale ? width / BaseWidth : null;
        copy.Resolution = scale ? null : $"{width}x{height}";

        copy.Fullscreen = Fullscreen;
        copy.Filter = Filter;
        copy.HdPack = HdPack;
        copy.SoundCard = SoundCard;
        copy.Mt32Roms = Mt32Roms;
        copy.AudioPack = AudioPack;
        copy.SoundFont = SoundFont;
        copy.Banner = Banner;
        copy.Intro = Intro;
        copy.MouseWheel = MouseWheel;
        copy.CardMenuKeys = CardMenuKeys;
        return copy;
    }

    /// <summary>The window the settings point at: its own size, or the scale's multiple of the base.</summary>
    private static (int Width, int Height) CurrentWindow(GameSettings s)
    {
        if (!string.IsNullOrWhiteSpace(s.Resolution))
        {
            // Either "x" or "X" separates the parts, and NumberStyles.None rejects signs and
            // spaces. So "1280x720" parses, while "1280 x 720" falls through to the scale.
            var parts = s.Resolution.Split('x', 'X');
            if (parts.Length == 2 &&
                int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var width) && width > 0 &&
                int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var height) && height > 0)
                return (width, height);
        }

        // A missing scale means the base size.
        var scale = s.Scale ?? 1;
        return (BaseWidth * scale, BaseHeight * scale);
    }

    private static readonly double[] Factors = [1, 1.5, 2, 2.5, 3, 4];

    /// <summary>The window sizes worth choosing: multiples of the base that fit the screen.</summary>
    private static List<(int Width, int Height)> WindowChoices((int Width, int Height)? display, (int Width, int Height) current)
    {
        // The casts truncate, so factor 2.5 gives 1800 × 1000. A size must fit the screen in both
        // directions, and without a known screen every factor is offered.
        var choices = Factors
            .Select(f => ((int)(BaseWidth * f), (int)(BaseHeight * f)))
            .Where(size => !display.HasValue || size.Item1 <= display.Value.Width && size.Item2 <= display.Value.Height)
            .ToList();

        // A screen too small for any of them is still offered the game's own size.
        if (choices.Count == 0)
            choices.Add((BaseWidth, BaseHeight));

        // A size set to some other number is kept as it is.
        if (!choices.Contains(current))
        {
            choices.Add(current);
            // The list is sorted by width only.
            choices.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        }

        return choices;
    }
}
