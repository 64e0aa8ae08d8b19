/*
 * Builds the fixed castle battlefields from members of the citadel archive. Each battlefield uses
 * a level image, a terrain member and an enemy group member. Build chooses the member and door
 * settings for a battlefield number. The builder then loads the level, sets exit cards and door
 * rooms, saves the level, copies the terrain and turns the group records into force kinds and
 * groups on side 0. The courtyard also uses the context's progress value to move the party start
 * and alter cells.
 */
using System;
using System.Collections.Generic;
using Jalleren.Core.Battles.Generation;

namespace Jalleren.Core.Battles.Generation;

/// <summary>The Little Castle's persistent authored battlefields.</summary>
public static class CitadelBattlefield
{
    private sealed record Room(BattlefieldLevel Level, int GroupCount);

    private const int GroupRecordSize = 30;
    private const int GroupCountAt = 0x33fc;
    private const int OuterExitCard = 344;
    private const int InnerExitCard = 365;
    private const int SpotsAt = 0x3386;

    /// <summary>
    /// Numbers 87 to 93 and 110 are built, marked persistent and return 1. Other numbers return 0
    /// without changing the state. For 91, a nonzero Active in the first spec drops the last two
    /// group records.
    /// </summary>
    public static int Build(
        GenerationState g, int battlefield, (int Active, int Quality, int Count)[] specs)
    {
        switch (battlefield)
        {
            case 87: BuildCourt(g); break;
            case 88: BuildRoom(g, "lc_g1", 353, 1, 4); break;
            case 89: BuildRoom(g, "lc_g2", 346, 1, 2); break;
            case 90: BuildRoom(g, "lc_g3", 349, 2, 1); break;
            case 91:
                if (specs[0].Active != 0)
                    BuildRoom(g, "lc_g4s", 352, 2, 3, droppedGroups: 2);
                else
                    BuildRoom(g, "lc_g4ns", 352, 1, 1);
                break;
            case 92: BuildRoom(g, "lc_g5", 356, 1, 1, fixTiles: FixGuardRoomTiles); break;
            case 93: BuildRoom(g, "lc_g7a", 351, 1, 1); break;
            case 110: BuildRoom(g, "lc_g7b", 359, 1, 1, 359, lastKindEndsBattle: true); break;
            default: return 0;
        }
        g.Persistent = true;
        return 1;
    }

    private static void BuildCourt(GenerationState g)
    {
        var doors = new[] {345, 348, 350, 347, 354, 357, 358, 0};
        // Seven column,row pairs come first, then the eight door ids, so spots[14..21] are the
        // doors.
        var positions = new List<int> {2, 5, 7, 5, 12, 5, 17, 5, 22, 5, 27, 5, 32, 5};
        positions.AddRange(doors);
        var spots = positions.ToArray();
        var target = LoadLevel(g, "lc_court");
        var level = target.Level;
        var groupCount = target.GroupCount;
        var progress = g.Context.CourtProgress;
        int bits = progress & 0xff, shifts;
        if (bits != 0)
        {
            groupCount = 0;
            // Finds the highest set bit. For bits 0x04 the loop gives shifts 2, so the party
            // starts at column 7, row 5, which is pixel (240, 88). Any set bit also empties the
            // enemy groups.
            for (shifts = 0; (bits >>= 1) != 0; shifts++) ;
            level.PartyStart = new MapPoint(spots[shifts * 2] * 32 + 16,
                spots[shifts * 2 + 1] * 16 + 8);
            level.PartyFacing = 6;
        }
        // Bits 8 to 14 each select one of the seven columns. The row-3 cell of a selected column
        // has bits 16 and 18 cleared and bits 17 and 19 set.
        var frozenNorthDoors = (progress >> 8) != 0;
        if (frozenNorthDoors)
        {
            for (var i = 0; i < 7; i++)
                if (((progress >> 8) & (1 << i)) != 0)
                {
                    var c = level[spots[i * 2], 3];
                    level[spots[i * 2], 3] = new BattlefieldCell(c.Bits & 0xfffaffffu | 0xa0000);
                }
        }
        level.ExitCards = new LevelExitCards(OuterExitCard, 12, 12, 12, 12);
        var doorIndex = 0;
        for (var i = 0; i < (sbyte)level.ObjectCount; i++)
        {
            var o = level.Object(i);
            // Door objects take door ids in order. The ten-byte spot record picked by the low byte
            // of the object id gets the pixel position of the pair matching the object index, then
            // the byte 4.
            if (o.Type is 7 or 8)
            {
                level.SetObject(i, o with {Room = doors[doorIndex++]});
                var spot = SpotsAt + 10 * (o.Id & 0xff);
                PutWord(level, spot, spots[i * 2] * 32 + 16);
                PutWord(level, spot + 2, spots[i * 2 + 1] * 16 + 8);
                level.Image[spot + 4] = 4;
            }
        }
        g.Save(level);
        ReadTerrain(g, "lc_court.fil");
        if (frozenNorthDoors) g.Terrain[71] = 9;
        MapGroups(g, ReadGroups(g, "lc_court.atv", groupCount), 1, 2);
    }

    /// <summary>
    /// Only the first door object gets doorId; the others get 0. fixTiles runs after the terrain
    /// copy, so its writes take precedence over the member's tiles.
    /// </summary>
    private static void BuildRoom(
        GenerationState g, string member, int doorId, int quality, int count,
        int firstExitCard = OuterExitCard, int droppedGroups = 0,
        Action<TerrainDescription>? fixTiles = null, bool lastKindEndsBattle = false)
    {
        var target = LoadLevel(g, member);
        var level = target.Level;
        level.ExitCards = new LevelExitCards(firstExitCard, InnerExitCard,
            InnerExitCard, InnerExitCard, InnerExitCard);
        var doorIndex = 0;
        for (var i = 0; i < (sbyte)level.ObjectCount; i++)
        {
            var o = level.Object(i);
            if (o.Type is 7 or 8)
                level.SetObject(i, o with {Room = doorIndex++ == 0 ? doorId : 0});
        }
        g.Save(level);
        ReadTerrain(g, member + ".fil");
        fixTiles?.Invoke(g.Terrain);
        MapGroups(g, ReadGroups(g, member + ".atv", target.GroupCount - droppedGroups),
            quality, count, lastKindEndsBattle);
    }

    private static void FixGuardRoomTiles(TerrainDescription terrain)
    {
        terrain[68] = 8;
        terrain[119] = 6;
    }

    /// <summary>
    /// Copies at most 0x33fc bytes into a zeroed image. The group count is read as a signed word
    /// just past that image, or is 0 when the member is too short.
    /// </summary>
    private static Room LoadLevel(GenerationState g, string member)
    {
        var bytes = g.Context.Citadel.Read(member);
        byte[] src = new byte[GroupCountAt];
        bytes.AsSpan(0, Math.Min(bytes.Length, src.Length)).CopyTo(src);
        var count = bytes.Length >= GroupCountAt + 2
            ? (short)(bytes[GroupCountAt] | (bytes[GroupCountAt + 1] << 8)) : (short)0;
        return new Room(new BattlefieldLevel(src), count);
    }

    private static void PutWord(BattlefieldLevel level, int at, int value)
    {
        level.Image[at] = (byte)value;
        level.Image[at + 1] = (byte)(value >> 8);
    }

    /// <summary>
    /// Copies up to 196 bytes; a shorter member leaves the remaining terrain bytes unchanged.
    /// </summary>
    private static void ReadTerrain(GenerationState g, string member)
    {
        var bytes = g.Context.Citadel.Read(member);
        bytes.AsSpan(0, Math.Min(bytes.Length, 196))
            .CopyTo(g.Terrain.Bytes);
    }

    /// <summary>
    /// Records are 30 bytes each. A record cut off by the member's end becomes a default group.
    /// </summary>
    private static List<EnemyGroup> ReadGroups(GenerationState g, string member, int count)
    {
        var bytes = g.Context.Citadel.Read(member);
        var result = new List<EnemyGroup>();
        for (var i = 0; i < count; i++)
        {
            var offset = i * GroupRecordSize;
            result.Add(offset + GroupRecordSize <= bytes.Length
                ? EnemyGroup.FromRecord(bytes.AsSpan(offset, GroupRecordSize))
                : new EnemyGroup());
        }
        return result;
    }

    private static void MapGroups(
        GenerationState g, List<EnemyGroup> groups, int quality, int count,
        bool kindEndsBattle = false)
    {
        foreach (var group in groups)
        {
            // Only the first kind slot is remapped, to the index AddKind returns, and the first
            // count is overwritten. The ends-battle flag is set only for a non-negative index.
            var kind = g.Forces.AddKind(0, group.Kinds[0], quality);
            group.Kinds[0] = (sbyte)kind;
            group.Counts[0] = (sbyte)count;
            if (kindEndsBattle && kind >= 0)
                g.Forces.Kinds[0][kind].EndsBattleWhenKilled = 1;
            g.Forces.Groups[0].Add(group);
        }
    }

}
