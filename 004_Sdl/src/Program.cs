using Jalleren.Audio;
using Jalleren.Audio.Mt32;
using Jalleren.Audio.Packs;
using Jalleren.Content;
using Jalleren.Content.Formats.Exe;
using Jalleren.Core;
using Jalleren.DevConsole;
using Jalleren.Launcher;
using Jalleren.Platform;
using Jalleren.Platform.Reporting;
using Jalleren.Presentation;
using Jalleren.Rendering;
using Jalleren.Host.Sdl;
using Jalleren.Simulation.Mods;
using System.Reflection;

// Only the words before "--" count, since everything after it belongs to the game's DOS command
// line.
ConsoleWindow.Connect(args.TakeWhile(a => a != "--").Contains("--log-window"));
string version = typeof(SdlHost).Assembly
    .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
    .OfType<AssemblyInformationalVersionAttribute>()
    .FirstOrDefault()?.InformationalVersion ?? "";
if (args.Contains("--version"))
{
    Console.WriteLine("Jalleren Restoration Project " + version);
    return 0;
}
if (args.TakeWhile(a => a != "--").Any(a => a is "--help" or "-h" or "-?" or "/?"))
{
    Console.WriteLine("Usage: JallerenRP [game folder] [options] [-- <the game's DOS command line: -Q, -O, -A<letter>>]\n  --settings <file>          the settings file (else next to the program, else %APPDATA%\\JallerenRestoration)\n  --write-settings <file>    write a commented settings file there and stop\n  --setup | --no-launcher    always show the launcher | never (or hold Shift as the program starts)\n  --sound <card>             adlib, sb, sbpro2, mt32, cm32l, speaker or none\n  --mt32-roms <folder>       the MT-32 / CM-32L ROM files (default: MT32_ROMS next to the program)\n  --no-audio                 no sound at all\n  --audio-pack <folder>      replace the music and sounds (docs/PACKS.md)\n  --soundfont <file>         the SoundFont for the pack's .mid music (default: the first .sf2 in SOUNDFONT next to the program)\n  --hd-pack <folder>         replace the pictures\n  --mod <folder or name>     play a mod; once per mod (docs/MODS.md)\n  --scale <N> | --resolution <WxH>    the window's size\n  --fullscreen               full screen\n  --clean-drawing            the cleaner drawing of 0.9.5\n  --filter <name>            how the picture is drawn: sharp (default), even, soft, softcrt, hq, crt, crtplus\n  --no-banner | --no-intro   skip the start-up screen | the opening animation\n  --saves <folder>           where the saved games go\n  --screenshots <folder>     where the screenshots go\n  --text-font <file>         the text screen's 8x16 font\n  --sdl <file>               the SDL3 library to use\n  --no-console               no developer console (F11)\n  --no-mouse-wheel           the mouse wheel does not give up / down in the menus and lists\n  --no-card-menu-keys        at a card menu, up / down only with the pointer over a line (as the original)\n  --log-window               a window with the program's messages (Windows; they always go to the log)\n  --sound-test               check the sound without the game, then stop\n  --version | --help         the version | this text");
    return 0;
}
List<string> arguments = args.ToList();
// Everything after "--" is cut off here, so no option search below can take a game argument as one
// of its own.
int passthrough = arguments.IndexOf("--");
// This is null when there is no "--" and an empty list when "--" is the last word; the two are
// kept apart.
List<string>? passedArguments = passthrough >= 0 ? arguments[(passthrough + 1)..] : null;
if (passthrough >= 0) arguments.RemoveRange(passthrough, arguments.Count - passthrough);
// Takes the first occurrence of the option together with its value, so calling it again finds the
// next one. When the option is absent or is the last word it returns null and leaves the option in
// the list, so that CommandLineUsage.Unknown reports it as missing its value.
string? TakeValue(string name)
{
    int i = arguments.IndexOf(name);
    if (i < 0 || i + 1 >= arguments.Count) return null;
    string v = arguments[i + 1];
    arguments.RemoveRange(i, 2);
    return v;
}
// Both are taken before any other option, so --write-settings stops the program before the rest of
// the command line is checked.
string? settingsFile = TakeValue("--settings");
string? writeSettings = TakeValue("--write-settings");
if (writeSettings != null)
{
    bool ok = SettingsFile.TryWriteTemplate(writeSettings, out string message);
    (ok ? Console.Out : Console.Error).WriteLine(message);
    return ok ? 0 : 1;
}

bool setupRequested = arguments.Remove("--setup");
// This was already handled before the split and is removed only so it is not reported as unknown.
arguments.Remove("--log-window");
bool noLauncher = arguments.Remove("--no-launcher");
bool soundTest = arguments.Remove("--sound-test");
var modFolders = new List<string>();
while (TakeValue("--mod") is { } mod) modFolders.Add(mod);
// Object initializers run in textual order, so GameFolder is read last, after every option and
// value has been removed; the first word left over is the folder.
var cli = new CommandLineOptions
{
    SdlLibrary = TakeValue("--sdl"),
    NoAudio = arguments.Remove("--no-audio"),
    Sound = TakeValue("--sound"),
    ScreenshotsFolder = TakeValue("--screenshots"),
    SavesFolder = TakeValue("--saves"),
    TextFont = TakeValue("--text-font"),
    Mt32Roms = TakeValue("--mt32-roms"),
    AudioPack = TakeValue("--audio-pack"),
    SoundFont = TakeValue("--soundfont"),
    NoBanner = arguments.Remove("--no-banner"),
    NoIntro = arguments.Remove("--no-intro"),
    Scale = TakeValue("--scale"),
    Resolution = TakeValue("--resolution"),
    Fullscreen = arguments.Remove("--fullscreen"),
    HdPack = TakeValue("--hd-pack"),
    CleanDrawing = arguments.Remove("--clean-drawing"),
    Filter = TakeValue("--filter"),
    NoConsole = arguments.Remove("--no-console"),
    NoMouseWheel = arguments.Remove("--no-mouse-wheel"),
    NoCardMenuKeys = arguments.Remove("--no-card-menu-keys"),
    Mods = modFolders,
    GameCommandLine = passedArguments,
    GameFolder = arguments.FirstOrDefault()
};
// Only the words nobody took are left here, such as a misspelt option, a valueless option at the
// end, or a second folder.
if (CommandLineUsage.Unknown(arguments) is { } rejected)
{
    Console.Error.WriteLine("Unknown option or missing value: " + rejected);
    Console.Error.WriteLine("Usage: JallerenRP [game folder] [options] [-- <the game's DOS command line: -Q, -O, -A<letter>>]\n  --settings <file>          the settings file (else next to the program, else %APPDATA%\\JallerenRestoration)\n  --write-settings <file>    write a commented settings file there and stop\n  --setup | --no-launcher    always show the launcher | never (or hold Shift as the program starts)\n  --sound <card>             adlib, sb, sbpro2, mt32, cm32l, speaker or none\n  --mt32-roms <folder>       the MT-32 / CM-32L ROM files (default: MT32_ROMS next to the program)\n  --no-audio                 no sound at all\n  --audio-pack <folder>      replace the music and sounds (docs/PACKS.md)\n  --soundfont <file>         the SoundFont for the pack's .mid music (default: the first .sf2 in SOUNDFONT next to the program)\n  --hd-pack <folder>         replace the pictures\n  --mod <folder or name>     play a mod; once per mod (docs/MODS.md)\n  --scale <N> | --resolution <WxH>    the window's size\n  --fullscreen               full screen\n  --clean-drawing            the cleaner drawing of 0.9.5\n  --filter <name>            how the picture is drawn: sharp (default), even, soft, softcrt, hq, crt, crtplus\n  --no-banner | --no-intro   skip the start-up screen | the opening animation\n  --saves <folder>           where the saved games go\n  --screenshots <folder>     where the screenshots go\n  --text-font <file>         the text screen's 8x16 font\n  --sdl <file>               the SDL3 library to use\n  --no-console               no developer console (F11)\n  --no-mouse-wheel           the mouse wheel does not give up / down in the menus and lists\n  --no-card-menu-keys        at a card menu, up / down only with the pointer over a line (as the original)\n  --log-window               a window with the program's messages (Windows; they always go to the log)\n  --sound-test               check the sound without the game, then stop\n  --version | --help         the version | this text");
    return 2;
}

string? settingsPath = Jalleren.Platform.SettingsFile.Locate(settingsFile);
ReportService reports = ReportHost.Start(settingsPath, version, args, !soundTest);
// This is installed before the settings are loaded, so a failure from here on gets a crash page.
new CrashHandler(reports, CrashHandler.ShowWithSdl, Console.Error.WriteLine).Install();

// A settings file that is not there is made from the template at start-up; a sound check makes none.
bool settingsFilePending = settingsPath == null;
var file = new GameSettings();
// The chained assignment gives the new file's path to the report service too. A sound check
// without a settings file keeps the defaults and a null path.
if (settingsPath == null && !soundTest) settingsPath = reports.SettingsFile = SettingsFile.WriteFirstRunTemplate(Console.Error.WriteLine);
else if (settingsPath != null)
{
    SettingsLoad loaded = SettingsFile.Load(settingsPath);
    foreach (string problem in loaded.Problems) Console.Error.WriteLine(problem);
    file = loaded.Settings;
}
ResolvedSettings? settings = Resolve(file);
// Resolve has already written the reason.
if (settings is null) return 1;
string? folder = Locate(settings.GameFolder, settingsPath);
// The copies into f and s are made fresh on each call, so the Facts lambda keeps the values from
// its own call even after the loop below reassigns folder and settings.
void RecordFacts()
{
    string? f = folder;
    ResolvedSettings s = settings!;
    reports.GameFolder = f;
    // This is cleared first, so a second call after the launcher does not add the folders twice.
    reports.SavesFolders.Clear();
    reports.SavesFolders.AddRange(ReportHost.SavesFolders(s, f));
    reports.Facts = () => ReportHost.Facts(s, f);
    reports.Log?.WriteLine("Game folder: " + (f ?? "none"));
    foreach ((string name, string value) in ReportHost.Facts(s, f))
        reports.Log?.WriteLine(name + ": " + value);
}
RecordFacts();
// The SDL library: the settings' choice, else SDL3.dll beside the program, else the local path or JALLEREN_SDL3_PATH.
string sdl_default = Path.Combine(AppContext.BaseDirectory, "SDL3.dll");
SdlNative.ConfigureLibrary(settings.SdlLibrary ?? (File.Exists(sdl_default) ? sdl_default : LocalPaths.Get("sdl", "JALLEREN_SDL3_PATH")));
// The sound check runs before the display is opened.
if (soundTest) return SoundCheck.Run(folder, settings, Console.Out);
// Nothing of SDL has been loaded yet, so report a missing library and exit before any of its entry points run.
if (!SdlNative.CanLoad()) return MissingSdl.Tell();
// The launcher appears with --setup or Shift held at the start, when there is no game folder yet, or on the
// first run (a settings file just made); otherwise the game starts at once.
LauncherReason? launcher = noLauncher ? null
    : setupRequested || StartKeys.ShiftHeldBeforeWindow() ? LauncherReason.Setup
    : folder == null ? LauncherReason.GameNotFound
    : settingsFilePending ? LauncherReason.FirstRun : null;
// With the launcher allowed, a missing folder always gives GameNotFound, so this is reached only with
// --no-launcher.
if (folder == null && launcher == null)
{
    Console.Error.WriteLine("Jalleren needs the original game files (DARKLAND.EXE and its data).");
    Console.Error.WriteLine("Usage: JallerenRP <game folder>, or set gameFolder in the settings file or JALLEREN_DIR.");
    return 1;
}

string caption = "Jalleren Restoration Project " + version;
var (width, height) = settings.Window ?? DisplayLayout.WindowSize(null, null);
// The picture filter (linear sampling for every filter other than Sharp) is set on the host when the game starts.
using SdlHost host = launcher == null ? new SdlHost(caption, width, height, settings.Fullscreen)
    : LauncherHost.Open(caption);
// Shift held once the window is open asks for the launcher too; --no-launcher leaves the keyboard alone.
if (launcher == null && !noLauncher && StartKeys.ShiftHeldInWindow())
{
    launcher = LauncherReason.Setup;
    LauncherHost.Fit(host);
}

// The loop ends only by a return. launchError carries a failed start's message into the next
// showing of the launcher.
for (string? launchError = null; ; )
{
    if (launcher is { } reason)
    {
        // Closing the launcher without Play removes a settings file made at this start that the game never used.
        bool restart;
        // A null result means the launcher was closed without Play.
        if (LauncherHost.Run(host, reason, launchError, file, cli, settingsPath, version, reports, out restart) is not { } played)
        {
            // When a restart was asked for, the new settings file is kept.
            if (settingsFilePending && !restart && settingsPath != null) RemoveUnstartedSettings(settingsPath);
            return 0;
        }
        file = played;
        if (Resolve(file) is not { } changed) return 1;
        settings = changed;
        folder = Locate(settings.GameFolder, settingsPath);
        // When the resolved folder is not found, the folder picked in the launcher is tried, but
        // only if it differs, so the same folder is not searched and reported twice.
        folder ??= played.GameFolder is { } chosen && chosen != settings.GameFolder ? Locate(chosen, settingsPath) : null;
        if (folder == null)
        {
            // The launcher comes back asking for a folder, with no fault text.
            launcher = LauncherReason.GameNotFound;
            launchError = null;
            continue;
        }
        (width, height) = settings.Window ?? DisplayLayout.WindowSize(null, null);
        // The launcher's window is turned into the game's: its size, full screen and filter come
        // from the new settings.
        host.Reopen(width, height, settings.Fullscreen, frameless: false, gpu: host.Gpu);
        RecordFacts();
    }

    // A game that fails before it runs brings the launcher back with the fault instead of just closing.
    var start = new StartFlags();
    // Start sets start.Running just before the game loop. A failure after that, or any failure
    // with --no-launcher, is not caught here.
    try { return Start(host, settings, folder, version, start, settingsPath, reports); }
    catch (Exception ex) when (!start.Running && !noLauncher)
    {
        Console.Error.WriteLine("Start: " + ex.Message);
        // These hooks point into the failed game, so they are cleared before the launcher can make
        // a report.
        reports.Screenshot = null;
        host.ReportRequested = null;
        launcher = LauncherReason.GameStartFailed;
        launchError = "The game could not start: " + ex.Message;
        LauncherHost.Fit(host);
    }
}

ResolvedSettings? Resolve(GameSettings? file)
{
    // Only these three exception types become a message and null; any other passes on.
    try { return ResolvedSettings.Resolve(cli, Environment.GetEnvironmentVariable, file); }
    catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException)
    {
        // A bad display setting (scale, resolution, filter) is one line, not a crash page.
        Console.Error.WriteLine(ex.Message);
        return null;
    }
}

static int Start(SdlHost host, ResolvedSettings settings, string? folder, string version, StartFlags start, string? settingsPath, ReportService reports)
{
host.Renderer = null;                                              // an earlier start's pack does not carry over
host.Filter = settings.Filter;
host.Curvature = settings.CrtCurvature;
host.MouseWheelArrows = settings.MouseWheel;
// An HD pack of pictures: its problems are written to standard error, its pictures loaded ahead.
if (settings.HdPack is { } hdPackFolder)
{
    var hdPack = HdPack.Load(hdPackFolder);
    hdPack.Problems.ToList().ForEach(Console.Error.WriteLine);
    // This is not awaited; the pictures load while the start continues.
    hdPack.PreloadAsync();
    host.Renderer = new HdRenderer(hdPack);
}
// The text screen's font: the settings' choice, else the local path or JALLEREN_TEXT_FONT.
if ((settings.TextFont ?? LocalPaths.Get("textfont", "JALLEREN_TEXT_FONT")) is { } fontPath) host.TextFont = TextFont.Load(fontPath);
var files = new GameFiles(folder!);
// The executable is checked before sound is opened. The exception reaches the catch in the start
// loop, so the launcher shows this text.
if (ExeVersion.Problem(files.Read("DARKLAND.EXE")) is { } exeProblem) throw new InvalidDataException(exeProblem);
if (settings.ConfigDrk is { } configDrk) files.OverrideConfig(configDrk.Card, configDrk.Port, configDrk.Irq, configDrk.Dma);
// JALLEREN_AUDIO_TRACE: a file the audio events are written to.
string? audioTracePath = Environment.GetEnvironmentVariable("JALLEREN_AUDIO_TRACE");
// An unset or empty variable means no trace. Synchronized lets the audio side and the game write
// to it together, and AutoFlush keeps the file complete up to the last event.
TextWriter? audioTrace = audioTracePath is { Length: > 0 } ? TextWriter.Synchronized(new StreamWriter(audioTracePath) { AutoFlush = true }) : null;
AudioPack? soundPack = null;
using IDisposable? sound = settings.NoAudio ? null : OpenSound(host, files, settings.SoundChoice, settings.Mt32Roms, settings.AudioPack, settings.SoundFont, settings.CommandLine, audioTrace, settings.Mods.Count > 0, pack => soundPack = pack);

var game = new JallerenGame(host, files) { ShowStartUp = settings.ShowBanner, PlayOpening = settings.PlayIntro, CommandLine = settings.CommandLine, Behaviour = OriginalBehaviour.DataSafe };
if (audioTrace is not null) game.Ui.Trace = audioTrace.WriteLine;
game.SaveUsed = (savesFolder, name, loading) => reports.Saves.Used(savesFolder, name, loading);
reports.Screenshot = () =>
{
    Directory.CreateDirectory(reports.Locations.Session);
    string path = Path.Combine(reports.Locations.Session, "last-frame.png");
    game.Ui.SaveScreenshot(path);
    return path;
};
host.ReportRequested = () => ReportHost.Manual(reports, "Ctrl-F12").ToList().ForEach(Console.WriteLine);
game.Log = Console.Error.WriteLine;
// The mods named in the settings file or with --mod; a name that matches no folder is reported.
if (settings.Mods.Count > 0)
{
    // Mods named with --mod are found from the working folder, and mods from the settings file
    // from that file's folder.
    string linkBase = settings.ModsFromCommandLine || settingsPath is null ? Environment.CurrentDirectory
        : Path.GetDirectoryName(Path.GetFullPath(settingsPath))!;
    var folders = new List<string>();
    foreach (string named in settings.Mods)
    {
        if (ModFolders.Find(named, files.Root, linkBase) is { } found) folders.Add(found);
        else Console.Error.WriteLine($"mod {named}: no folder with a mod.json found (as given, or in a mods folder next to the program, in the game folder or next to it)");
    }
    // Names that found no folder are left out, so only the found mods are loaded.
    game.Mods = ModSet.Load(folders.Select(ModFolders.Read), Console.Error.WriteLine, game.Ui.Assets.IsGameMessageFile);
    // The pack exists whenever there are mods, unless sound is off or no device opened; mod music
    // then goes unplayed.
    if (soundPack is not null && game.Mods.Music.Any())
        soundPack.AddModMusic(game.Mods.Music).ToList().ForEach(Console.Error.WriteLine);
}
// The developer console (F11; --no-console leaves it off).
ConsoleOverlay? dev = settings.ConsoleEnabled ? OpenConsole(game, settings, version, reports) : null;
// The using handles a null dev.
using var _dev = dev;
host.Console = dev;
if (dev is not null && soundPack is not null)
    foreach (string problem in soundPack.Problems) dev.Console.Write(problem, ConsoleLineKind.Error);

// The version in the corner of the start-up screen only.
using var corner = new CornerText(() => game.OnStartScreen ? $"v{version}" : null);
host.Corner = corner;
game.Options.Apply(settings);                  // the game's options ride in the settings file
game.Ui.ScreenshotFolder = settings.ScreenshotsFolder ?? Environment.CurrentDirectory;  // pictures of the program's screen: the working folder, not where the software lives
game.Ui.PressedButtonMilliseconds = 100;       // a pressed button's grey, held this many milliseconds after the press
game.Ui.KeyboardCardMenus = settings.CardMenuKeys;  // at a card menu, up / down move the line under the pointer or walk the lines (--no-card-menu-keys: under it)
game.Ui.EdgeScrollMilliseconds = 100;          // the pointer past the head/tail wall scrolls one line per this many milliseconds
// Saved games go to the settings file's savesFolder, --saves, JALLEREN_SAVES or the original's save folder in
// the game folder; when that one cannot be written, to a saves folder of the user's own instead of failing at the
// first save.
SaveLocationChoice savesChoice = SaveLocation.Choose(settings.SavesFolder, game.SaveDirectory, SaveLocation.UserFolder(), SaveLocation.CanWrite);
// The fallback folder may not exist yet.
if (savesChoice.FellBack)
{
    Directory.CreateDirectory(savesChoice.Folder);
    Console.Error.WriteLine($"Saves: the game folder's {game.SaveDirectory} cannot be written; saved games go to {savesChoice.Folder} (set savesFolder in the settings file, JALLEREN_SAVES or --saves to choose another folder).");
}
game.SaveDirectory = savesChoice.Folder;
// From here on, a failure is no longer turned into the launcher.
start.Running = true;
game.Run();
// The game's window is gone (a normal Quit): a report made afterwards must not hit the closed host.
reports.Screenshot = null;
host.ReportRequested = null;
audioTrace?.Dispose();
return 0;
}

static IDisposable? OpenSound(SdlHost host, GameFiles files, string? choice, string? romFolder, string? audioPack, string? soundFont, IReadOnlyList<string> commandLine, TextWriter? trace, bool modsMayHaveMusic, Action<AudioPack> onPack)
{
    // The audio device is opened first; the sound card is then chosen and played at its rate.
    SdlAudioOutput? output = SdlAudioOutput.TryOpen(out string problem);
    if (output is null)
    {
        Console.Error.WriteLine("Sound: no audio device (" + problem + "); no sound. Run with --sound-test for details.");
        return null;
    }
    Console.WriteLine("Sound: " + output.Description + ".");
    // The card is chosen for the device's own sample rate.
    SelectedSound? selected = SoundSelection.Select(files, choice, romFolder, output.SampleRate,
        line => (SoundSelection.IsWarning(line) ? Console.Error : Console.Out).WriteLine("Sound: " + line), commandLine);
    if (selected is null)
    {
        // Without a card the device is closed again, and the game runs silent.
        output.Dispose();
        return null;
    }
    // This is made only when tracing; other event kinds are not written.
    Action<AudioEvent>? request = trace is null ? null : note =>
    {
        string? line =
            note.Kind == AudioEventKind.Request ? $"request {note.Tick} {note.Frame} {note.Value:X2}" :
            note.Kind == AudioEventKind.MidiByte ? $"midi {note.Tick} {note.Frame} {note.Context} {note.Value:X2}" : null;
        if (line is not null) trace.WriteLine(line);
    };
    // The pack of music and sound effects; its problems are written to standard error.
    PackMixer? mixer = null;
    if (audioPack is not null)
    {
        var audioPackObject = AudioPack.Load(audioPack, soundFont);
        audioPackObject.Problems.ToList().ForEach(p => Console.Error.WriteLine(p));
        Console.WriteLine($"Sound: audio pack {audioPackObject.Folder}, {audioPackObject.Count} replacement(s), {audioPackObject.CardMusics.Count()} card(s) with music");
        // The pack is loaded off this thread; the problems found there are reported when it is done.
        int reported = audioPackObject.Problems.Count;
        _ = audioPackObject.PreloadAsync(output.SampleRate).ContinueWith(_ =>
            audioPackObject.Problems.Skip(reported).ToList().ForEach(p => Console.Error.WriteLine(p)), TaskScheduler.Default);
        mixer = new PackMixer(audioPackObject, output.SampleRate);
        onPack(audioPackObject);
    }
    else if (modsMayHaveMusic)
    {
        // No audio pack given, but the mods may bring music: an empty pack carries it.
        var audioPackObject = AudioPack.ForMods(soundFont);
        audioPackObject.Problems.ToList().ForEach(p => Console.Error.WriteLine(p));
        mixer = new PackMixer(audioPackObject, output.SampleRate);
        onPack(audioPackObject);
    }
    // The pack's mixer sits between the card's sound and the device.
    IPcmOutput soundOutput = mixer is null ? output : new PackOutput(output, mixer);
    var audio = selected.Start(files, soundOutput, request);
    // With a pack, the mixer follows the synthesizer's ticks.
    IAudio started = audio;
    if (mixer is not null)
    {
        // The mixer reads the ticks of the card that was started, not of a wrapper.
        mixer.RenderedTicks = () => audio.RenderedTicks;
        started = new PackAudio(audio, audio, mixer);
    }
    host.Audio = trace is null ? started : new TracingAudio(started, audio, trace);
    // The timer is always the card's own audio, even when host.Audio is wrapped for the pack or
    // the trace.
    host.Timer = audio;
    var soundWatch = new SoundWatch(output, audio);
    return new SoundDispose(output, selected, soundWatch);
}

// A settings file made at this start and never played from is removed when the launcher closes.
static void RemoveUnstartedSettings(string settingsPath)
{
    try
    {
        // A file already gone, locked or read-only is left alone without a message.
        if (File.Exists(settingsPath))
        {
            File.Delete(settingsPath);
            Console.WriteLine("Settings: the launcher was closed without Play; it shows again at the next start.");
        }
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
}

// The game's folder: the one named, else the local path or JALLEREN_DIR, else one found from the program's
// folder, which is then written to the settings file. A named folder without the game is reported.
static string? Locate(string? named, string? settingsPath)
{
    // A named folder is tried first. When it holds no game, nothing else is searched and null is
    // returned.
    string? hit = GameFolderSearch.GameFolderIn(named, GameFiles.IsGameFolder);
    if (hit is not null) return hit;
    if (named is not null)
        Console.Error.WriteLine($"Game folder: {named} holds no DARKLAND.EXE (nor its DARKLAND subfolder).");
    else if (GameFolderSearch.GameFolderIn(LocalPaths.Get("game", "JALLEREN_DIR"), GameFiles.IsGameFolder) is { } fromEnv) return fromEnv;
    else if (GameFolderSearch.Find(GameFolderSearch.Candidates(AppContext.BaseDirectory), GameFiles.IsGameFolder) is (var found, var source))
    {
        Console.WriteLine($"Game folder: found Jalleren in {found} ({source}).");
        // Only a folder found by the search is written; a named folder or the one from
        // JALLEREN_DIR is not.
        RememberGameFolder(found, settingsPath, replace: false);
        return found;
    }
    return null;
}

// A found folder is written to the settings file's gameFolder line, when there is a settings file.
static void RememberGameFolder(string gameFolder, string? settingsPath, bool replace)
{
    // Without a settings file nothing is written.
    if (settingsPath is null) return;
    SettingsFileEdits.TrySetGameFolder(settingsPath, gameFolder, replace, out string message);
    Console.WriteLine("Settings: " + message);
}

/// <summary>The program's start; its console is a member, so the tests reach the commands it registers.</summary>
internal partial class Program
{
// The developer console with the game's commands, a report command and the music switch.
internal static ConsoleOverlay OpenConsole(JallerenGame game, ResolvedSettings settings, string version, ReportService reports)
{
    var console = new GameConsole { Echo = (line, kind) => reports.Log?.WriteLine("console: " + line, kind == ConsoleLineKind.Error) };
    console.Add(new ConsoleCommand("report", "report [text]  (make a problem report: a zip with the logs, settings, saves and last frame; opens its folder and the issue form; nothing is sent)",
        words => ConsoleResult.Ok(ReportHost.Manual(reports, "console", words.Length == 0 ? null : string.Join(' ', words)).ToArray())));
    GameCommands.Register(console, () => game.Playing);
    console.Add(new ConsoleCommand("music", "music on|off  (the game's music option, as Alt-M sets it)", words =>
    {
        bool on = words.Length == 1 && words[0].Equals("on", StringComparison.OrdinalIgnoreCase);
        // Exactly one word, "on" or "off" in any case; anything else throws ArgumentException.
        if (words.Length != 1 || !on && !words[0].Equals("off", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("music on or music off?");
        game.Options.Music = on;
        if (!on) game.Ui.Audio.PlayMusic(1);                        // switched off mid-piece: the song itself stops
        return ConsoleResult.Ok("music " + (on ? "on (from the next piece)" : "off"));
    }));
    console.Write($"Jalleren Restoration Project {version} developer console. Type help for the commands; F11 or Esc closes it.", ConsoleLineKind.Output);
    return new ConsoleOverlay(console, settings.ConsoleFont, settings.ConsoleFontSize, Console.Error.WriteLine);
}
}
