using System.Globalization;

namespace Jalleren.Platform;

/// <summary>
/// What actually drives the run: every layer folded together, command line first.
/// Resolve holds no reader and writes nothing. It returns the resolution and changes no
/// file, so a test never touches the player's configuration.
/// </summary>
public sealed class ResolvedSettings
{
    public string? GameFolder { get; private init; }
    public string? SavesFolder { get; private init; }
    public (int Width, int Height)? Window { get; private init; }
    public bool Fullscreen { get; private init; }
    public string? HdPack { get; private init; }
    public bool CleanDrawing { get; private init; }
    public PictureFilter Filter { get; private init; }
    public bool CrtCurvature { get; private init; }
    public string? SoundChoice { get; private init; }
    public bool NoAudio { get; private init; }
    public string? Mt32Roms { get; private init; }
    public string? AudioPack { get; private init; }
    public string? SoundFont { get; private init; }
    public ConfigDrkSettings? ConfigDrk { get; private init; }
    public IReadOnlyList<string> Mods { get; private init; } = Array.Empty<string>();
    /// <summary>True when <see cref="Mods"/> came from the command line rather than the file.</summary>
    public bool ModsFromCommandLine { get; private init; }
    public bool ShowBanner { get; private init; }
    public bool PlayIntro { get; private init; }
    public string? TextFont { get; private init; }
    public string? ScreenshotsFolder { get; private init; }
    public IReadOnlyList<string> CommandLine { get; private init; } = Array.Empty<string>();
    public string? SdlLibrary { get; private init; }
    public bool MouseWheel { get; private init; }
    public bool CardMenuKeys { get; private init; }
    public bool ConsoleEnabled { get; private init; }
    public string? ConsoleFont { get; private init; }
    public int ConsoleFontSize { get; private init; }

    /// <summary>Folds the three layers in their order of precedence and validates the result.</summary>
    /// <exception cref="ArgumentException">A sound card, picture filter or window size names nothing.</exception>
    public static ResolvedSettings Resolve(CommandLineOptions cli, Func<string, string?> environment, GameSettings file)
    {
        // Whitespace is not a value. A variable set to blanks falls through to the file.
        static string? Set(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;
        // Order is command line, then the named variable, then the file. A null variable name
        // skips the environment. Each layer must be non-blank to win.
        static string? Pick(string? fromCli, string? variable, string? fromFile, Func<string, string?> env)
            => Set(fromCli) ?? (variable is null ? null : Set(env(variable))) ?? Set(fromFile);

        // -resolution and -scale come as a pair: either both from the command line or both from the file.
        int? scale;
        string? resolution;
        // If either -scale or -resolution is on the command line, the file's pair is ignored
        // entirely: -scale=3 alone drops the file's resolution too.
        if (cli.Scale is not null || cli.Resolution is not null)
        {
            // NumberStyles.None accepts digits only. A sign, blank or decimal point throws a
            // FormatException, and a value past int.MaxValue throws an OverflowException.
            scale = cli.Scale is not null
                ? int.Parse(cli.Scale, NumberStyles.None, CultureInfo.InvariantCulture)
                : null;
            resolution = cli.Resolution;
        }
        else
        {
            scale = file.Scale;
            resolution = file.Resolution;
        }

        // With neither a scale nor a resolution from either layer, Window stays null rather than
        // taking a computed size.
        var window = scale is not null || resolution is not null
            ? DisplayLayout.WindowSize(scale, resolution is null ? null : DisplayLayout.ParseResolution(resolution))
            : ((int Width, int Height)?)null;

        string? sound = Set(cli.Sound) ?? Set(file.SoundCard);
        // A bad name from the file throws just as one from the command line does. A blank in
        // either layer has already become null and is not checked.
        if (sound is not null && !GameSettings.SoundCards.Contains(sound))
            throw new ArgumentException($"unknown sound card \"{sound}\" ({string.Join(", ", GameSettings.SoundCards)})");

        var filter = PictureFilter.Sharp;
        var cliFilter = Set(cli.Filter);
        // A bad command-line filter throws. A file value that Parse rejects leaves Sharp in place
        // without complaint.
        if (cliFilter is not null)
        {
            filter = PictureFilters.Parse(cliFilter)
                ?? throw new ArgumentException($"unknown picture filter \"{cliFilter}\" ({string.Join(", ", PictureFilters.Names)})");
        }
        else if (PictureFilters.Parse(file.Filter) is { } fromFile)
        {
            filter = fromFile;
        }

        var configDrk = file.ConfigDrk;

        // a -sound="" shadows the file, so noAudio must take the same path.
        // sound is one name, but -nosound and -sound=none are reachable separately,
        // and "none" in the file is the same word as the explicit switch.
        var sound_card = sound is null or "config" or "none" ? null : sound;
        // && binds before ||, so the file's "none" counts only when -sound is absent altogether.
        // "config" and "none" both leave SoundChoice null.
        bool noAudio = cli.NoAudio || cli.Sound is null && file.SoundCard == "none" || cli.Sound == "none";

        // Any -mod replaces the file's whole list. Blank entries are dropped from the file's list
        // only; the command-line list is taken as given.
        var modsFromCommandLine = cli.Mods.Count > 0;
        var mods = modsFromCommandLine
            ? cli.Mods.ToList()
            : file.Mods?.Where(m => !string.IsNullOrWhiteSpace(m)).ToList() ?? [];

        // A command-line switch can only turn a flag on (Fullscreen, CleanDrawing) or off (the No*
        // switches). A file value left null falls back to the default shown, such as true or a
        // font size of 14.
        return new ResolvedSettings
        {
            GameFolder = Pick(cli.GameFolder, "JALLEREN_DIR", file.GameFolder, environment),
            SavesFolder = Pick(cli.SavesFolder, "JALLEREN_SAVES", file.SavesFolder, environment),
            Window = window,
            Fullscreen = cli.Fullscreen || file.Fullscreen == true,
            HdPack = Pick(cli.HdPack, null, file.HdPack, environment),
            CleanDrawing = cli.CleanDrawing || file.CleanDrawing == true,
            Filter = filter,
            CrtCurvature = file.CrtCurvature == true,
            SoundChoice = sound_card,
            NoAudio = noAudio,
            Mt32Roms = Pick(cli.Mt32Roms, "JALLEREN_MT32_ROMS", file.Mt32Roms, environment),
            AudioPack = Pick(cli.AudioPack, "JALLEREN_AUDIO_PACK", file.AudioPack, environment),
            SoundFont = Pick(cli.SoundFont, null, file.SoundFont, environment),
            ConfigDrk = configDrk,
            Mods = mods,
            ModsFromCommandLine = modsFromCommandLine,
            ShowBanner = !cli.NoBanner && (file.Banner ?? true),
            PlayIntro = !cli.NoIntro && (file.Intro ?? true),
            // the forwarded arguments win when present. Otherwise they come from the file.
            CommandLine = cli.GameCommandLine ?? file.CommandLine ?? [],
            TextFont = Pick(cli.TextFont, "JALLEREN_TEXT_FONT", file.TextFont, environment),
            ScreenshotsFolder = Pick(cli.ScreenshotsFolder, null, file.ScreenshotsFolder, environment),
            SdlLibrary = Pick(cli.SdlLibrary, null, file.SdlLibrary, environment),
            MouseWheel = !cli.NoMouseWheel && (file.MouseWheel ?? true),
            CardMenuKeys = !cli.NoCardMenuKeys && (file.CardMenuKeys ?? true),
            ConsoleEnabled = !cli.NoConsole && (file.ConsoleEnabled ?? true),
            ConsoleFont = file.ConsoleFont,
            ConsoleFontSize = file.ConsoleFontSize ?? 14,
        };
    }
}
