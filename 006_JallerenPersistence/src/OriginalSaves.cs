using Jalleren.Core;
using Jalleren.Core.Battles;
using Jalleren.Core.Characters;
using Jalleren.Core.Randomness;
using Jalleren.Core.Time;
using Jalleren.Core.World;
using System;
using System.Collections.Generic;

namespace Jalleren.Persistence;

/// <summary>
/// Header fields are little-endian words except the single bytes at the difficulty, leader, music
/// and sound offsets. Text fields are NUL-padded. Writing starts from the header the game was
/// loaded from, so bytes no field covers carry over.
/// </summary>
public static class OriginalSaves
{
    // Offsets of the fields in the save file's 239-byte header.
    const int PlaceAt = 0, PlaceLength = 21, CommentAt = 21, CommentLength = 79, SeedAt = 100,
        VersionAt = 102, DateAt = 104, PurseAt = 112, ZeroLongAt = 118, FameAt = 122, LocationAt = 124, MapXAt = 126,
        MapYAt = 128, CardAt = 130, SavedCardAt = 134, SavedCard2At = 136, PreviousCardAt = 138,
        BankNotesAt = 140, PhilosophersStoneAt = 146, HirelingsAt = 148, DifficultyAt = 150,
        BattleLocationAt = 151, ClearedLevelsAt = 153, MarchingOrderAt = 155, LeaderAt = 161, MusicAt = 162,
        SoundAt = 163, MapLeaveModeAt = 164, ZerosAt = 166;
    /// <summary>
    /// Card numbers above this are remapped on writing; numbers up to it are stored as they are.
    /// </summary>
    public const int LastOriginalCard = 365;
    public const int MapCard = 12;

    /// The four card fields the game stores.
    public static readonly int[] CardFieldOffsets = [CardAt, SavedCardAt, SavedCard2At, PreviousCardAt];

    const int Version = 7;
    public const string DefaultComment = "Jalleren", Wilderness = "Wilderness";

    /// The bit in the difficulty byte that marks a save taken during a battle.
    const byte InBattleBit = 0x80;

    /// <summary>
    /// The current city changes only when the read yields a record, so a read that returns null
    /// keeps the city already held.
    /// </summary>
    static void LoadCityRecord(GameState state, GameState? running)
    {
        var city = Jalleren.Core.World.CityFile.Read(state.Data, state.CurrentLocation, running?.City);
        if (city is not null) state.City = city;
    }

    /// Sets the in-battle bit in a save's difficulty byte.
    public static void MarkWrittenInBattle(byte[] sav) => sav[DifficultyAt] |= InBattleBit;

    /// Whether a saved game was taken in a battle — the bit <see cref="InBattleBit"/> marks.
    public static bool WrittenInBattle(ReadOnlySpan<byte> sav) => (sav[DifficultyAt] & InBattleBit) != 0;

    /// <summary>
    /// Writes a game out in the original's save format, together with the battle file written alongside it.
    /// The header starts from the file the game was loaded from, when there is one.
    /// </summary>
    public static (byte[] Sav, byte[] Bat) Write(GameState state, string? comment = null, bool music = true,
        bool soundEffects = true, Battle? inBattle = null, Func<int, int?>? savedCardOf = null)
    {
        // Cards past the original's range are stored as the card they were drawn from, or else the world map.
        int Card(int number) => number > LastOriginalCard && savedCardOf is not null
            ? savedCardOf(number) is { } drawn && drawn is >= 0 and <= LastOriginalCard ? drawn : MapCard
            : number;
        // With no savedCardOf every number is stored unchanged, even past 365. For example, card
        // 400 drawn from 37 is stored as 37, and if the callback gives 500 or null it is stored as
        // 12.
        var cards = (Card(state.CurrentCard), Card(state.SavedCard), Card(state.SavedCard2),
            Card(state.PreviousCard));
        // Events are reloaded before they are listed below and released only after they are
        // written, so the saved list and the release bracket the same enumeration.
        if (inBattle is not null) state.Events.Reload();

        // Only a state that went through Saved carries a SaveImage; any other state starts from a
        // zeroed header.
        var prior = state.OriginalSave as SaveImage;
        var file = new SaveFile
        {
            Header = prior is null ? new byte[SaveFile.HeaderSize] : (byte[])prior.Header.Clone()
        };
        var h = file.Header;

        RecordBytes.PutText(h, PlaceAt, PlaceLength, PlaceName(state));
        // An explicit comment wins. Otherwise the file's own comment is put back, which leaves its
        // bytes untouched; a new file gets DefaultComment.
        RecordBytes.PutText(h, CommentAt, CommentLength, comment
            ?? (prior is null ? DefaultComment : RecordBytes.Text(h, CommentAt, CommentLength)));
        RecordBytes.PutWord(h, SeedAt, state.Party.Seed);
        RecordBytes.PutWord(h, VersionAt, Version);
        // The date fields are four words: year, month, day and hour. ImpossibleValue reads the
        // month, day and hour at 106, 108 and 110.
        RecordBytes.PutWord(h, DateAt, state.Date.Year);
        RecordBytes.PutWord(h, DateAt + 2, state.Date.Month);
        RecordBytes.PutWord(h, DateAt + 4, state.Date.Day);
        RecordBytes.PutWord(h, DateAt + 6, state.Date.Hour);
        PutMoney(h, PurseAt, state.Party.Purse);
        h.AsSpan(ZeroLongAt, 4).Clear();
        RecordBytes.PutWord(h, FameAt, state.Party.Fame);
        RecordBytes.PutWord(h, LocationAt, state.CurrentLocation);
        RecordBytes.PutWord(h, MapXAt, state.MapPosition.X);
        RecordBytes.PutWord(h, MapYAt, state.MapPosition.Y);
        RecordBytes.PutWord(h, CardAt, cards.Item1);
        RecordBytes.PutWord(h, SavedCardAt, cards.Item2);
        RecordBytes.PutWord(h, SavedCard2At, cards.Item3);
        RecordBytes.PutWord(h, PreviousCardAt, cards.Item4);
        PutMoney(h, BankNotesAt, state.Party.BankNotes);
        RecordBytes.PutWord(h, PhilosophersStoneAt, state.Party.PhilosophersStone);
        RecordBytes.PutWord(h, HirelingsAt, state.HirelingCount);
        // & binds tighter than |, so the difficulty's bit 0x80 is cleared first and then set again
        // for a battle. For example, difficulty 2 saved in battle gives 0x82.
        h[DifficultyAt] = (byte)((int)state.Difficulty
            & ~InBattleBit | (inBattle is not null || state.ResumeBattle ? InBattleBit : 0));
        RecordBytes.PutWord(h, BattleLocationAt, state.Battlefield.LastLocation);
        RecordBytes.PutWord(h, ClearedLevelsAt, state.Battlefield.ClearedLevels);
        // In a battle, the marching order is taken back from the battle's own variables.
        if (inBattle is not null && state.BattleFile is { } headerBattle)
            headerBattle.Variables.AsSpan(5491, state.MarchingOrder.Length).CopyTo(state.MarchingOrder);
        state.MarchingOrder.CopyTo(h, MarchingOrderAt);
        // In battle this is overwritten by the combatant leader below.
        h[LeaderAt] = (byte)state.Party.LeaderIndex;
        if (state.BattleFile is { } battle)
        {
            state.MarchingOrder.CopyTo(battle.Variables, 5491);
            if (inBattle is not null)
            {
                // In battle the two cleared-levels bytes come from the battle's variables and
                // replace the word written above.
                h[ClearedLevelsAt] = battle.Variables[5875];
                h[ClearedLevelsAt + 1] = battle.Variables[5876];
                h[LeaderAt] = (byte)inBattle.Leader;
            }
        }
        // A stored byte other than 1 counts as off and is kept as it is when off is asked for.
        PutOption(h, MusicAt, music);
        PutOption(h, SoundAt, soundEffects);
        RecordBytes.PutWord(h, MapLeaveModeAt, state.MapLeaveMode);
        // Everything from offset 166 to the end of the 239-byte header is zeroed.
        h.AsSpan(ZerosAt).Clear();

        // The roster is reconciled first so the slots copied next match the party.
        state.Roster.Reconcile(state.Party);
        state.Roster.PartySlots.CopyTo(file.PartyIds, 0);
        file.PartySize = PartySizeOf(file.PartyIds);
        // Images and palettes start from the file the game was loaded from.
        file.Images = prior is null ? new byte[file.Images.Length] : (byte[])prior.Images.Clone();
        file.Palettes = prior is null ? new byte[file.Palettes.Length] : (byte[])prior.Palettes.Clone();
        for (var slot = 0; slot < SaveFile.PartySlots; slot++)
        {
            var member = slot < state.Party.Members.Count ? state.Party.Members[slot] : state.Party.SpareRecord(slot);
            if (member is null) continue;
            RecordBytes.PutText(file.Images, slot * SaveFile.ImageSize, SaveFile.ImageSize, member.Image);
            // A palette shorter than 24 bytes overwrites only its own length, and the rest of the
            // slot keeps its bytes.
            member.ImagePalette.AsSpan(0, Math.Min(member.ImagePalette.Length, SaveFile.PaletteSize))
                .CopyTo(file.Palettes.AsSpan(slot * SaveFile.PaletteSize, SaveFile.PaletteSize));
        }

        // Party members fighting in the battle are written with their battle state.
        var stored = 0;
        // A record in a party slot is added only when its status is not Empty or when
        // FixSaveWriterSkipsEmptySlots is set. A record outside the party is always added. stored
        // counts the records added so far and indexes StoredRecord.
        for (var record = 0; record < state.Roster.Characters.Count; record++)
        {
            var onDuty = Array.IndexOf(state.Roster.PartySlots, record);
            if (onDuty >= 0 && onDuty < state.Party.Members.Count)
            {
                var member = state.Party.Members[onDuty];
                // Only slots 0 to 4 whose combatant is this same member take the battle's state.
                var live = inBattle is not null && onDuty < 5 && inBattle[onDuty].Member == member;
                if ((live ? inBattle![onDuty].Status : member.Status) != CharacterStatus.Empty
                    || state.Behaviour.FixSaveWriterSkipsEmptySlots)
                { file.Characters.Add(live ? PartyRecordInBattle(member, inBattle![onDuty]) : CharacterRecords.Write(member)); stored++; }
            }
            else if (onDuty < 0 || state.Behaviour.FixSaveWriterSkipsEmptySlots)
            {
                file.Characters.Add(CharacterRecords.Write(state.Roster.StoredRecord(stored++)));
            }
        }
        // The count written is the roster's size, not the number of records added above.
        file.CharacterCount = state.Roster.Characters.Count;
        foreach (var (_, scheduled) in state.Events.All())
            file.Events.Add(EventRecords.Write(scheduled));
        if (inBattle is not null) state.Events.ReleaseAfterSave();
        foreach (var location in state.Locations) file.Locations.Add(LocationRecords.Write(location));
        file.Cache = CacheFile.Write(state.ItemStores);
        // With no battle file, an empty BattleFile is written, so every save comes with a battle
        // file.
        return (file.ToBytes(), BattleSaveFile.Write(state.BattleFile ?? new BattleFile()));
    }

    /// <summary>
    /// Reads a game back from the original's save format and the battle file kept with it (empty
    /// when there is none): the mirror of <see cref="Write"/>, field by field. The new state draws
    /// from the running game's random source; a card the loaded mods lack, when
    /// <paramref name="mods"/> is given, reads as the world map.
    /// </summary>
    public static LoadedGame Read(byte[] sav, byte[] battle, string fileName, IGameData data, GameState? running,
        SaveMods? mods)
    {
        int Card(int number) => mods is null || mods.HasCard(number) ? number : MapCard;
        // A section running past the end is refused here, before anything is built.
        var file = SaveFile.Parse(sav);
        var h = file.Header;
        var state = new GameState(running?.Random ?? new MscRandom())
        {
            Data = data,
            Date = new GameDate((short)RecordBytes.Word(h, DateAt + 6), (short)RecordBytes.Word(h, DateAt + 4),
                (short)RecordBytes.Word(h, DateAt + 2), (short)RecordBytes.Word(h, DateAt)),
            CurrentLocation = RecordBytes.Word(h, LocationAt),
            MapPosition = new(RecordBytes.Word(h, MapXAt), RecordBytes.Word(h, MapYAt)),
            CurrentCard = Card(RecordBytes.Word(h, CardAt)),
            SavedCard = Card(RecordBytes.Word(h, SavedCardAt)),
            SavedCard2 = Card(RecordBytes.Word(h, SavedCard2At)),
            PreviousCard = Card(RecordBytes.Word(h, PreviousCardAt)),
            HirelingCount = RecordBytes.Word(h, HirelingsAt),
            // The in-battle bit is not part of the difficulty; it asks for the battle to go on.
            Difficulty = (Difficulty)(h[DifficultyAt] & ~InBattleBit),
            ResumeBattle = WrittenInBattle(sav),
            MapLeaveMode = RecordBytes.Word(h, MapLeaveModeAt),
            BattleFile = battle.Length == 0 ? null : BattleSaveFile.Parse(battle).ToBattleFile(),
        };
        state.Party.Seed = RecordBytes.UWord(h, SeedAt);
        state.Party.Purse = ReadMoney(h, PurseAt);
        state.Party.Fame = RecordBytes.Word(h, FameAt);
        state.Party.BankNotes = ReadMoney(h, BankNotesAt);
        state.Party.PhilosophersStone = RecordBytes.Word(h, PhilosophersStoneAt);
        state.Party.LeaderIndex = h[LeaderAt];
        state.Battlefield.LastLocation = RecordBytes.Word(h, BattleLocationAt);
        state.Battlefield.ClearedLevels = RecordBytes.Word(h, ClearedLevelsAt);
        h.AsSpan(MarchingOrderAt, state.MarchingOrder.Length).CopyTo(state.MarchingOrder);

        // The roster is the records in file order, and each party slot names its record there. A
        // slot naming none (an empty one, -1, too) is kept as an empty member, and a second slot on
        // one record, as a character taken into the party twice leaves, gets a copy of it, as it had
        // then. Slots naming a record the file lacks, and second slots, are reported.
        state.Roster.Characters.AddRange(file.Characters.Select(r => CharacterRecords.Read(r)));
        file.PartyIds.CopyTo(state.Roster.PartySlots, 0);
        var withoutRecord = new List<int>();
        for (var slot = 0; slot < Math.Min(file.PartySize, SaveFile.PartySlots); slot++)
        {
            var id = file.PartyIds[slot];
            var named = id >= 0 && id < state.Roster.Characters.Count;
            var second = named && Array.IndexOf(file.PartyIds, id) < slot;
            if (id < -1 || id >= state.Roster.Characters.Count || second) withoutRecord.Add(slot);
            var member = !named ? new Jalleren.Core.Characters.Character { Status = CharacterStatus.Empty }
                : second ? state.Roster.Characters[id].Copy() : state.Roster.Characters[id];
            if (second) state.Roster.KeepSecondSlot(member, id);
            member.Image = RecordBytes.Text(file.Images, slot * SaveFile.ImageSize, SaveFile.ImageSize);
            member.ImagePalette = file.Palettes.AsSpan(slot * SaveFile.PaletteSize, SaveFile.PaletteSize).ToArray();
            state.Party.Members.Add(member);
        }

        for (var e = 0; e < file.Events.Count; e++) state.Events.Put(e, EventRecords.Read(file.Events[e]));
        state.Locations.AddRange(file.Locations.Select((r, index) => LocationRecords.Read(index, r)));
        LoadCityRecord(state, running);
        state.ItemStores = CacheFile.Read(file.Cache);
        // The header, images and palettes are kept, so a later save starts from them.
        Saved(state, fileName, sav);
        return new LoadedGame(state, ModdedLoad.None, h[MusicAt] == 1, h[SoundAt] == 1, withoutRecord);
    }

    /// A party member's save record during a battle: the character's own record with the battle's status,
    /// attributes, maximums, skills and items, followed by the combatant's battle and animation data.
    static byte[] PartyRecordInBattle(Jalleren.Core.Characters.Character member, Combatant c)
    {
        // The battle values go into a copy, so the member itself is never changed by the save.
        var living = member.Copy();
        living.Status = c.Status;
        for (var a = 0; a < 7; a++)
        { living.Attributes[a] = c.Attributes[a]; living.AttributeMaximums[a] = c.Maximums[a]; }
        for (var k = 0; k < 19; k++) living.Skills[k] = c.Skills[k];
        living.Pack.CopyFrom(c.Items);
        var record = CharacterRecords.Write(living);
        // The combatant's data is written over the character record, so it comes after
        // CharacterRecords.Write.
        CombatantRecords.Write(c, record);
        CombatantRecords.WriteAnimation(c, record);
        return record;
    }

    /// The place a save names: the location's own name, or <see cref="Wilderness"/> when the party is at
    /// no location of the table.
    static string PlaceName(GameState state)
    {
        // A location of -1, 414 or more, or past the loaded table gives Wilderness.
        return state.CurrentLocation >= 0 && state.CurrentLocation < SaveFile.LocationCount
            && state.CurrentLocation < state.Locations.Count
            ? state.Locations[state.CurrentLocation].Name : Wilderness;
    }

    /// The file a state was loaded from, if the original wrote it.
    public static string? FileNameOf(GameState state) => (state.OriginalSave as SaveImage)?.FileName;

    /// Remembers what was just written, so a later save continues the same file.
    public static void Saved(GameState state, string fileName, byte[] sav)
    {
        // The bytes just written are parsed back strictly, so a truncated image throws here
        // instead of being remembered.
        var back = SaveFile.Parse(sav);
        state.OriginalSave = new SaveImage
        {
            FileName = fileName, Header = back.Header, Images = back.Images, Palettes = back.Palettes
        };
    }

    /// <summary>
    /// Private, so OriginalSave is a SaveImage only after Saved.
    /// </summary>
    sealed class SaveImage
    {
        public required string FileName { get; init; }
        public required byte[] Header { get; init; }
        public required byte[] Images { get; init; }
        public required byte[] Palettes { get; init; }
    }

    /// The party's size: one past the last slot holding a character.
    static int PartySizeOf(int[] ids)
    {
        var size = 0;
        // Gaps count toward the size. For example, ids [3, -1, 7, -1, -1] give 3.
        for (var slot = 0; slot < ids.Length; slot++) if (ids[slot] != -1) size = slot + 1;
        return size;
    }

    /// Money is stored as three words: florins, groschen and pfennigs.
    static Jalleren.Core.Economy.Money ReadMoney(ReadOnlySpan<byte> h, int at)
        => new((short)RecordBytes.Word(h, at), (short)RecordBytes.Word(h, at + 2), (short)RecordBytes.Word(h, at + 4));

    /// <summary>
    /// Each value keeps only its low 16 bits.
    /// </summary>
    static void PutMoney(Span<byte> h, int at, Jalleren.Core.Economy.Money m)
    { RecordBytes.PutWord(h, at, m.Florins); RecordBytes.PutWord(h, at + 2, m.Groschen); RecordBytes.PutWord(h, at + 4, m.Pfennigs); }

    /// Sets an option byte to 1 or 0, leaving it untouched when it already reads as asked.
    static void PutOption(Span<byte> h, int at, bool on)
    { if ((h[at] == 1) != on) h[at] = (byte)(on ? 1 : 0); }
}
