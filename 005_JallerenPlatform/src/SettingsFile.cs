/*
 * Reads the program's JSON settings file into a GameSettings value and returns it, with a list of
 * problem lines, as a SettingsLoad. The file is found by Locate through SearchPaths, or created
 * from the built-in template by TryWriteTemplate or WriteFirstRunTemplate. Load reads it and hands
 * its text to Parse, which gives the root object to the private Reader. Reader sends each
 * top-level key or section to a handler, and the handlers use a few typed readers. A wrong value
 * adds a line to one shared problem list and the next key is read, so the rest of the file still
 * counts. Load then adds the file's path to each problem line.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Jalleren.Platform;

/// <summary>
/// jalleren.settings.json: one file of this program's settings, no command line needed.
/// Comments (//, /* */) and trailing commas are allowed, every key has a default, and an
/// unknown key is reported rather than failing the start. Precedence: command line, then
/// environment variables, then this file, then the defaults. Relative paths are taken
/// relative to the file's folder and %VARIABLES% expanded.
/// </summary>
public static class SettingsFile
{
    /// <summary>The settings file's name.</summary>
    public const string FileName = "jalleren.settings.json";

    /// <summary>The template --write-settings creates: every key with its default and a comment on it.</summary>
    public const string Template =
        """
        // Jalleren settings. Comments (// and /* */) and trailing commas are allowed.
        // Each key shows its default; "" (empty text) means the default described above it, and a key left out takes its default.
        // Precedence: command line > environment variables > this file > defaults.
        // Relative paths are taken relative to this file's folder; %VARIABLES% are expanded.
        // File lookup: --settings <file>, else next to the program, else %APPDATA%\JallerenRestoration\jalleren.settings.json.
        {
          // The folder with the original game (DARKLAND.EXE and its data); the GOG or Steam install folder is fine.
          // "": searched (the program's folder and the one above, GOG, Steam, installed programs, usual folders) and written
          // here when found; if not found, Windows asks for it. Command line: the first argument; environment: JALLEREN_DIR.
          "gameFolder": "",

          // Where the saved games (DKSAVEn.SAV) go. "": the game folder's SAVES, shared with the original.
          // Set a folder here to keep this program's saves elsewhere. Command line: --saves <folder>; environment: JALLEREN_SAVES.
          "savesFolder": "",

          "display": {
            // The window is 720x400 times this whole number. Command line: --scale N.
            "scale": 1,
            // Or any window size, "WIDTHxHEIGHT" such as "1440x800"; when set it replaces scale. Command line: --resolution WxH.
            "resolution": "",
            // Command line: --fullscreen.
            "fullscreen": false,
            // A folder of replacement pictures (an HD pack: one PNG per picture of the game, named after it). Not part of the
            // original; the game plays the same. "": the original pictures. Command line: --hd-pack <folder>.
            "hdPack": "",
            // false: the screens are drawn as in the 1992 game, including its drawing oddities; true: the cleaner drawing of 0.9.5.
            // The game plays the same either way. Command line: --clean-drawing.
            "cleanDrawing": false,
            // How the 320x200 picture is drawn on a larger window: "sharp" (hard pixels, as always), "even" (even, crisp pixels at
            // any size), "soft" (as a 1992 VGA monitor drew it, the dithering blended), "softcrt" (soft with scanlines), "hq"
            // (diagonals and outlines rounded), "crt" (scanlines and a light mask) or "crtplus" (a richer CRT with glow). Only the
            // picture changes; the game, its screenshots and its timing are the same. In the game Ctrl+F11 goes to the next one.
            // Command line: --filter <name>.
            "filter": "sharp",
            // true: the CRT filters' picture slightly curved, as a tube's (where the graphics card draws the filters with shaders).
            "crtCurvature": false
          },

          "sound": {
            // "config": the game's own choice from its CONFIG.DRK.
            // Or "adlib", "sb", "sbpro2", "mt32", "cm32l", "speaker" (not emulated: silent) or "none" (no sound).
            // Command line: --sound <card> (--no-audio: none).
            "card": "config",
            // Folder with the MT-32 / CM-32L ROM files (or MT32, CM32L subfolders). "": MT32_ROMS next to the program.
            // Without the ROMs the OPL3 FM drivers play (with a warning).
            // Command line: --mt32-roms <folder>; environment: JALLEREN_MT32_ROMS.
            "mt32Roms": "",
            // A folder of replacement music and battle effects (an audio pack: .ogg or .wav files named after the game's
            // pieces, docs/PACKS.md). Not part of the original; the game plays the same. "": the game's own sound.
            // Command line: --audio-pack <folder>; environment: JALLEREN_AUDIO_PACK.
            "audioPack": "",
            // The SoundFont (.sf2 file) that plays the audio pack's .mid files (General MIDI; docs/PACKS.md). A SoundFont named in the
            // pack's own pack.json wins. "": the first .sf2 in the SOUNDFONT folder next to the program. None found: the .mid cues are
            // skipped and the game's own music plays. Command line: --soundfont <file>.
            "soundFont": "",
            // To replace values of CONFIG.DRK as if the file held them, remove the // before "configDrk" (any field may be left out).
            // card is the install program's number (0 AdLib, 1 Covox, 2 Sound Blaster, 3 SB Pro, 4 SB Pro 2, 5 PAS, 6 PAS 16,
            // 7 Roland, 127 speaker) or a name (adlib, sb, sbpro2, roland, speaker, none); it also picks the driver files
            // (0-3 a, 4-6 p, 7 r, 127 i, others n + SOUND.DLC/.DLB). port, irq and dma are the Sound Blaster's resources.
            // No command-line option.
            // "configDrk": { "card": 2, "port": "0x220", "irq": 7, "dma": 1 },
          },

          "startup": {
            // The BANNER.DAT banner and the start-up checks. Command line: --no-banner.
            "banner": true,
            // The opening animation. Command line: --no-intro.
            "intro": true,
            // The game's own DOS command line, a list of words: ["-Q"] (no animations), ["-O"], ["-AR"] (driver letter).
            // Command line: -- <words>.
            "commandLine": []
          },

          // The 8x16 text-screen font: a 4096-byte VGA BIOS font dump or its base64. "": the system console font (Debian's console-data package).
          // Command line: --text-font <file>; environment: JALLEREN_TEXT_FONT.
          "textFont": "",

          // Where screenshots go. "": the current folder. Command line: --screenshots <folder>.
          "screenshotsFolder": "",

          // Mods to play with (new cards and encounters, docs/MODS.md), a list: a mod's folder, or the name of a folder in a
          // "mods" folder next to the program, in the game folder or next to it, e.g. ["wayside-shrine"]. Not part of the
          // original: a game with a mod plays differently and its saves get a companion file (DKSAVEn.MODS.JSON); the .SAV stays
          // one the original game loads. []: none, the game's own cards. Command line: --mod <folder or name> (once per mod).
          "mods": [],

          // The mouse and keyboard (SDL host). Not part of the original: the game plays the same.
          "input": {
            // The mouse wheel gives the cursor keys up / down where they move a selection (the card menus, the character sheet's
            // lists and pack, the shop, barter and load lists ...), as DOSBox-X; elsewhere (the map, a battle) it does nothing.
            // Command line: --no-mouse-wheel.
            "mouseWheel": true,

            // At a card menu, the cursor keys up / down and the wheel work wherever the pointer is: they put the pointer on the
            // next line (the original takes them only with the pointer over a line), and the digits 1..9 choose a line as a
            // click does. Command line: --no-card-menu-keys.
            "cardMenuKeys": true
          },

          // Settings of the SDL host only.
          "sdl": {
            // The SDL3 library (SDL3.dll, libSDL3.so.0) to load. "": the one next to the program, else the system's.
            // Command line: --sdl <file>.
            "library": ""
          },

          // The developer console (a host feature, not part of the game): F11 opens and closes it (the original never reads F11).
          "console": {
            // Command line: --no-console.
            "enabled": true,
            // A TrueType font file (.ttf), e.g. "C:/Windows/Fonts/consola.ttf". "": the bundled DejaVu Sans Mono.
            "font": "",
            // Text height in pixels at the 720x400 window (it grows with the window); 6 to 64.
            "fontSize": 14
          }
        }
        """;

    /// <summary>
    /// Skipping comments and allowing trailing commas is what lets the template's own // lines and
    /// a trailing comma parse. Without these options JsonDocument.Parse throws, and Parse then
    /// drops every setting.
    /// </summary>
    private static readonly JsonDocumentOptions ReadOptions =
        new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    /// <summary>The places the file is looked for: the program's folder first, then the user's configuration folder.</summary>
    public static IReadOnlyList<string> SearchPaths(string? programFolder = null, string? appData = null)
    {
        // Null means the running program's base folder. The optional parameters let a caller look
        // in other folders instead.
        programFolder ??= AppContext.BaseDirectory;
        // Null means the user's roaming application-data folder, as the platform reports it.
        appData ??= Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // The order is the lookup order: Locate takes the first of these that exists, and
        // WriteFirstRunTemplate tries to write them in the same order.
        return
        [
            Path.Combine(programFolder, FileName),
            Path.Combine(appData, "JallerenRestoration", FileName),
        ];
    }

    /// <summary>The settings file to use: the one named on the command line (--settings), else the first that exists.</summary>
    public static string? Locate(string? explicitFile, string? programFolder = null, string? appData = null) =>
        explicitFile ?? SearchPaths(programFolder, appData).FirstOrDefault(File.Exists);

    /// <summary>Load a settings file; a file that cannot be read is reported and the defaults are used.</summary>
    public static SettingsLoad Load(string path)
    {
        string text;
        try
        {
            // The whole file is read at once; only an I/O or access error is caught below, so
            // other exceptions reach the caller.
            text = File.ReadAllText(path);
        }
        catch (Exception m)
        when (m is IOException || m is UnauthorizedAccessException)
        {
            // An unreadable file gives a fresh GameSettings and a single problem. That problem
            // already names the file and starts with "settings:", so it is returned directly and
            // skips the prefixing below.
            return new SettingsLoad(new(), path, [$"settings: cannot read {path}: {m.Message}"]);
        }

        // The full path is taken first so the base folder is absolute even for a relative file
        // name: "cfg\jalleren.settings.json" read from C:\Games gives C:\Games\cfg.
        var parsed = Parse(text, Path.GetDirectoryName(Path.GetFullPath(path)));
        // Parse returns a Path of null. Here the record is copied with the path filled in, and
        // each problem gets the file as a prefix. For example, "unknown key \"x\" ignored" becomes
        // "settings: C:\Games\jalleren.settings.json: unknown key \"x\" ignored".
        return parsed with
        {
            Path = path,
            Problems = [.. parsed.Problems.Select(p => $"settings: {path}: {p}")],
        };
    }

    /// <summary>
    /// Parse settings text: the values, and a problem line for each key that was unknown or
    /// out of place (the values read up to there are kept). Relative file paths are taken
    /// relative to <paramref name="baseFolder" />.
    /// </summary>
    public static SettingsLoad Parse(string text, string? baseFolder = null)
    {
        // The result starts from a new GameSettings, so every key the text leaves out keeps the
        // value that object starts with.
        var settings = new GameSettings();
        var problems = new List<string>();
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(text, ReadOptions);
        }
        catch (JsonException m)
        {
            // JSON that does not parse is rejected as a whole: no partial reading, just the
            // starting settings and this one problem.
            problems.Add($"not valid JSON ({m.Message}); every setting ignored");
            return new(settings, null, problems);
        }

        // The document is disposed once reading ends. Reader copies every value out as a string,
        // number or list before that, so no JsonElement outlives the document.
        using (document)
        {
            // A new Reader per parse holds the shared problem list and the folder that relative
            // paths are joined to.
            new Reader(problems, baseFolder).Root(document.RootElement, settings);
        }

        // Path stays null here; Load sets it when the text came from a file.
        return new(settings, null, problems);
    }

    /// <summary>Write the template to a new file; an existing file is left alone.</summary>
    public static bool TryWriteTemplate(string path, out string message)
    {
        try
        {
            // CreateDirectory makes the whole chain, e.g. %APPDATA%\JallerenRestoration on a
            // first run; a null folder (a root) needs none.
            string? folder = Path.GetDirectoryName(Path.GetFullPath(path));
            // For a root path GetDirectoryName gives null, and there is no folder to create.
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            // FileMode.CreateNew refuses a file that already exists by throwing an IOException.
            // Checking and creating happen in one step, so an existing file is never overwritten.
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
            // UTF-8 without a byte order mark.
            using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            // The writer and stream are disposed when the method leaves the try block, which
            // flushes the text before the result is used.
            writer.Write(Template);
            message = $"wrote the settings template {path}";
            return true;
        }
        catch (IOException m) when (File.Exists(path))
        {
            // This filter runs first, so an IOException while the path exists is reported as the
            // file already being there.
            message = $"{path} already exists ({m.Message}); not overwritten";
            return false;
        }
        catch (Exception m)
        when (m is IOException || m is UnauthorizedAccessException || m is NotSupportedException)
        {
            // Any other I/O failure, a refused access or a path form the platform does not support
            // ends up here.
            message = $"cannot write {path}: {m.Message}";
            return false;
        }
    }

    /// <summary>
    /// If no settings file exists, write the template to the first search path that can be written
    /// (the program's folder, else the configuration folder) and say so through <paramref
    /// name="report" />.
    /// </summary>
    public static string? WriteFirstRunTemplate(Action<string> report, string? programFolder = null, string? appData = null)
    {
        // When the program's folder cannot be written, TryWriteTemplate returns false and the
        // configuration folder is tried next. An existing file at a place also returns false, so
        // the loop moves on without touching it.
        foreach (string place in SearchPaths(programFolder, appData))
            if (TryWriteTemplate(place, out string message))
            {
                // Only the first place written is reported and returned.
                report($"settings: no {FileName} found; {message}. Edit it to set the game folder, sound and display options.");
                return place;
            }

        // A null return means nothing was written; the caller's settings come from the defaults.
        report($"settings: no {FileName} found and none could be written; using the defaults (--write-settings <file> writes one).");
        return null;
    }

    /// <summary>A setting word as a number: decimal, hex with 0x (0x220) or the DOS utilities' hex (2A2Ah).</summary>
    public static int? ParseWord(string? text)
    {
        // Surrounding whitespace is removed first, so " 0x220 " reads like "0x220". A null text
        // stays null.
        text = text?.Trim();
        if (string.IsNullOrEmpty(text))
            return null;
        // NumberStyles.None allows no sign, no spaces and no separators, so "-1" or "+5" give
        // null. Decimal is the default unless a hex marker is found below.
        var style = NumberStyles.None;
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            // "0x220" drops its prefix, and "220" is read as hex: 544.
            text = text[2..];
            style = NumberStyles.AllowHexSpecifier;
        }
        else if (text.EndsWith('h') || text.EndsWith('H'))
        {
            // "2A2Ah" drops the trailing h, and "2A2A" is read as hex: 10794. A bare "0x" or "h"
            // leaves empty text, which fails to parse and gives null.
            text = text[..^1];
            style = NumberStyles.AllowHexSpecifier;
        }

        // Hex with eight digits can come back negative, e.g. "FFFFFFFF" as -1. Word's range check
        // rejects such values.
        return int.TryParse(text, style, CultureInfo.InvariantCulture, out int value) ? value : null;
    }

    /// <summary>
    /// Every check appends a message to the shared list instead of throwing, so one bad value costs
    /// only that value. Key names are matched exactly, including case: "GameFolder" is reported as
    /// unknown.
    /// </summary>
    private sealed class Reader(List<string> problems, string? baseFolder)
    {
        public void Root(JsonElement root, GameSettings settings)
        {
            if (root.ValueKind != JsonValueKind.Object)
            {
                // An array, string or number at the top level ignores the whole file, leaving the
                // starting settings.
                problems.Add("the top level must be an object; every setting ignored");
                return;
            }

            // Each property is visited in file order, duplicates included, so a later copy of a
            // key overwrites an earlier one.
            foreach (JsonProperty key in root.EnumerateObject())
                switch (key.Name)
                {
                    case "gameFolder":
                        // A blank or null path stores null, which clears any earlier value for the
                        // key.
                        settings.GameFolder = FilePath(key.Name, key.Value);
                        break;
                    case "savesFolder":
                        settings.SavesFolder = FilePath(key.Name, key.Value);
                        break;
                    case "textFont":
                        settings.TextFont = FilePath(key.Name, key.Value);
                        break;
                    case "screenshotsFolder":
                        settings.ScreenshotsFolder = FilePath(key.Name, key.Value);
                        break;
                    case "mods":
                        // Mod entries have variables expanded but are not joined to the base
                        // folder, since an entry can be a bare mod name. An invalid value keeps
                        // the earlier list.
                        settings.Mods = Words(key.Name, key.Value)?.Select(Environment.ExpandEnvironmentVariables).ToList() ?? settings.Mods;
                        break;
                    case "display":
                        // Each section handler gets the section's name, so its messages can name
                        // keys as "display.scale".
                        Section(key.Name, key.Value, settings, Display);
                        break;
                    case "sound":
                        Section(key.Name, key.Value, settings, Sound);
                        break;
                    case "startup":
                        Section(key.Name, key.Value, settings, Startup);
                        break;
                    case "input":
                        Section(key.Name, key.Value, settings, Input);
                        break;
                    case "sdl":
                        Section(key.Name, key.Value, settings, Sdl);
                        break;
                    case "console":
                        Section(key.Name, key.Value, settings, Console);
                        break;
                    default:
                        Unknown(key.Name);
                        break;
                }

            // A resolution wins over a scale.
            if (settings.Resolution is not null)
                settings.Scale = null;
        }

        private void Section(string name, JsonElement value, GameSettings settings, Action<string, JsonProperty, GameSettings> apply)
        {
            // A section given as null is skipped silently, as if it were left out.
            if (value.ValueKind == JsonValueKind.Null)
                return;
            if (value.ValueKind != JsonValueKind.Object)
            {
                // A section that is neither null nor an object is reported, and all of its
                // settings are skipped.
                problems.Add($"\"{name}\" must be an object; ignored");
                return;
            }

            foreach (JsonProperty setting in value.EnumerateObject())
                apply(name, setting, settings);
        }

        private void Display(string section, JsonProperty property, GameSettings settings)
        {
            // Messages name the full dotted key, e.g. "display.filter".
            string key = $"{section}.{property.Name}";
            switch (property.Name)
            {
                case "scale":
                    if (Integer(key, property.Value) is int scale)
                    {
                        // Zero or a negative scale is rejected and the earlier scale kept; a
                        // non-number is already reported by Integer.
                        if (scale <= 0)
                            problems.Add($"\"{key}\" must be a positive whole number; ignored");
                        else
                            settings.Scale = scale;
                    }
                    break;
                case "resolution":
                    if (Text(key, property.Value) is { } resolution)
                        try
                        {
                            // ParseResolution only validates here; its result is discarded, and
                            // the text is stored as written, e.g. "1440x800". Only a
                            // FormatException becomes a problem line.
                            DisplayLayout.ParseResolution(resolution);
                            settings.Resolution = resolution;
                        }
                        catch (FormatException)
                        {
                            problems.Add($"\"{key}\" must be WIDTHxHEIGHT with positive numbers, e.g. \"1440x800\" (not \"{resolution}\"); ignored");
                        }
                    break;
                case "fullscreen":
                    // A wrong type gives null from Boolean, and the ?? keeps the current value.
                    settings.Fullscreen = Boolean(key, property.Value) ?? settings.Fullscreen;
                    break;
                case "hdPack":
                    settings.HdPack = FilePath(key, property.Value);
                    break;
                case "cleanDrawing":
                    settings.CleanDrawing = Boolean(key, property.Value) ?? settings.CleanDrawing;
                    break;
                case "filter":
                    // A blank filter changes nothing. A known one is stored as the name
                    // PictureFilters.Name gives for the parsed filter, not as the text written.
                    if (Text(key, property.Value) is { } filter && !string.IsNullOrWhiteSpace(filter))
                        if (PictureFilters.Parse(filter) is { } found)
                            settings.Filter = PictureFilters.Name(found);
                        else
                            problems.Add($"\"{key}\" must be one of {string.Join(", ", PictureFilters.Names)} (not \"{filter}\"); ignored");
                    break;
                case "crtCurvature":
                    settings.CrtCurvature = Boolean(key, property.Value) ?? settings.CrtCurvature;
                    break;
                default:
                    Unknown(key);
                    break;
            }
        }

        private void Sound(string section, JsonProperty property, GameSettings settings)
        {
            string key = $"{section}.{property.Name}";
            switch (property.Name)
            {
                case "card":
                    // The card is matched against GameSettings.SoundCards ignoring case and stored
                    // in lower case, so "SB" is kept as "sb".
                    if (Text(key, property.Value) is { } card)
                        if (GameSettings.SoundCards.Contains(card, StringComparer.OrdinalIgnoreCase))
                            settings.SoundCard = card.ToLowerInvariant();
                        else
                            problems.Add($"\"{key}\" must be one of {string.Join(", ", GameSettings.SoundCards)} (not \"{card}\"); ignored");
                    break;
                case "mt32Roms":
                    settings.Mt32Roms = FilePath(key, property.Value);
                    break;
                case "audioPack":
                    settings.AudioPack = FilePath(key, property.Value);
                    break;
                case "soundFont":
                    settings.SoundFont = FilePath(key, property.Value);
                    break;
                case "configDrk":
                    // The configDrk object gets its own handler, because its fields take numbers,
                    // hex text or card names.
                    ConfigDrk(key, property.Value, settings);
                    break;
                default:
                    Unknown(key);
                    break;
            }
        }

        private void ConfigDrk(string key, JsonElement value, GameSettings settings)
        {
            // Null leaves ConfigDrk as it was, without a problem.
            if (value.ValueKind == JsonValueKind.Null)
                return;
            if (value.ValueKind != JsonValueKind.Object)
            {
                problems.Add($"\"{key}\" must be null or an object with card, port, irq, dma; ignored");
                return;
            }

            // Each field stays null unless present and valid, so a field that is left out or wrong
            // is not overridden.
            int? card = null, port = null, irq = null, dma = null;
            foreach (JsonProperty field in value.EnumerateObject())
            {
                string where = $"{key}.{field.Name}";
                switch (field.Name)
                {
                    case "card":
                        // A card can be a number or one of the names in
                        // ConfigDrkSettings.CardNames.
                        card = CardNumber(where, field.Value);
                        break;
                    case "port":
                        port = Word(where, field.Value);
                        break;
                    case "irq":
                        irq = Word(where, field.Value);
                        break;
                    case "dma":
                        dma = Word(where, field.Value);
                        break;
                    default:
                        Unknown(where);
                        break;
                }
            }

            // The record is replaced only when at least one field was valid. An empty object, or
            // one whose fields all failed, leaves the earlier value; otherwise the new record
            // replaces any earlier one as a whole.
            if (card is not null || port is not null || irq is not null || dma is not null)
                settings.ConfigDrk = new(card, port, irq, dma);
        }

        private void Startup(string section, JsonProperty property, GameSettings settings)
        {
            string key = $"{section}.{property.Name}";
            switch (property.Name)
            {
                case "banner":
                    settings.Banner = Boolean(key, property.Value) ?? settings.Banner;
                    break;
                case "intro":
                    settings.Intro = Boolean(key, property.Value) ?? settings.Intro;
                    break;
                case "commandLine":
                    settings.CommandLine = Words(key, property.Value) ?? settings.CommandLine;
                    break;
                // "launcher" is accepted and ignored, and no problem is reported for it.
                case "launcher":
                    break;
                default:
                    Unknown(key);
                    break;
            }
        }

        private void Input(string section, JsonProperty property, GameSettings settings)
        {
            string key = $"{section}.{property.Name}";
            switch (property.Name)
            {
                case "mouseWheel":
                    settings.MouseWheel = Boolean(key, property.Value) ?? settings.MouseWheel;
                    break;
                case "cardMenuKeys":
                    settings.CardMenuKeys = Boolean(key, property.Value) ?? settings.CardMenuKeys;
                    break;
                default:
                    Unknown(key);
                    break;
            }
        }

        private void Sdl(string section, JsonProperty property, GameSettings settings)
        {
            string key = $"{section}.{property.Name}";
            switch (property.Name)
            {
                case "library":
                    settings.SdlLibrary = FilePath(key, property.Value);
                    break;
                default:
                    Unknown(key);
                    break;
            }
        }

        private void Console(string section, JsonProperty property, GameSettings settings)
        {
            string key = $"{section}.{property.Name}";
            switch (property.Name)
            {
                case "enabled":
                    settings.ConsoleEnabled = Boolean(key, property.Value) ?? settings.ConsoleEnabled;
                    break;
                case "font":
                    settings.ConsoleFont = FilePath(key, property.Value);
                    break;
                case "fontSize":
                    if (Integer(key, property.Value) is int size)
                    {
                        // The bounds are inclusive: 6 and 64 are kept, 5 and 65 rejected with the
                        // earlier size left in place.
                        if (size is < 6 or > 64)
                            problems.Add($"\"{key}\" must be from 6 to 64; ignored");
                        else
                            settings.ConsoleFontSize = size;
                    }
                    break;
                default:
                    Unknown(key);
                    break;
            }
        }

        /// <summary>
        /// Unknown keys are reported, never fatal.
        /// </summary>
        private void Unknown(string key) => problems.Add($"unknown key \"{key}\" ignored");

        private string? Text(string key, JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Null)
                return null;
            if (value.ValueKind != JsonValueKind.String)
            {
                problems.Add($"\"{key}\" must be a string; ignored");
                return null;
            }

            // Empty or whitespace-only text counts as not set and returns null. This is why "" in
            // the template means the default.
            return string.IsNullOrWhiteSpace(value.GetString()) ? null : value.GetString();
        }

        private string? FilePath(string key, JsonElement value)
        {
            string? text = Text(key, value);
            if (text is null)
                return null;
            // Variables are expanded before the rooted check, so "%USERPROFILE%\roms" counts as
            // rooted once it is expanded.
            text = Environment.ExpandEnvironmentVariables(text);
            // A relative path is joined to the settings file's folder and normalized: "..\roms"
            // with base C:\Games\cfg gives C:\Games\roms. Without a base folder, a relative path
            // is returned as written.
            return baseFolder is null || Path.IsPathRooted(text) ? text : Path.GetFullPath(Path.Combine(baseFolder, text));
        }

        private bool? Boolean(string key, JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Null:
                    return null;
                default:
                    // Quoted text such as "true" is a string, not a JSON boolean, so it is
                    // rejected.
                    problems.Add($"\"{key}\" must be true or false; ignored");
                    return null;
            }
        }

        private int? Integer(string key, JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Null)
                return null;
            // TryGetInt32 fails for a fraction such as 1.5 or a number beyond the int range; both
            // are reported.
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int number))
                return number;
            problems.Add($"\"{key}\" must be a whole number; ignored");
            return null;
        }

        /// <summary>
        /// Hardware values may be given as JSON numbers or as text, with text going through
        /// ParseWord.
        /// </summary>
        private int? Word(string key, JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Null)
                return null;
            int? word = null;
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int number))
                word = number;
            else if (value.ValueKind == JsonValueKind.String)
                word = SettingsFile.ParseWord(value.GetString());
            // The pattern is also true for null, so text that does not parse and a wrong JSON
            // type, such as true, are reported together with out-of-range numbers. For example,
            // "0x220" gives 544 and is kept, while 70000 is rejected.
            if (word is not (>= 0 and <= 0xFFFF))
            {
                problems.Add($"\"{key}\" must be a number from 0 to 65535 (or text like \"0x220\"); ignored");
                return null;
            }

            return word;
        }

        private int? CardNumber(string key, JsonElement value)
        {
            // A known card name is looked up first, so "sb" never reaches the number parser.
            if (value.ValueKind == JsonValueKind.String
                && value.GetString() is string name && ConfigDrkSettings.CardNames.TryGetValue(name.Trim(), out int named))
                return named;
            // The count before the call shows whether Word added its own message, so only that
            // message is replaced. A JSON null adds none, and nothing is replaced.
            int before = problems.Count;
            int? number = Word(key, value);
            // Word's general range message is swapped for one that lists card numbers and names.
            // An unlisted name, such as "gus", fails ParseWord and gets this message.
            if (number is null && problems.Count > before)
                problems[^1] =
                    $"\"{key}\" must be the card's number (0 AdLib, 2 Sound Blaster, 4 Sound Blaster Pro 2, 7 Roland, 127 speaker ...) or a name ({string.Join(", ", ConfigDrkSettings.CardNames.Keys)}); ignored";
            return number;
        }

        private List<string>? Words(string key, JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Null)
                return null;
            if (value.ValueKind == JsonValueKind.String)
                return (value.GetString() ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            // An array must hold only strings; a single number in it rejects the whole list. Array
            // items are kept as they are, not split.
            if (value.ValueKind == JsonValueKind.Array
                && value.EnumerateArray().All(e => e.ValueKind == JsonValueKind.String))
                return value.EnumerateArray().Select(e => e.GetString() ?? "").ToList();
            // Null from here keeps the caller's earlier list through its ?? fallback.
            problems.Add($"\"{key}\" must be a list of words (or one string); ignored");
            return null;
        }
    }
}
