using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

using Jalleren.Platform;

namespace Jalleren.Audio.Packs;

/// <summary>
/// What a sound folder holds, once pack.json and audio.json have been read and the files beside them
/// matched to cues (docs/PACKS.md), together with the card music the loaded mods add
/// (<see cref="AddModMusic"/>).
/// </summary>
/// <remarks>
/// Reading the pack touches no file behind one of its sounds; <see cref="ClipAsync(string, int)"/> decodes a sound
/// the first time it is asked for and keeps the result in memory after that, on a background thread,
/// and MIDI songs render through the SoundFont (<see cref="SoundFontBank"/>).
/// Anything that cannot be used (a missing file, an unknown cue, a song with no SoundFont) is noted
/// in <see cref="Problems"/> and the game's own sound plays in its place.
/// </remarks>
public sealed class AudioPack
{
    public const string ManifestName = "audio.json";
    public const string PackManifestName = "pack.json";

    /// <summary>
    /// Comments and trailing commas are allowed in pack.json and audio.json, so a hand-edited file
    /// with either still parses.
    /// </summary>
    static readonly JsonDocumentOptions ManifestOptions = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    readonly Dictionary<(AudioKind Kind, int Number), AudioReplacement> _replacements;
    readonly List<string> _problems;
    readonly Dictionary<int, CardMusic> _cards;      // the pack's own card music, by card number
    readonly string? _programFolder;                 // where the program's SoundFonts are looked for
    /// <summary>
    /// Created under _gate on the first song and then shared. It stays null in a pack with no
    /// SoundFontPath.
    /// </summary>
    Lazy<SoundFontBank?>? _soundFont;                // read once, on the first song played
    /// <summary>
    /// Keyed by path and sample rate, so one file asked for at two rates decodes twice. The Lazy
    /// around the task means that when two callers race in GetOrAdd, only the kept entry ever
    /// starts a decode.
    /// </summary>
    readonly ConcurrentDictionary<(string Path, int SampleRate), Lazy<Task<AudioClip?>>> _clips = new();
    /// <summary>
    /// Guards _problems, _modCards and the creation of _soundFont. Decodes on pool threads and
    /// AddModMusic may touch these at once.
    /// </summary>
    readonly Lock _gate = new();
    readonly Dictionary<int, CardMusic> _modCards = new();   // the loaded mods' card music, by card number

    AudioPack(string? folder, Dictionary<(AudioKind Kind, int Number), AudioReplacement> replacements,
              List<string> problems, string? soundFontPath = null,
              Dictionary<int, CardMusic>? cards = null, string? programFolder = null)
    {
        Folder = folder;
        _replacements = replacements;
        _problems = problems;
        SoundFontPath = soundFontPath;
        // The constructor is the only place _cards is set, and it is never changed after. FindCard
        // reads it without _gate for that reason.
        _cards = cards ?? new();
        _programFolder = programFolder;
    }

    /// <summary>A pack with no folder and nothing in it.</summary>
    public static AudioPack Empty { get; } = new(null, new(), new());

    /// <summary>A pack with no folder of its own, there to carry the mods' card music
    /// (<see cref="AddModMusic"/>); <paramref name="soundFont"/> is the SoundFont a launch named
    /// explicitly.</summary>
    /// <param name="programFolder">The program's own folder, where a SoundFont may stand in the
    /// <c>SOUNDFONT</c> folder (docs/PACKS.md); where none is given, the application's base folder.</param>
    public static AudioPack ForMods(string? soundFont = null, string? programFolder = null)
    {
        var problems = new List<string>();
        // There is no pack.json name and no pack folder here, so only the launch's choice and the
        // program folder are left to search.
        var soundFontPath = SoundFontLocator.Find(null, null, soundFont, programFolder ?? AppContext.BaseDirectory,
                                                 text => problems.Add("Audio pack: " + text));
        return new(null, new(), problems, soundFontPath, null, programFolder);
    }

    /// <summary>
    /// Every card's music the pack knows, ordered by card number: the pack's own, and the loaded mods'
    /// (<see cref="AddModMusic"/>) for the cards the pack has none for.
    /// </summary>
    public IEnumerable<CardMusic> CardMusics
    {
        get
        {
            // The result is copied into an array before the lock is released, so callers enumerate
            // it without holding _gate.
            using var _ = _gate.EnterScope();

            // The pack's own entry wins over a mod's for the same card, as in FindCard.
            return [.. _cards.Values.Concat(_modCards.Values.Where(m => !_cards.ContainsKey(m.Card)))
                                    .OrderBy(m => m.Card)];
        }
    }

    public CardMusic? FindCard(int card)
    {
        // The pack's own card music is checked first and wins over a mod's for the same card.
        if (_cards.TryGetValue(card, out var found)) return found;

        using (_gate.EnterScope())
            return _modCards.GetValueOrDefault(card);
    }

    /// <summary>
    /// Adds the music the loaded mods carry, by card number (docs/PACKS.md).  A file not found is
    /// noted and the game's own music plays for that card; so is a MIDI song where no SoundFont is
    /// there to hand.  Returns the problems found, which are also added to <see cref="Problems"/>.
    /// </summary>
    public IReadOnlyList<string> AddModMusic(IEnumerable<(int Card, string Path)> music)
    {
        var problems = new List<string>();
        var midi = 0;

        using (_gate.EnterScope())
        {
            foreach (var song in music)
            {
                var (card, path) = song;
                if (!File.Exists(path))
                {
                    problems.Add($"Audio pack: a mod's music for card {card} ({path}) not found; the game's own music plays");
                    continue;
                }

                // A later song for the same card replaces an earlier one. Mod music always loops
                // at volume 1.
                _modCards[card] = new(card, path, true, 1);
                if (IsMidi(path)) midi++;
            }

            // The SoundFont note is added only when at least one accepted song is MIDI.
            if (midi > 0 && SoundFontPath is null) problems.Add(NoSoundFont(midi, _programFolder));
            // The problems are also returned, so the caller can show just this batch.
            _problems.AddRange(problems);
        }
        return problems;
    }
    /// <summary>The SoundFont the pack's MIDI music plays through, null where none was found.</summary>
    public string? SoundFontPath { get; }

    /// <summary>Whether a file is a MIDI song, by its extension (docs/PACKS.md).</summary>
    public static bool IsMidi(string path) => Path.GetExtension(path).ToLowerInvariant() is ".mid" or ".midi";

    /// <summary>Whether a file is one of the sound kinds a pack plays (.ogg, .wav, .mid, .midi), by its extension.</summary>
    public static bool IsSoundFile(string path) => Path.GetExtension(path).ToLowerInvariant() is ".ogg" or ".wav" or ".mid" or ".midi";

    /// <summary>The folder of the audio pack, or null where there is none.</summary>
    public string? Folder { get; }

    /// <summary>How many cues the pack replaces.</summary>
    public int Count => _replacements.Count;

    /// <summary>True where the pack replaces nothing (no folder, or none of its files are cues).</summary>
    public bool IsEmpty => _replacements.Count == 0;

    /// <summary>Every replacement, ordered by kind, then by number within a kind.</summary>
    public IEnumerable<AudioReplacement> Replacements =>
        _replacements.Values.OrderBy(r => r.Cue.Kind).ThenBy(r => r.Cue.Number);

    /// <summary>What went wrong while reading or playing the pack, each line starting with
    /// "Audio pack:".</summary>
    /// <remarks>Grows as the mods' songs are added and files that cannot be decoded are found.</remarks>
    public IReadOnlyList<string> Problems { get { using var _ = _gate.EnterScope(); return _problems.ToArray(); } }

    /// <summary>The pack's replacement for one sound, or null where the game keeps its own.
    /// Control numbers among the music (<see cref="AudioCatalogue.IsControl"/>) are never replaced.</summary>
    public AudioReplacement? Find(AudioKind kind, int number) =>
        kind == AudioKind.Music && AudioCatalogue.IsControl(number) ? null : _replacements.GetValueOrDefault((kind, number));

    /// <summary>
    /// Reads a sound folder (docs/PACKS.md): pack.json, every known cue file, then audio.json's changes to it.
    /// </summary>
    /// <param name="soundFont">The SoundFont a launch named explicitly (--soundfont); where none, the
    /// one pack.json names, then one beside the pack, then one of the program's own in the SOUNDFONT
    /// folder.</param>
    /// <param name="programFolder">The program's own folder, where <c>SOUNDFONT/</c> is read from
    /// (docs/PACKS.md); where none is given, the application's base folder.</param>
    public static AudioPack Load(string folder, string? soundFont = null, string? programFolder = null)
    {
        var problems = new List<string>();
        var replacements = new Dictionary<(AudioKind Kind, int Number), AudioReplacement>();
        // A full path, so the relative names in notes and the comparison with pack.json's card
        // paths (also full) line up.
        var folderFull = Path.GetFullPath(folder);

        if (!Directory.Exists(folderFull))
        {
            problems.Add($"Audio pack: folder {folderFull} not found; the game's own sound plays");
            // A missing folder still gives a usable pack with no replacements and no SoundFont;
            // the note explains why.
            return new(folderFull, replacements, problems);
        }

        // The card paths are full paths and are compared case-insensitively against the enumerated
        // files below.
        var (namedSoundFont, cards) = ReadPackManifest(folderFull, problems);

        // The files pack.json gives to cards are not cues, so they are not noted as unknown below.
        var cardFiles = new HashSet<string>(cards.Values.Select(c => c.Path),
                                            StringComparer.OrdinalIgnoreCase);

        // The sound files by their names (docs/PACKS.md): each one whose name is a known cue replaces
        // it, anything else is noted and ignored.  MIDI files come after the others.
        var soundFiles = Directory.EnumerateFiles(folderFull, "*", SearchOption.AllDirectories)
                                   .Order(StringComparer.Ordinal)
                                   .ToList();
        // The ordinal sort fixes the order across runs. Non-MIDI files go first, so when a cue has
        // both x.ogg and x.mid, the .ogg is kept and the .mid is noted as a duplicate.
        foreach (var file in soundFiles.Where(f => !IsMidi(f))
                                       .Concat(soundFiles.Where(IsMidi)))
        {
            var extension = Path.GetExtension(file).ToLowerInvariant();
            // The manifests, a SoundFont and any other file are skipped without a note. Subfolders
            // are searched too.
            if (extension is not (".ogg" or ".wav" or ".mid" or ".midi")) continue;

            // Only the bare file name picks the cue, so the subfolder a file sits in does not
            // matter.
            var cue = AudioCatalogue.Find(Path.GetFileNameWithoutExtension(file));
            if (cue is null)
            {
                if (!cardFiles.Contains(file))
                    problems.Add(
                        $"Audio pack: {Path.GetRelativePath(folderFull, file)}: no cue of that name " +
                        "(docs/PACKS.md); ignored");
                continue;
            }

            // The first file for a cue wins; any later one is noted and dropped.
            if (!replacements.TryAdd((cue.Kind, cue.Number), new(cue, file, cue.Loops, 1f)))
                problems.Add($"Audio pack: {Path.GetRelativePath(folderFull, file)}: {cue.Name} has another file already; ignored");
        }

        // Then the changes (docs/PACKS.md).
        var manifest = Path.Combine(folderFull, ManifestName);
        // audio.json is read after the files, so its entries can change what the files set, and
        // its global volume scales the final values.
        if (File.Exists(manifest)) ReadManifest(folderFull, manifest, replacements, problems);

        // The MIDI songs among the cues and the card music, which need a SoundFont.
        var midi = replacements.Values.Count(r => IsMidi(r.Path))
                 + cards.Values.Count(c => IsMidi(c.Path));

        // The count covers cues that audio.json pointed at a .mid file, as well as the card songs.
        var soundFontPath = FindSoundFont(folderFull, namedSoundFont, soundFont, programFolder, midi, problems);

        return new(folderFull, replacements, problems, soundFontPath, cards, programFolder);
    }

    /// <summary>
    /// What pack.json names (docs/PACKS.md): the SoundFont the pack's .mid music plays through, and
    /// the music it gives each card by its number.  Problems noted; the rest of the file is ignored.
    /// </summary>
    static (string? SoundFont, Dictionary<int, CardMusic> Cards) ReadPackManifest(string folder, List<string> problems)
    {
        var manifest = Path.Combine(folder, PackManifestName);
        string? soundFont = null;
        var cards = new Dictionary<int, CardMusic>();

        void Problem(string text) => problems.Add("Audio pack: " + manifest + ": " + text);

        // A pack without pack.json is not a problem: there is no named SoundFont and no card
        // music.
        if (!File.Exists(manifest)) return (soundFont, cards);

        try
        {
            // ReadAllText drops a UTF-8 byte order mark, which the parser would not accept.
            using var document = JsonDocument.Parse(File.ReadAllText(manifest), ManifestOptions);

            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) { Problem("the top level must be an object; ignored"); return (soundFont, cards); }

            // Unknown keys are passed over without a note, unlike in audio.json.
            foreach (var entry in root.EnumerateObject())
            {
                switch (entry.Name)
                {
                    case "soundfont":
                        if (entry.Value.ValueKind == JsonValueKind.String) soundFont = entry.Value.GetString();
                        else Problem("\"soundfont\" must name a file; ignored");
                        break;

                    case var card when card.StartsWith("card:", StringComparison.Ordinal):
                        var music = ReadCard(folder, entry, Problem);
                        // A later key for the same card number replaces the earlier one; "card:1d"
                        // and "card:1D" are the same card.
                        if (music is not null) cards[music.Card] = music;
                        break;
                }
            }
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            Problem(exception.Message + "; ignored");
        }

        return (soundFont, cards);
    }

    /// <summary>
    /// One <c>card:1D</c> entry of pack.json (docs/PACKS.md): a string naming the file, or an object
    /// with the file, whether it loops and its volume (0 to 4).  Noted where unusable.
    /// </summary>
    static CardMusic? ReadCard(string folder, JsonProperty entry, Action<string> problem)
    {
        // The card number follows "card:", in hexadecimal.
        if (!int.TryParse(entry.Name.AsSpan(5), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var card) || card is < 0 or > 0x7FFF)
        {
            // Reached for no digits, a non-hex digit, a sign, whitespace, a 0x prefix or a value
            // outside 0 to 0x7FFF. "card:FFFFFFFF" parses as -1 and lands here too.
            problem($"\"{entry.Name}\": the card number must be hexadecimal, as in \"card:1D\"; ignored");
            return null;
        }

        string? file = null;
        // Card music loops at full volume unless the object says otherwise.
        var loop = true;
        var volume = 1f;

        // Any other kind of value (a number, an array) leaves file null and is refused below.
        if (entry.Value.ValueKind == JsonValueKind.String)
        {
            file = entry.Value.GetString();
        }
        else if (entry.Value.ValueKind == JsonValueKind.Object)
        {
            foreach (var value in entry.Value.EnumerateObject())
                switch (value.Name)
                {
                    case "file" when value.Value.ValueKind == JsonValueKind.String:
                        file = value.Value.GetString();
                        break;

                    // A boolean, as the one-cue entries take it.
                    case "loop" when value.Value.ValueKind is JsonValueKind.True or JsonValueKind.False:
                        loop = value.Value.GetBoolean();
                        break;
                    // A volume that is not a number, or is outside 0 to 4, falls to the default
                    // case, so it is noted and 1 stays.
                    case "volume" when value.Value.TryGetSingle(out var gain) && gain is >= 0 and <= 4:
                        volume = gain;
                        break;
                    default:
                        problem($"\"{entry.Name}\": \"{value.Name}\" ignored (file: a path, loop: true/false, volume: 0 to 4)");
                        break;
                }
        }

        // A name of only whitespace counts as no file.
        if (string.IsNullOrWhiteSpace(file))
        {
            problem($"\"{entry.Name}\" must name a file or be {{ file, loop, volume }}; ignored");
            return null;
        }

        // Path.Combine drops the folder when file is rooted, so an absolute path is taken as it
        // stands.
        var path = Path.GetFullPath(Path.Combine(folder, file));
        if (!File.Exists(path)) { problem($"\"{entry.Name}\": {path} not found; ignored"); return null; }
        if (!IsSoundFile(path)) { problem($"\"{entry.Name}\": {file} is not a .ogg, .wav or .mid file; ignored"); return null; }

        return new(card, path, loop, volume);
    }

    /// <summary>
    /// The SoundFont a pack's songs play through (docs/PACKS.md), looked up from the one a launch
    /// named (<paramref name="chosen"/>), the one the pack names (<paramref name="named"/>), the
    /// pack's folder and the program's <c>SOUNDFONT</c> folder (<paramref name="programFolder"/>);
    /// where songs need one and none is found, a note says how to provide one.
    /// </summary>
    /// <param name="folder">The sound folder a SoundFont is looked for beside.</param>
    static string? FindSoundFont(string folder, string? named, string? chosen, string? programFolder, int midi, List<string> problems)
    {
        var soundFontPath = SoundFontLocator.Find(named, folder, chosen, programFolder ?? AppContext.BaseDirectory,
                                                  text => problems.Add("Audio pack: " + text));

        // The note is added only when songs need a SoundFont; a pack without MIDI needs none.
        if (soundFontPath is null && midi > 0) problems.Add(NoSoundFont(midi, programFolder));

        return soundFontPath;
    }

    /// <summary>The note for MIDI songs that cannot play for want of a SoundFont, telling where one
    /// may be put (<paramref name="programFolder"/>); the game's own music plays in their place.</summary>
    static string NoSoundFont(int midi, string? programFolder) =>
        $"Audio pack: {midi} MIDI cue(s) need a SoundFont and none was found, so the game's own music plays for them. " +
        "Put a General MIDI .sf2 file in the SOUNDFONT folder next to the program " +
        $"({Path.Combine(programFolder ?? AppContext.BaseDirectory, "SOUNDFONT")}), choose one in the launcher (SoundFont row) " +
        "or start with --soundfont <file> (docs/PACKS.md)";

    /// <summary>
    /// Reads audio.json's changes (docs/PACKS.md): entries for single cues (another file, looping,
    /// volume), and a volume applied to every replacement.  Problems noted; the rest of the file is ignored.
    /// </summary>
    static void ReadManifest(string folder, string manifest,
                              Dictionary<(AudioKind Kind, int Number), AudioReplacement> replacements,
                              List<string> problems)
    {
        void Problem(string text) => problems.Add("Audio pack: " + manifest + ": " + text);

        try
        {
            // ReadAllText drops a UTF-8 byte order mark, which the parser would not accept.
            using var document = JsonDocument.Parse(File.ReadAllText(manifest), ManifestOptions);

            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) { Problem("the top level must be an object; ignored"); return; }

            // If "volume" appears more than once, the last valid one counts.
            var global = 1f;
            foreach (var entry in root.EnumerateObject())
            {
                switch (entry.Name)
                {
                    case "volume" when entry.Value.TryGetSingle(out var gain) && gain is >= 0f and <= 4f:
                        global = gain;
                        break;
                    case "volume":
                        Problem("\"volume\" must be a number from 0 to 4; ignored");
                        break;

                    case "cues" when entry.Value.ValueKind == JsonValueKind.Object:
                        // Entries are applied in order, so a later entry for the same cue builds
                        // on an earlier one.
                        foreach (var item in entry.Value.EnumerateObject()) ReadCue(folder, item, replacements, Problem);
                        break;
                    case "cues":
                        Problem("\"cues\" must be an object of cue name: file or { file, loop, volume }; ignored");
                        break;

                    default:
                        Problem($"unknown key \"{entry.Name}\" ignored");
                        break;
                }
            }

            // This runs after every key has been read, so the position of "volume" relative to
            // "cues" does not matter. Example: a global volume of 0.5 and a cue volume of 2 give
            // 1.0; the product can reach 16.
            if (global != 1f)
                foreach (var key in replacements.Keys.ToList())
                    replacements[key] = replacements[key] with { Volume = replacements[key].Volume * global };
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            problems.Add($"Audio pack: {manifest}: {exception.Message}; manifest ignored");
        }
    }

    /// <summary>One cue entry of audio.json (docs/PACKS.md): a string naming the file, or an object
    /// with the file, whether it loops and its volume, each keeping the current value where left out.
    /// Noted where unusable.</summary>
    static void ReadCue(string folder, JsonProperty entry,
                         Dictionary<(AudioKind Kind, int Number), AudioReplacement> replacements,
                         Action<string> problem)
    {
        var cue = AudioCatalogue.Find(entry.Name);
        if (cue is null)
        {
            problem($"\"{entry.Name}\": no cue of that name (docs/PACKS.md); ignored");
            return;
        }

        // Keep what the folder's own file (or an earlier entry) set; this entry adjusts it.
        replacements.TryGetValue((cue.Kind, cue.Number), out var current);

        string? file = null;
        // Left out, looping keeps the current replacement's setting, or else the cue's own
        // default.
        var loop = current?.Loop ?? cue.Loops;
        var volume = current?.Volume ?? 1f;

        if (entry.Value.ValueKind == JsonValueKind.String)
        {
            file = entry.Value.GetString();
        }
        else if (entry.Value.ValueKind == JsonValueKind.Object)
        {
            foreach (var value in entry.Value.EnumerateObject())
                switch (value.Name)
                {
                    case "file" when value.Value.ValueKind == JsonValueKind.String:
                        file = value.Value.GetString();
                        break;

                    // A boolean, as JSON writes one (docs/PACKS.md).
                    case "loop" when value.Value.ValueKind is JsonValueKind.True or JsonValueKind.False:
                        loop = value.Value.GetBoolean();
                        break;
                    case "volume" when value.Value.TryGetSingle(out var gain) && gain is >= 0f and <= 4f:
                        volume = gain;
                        break;
                    default:
                        problem($"\"{entry.Name}\": \"{value.Name}\" ignored (file: a path, loop: true/false, volume: 0 to 4)");
                        break;
                }
        }
        else
        {
            // Nothing changes for this cue: an existing replacement stays as it was.
            problem($"\"{entry.Name}\" must name a file or be {{ file, loop, volume }}; ignored");
            return;
        }

        string path;
        // A named file replaces the folder's own file for the cue. It must exist, resolved against
        // the pack folder.
        if (file is not null)
        {
            path = Path.GetFullPath(Path.Combine(folder, file));
            if (!File.Exists(path)) { problem($"\"{entry.Name}\": {path} not found; ignored"); return; }
        }
        else if (current is not null) path = current.Path;
        else { problem($"\"{entry.Name}\": no file named and none found by the name; ignored"); return; }

        replacements[(cue.Kind, cue.Number)] = new(cue, path, loop, volume);
    }

    /// <summary>A replacement's sound, decoded on the first call and kept after (null where the file
    /// has nothing to play, as noted in <see cref="Problems"/>), on a background thread.</summary>
    public Task<AudioClip?> ClipAsync(AudioReplacement replacement, int sampleRate) =>
        ClipAsync(replacement.Path, sampleRate);

    /// <summary>Any sound file, card music included, decoded once per file and sample rate on a
    /// background thread and kept after.</summary>
    public Task<AudioClip?> ClipAsync(string path, int sampleRate) =>
        _clips.GetOrAdd((path, sampleRate), key => new Lazy<Task<AudioClip?>>(() => Task.Run(() => Decode(key.Path, key.SampleRate)))).Value;

    /// <summary>Decodes every replacement's and every card's music file ahead of time, the MIDI songs
    /// only where <paramref name="includeMidi"/> asks for them.</summary>
    /// <returns>A task that finishes when every file is decoded.</returns>
    public Task PreloadAsync(int sampleRate, bool includeMidi = false) =>
        // One task per distinct file.
        Task.WhenAll(_replacements.Values.Select(r => r.Path)
                          .Concat(CardMusics.Select(m => m.Path))
                          .Distinct()
                          .Where(path => includeMidi || !IsMidi(path))
                          .Select(path => ClipAsync(path, sampleRate)));

    /// <summary>Decodes one sound file (.ogg/.wav, or renders .mid through the SoundFont); a file
    /// that fails is noted and gives null.</summary>
    AudioClip? Decode(string path, int sampleRate)
    {
        try
        {
            // A song renders through the SoundFont; with none there it gives nothing.
            if (IsMidi(path)) return SoundFont()?.RenderMidi(path, sampleRate);

            return AudioClip.Load(path, sampleRate);
        }
        catch (Exception exception)
        {
            // Several decodes run at once on pool threads, so the shared list needs the lock.
            using var _ = _gate.EnterScope();
            _problems.Add($"Audio pack: {path}: {exception.Message}; the game's own sound plays");
            return null;
        }
    }

    /// <summary>The SoundFont the pack's MIDI songs play through, read once on first use and shared,
    /// or null where there is none or it cannot be read.</summary>
    SoundFontBank? SoundFont()
    {
        if (SoundFontPath is null) return null;

        Lazy<SoundFontBank?> load;
        // The Lazy is created under the lock so every thread gets the same one. Its Value is read
        // outside the lock, so a slow SoundFont read does not hold _gate.
        using (_gate.EnterScope())
            load = _soundFont ??= new Lazy<SoundFontBank?>(() =>
            {
                try
                {
                    return SoundFontBank.Load(SoundFontPath);
                }
                catch (InvalidDataException exception)
                {
                    using var _ = _gate.EnterScope();
                    _problems.Add($"Audio pack: SoundFont {SoundFontPath}: {exception.Message}; the .mid cues are skipped and the game's own music plays");
                    return null;
                }
            });

        return load.Value;
    }
}
