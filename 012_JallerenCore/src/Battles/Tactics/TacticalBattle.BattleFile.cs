/*
 * Moves a tactical battle's live state to and from a BattleFile, whose Variables array is a fixed
 * layout of bytes and little-endian 16-bit words at hard-coded offsets. WriteBattleFile packs
 * combatant, party, loot, door, timer and flag state into that array and then adds floor,
 * activation and enemy files for each level, passing floors through SavedFloor. FromBattleFile
 * goes the other way for the battlefield itself: it builds levels from RestoredFloor images, fills
 * the forces, store and loot, and reads the pile table back from the same offsets. ReadBattleFile
 * unpacks the combatant and battle fields, and Resume then rebuilds the derived state, using
 * values such as Battle.FloorShown that ReadBattleFile sets.
 */
using System.Diagnostics;
using Jalleren.Core.Battles.Generation;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Items;
using Jalleren.Core.World;

namespace Jalleren.Core.Battles.Tactics;

public sealed partial class TacticalBattle : IBattleEndActions
{
    /// <summary>
    /// Tracing is on only when the JALLEREN_STEP_TRACE variable exists at type initialisation, and
    /// then each trace line goes to the console. Setting this to null turns tracing off.
    /// </summary>
    public static System.Action<string>? StepTrace { get; set; }
        = System.Environment.GetEnvironmentVariable("JALLEREN_STEP_TRACE") is null
            ? null : System.Console.WriteLine;

    private static readonly int[] ReachX = { -2, 0, 3, 2, 2, 0, -3, -2, 2, -2 };
    private static readonly int[] ReachY = { -2, -2, 0, 2, 2, 2, 0, -2, -2, 2 };
    private static readonly int[] FileX = { -8, -5, 0, -5, -8, -5, 0, -5 };
    private static readonly int[] SecondFileX = { 16, 10, 0, 10, 16, 10, 0, 10 };
    private static readonly int[] RankX = { 0, -10, -14, -10, 0, 10, 14, 10 };
    private static readonly int[] FileY = { 0, -5, -6, 5, 0, -5, -6, 5 };
    private static readonly int[] SecondFileY = { 0, 10, 12, -10, 0, 10, 12, -10 };
    private static readonly int[] RankY = { 12, 10, 0, -10, -12, -10, 0, 10 };
    private static readonly int[] KeySteps = { 0, 17, 34, 51, 68, 85, 102, 119 };
    private static readonly int[] FacingOfDirection = { 0, 1, 2, 3, 4, 5, 6, 7, 1, 5 };
    /// <summary>
    /// For directions 0 to 7 each entry is the opposite facing, (d + 4) mod 8; entries 8 and 9 give
    /// 5 and 1, the opposites of FacingOfDirection's 1 and 5.
    /// </summary>
    private static readonly int[] PushFacing = { 4, 5, 6, 7, 0, 1, 2, 3, 5, 1 };
    private static readonly int[,] FacingToward = { { 2, 1, 0 }, { 2, 3, 4 }, { 6, 5, 4 }, { 6, 7, 0 } };
    private static readonly byte[] DartData =
    {
        115, 0, 0, 0, 0, 0, 248, 8, 0, 244, 0, 12, 0, 0, 0, 0,
        252, 4, 0, 250, 0, 6, 0, 97, 0, 116, 97, 99, 46, 116, 120, 116,
        0, 69, 110, 101, 109, 121, 32, 65, 99, 116, 105, 118, 97, 116, 105, 111,
        110, 32, 82, 101, 99, 111, 114, 100, 32, 102, 111, 114, 32, 108, 101, 118,
    };
    /// <summary>
    /// SpotX and SpotY pair up by index into 16 offsets, with x at ±29 or ±19 and y at ±15 or ±9,
    /// negative y in the first eight and positive in the last eight.
    /// </summary>
    private static readonly int[] SpotX = { -29, -29, -19, -19, 29, 29, 19, 19, -29, -29, -19, -19, 29, 29, 19, 19 };
    private static readonly int[] SpotY = { -15, -9, -15, -9, -15, -9, -15, -9, 15, 9, 15, 9, 15, 9, 15, 9 };
    private static readonly sbyte[] ViewOffsetX = { 0, 4, 12, 12, 0, -4, -12, -12 };
    private static readonly sbyte[] ViewOffsetY = { -16, -16, 0, 16, 16, 16, 0, -16 };
    private static readonly sbyte[] BoxSideX = { -15, -15, -15, -15, 0, -16, -15, -15, -15, -15, -16, 0 };
    private static readonly sbyte[] BoxSideY = { -15, -16, 0, -15, -15, -15, -15, 0, -16, -15, -15, -15 };

    /// <summary>
    /// This is parsed once from JALLEREN_BATTLE_STALE_DEST when the type initialises, so later
    /// changes to the variable are not seen.
    /// </summary>
    public static System.Collections.Generic.Dictionary<int, MapPoint> StaleDestinations { get; set; }
        = ParseStaleDestinations(System.Environment.GetEnvironmentVariable("JALLEREN_BATTLE_STALE_DEST"));

    /// <summary>
    /// Saved as the word at 5489 and read back from there by ReadBattleFile.
    /// </summary>
    public int BattlefieldType { get; set; }

    /// <summary>
    /// Saved with PutWord at 5873, so only its low 16 bits reach the file.
    /// </summary>
    public int Seed { get; set; }

    /// <summary>
    /// Within this code it is set only by ReadBattleFile from byte 5840, which WriteBattleFile
    /// fills from it.
    /// </summary>
    public bool EnemySawMember { get; private set; }

    /// <summary>
    /// Writes into file.Variables in place, and the last word goes at 6516, so the array must hold
    /// at least 6518 bytes; file.Levels, Terrain and Loot are replaced outright.
    /// </summary>
    public void WriteBattleFile(
        BattleFile file,
        bool inBattle,
        int clearedLevels,
        int lastCastleFlags)
    {
        // Pending level edits are flushed and the flag cleared before any level data is copied, so
        // the per-level files below describe the current level contents.
        if (LevelChanged)
        {
            SaveLevelFiles();
            _unsavedLevelBytes.Clear();
            LevelChanged = false;
        }

        byte[] variables = file.Variables;
        variables[0] = inBattle ? (byte)1 : (byte)0;
        // Combatant paths take 250 bytes each from offset 1, so the 13th path ends at 1 + 13 × 250
        // − 1 = 3250 and the PathIndex table starts right after, at 3251.
        for (int i = 0; i < 13; i++)
        {
            Combatant combatant = Battle[i];
            combatant.Path.CopyTo(variables, 1 + i * 250);
            variables[3251 + i] = (byte)combatant.PathIndex;
            // Each one-byte table holds 13 entries, so the tables sit 13 apart: 5541, 5554, 5567
            // and so on up to 5762.
            variables[5541 + i] = Flag(combatant.Moving);
            variables[5554 + i] = (byte)combatant.Exchange;
            variables[5567 + i] = (byte)combatant.State;
            variables[5580 + i] = (byte)combatant.AttackFacing;
            variables[5593 + i] = (byte)combatant.DamageShown;
            variables[5606 + i] = (byte)combatant.DamageNumber;
            variables[5619 + i] = Flag(combatant.WasHit);
            variables[5632 + i] = (byte)combatant.Floor;
            variables[5645 + i] = Flag(combatant.GaveUp);
            variables[5658 + i] = Flag(combatant.EngagedByAi);
            // Word tables hold 13 two-byte entries and are 26 bytes apart, e.g. BlockedBy at 5671
            // to 5696, then SavedWord from 5697.
            PutWord(variables, 5671 + 2 * i, combatant.BlockedBy);
            PutWord(variables, 5697 + 2 * i, combatant.SavedWord);
            PutWord(variables, 5723 + 2 * i, (ushort)combatant.Flags);
            variables[5749 + i] = (byte)combatant.Place;
            variables[5762 + i] = (byte)combatant.PlacedBaseLoad;
            // Each combatant has three order words in a 6-byte block, so combatant 2's second
            // order sits at 5877 + 12 + 2 = 5891; the block ends at 5954, just before NextTickAt
            // at 5955.
            for (int order = 0; order < 3; order++)
            {
                PutWord(variables, 5877 + 6 * i + 2 * order, (ushort)combatant.Orders[order]);
            }

            // Eleven timer tables follow from 5957 in 26-byte steps, the last ending at 6242 just
            // before _partyRethinkAt at 6243.
            PutWord(variables, 5957 + 2 * i, combatant.NextStepAt);
            PutWord(variables, 5983 + 2 * i, combatant.NextFrameAt);
            PutWord(variables, 6009 + 2 * i, combatant.EngageAt);
            PutWord(variables, 6035 + 2 * i, combatant.RepathAt);
            PutWord(variables, 6061 + 2 * i, combatant.GiveUpUntil);
            PutWord(variables, 6087 + 2 * i, combatant.ReloadStartAt);
            PutWord(variables, 6113 + 2 * i, combatant.AimStartAt);
            PutWord(variables, 6139 + 2 * i, combatant.AimEndAt);
            PutWord(variables, 6165 + 2 * i, combatant.FlashUntil);
            PutWord(variables, 6191 + 2 * i, combatant.DamageNumberUntil);
            PutWord(variables, 6217 + 2 * i, combatant.RecoverAt);
        }

        // Only the first five combatants carry these fields: eight 5-byte tables from 5497 to
        // 5536; SkillsUsed keeps 7 bits, and bit 7 of bytes 5863, 5865, up to 5871, is left as it
        // was.
        for (int i = 0; i < 5; i++)
        {
            Combatant member = Battle[i];
            // The unchecked casts store negative values in two's complement, so −1 is written as
            // 255, and ReadBattleFile's sbyte cast turns it back into −1.
            variables[5497 + i] = unchecked((byte)member.Door);
            variables[5502 + i] = Flag(member.DoorOpens);
            variables[5507 + i] = unchecked((byte)member.DoorSide);
            variables[5512 + i] = unchecked((byte)member.StairsExit);
            variables[5517 + i] = unchecked((byte)member.Chest);
            variables[5522 + i] = unchecked((byte)member.DissolveSlot);
            variables[5527 + i] = unchecked((byte)member.ExitZone);
            variables[5532 + i] = unchecked((byte)member.StairsBack);
            // The flags ride in the top bit of the skill words.
            variables[5863 + 2 * i] = (byte)((variables[5863 + 2 * i] & 0x80) | ((byte)member.SkillsUsed & 0x7F));
        }

        // The record has room for 14 bytes before 3278; ReadBattleFile takes the enemy start point
        // from its words at 8 and 10 and its byte 12.
        InitialSpotRecord.CopyTo(variables, 3264);
        variables[3278] = Flag(Map.IgnorePeople);

        LootStore loot = Store.Loot;
        // The pile table begins at 3319, leaving 40 bytes, room for 20 chest offset words from
        // 3279.
        for (int i = 0; i < loot.ChestOffsets.Length; i++)
        {
            PutWord(variables, 3279 + 2 * i, loot.ChestOffsets[i]);
        }

        // From 3319, the piles on the floor and how many have been gathered.
        System.Array.Clear(variables, 3319, 12 * 180);
        // At most 180 entries of 12 bytes fit, 3319 + 2160 = 5479, where the pile count byte goes;
        // that byte is Piles.Count cast to a byte, and FromBattleFile reads no more than 180
        // entries whatever it says.
        for (int i = 0; i < loot.Piles.Count && i < 180; i++)
        {
            LootPile pile = loot.Piles[i];
            int at = 3319 + 12 * i;
            PutWord(variables, at, pile.Offset);
            variables[at + 2] = unchecked((byte)pile.Count);
            variables[at + 3] = unchecked((byte)pile.Level);
            PutWord(variables, at + 4, pile.Position.X);
            PutWord(variables, at + 6, pile.Position.Y);
            // Visibility is stored as a whole word, and FromBattleFile treats only the value 1 as
            // visible.
            PutWord(variables, at + 8, pile.Visible ? 1 : 0);
            // Bytes 10 and 11 of every entry are written as 10 and 4, and FromBattleFile does not
            // read them back.
            variables[at + 10] = 10;
            variables[at + 11] = 4;
        }

        variables[5479] = unchecked((byte)loot.Piles.Count);
        variables[5480] = unchecked((byte)loot.Gathered);
        variables[5481] = Flag(ActivationsEnabled);

        CursorKeys.Write(variables.AsSpan(5482, 6));
        variables[5488] = Flag(DelayedStart);
        PutWord(variables, 5489, BattlefieldType);
        // Bytes 5491 to 5496 go to the marching order; ReadBattleFile treats 5496 as the slot
        // count and the five bytes before it as the slots.
        StoreMarchingOrder(variables.AsSpan(5491, 6));
        variables[5537] = Flag(GroupMoveAllowed);
        variables[5538] = (byte)Battle.Alarm;
        // Sixteen 32-bit masks, 5775 to 5838, written least significant byte first, which is the
        // order BitConverter.ToUInt32 in FromBattleFile reads on little-endian hosts.
        for (int i = 0; i < 16; i++)
        {
            uint opened = Store.DoorsOpened[i];
            for (int byteIndex = 0; byteIndex < 4; byteIndex++)
            {
                variables[5775 + 4 * i + byteIndex] = (byte)(opened >> (byteIndex * 8));
            }
        }

        variables[5839] = Flag(Battle.RealCombat);
        variables[5840] = Flag(EnemySawMember);
        variables[5841] = unchecked((byte)Battle.FloorShown);
        variables[5842] = unchecked((byte)Battle.PartyFloor);
        variables[5843] = unchecked((byte)Battle.EnemyFloor);
        // The alarm trigger tuple takes two words and then two single bytes, 5844 to 5849.
        PutWord(variables, 5844, AlarmTrigger.Item1);
        PutWord(variables, 5846, AlarmTrigger.Item2);
        variables[5848] = unchecked((byte)AlarmTrigger.Item3);
        variables[5849] = unchecked((byte)AlarmTrigger.Item4);
        variables[5850] = Flag(_stopped);
        PutWord(variables, 5851, TimerRate);

        variables[5855] = Flag(LockIsDoor);
        PutWord(variables, 5856, (int)Battle.Result);
        PutWord(variables, 5858, Battle.ResultCard);

        variables[5860] = unchecked((byte)_levels.Count);
        PutWord(variables, 5861, Field.StartLevel);
        PutWord(variables, 5873, Seed);
        // The cleared and encountered level bits are merged with OR and kept to 16 bits.
        PutWord(variables, 5875, clearedLevels | EncounteredLevels);
        PutWord(variables, 5955, NextTickAt);
        PutWord(variables, 6243, _partyRethinkAt);
        PutWord(variables, 6245, _enemyRethinkAt);
        PutWord(variables, 6247, ActivationsAt);
        PutWord(variables, 6249, Battle.TimedExitTime);
        PutWord(variables, 6251, _groupCursorUntil);
        PutWord(variables, 6253, CombatBoxRetryAt);
        PutWord(variables, 6255, AlarmAt);
        PutWord(variables, 6257, DelayedStartAt);
        PutWord(variables, 6259, Battle.EndTime);
        PutWord(variables, 6261, SavedPathLength);
        PutWord(variables, 6263, Battle.Clock);
        // SavedPath fills 6265 up to 6514, with 250 bytes before the second inBattle flag at 6515.
        SavedPath.CopyTo(variables, 6265);

        variables[6515] = Flag(inBattle);
        PutWord(variables, 6516, lastCastleFlags);

        file.Levels.Clear();
        for (int i = 0; i < _levels.Count; i++)
        {
            // A cached activation file from the store is cloned so the battle file never shares
            // its array; otherwise ActivationFile builds one for the level.
            byte[] activations = Store.ActivationFiles is { } available && i < available.Length
                ? (byte[])available[i].Clone()
                : ActivationFile(i);
            // A kept raw enemy file is preferred; otherwise the level's enemy kinds are encoded,
            // with a null entry encoded as an empty list.
            byte[] enemies = Field.EnemyFiles is { } enemyFiles && i < enemyFiles.Count
                && enemyFiles[i] is { } kept
                    ? (byte[])kept.Clone()
                    : LevelEnemyFile.Write(Field.Forces.Kinds[i] ?? new System.Collections.Generic.List<EnemyKind>());
            // The store's floor file wins over the live level image when one exists for this
            // index, and either one goes through SavedFloor.
            file.Levels.Add(new LevelFiles(
                SavedFloor(Store.FloorFiles is { } floors && i < floors.Length ? floors[i] : _levels[i].Image),
                activations,
                enemies));
        }

        file.Terrain = (byte[])Field.Terrain.Bytes.Clone();
        // Without a loot file this stays null, and FromBattleFile then skips loot.FromFile.
        file.Loot = loot.FileExists ? loot.ToFile() : null;
    }

    // Save and restore.
    public static byte[] SavedFloor(byte[] image)
    {
        // The caller's image is cloned and stays unchanged. Byte 8580 gives the trigger record
        // count, each record TriggerSize bytes from TriggerHandlers, and the loop stops once a
        // record's first four bytes would run past the end.
        byte[] saved = (byte[])image.Clone();
        for (int i = 0; i < saved[8580]; i++)
        {
            int at = TriggerHandlers + TriggerSize * i;
            if (at + 2 + 2 > saved.Length)
            {
                break;
            }

            int code = saved[at] | (saved[at + 1] << 8);
            // Codes outside this set, such as 3 or 9 or anything with a nonzero high byte, are
            // left untouched, bytes 2 and 3 included.
            if (code is not (0 or 1 or 2 or 4 or 5 or 6 or 7 or 8))
            {
                continue;
            }

            // A kept code is rewritten as one byte with a zero high byte, and bytes 2 and 3 of the
            // record are zeroed.
            saved[at] = (byte)code;
            saved[at + 1] = 0;
            saved[at + 2] = 0;
            saved[at + 3] = 0;
        }

        return saved;
    }

    /// <summary>
    /// Reverses SavedFloor on a clone of the saved image, walking the same trigger records with the
    /// same bounds check.
    /// </summary>
    public static byte[] RestoredFloor(byte[] saved)
    {
        byte[] image = (byte[])saved.Clone();
        for (int i = 0; i < image[8580]; i++)
        {
            int at = TriggerHandlers + TriggerSize * i;
            if (at + 2 + 2 > image.Length)
            {
                break;
            }

            int code = image[at] | (image[at + 1] << 8);
            // Unlike SavedFloor's set, 5 is absent here, so every other code, such as 3, 9 or 300,
            // becomes 5, while 5 itself stays 5; bytes 2 and 3 are left as saved.
            if (code is not (0 or 1 or 2 or 4 or 6 or 7 or 8))
            {
                code = 5;
            }

            image[at] = (byte)code;
            image[at + 1] = 0;
        }

        return image;
    }

    /// <summary>
    /// Builds a battlefield from the file alone, filling the forces passed in, whose Groups and
    /// Kinds must have room for at least 16 levels.
    /// </summary>
    public static GeneratedBattlefield FromBattleFile(BattleFile file, BattlefieldForces forces)
    {
        System.Collections.Generic.List<BattlefieldLevel> levels = new();
        System.Collections.Generic.List<byte[]> enemies = new();
        for (int i = 0; i < file.Levels.Count; i++)
        {
            LevelFiles level = file.Levels[i];
            levels.Add(new BattlefieldLevel(RestoredFloor(level.Floor)));
            System.Collections.Generic.List<EnemyGroup> activations = new();
            // Byte 0 of an activation file is the record count, and 30-byte records follow from
            // offset 1; the loop stops at that count or at the first record that would overrun, so
            // a 61-byte file yields at most two records.
            for (int record = 0;
                 record < level.Activations[0]
                 && 1 + 30 * (record + 1) <= level.Activations.Length;
                 record++)
            {
                activations.Add(EnemyGroup.FromRecord(level.Activations.AsSpan(
                    1 + 30 * record,
                    30)));
            }

            // Only the first 16 levels fill the forces tables, while the enemies list keeps a copy
            // for every level.
            if (i < 16)
            {
                forces.Groups[i] = activations;
                forces.Kinds[i] = LevelEnemyFile.Read(level.Enemies);
            }

            enemies.Add((byte[])level.Enemies.Clone());
        }

        byte[] variables = file.Variables;
        GeneratedBattlefield generated = new()
        {
            Levels = levels,
            Terrain = file.Terrain is null ? new TerrainDescription() : new TerrainDescription(file.Terrain),
            Forces = forces,
            StartLevel = Word(variables, 5861),
            EnemyFiles = enemies,
        };

        // The store keeps clones of the restored floors and the raw activation files, which
        // WriteBattleFile later prefers over rebuilding them.
        generated.Store.Prepared = true;
        generated.Store.FloorFiles = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
            levels, static l => (byte[])l.Image.Clone()));
        generated.Store.ActivationFiles = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
            file.Levels, static l => (byte[])l.Activations.Clone()));
        for (int i = 0; i < 16; i++)
        {
            generated.Store.DoorsOpened[i] = System.BitConverter.ToUInt32(variables, 5775 + 4 * i);
        }

        LootStore loot = generated.Store.Loot;
        // FromFile runs first, so the chest offsets read next overwrite any it set and the piles
        // from Variables are appended to the list.
        if (file.Loot is { } lootBytes)
        {
            loot.FromFile(lootBytes);
        }

        for (int i = 0; i < loot.ChestOffsets.Length; i++)
        {
            loot.ChestOffsets[i] = Word(variables, 3279 + 2 * i);
        }

        // Reads the pile count from 5479, capped at 180, and decodes each 12-byte entry that
        // WriteBattleFile laid out, with the level as a signed byte.
        for (int i = 0; i < variables[5479] && i < 180; i++)
        {
            int at = 3319 + 12 * i;
            loot.Piles.Add(new LootPile
            {
                Level = unchecked((sbyte)variables[at + 3]),
                Position = new MapPoint(Word(variables, at + 4), Word(variables, at + 6)),
                Offset = Word(variables, at),
                Count = variables[at + 2],
                Visible = Word(variables, at + 8) == 1,
            });
        }

        // Gathered comes back as a single byte, so values above 255 do not survive the round trip.
        loot.Gathered = variables[5480];
        return generated;
    }

    /// <summary>
    /// Mirrors WriteBattleFile's offsets. Signed fields go through Word or sbyte casts and timers
    /// through UWord, so FF FF reads as −1 for Word but 65535 for UWord.
    /// </summary>
    public void ReadBattleFile(BattleFile file)
    {
        byte[] variables = file.Variables;
        for (int i = 0; i < 13; i++)
        {
            Combatant combatant = Battle[i];
            // Copies exactly 250 bytes per path, so each combatant's Path array must be at least
            // that long.
            System.Array.Copy(variables, 1 + i * 250, combatant.Path, 0, 250);
            combatant.PathIndex = variables[3251 + i];
            combatant.Moving = variables[5541 + i] != 0;
            combatant.Exchange = (Exchange)variables[5554 + i];
            combatant.State = (ActionState)variables[5567 + i];
            combatant.AttackFacing = unchecked((sbyte)variables[5580 + i]);
            combatant.DamageShown = unchecked((sbyte)variables[5593 + i]);
            combatant.DamageNumber = unchecked((sbyte)variables[5606 + i]);
            combatant.WasHit = variables[5619 + i] != 0;
            combatant.Floor = unchecked((sbyte)variables[5632 + i]);
            combatant.GaveUp = variables[5645 + i] != 0;
            combatant.EngagedByAi = variables[5658 + i] != 0;
            combatant.BlockedBy = Word(variables, 5671 + 2 * i);
            combatant.SavedWord = unchecked((short)Word(variables, 5697 + 2 * i));
            combatant.Flags = (TacticalFlags)(ushort)Word(variables, 5723 + 2 * i);
            combatant.Place = (PlaceAction)variables[5749 + i];
            combatant.PlacedBaseLoad = unchecked((sbyte)variables[5762 + i]);
            for (int order = 0; order < 3; order++)
            {
                combatant.Orders[order] = (CombatAction)(ushort)Word(variables, 5877 + 6 * i + 2 * order);
            }

            combatant.NextStepAt = UWord(variables, 5957 + 2 * i);
            combatant.NextFrameAt = UWord(variables, 5983 + 2 * i);
            combatant.EngageAt = UWord(variables, 6009 + 2 * i);
            combatant.RepathAt = UWord(variables, 6035 + 2 * i);
            combatant.GiveUpUntil = UWord(variables, 6061 + 2 * i);
            combatant.ReloadStartAt = UWord(variables, 6087 + 2 * i);
            combatant.AimStartAt = UWord(variables, 6113 + 2 * i);
            combatant.AimEndAt = UWord(variables, 6139 + 2 * i);
            combatant.FlashUntil = UWord(variables, 6165 + 2 * i);
            combatant.DamageNumberUntil = UWord(variables, 6191 + 2 * i);
            combatant.RecoverAt = UWord(variables, 6217 + 2 * i);
        }

        for (int i = 0; i < 5; i++)
        {
            Combatant member = Battle[i];
            member.Door = unchecked((sbyte)variables[5497 + i]);
            member.DoorOpens = variables[5502 + i] != 0;
            member.DoorSide = unchecked((sbyte)variables[5507 + i]);
            member.StairsExit = unchecked((sbyte)variables[5512 + i]);
            member.Chest = unchecked((sbyte)variables[5517 + i]);
            member.DissolveSlot = unchecked((sbyte)variables[5522 + i]);
            member.ExitZone = unchecked((sbyte)variables[5527 + i]);
            member.StairsBack = unchecked((sbyte)variables[5532 + i]);
            // The top bit is masked off because it belongs to other flags.
            member.SkillsUsed = (SkillUse)(byte)(variables[5863 + 2 * i] & 0x7F);
        }

        variables.AsSpan(3264, InitialSpotRecord.Length).CopyTo(InitialSpotRecord);
        // The enemy start point is taken from the record just copied: the words at 8 and 10 give
        // the position and byte 12 the extra value.
        InitialEnemySpot = (new MapPoint(Word(InitialSpotRecord, 8), Word(InitialSpotRecord, 10)), (int)InitialSpotRecord[12]);
        Map.IgnorePeople = variables[3278] != 0;

        ActivationsEnabled = variables[5481] != 0;
        CursorKeys.Read(variables.AsSpan(5482, 6));
        DelayedStart = variables[5488] != 0;
        BattlefieldType = Word(variables, 5489);
        variables.AsSpan(5491, MarchingOrderBytes.Length).CopyTo(MarchingOrderBytes);
        MarchingOrder.Clear();
        // Byte 5496 is the slot count, capped at five, so a count of 3 adds the bytes at 5491,
        // 5492 and 5493.
        for (int slot = 0; slot < variables[5496] && slot < 5; slot++)
        {
            MarchingOrder.Add(variables[5491 + slot]);
        }

        GroupMoveAllowed = variables[5537] != 0;
        Battle.Alarm = variables[5538];
        Battle.RealCombat = variables[5839] != 0;
        EnemySawMember = variables[5840] != 0;
        Battle.FloorShown = variables[5841];
        Battle.PartyFloor = variables[5842];
        // Only EnemyFloor is read as signed, while FloorShown and PartyFloor are taken as unsigned
        // bytes.
        Battle.EnemyFloor = unchecked((sbyte)variables[5843]);
        AlarmTrigger = (Word(variables, 5844), Word(variables, 5846), variables[5848], variables[5849]);
        _stopped = variables[5850] != 0;
        TimerRate = UWord(variables, 5851);
        LockIsDoor = variables[5855] != 0;
        Battle.Result = (BattleResult)Word(variables, 5856);
        Battle.ResultCard = Word(variables, 5858);
        NextTickAt = UWord(variables, 5955);
        _partyRethinkAt = UWord(variables, 6243);
        _enemyRethinkAt = UWord(variables, 6245);
        ActivationsAt = UWord(variables, 6247);
        Battle.TimedExitTime = UWord(variables, 6249);
        _groupCursorUntil = UWord(variables, 6251);
        CombatBoxRetryAt = UWord(variables, 6253);
        AlarmAt = UWord(variables, 6255);
        DelayedStartAt = UWord(variables, 6257);
        Battle.EndTime = UWord(variables, 6259);
        SavedPathLength = Word(variables, 6261);
        Battle.Clock = UWord(variables, 6263);
        System.Array.Copy(variables, 6265, SavedPath, 0, SavedPath.Length);
    }

    /// <summary>
    /// Rebuilds everything ReadBattleFile does not restore: modifiers, menus, marching order, the
    /// shown level, weapons, poses, view timing and timers.
    /// </summary>
    public void Resume()
    {
        for (int i = 0; i < 13; i++)
        {
            Combatant combatant = Battle[i];
            // Modifiers come from the per-index snapshot that KeepModifiers stores; with no
            // snapshot, empty combatants also lose their weapons and strength, and enemies (index
            // 5 and up) their animation slot.
            combatant.Modifiers.CopyFrom(ProgramMemory.Modifiers?[i]);
            if (ProgramMemory.Modifiers is null && combatant.Status == default)
            {
                combatant.DefaultWeapon = combatant.ReadiedWeapon = 0;
                combatant.FullStrength = 0;
                if (i >= 5)
                {
                    combatant.AnimationSlot = 0;
                }
            }
        }

        ResetDragonFight();
        // The shown level is switched to before CheckActivations, and the alarm trigger loaded
        // from the file is reset to (−1, 0, 0, 0).
        Ticks = 0;
        InitMenus();
        RebuildMarchingOrder(false);
        SwitchLevel(Battle.FloorShown);
        AlarmTrigger = (-1, 0, 0, 0);
        CheckActivations();
        for (int i = 0; i < 13; i++)
        {
            Combatant combatant = Battle[i];
            combatant.ClearOrders();
            // Weapons are readied again for occupied party slots and for enemies whose EnemyClass
            // is 0.
            if (combatant.Status != default && (i < 5 || combatant.EnemyClass == 0))
            {
                ReadyWeapon(i, combatant.DefaultWeapon, 0);
            }
        }

        for (int i = 0; i < 5; i++)
        {
            Combatant member = Battle[i];
            member.HalfWidth = Slots[i].HalfWidth;
            member.HalfHeight = Slots[i].HalfHeight;
            if (member.Status != default)
            {
                SetPose(i, Pose.Walking);
            }
        }

        _view.SetUpTime(0);
        _view.SetUpTime(1);
        EnemyTurn();
        // The result is forced to Running whatever the file held, and every queued step is cleared
        // to −1.
        Battle.Result = BattleResult.Running;
        foreach (Combatant combatant in Battle.Combatants)
        {
            combatant.QueuedStep = -1;
        }

        _partyRethinkSlot = 0;
        _enemyRethinkSlot = 4;
        _enemyRethinkInterval = 16;
        SelectMember(Battle.Leader);
        PendingOrderMember = Battle.ActiveMember;
        MoveMode = 0;
        _view.MapChanged();
        _view.SetUpScreenPlaces();
        TurnTowardTargets();
        Effects.Drawn(_view);
        RemoveArrivedMissiles();
        RefreshTargetCursor();
        _view.SetUpTime(2);
        // The sums are cast to ushort and wrap, so with a clock of 65530 the next tick comes due
        // at 2.
        NextTickAt = (ushort)(Clock + 8);
        _view.SetUpTime(3);
        ActivationsAt = (ushort)(Clock + 120);
        SaveRulesMessage(true);
    }

    public void KeepModifiers()
    {
        // Stores one modifier copy for each combatant in Battle.Combatants, and Resume reads them
        // back by index.
        ProgramMemory.Modifiers = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
            Battle.Combatants, static c => c.Modifiers.Copy()));
    }

    public void EndPartyModifiersForSave()
    {
        Effects.EndPartyModifiers(true);
    }

    /// <summary>
    /// Moves a woken combatant to a free spot near where they stand. Offsets of Scaled(radius) are
    /// tried, and a spot must be collision-free and, until fallback, in an unblocked line from the
    /// standing place.
    /// </summary>
    private void PlaceWoken(int i)
    {
        Combatant member = Battle[i];
        // When the behaviour flag is set and the floor is valid, the search runs on the
        // combatant's own floor, which is shown only for the search and switched back afterwards.
        bool otherLevel = Battle.Behaviour.FixWokenOnOtherLevel
            && member.Floor >= 0
            && member.Floor < _levels.Count;
        int? displayedLevel = null;
        if (otherLevel && member.Floor != Battle.FloorShown)
        {
            displayedLevel = Battle.FloorShown;
            SwitchLevel(member.Floor);
        }

        bool firstAttempt = true;
        bool fallback = false;
        int other = i;
        int radius = 16;
        int distanceTryCount = 0;
        MapPoint standingPlace = member.Position;
        // StrictWalls stays on for the whole search and is turned off afterwards.
        Map.StrictWalls = true;
        while (true)
        {
            int dx = Scaled(radius) + standingPlace.X;
            int dy = Scaled(radius) + standingPlace.Y;
            member.Position = new MapPoint(dx, dy);
            if (Map.Collides(i, dx, dy).IsFree
                && (fallback || Map.LineBlocked(standingPlace, member.Position, -1, -1, 0) == 0))
            {
                break;
            }

            distanceTryCount++;
            // Each radius gets 76 failed tries before it grows by 8, so in the usual case the
            // radii go 16, 24, 32, 40, 48, 56 and the switch happens when 64 passes 60.
            if (distanceTryCount > 75)
            {
                distanceTryCount = 0;
                radius += 8;
                if (radius > 60)
                {
                    // After the first pass, the search restarts at radius 16 around each able
                    // party member from index 0 on, taking only those on the same floor when the
                    // fix applies; past index 4 it drops the line check and restarts at radius 30.
                    if (firstAttempt)
                    {
                        other = 0;
                        firstAttempt = false;
                    }

                    if (other >= 5)
                    {
                        radius = 30;
                        fallback = true;
                    }
                    else
                    {
                        if (Battle[other].IsAble
                            && (!otherLevel || Battle[other].Floor == member.Floor))
                        {
                            standingPlace = Battle[other].Position;
                            other++;
                            radius = 16;
                            continue;
                        }

                        other++;
                    }
                }
            }
        }

        Map.StrictWalls = false;
        if (displayedLevel is int shown)
        {
            SwitchLevel(shown);
        }

        _view.RowChanged(i);
    }

    private static byte Flag(bool on)
    {
        return on ? (byte)1 : (byte)0;
    }

    private static int Word(byte[] v, int at)
    {
        // Reads a little-endian word and sign-extends it, so bytes FF FF give −1.
        return (short)(v[at] | (v[at + 1] << 8));
    }

    private static ushort UWord(byte[] v, int at)
    {
        return (ushort)(v[at] | (v[at + 1] << 8));
    }

    /// <summary>
    /// Keeps only the low 16 bits, low byte first, so 70000 is stored as 4464.
    /// </summary>
    private static void PutWord(byte[] v, int at, int value)
    {
        v[at] = (byte)value;
        v[at + 1] = (byte)(value >> 8);
    }
}
