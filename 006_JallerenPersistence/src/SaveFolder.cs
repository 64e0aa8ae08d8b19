using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalleren.Core;
using Jalleren.Core.Battles;
using Jalleren.Core.World;

namespace Jalleren.Persistence;

/// <summary>The folder that holds a game's saved games, and the names they are kept under there.</summary>
/// <remarks>
/// A saved game is <c>dksave{0}.sav</c>, numbered until it finds a name no other file is kept under, and the
/// battle kept with it has the same name ending in <c>bsv</c>. A new file is written under its name in upper
/// case, and a file is found by comparing names without regard to case rather than by joining the name onto
/// the folder's path.
/// </remarks>
public sealed class SaveFolder
{
    public SaveFolder(string path)
    {
        Path = path;
    }

    /// <summary>The folder the saved games are kept in.</summary>
    public string Path { get; }

    /// <summary>What the game uses to read and change the mod content the saved games are kept with.</summary>
    public required SaveMods? Mods { get; init; }

    /// <summary>Told the name of a saved game as it begins to load (true) and once it has been saved (false).</summary>
    public Action<string, bool>? Used { get; set; }

    /// <summary>The names the saved games are kept under, in order.</summary>
    /// <remarks>
    /// Sorted ordinally without regard to case. A name is only counted when it ends in <c>.sav</c>, its case
    /// not minding; any other file in the folder is not counted.
    /// </remarks>
    public IReadOnlyList<string> Names()
    {
        // With no folder, no names are listed, and Find also returns null, so NextName gives
        // dksave0.sav.
        if (!Directory.Exists(Path))
        {
            return new List<string>();
        }

        // Every .sav file is listed, even one whose name is not of the dksave form.
        return Directory.EnumerateFiles(Path)
            .Select(f => System.IO.Path.GetFileName(f))
            .Where(n => string.Equals(System.IO.Path.GetExtension(n), ".sav", StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public int Count()
        => Names().Count;

    /// <summary>The summary kept at the start of a saved game, read from it without loading it.</summary>
    /// <remarks>
    /// Only the first 112 bytes of the file are read; a shorter file leaves the rest zero.
    /// </remarks>
    public SaveSummary Summary(string fileName)
    {
        string path = Find(fileName) ?? throw new FileNotFoundException(fileName);
        using var stream = File.OpenRead(path);
        var head = new byte[112];
        // The layout is a 21-byte text at 0, a 79-byte text at 21 that ends at 100, then four
        // two-byte words at 104, 106, 108 and 110, which end at 112. Bytes 100 to 103 are not
        // used.
        stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);

        return new SaveSummary(
            fileName,
            RecordBytes.Text(head, 0, 21),
            RecordBytes.Text(head, 21, 79),
            RecordBytes.Word(head, 104),
            RecordBytes.Word(head, 106),
            RecordBytes.Word(head, 108),
            RecordBytes.Word(head, 110));
    }

    /// <summary>True when the saved game has a companion file here and that companion is its own.</summary>
    /// <remarks>
    /// A companion that cannot be read is as though it were not there.
    /// </remarks>
    public bool IsModded(string fileName)
    {
        string? companion = Find(ModdedSaves.CompanionOf(fileName));
        // The saved game is only looked up when a companion is there.
        string? saved = companion is null ? null : Find(fileName);
        if (companion is null || saved is null)
        {
            return false;
        }

        try
        {
            return ModdedSaves.IsCompanionOf(File.ReadAllText(companion), File.ReadAllBytes(saved));
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>The next name no file in the folder is kept under - <c>dksave0.sav</c>, then on by one.</summary>
    public string NextName()
    {
        // Returns the first gap in the numbering, not one past the highest. With dksave0.sav and
        // dksave2.sav present, the result is dksave1.sav.
        for (var number = 0; ; number++)
        {
            string name = $"dksave{number}.sav";
            if (Find(name) is null)
            {
                return name;
            }
        }
    }

    /// <summary>True when the saved game, or the battle kept with it, cannot be brought back.</summary>
    /// <remarks>
    /// The battle file is only looked at when the saved game's own record is whole. A saved game or battle
    /// file that is not there is not a damaged one.
    /// </remarks>
    public bool IsDamaged(string fileName)
    {
        string? path = Find(fileName);
        if (path is null)
        {
            return false;
        }

        // When the record runs past its end, the game counts as damaged without its battle file
        // being read.
        if (!SaveFile.RunsPastTheEnd(File.ReadAllBytes(path)))
        {
            string? battle = Find(BattleFileOf(fileName));
            // A missing battle file does not make the game damaged; only one that is there and
            // cannot be read does.
            return battle is not null && !BattleSaveFile.IsReadable(File.ReadAllBytes(battle));
        }

        return true;
    }

    /// <summary>What <see cref="SaveFile.ImpossibleValue"/> reports for the saved game at <paramref name="places"/>.</summary>
    /// <remarks>
    /// Null when the saved game is not there to be read.
    /// </remarks>
    public string? ImpossibleValue(string fileName, int places)
    {
        string? path = Find(fileName);
        if (path is null)
        {
            return null;
        }
        return SaveFile.ImpossibleValue(File.ReadAllBytes(path), places);
    }

    /// <summary>Loads a saved game from the folder, together with the battle file kept with it.</summary>
    /// <remarks>
    /// <see cref="Used"/> is told first that the saved game is in use. When no battle file is there, the
    /// battle record is empty. When a companion file is there, its mod content is applied to the loaded
    /// game; a companion that cannot be read leaves the game loaded plain, with a message saying so.
    /// </remarks>
    public LoadedGame Load(string fileName, IGameData data, GameState? running = null)
    {
        // This runs before the file is looked for, so Used is told even when the load then throws
        // FileNotFoundException.
        Used?.Invoke(fileName, true);

        string path = Find(fileName) ?? throw new FileNotFoundException(fileName);
        byte[] bytes = File.ReadAllBytes(path);
        string? battleFile = Find(BattleFileOf(fileName));
        // With no battle file, an empty array is passed as the battle record.
        byte[] battle = battleFile is null ? [] : File.ReadAllBytes(battleFile);

        LoadedGame loaded = OriginalSaves.Read(bytes, battle, fileName, data, running, null);
        var companionFile = Find(ModdedSaves.CompanionOf(fileName));
        if (companionFile is not null)
        {
            string companion;
            try
            {
                companion = File.ReadAllText(companionFile);
            }
            catch (IOException e)
            {
                // The game read above is kept as it is; only its mod result is replaced by an
                // empty list and the message.
                return loaded with { Mods = new ModdedLoad([], $"the companion file cannot be read ({e.Message}); the game loads as a plain saved game") };
            }
            return loaded with { Mods = ModdedSaves.Apply(companion, bytes, loaded.State, Mods) };
        }
        return loaded;
    }

    /// <summary>
    /// Writes a saved game into the folder under the next free name and returns that name. The battle file
    /// kept with it is written too, over one already kept under that name.
    /// </summary>
    /// <remarks>
    /// When the game uses mod content, a companion file is written beside the saved game; otherwise a
    /// companion kept under this name before is deleted.
    /// </remarks>
    public string Save(GameState state, string comment, bool music, bool soundEffects, Battle? inBattle = null)
    {
        // The folder is made first so the writes below have somewhere to go.
        Directory.CreateDirectory(Path);
        string name = NextName();
        // The cards are read before OriginalSaves.Write and MarkUsed run, and these are the cards
        // later passed to the companion.
        int[] cards = ModdedSaves.CardsOf(state);

        (byte[] record, byte[] battle) = OriginalSaves.Write(state, comment, music, soundEffects, inBattle, Mods?.SavedCardOf);
        // NextName matched without regard to case, so no file differing only in case can already
        // be kept under this upper-case name.
        File.WriteAllBytes(System.IO.Path.Combine(Path, name.ToUpperInvariant()), record);
        string battleName = BattleFileOf(name);
        // A battle file already kept under this name, in any case, is overwritten where it is;
        // only a new one is given the upper-case name.
        File.WriteAllBytes(Find(battleName) ?? System.IO.Path.Combine(Path, battleName.ToUpperInvariant()), battle);
        OriginalSaves.Saved(state, name, record);

        IReadOnlyList<ModMark> active = Mods?.Active ?? [];
        // The mods are marked first so that the ModsUsed check below counts the active ones.
        ModdedSaves.MarkUsed(state, active);
        var companion = Find(ModdedSaves.CompanionOf(name));
        if (ModdedSaves.ModsUsed(state).Count > 0)
        {
            // An existing companion is overwritten where it is; a new one takes the name
            // CompanionOf gives, which is not made upper case.
            File.WriteAllText(companion ?? System.IO.Path.Combine(Path, ModdedSaves.CompanionOf(name)),
                ModdedSaves.Write(state, record, name, cards, active));
        }
        else if (companion is not null)
        {
            File.Delete(companion);
        }

        // Used is only told once every file has been written; a write that throws means it is
        // never told.
        Used?.Invoke(name, false);
        return name;
    }

    /// <summary>Deletes a saved game, its battle file, and its companion - never the game being played.</summary>
    /// <returns>False when that saved game is the one being played.</returns>
    public bool Delete(string fileName, string? playing)
    {
        if (string.Equals(fileName, playing, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var path = Find(fileName);
        if (path is not null)
        {
            File.Delete(path);
        }
        var battle = Find(BattleFileOf(fileName));
        if (battle is not null)
        {
            File.Delete(battle);
        }
        var companion = Find(ModdedSaves.CompanionOf(fileName));
        if (companion is not null)
        {
            File.Delete(companion);
        }
        return true;
    }

    /// <summary>The battle file's name: the saved game's name with its last three characters made <c>bsv</c>.</summary>
    /// <remarks>
    /// A name shorter than three characters gets <c>.bsv</c> joined onto its end instead.
    /// </remarks>
    private static string BattleFileOf(string fileName)
        => fileName.Length < 3
            ? fileName + ".bsv"
            : fileName[..^3] + "bsv";

    /// <summary>The named file in the folder, whatever case it was given there in, or null when there is none.</summary>
    private string? Find(string fileName)
    {
        if (!Directory.Exists(Path))
        {
            return null;
        }

        // Names are matched without regard to case.
        return Directory.EnumerateFiles(Path).FirstOrDefault(f => string.Equals(System.IO.Path.GetFileName(f), fileName, StringComparison.OrdinalIgnoreCase));
    }
}
