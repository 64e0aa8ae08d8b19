/*
 * Holds the parsed command line and works out which restart-only settings it pins. Overrides walks
 * a fixed list of setting keys, asks a caller-supplied environment lookup for the related
 * variables, and records the first argument or variable that set each key. The resulting map is
 * keyed by setting path.
 */
namespace Jalleren.Platform;

/// <summary>A parsed command line.</summary>
public sealed class CommandLineOptions
{
    public string? GameFolder { get; set; }

    public List<string> Mods { get; set; } = [];

    public string? SavesFolder { get; set; }

    public string? Scale { get; set; }

    public string? Resolution { get; set; }

    public bool Fullscreen { get; set; }

    public string? HdPack { get; set; }

    public bool CleanDrawing { get; set; }

    public string? Filter { get; set; }

    public string? Sound { get; set; }

    public bool NoAudio { get; set; }

    public string? Mt32Roms { get; set; }

    public string? AudioPack { get; set; }

    public string? SoundFont { get; set; }

    public bool NoBanner { get; set; }

    public bool NoIntro { get; set; }

    public IReadOnlyList<string>? GameCommandLine { get; set; }

    public string? TextFont { get; set; }

    public string? ScreenshotsFolder { get; set; }

    public string? SdlLibrary { get; set; }

    public bool NoConsole { get; set; }

    public bool NoMouseWheel { get; set; }

    public bool NoCardMenuKeys { get; set; }

    /// <summary>
    /// The options that set a restart-only setting, by key mapped to the
    /// argument that did it; the first argument found for a key wins. A
    /// present value overrides wherever the same setting also appears in
    /// configuration, so a setting on the command line is never rewritten
    /// underneath the user.
    /// </summary>
    public IReadOnlyDictionary<string, string> Overrides(Func<string, string?> environment)
    {
        // Ordinal comparison means keys match only with exact case, so "display.scale" and
        // "Display.Scale" stay distinct.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);

        // TryAdd keeps the first entry for a key, so the order of the calls below is the priority
        // order. For example, with GameFolder given and JALLEREN_DIR also set, "gameFolder" maps
        // to "the command line".
        void Fix(string key, bool overridden, string by)
        {
            if (overridden) values.TryAdd(key, by);
        }

        // Null, empty and whitespace-only text all count as not given, for options and environment
        // values alike.
        bool Given(string? text) => !string.IsNullOrWhiteSpace(text);

        Fix("gameFolder", Given(GameFolder), "the command line");
        Fix("gameFolder", Given(environment("JALLEREN_DIR")), "JALLEREN_DIR");
        Fix("savesFolder", Given(SavesFolder), "--saves");
        Fix("savesFolder", Given(environment("JALLEREN_SAVES")), "JALLEREN_SAVES");
        // Scale is checked before Resolution, so when both are present "--scale" is recorded.
        // Either one pins both display keys together. These two use a null test, so an empty
        // string still counts as given.
        var display = Scale != null ? "--scale" : Resolution != null ? "--resolution" : null;
        Fix("display.scale", display is not null, display ?? "");
        Fix("display.resolution", display is not null, display ?? "");
        Fix("display.fullscreen", Fullscreen, "--fullscreen");
        Fix("display.hdPack", Given(HdPack), "--hd-pack");
        Fix("display.cleanDrawing", CleanDrawing, "--clean-drawing");
        Fix("display.filter", Given(Filter), "--filter");
        // Because --no-audio is checked first, it is the argument reported when --sound is also
        // present.
        Fix("sound.card", NoAudio, "--no-audio");
        Fix("sound.card", Given(Sound), "--sound");
        Fix("sound.mt32Roms", Given(Mt32Roms), "--mt32-roms");
        Fix("sound.mt32Roms", Given(environment("JALLEREN_MT32_ROMS")), "JALLEREN_MT32_ROMS");
        Fix("sound.audioPack", Given(AudioPack), "--audio-pack");
        Fix("sound.soundFont", Given(SoundFont), "--soundfont");
        Fix("sound.audioPack", Given(environment("JALLEREN_AUDIO_PACK")), "JALLEREN_AUDIO_PACK");
        Fix("startup.banner", NoBanner, "--no-banner");
        Fix("startup.intro", NoIntro, "--no-intro");
        Fix("input.mouseWheel", NoMouseWheel, "--no-mouse-wheel");
        Fix("input.cardMenuKeys", NoCardMenuKeys, "--no-card-menu-keys");
        // Any non-null list counts here, even an empty one.
        Fix("startup.commandLine", GameCommandLine != null, "--");
        Fix("mods", Mods.Count > 0, "--mod");
        return values;
    }
}
