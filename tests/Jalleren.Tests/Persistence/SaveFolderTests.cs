/*
 * Saves GameState values through SaveFolder into a temporary folder and loads them back, checking
 * that the game survives the round trip and is saved byte for byte the same again. Other tests
 * cover the Implode/Explode compression, the mod companion record and its mismatch, the guard
 * against deleting the game being played, damage detection and two party slots on one roster
 * record. Game() builds the fixed state and Folder() opens the folder, with or without SaveMods.
 * The files sit on disk under the upper-case form of the returned name, with a BSV battle file
 * beside the SAV.
 */
using Jalleren.Core;
using Jalleren.Core.Battles;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Events;
using Jalleren.Core.Randomness;
using Jalleren.Core.Rules;
using Jalleren.Core.Time;
using Jalleren.Core.World;
using Jalleren.Persistence;

namespace Jalleren.Tests.Persistence;

public sealed class SaveFolderTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, and Dispose
    /// removes it with all its files.
    /// </summary>
    private readonly string _path = Directory.CreateTempSubdirectory("jalleren-persistence-").FullName;

    public void Dispose() => Directory.Delete(_path, recursive: true);

    private SaveFolder Folder(SaveMods? mods = null) => new(_path) { Mods = mods };

    /// <summary>A party of two at Bonn, with an event, an inn cache and a battle under way.</summary>
    private static GameState Game()
    {
        // The round trip compares the loaded game with a second Game() call, so this build has to
        // come out the same each time.
        var state = new GameState(new MscRandom(7))
        {
            Date = new GameDate(14, 3, 5, 1420), CurrentLocation = 1, MapPosition = new(120, 340),
            CurrentCard = 12, ResumeBattle = true,
        };
        state.Party.Members.Add(new Character { Name = "Ulrich", Age = 30 });
        state.Party.Members.Add(new Character { Name = "Greta", IsFemale = true, Image = "F02" });
        state.Party.Purse = new Money(3, 4, 5);
        state.Party.Fame = 210;
        // The roster is filled from the party, which lets PartyRules.AddFromRoster add record 0 as
        // a third member later.
        state.Roster.Reset(state.Party);
        state.Locations.AddRange([new Location { Index = 0, Name = "Koeln" }, new Location { Index = 1, Name = "Bonn" }]);
        state.Events.Put(0, new TimedEvent
        {
            Kind = 67, Type = 3, Location = 1, Created = new GameDate(9, 1, 5, 1420),
            Start = new GameDate(10, 1, 5, 1420), End = new GameDate(2, 4, 5, 1420),
        });
        // Raw bytes are given, and after loading the same five bytes are expected back in
        // ItemStores.File.
        state.ItemStores.Load([1, 0x34, 0x12, 20, 3]);
        state.BattleFile = new BattleFile { Terrain = [1, 2, 3], Loot = [4, 5] };
        // The level count variable is set to 1, matching the one level added next.
        state.BattleFile.Variables[BattleSaveFile.LevelCountAt] = 1;
        // The floor image is ImageSize bytes in a repeating 0..6 pattern, compared whole after
        // loading.
        state.BattleFile.Levels.Add(new LevelFiles([.. Enumerable.Range(0, BattlefieldLevel.ImageSize).Select(i => (byte)(i % 7))], [0], [0]));
        return state;
    }

    [Fact]
    public void AGameSavedAndLoadedBackIsTheSameGame()
    {
        var folder = Folder();
        var name = folder.Save(Game(), "before the battle", music: true, soundEffects: false);

        var loaded = folder.Load(name, NoGameData.Instance, Game());
        var state = loaded.State;

        Assert.Equal(["Ulrich", "Greta"], state.Party.Members.Select(m => m.Name));
        Assert.Equal((new GameDate(14, 3, 5, 1420), new Money(3, 4, 5), 210), (state.Date, state.Party.Purse, state.Party.Fame));
        Assert.Equal((1, new MapPosition(120, 340), 12), (state.CurrentLocation, state.MapPosition, state.CurrentCard));
        // Events are compared by their string forms.
        Assert.Equal(Game().Events[0]!.ToString(), Assert.Single(state.Events.All()).Event.ToString());
        Assert.Equal([1, 0x34, 0x12, 20, 3], state.ItemStores.File);
        Assert.True(state.ResumeBattle);
        Assert.Equal(Game().BattleFile!.Levels[0].Floor, Assert.Single(state.BattleFile!.Levels).Floor);
        Assert.Equal([1, 2, 3, 4, 5], [.. state.BattleFile.Terrain!, .. state.BattleFile.Loot!]);
        Assert.Equal((true, false), (loaded.Music, loaded.SoundEffects));
        // Saved again, the loaded game gives the same file byte for byte.
        var again = folder.Save(state, "before the battle", music: true, soundEffects: false);
        // The same name and flags are used for both saves, and the files are read by upper-case
        // name.
        Assert.Equal(File.ReadAllBytes(Path.Combine(_path, name.ToUpperInvariant())),
            File.ReadAllBytes(Path.Combine(_path, again.ToUpperInvariant())));
    }

    [Theory]
    [InlineData(0, 1024)]
    [InlineData(0, 2048)]
    [InlineData(1, 4096)]
    public void ImplodeThenExplodeGivesTheBytesBack(int type, int dictionary)
    {
        // Where i % 251 is below 40 the bytes run i * 7; elsewhere they cycle through the 13
        // letters a to m, which gives the compressor repeats to find.
        var data = Enumerable.Range(0, 9000).Select(i => (byte)(i % 251 < 40 ? i * 7 : i % 13 + 'a')).ToArray();
        var packed = new List<byte>();
        var read = 0;
        // Compress pulls input through the first callback and pushes output through the second;
        // type and dictionary size come from the theory data.
        new Implode().Compress((buffer, at, size) =>
        {
            // Each read copies as much as is left and fits, so once all 9000 bytes are handed over
            // the callback returns 0.
            var count = Math.Min(size, data.Length - read);
            Array.Copy(data, read, buffer, at, count);
            read += count;
            return count;
        }, (buffer, at, size) => packed.AddRange(buffer.AsSpan(at, size)), type, dictionary);

        // 9000 bytes must pack below 4500.
        Assert.True(packed.Count < data.Length / 2);
        Assert.Equal(data, Explode.Decompress([.. packed], "test"));
    }

    [Fact]
    public void ASaveOfAModdedGameKeepsItsCompanionAndItsCards()
    {
        // SavedCardOf maps the mod's card 400 back to card 37; HasCard accepts cards up to 365 and
        // 400.
        var mods = new SaveMods
        {
            Active = [new ModMark("shrine", "Wayside Shrine", "1.0")],
            SavedCardOf = n => n == 400 ? 37 : null, HasCard = n => n <= 365 || n == 400,
        };
        var game = Game();
        game.CurrentCard = 400;
        var name = Folder(mods).Save(game, "", true, true);

        // A folder without mods still sees from the save that it was modded.
        Assert.True(Folder().IsModded(name));
        var modded = Folder(mods).Load(name, NoGameData.Instance);
        Assert.Equal((400, 0), (modded.State.CurrentCard, modded.Mods.MissingMods.Count));
        // Without the mod the card is the one it was drawn from, and the mod is named as missing.
        var plain = Folder().Load(name, NoGameData.Instance);
        Assert.Equal((37, "shrine"), (plain.State.CurrentCard, Assert.Single(plain.Mods.MissingMods).Id));
        // A later save of the loaded game still records the mod, though it is no longer loaded.
        Assert.True(Folder().IsModded(Folder().Save(plain.State, "", true, true)));
    }

    [Fact]
    public void ACompanionWrittenWithAnotherSaveIsNotApplied()
    {
        // Copying another save's file over this save's SAV leaves the companion pointing at a game
        // that is no longer there.
        var mods = new SaveMods { Active = [new ModMark("shrine", "Wayside Shrine", "1.0")], HasCard = _ => true };
        var name = Folder(mods).Save(Game(), "", true, true);
        var other = Folder().Save(Game(), "written over", true, true);
        File.Copy(Path.Combine(_path, other.ToUpperInvariant()), Path.Combine(_path, name.ToUpperInvariant()), overwrite: true);

        // The mismatched companion is not counted: IsModded is false, Problem names the other
        // saved game and no mod is listed as missing.
        Assert.False(Folder().IsModded(name));
        var loaded = Folder(mods).Load(name, NoGameData.Instance);
        Assert.Contains("another saved game", loaded.Mods.Problem);
        Assert.Empty(loaded.Mods.MissingMods);
    }

    [Fact]
    public void TheGameBeingPlayedIsNotDeletedUnderItsListedName()
    {
        // Delete is given the name as Names lists it (upper case) and the running game's file
        // name; it returns false and the file stays.
        var folder = Folder();
        var game = Game();
        folder.Save(game, "", true, true);

        // The list gives the name the file is kept under, in upper case.
        Assert.False(folder.Delete(Assert.Single(folder.Names()), OriginalSaves.FileNameOf(game)));
        Assert.Single(folder.Names());
    }

    [Fact]
    public void ADamagedSaveIsRefusedWithItsMessage()
    {
        var folder = Folder();
        var name = folder.Save(Game(), "", true, true);
        // The battle file is the SAV's path with its extension changed to BSV.
        string sav = Path.Combine(_path, name.ToUpperInvariant()), bsv = Path.ChangeExtension(sav, "BSV");
        var bytes = File.ReadAllBytes(sav);

        // A SAV cut to 600 bytes is reported damaged, and Load throws InvalidDataException.
        File.WriteAllBytes(sav, bytes[..600]);
        Assert.True(folder.IsDamaged(name));
        Assert.Throws<InvalidDataException>(() => folder.Load(name, NoGameData.Instance));

        // With byte 106 set to 12 the file is whole again, and ImpossibleValue reports it as "the
        // month 12".
        bytes[106] = 12;
        File.WriteAllBytes(sav, bytes);
        Assert.Equal("the month 12", folder.ImpossibleValue(name, 2));

        // A battle file whose first block is of no compression type the format knows.
        var battle = File.ReadAllBytes(bsv);
        // The byte right after the battle file's header is set to 7, which makes the save damaged
        // even though the SAV itself is intact.
        battle[BattleSaveFile.HeaderSize] = 7;
        File.WriteAllBytes(bsv, battle);
        Assert.True(folder.IsDamaged(name));
    }

    [Fact]
    public void ASecondSlotOnOneRecordLoadsAsACopyAndIsReported()
    {
        var game = Game();
        // Record 0 (Ulrich) is added again as slot 2, so two slots share one roster record.
        PartyRules.AddFromRoster(game, 0);
        var name = Folder().Save(game, "", true, true);

        var loaded = Folder().Load(name, NoGameData.Instance);

        // Loading reports slot 2 as having no record of its own and gives it a separate Character
        // with the same name.
        Assert.Equal([2], loaded.SlotsWithoutRecord);
        Assert.Equal("Ulrich", loaded.State.Party.Members[2].Name);
        Assert.NotSame(loaded.State.Party.Members[0], loaded.State.Party.Members[2]);
    }
}
