using Jalleren.Core.Battles;
using Jalleren.Core.Battles.Generation;
using Jalleren.Core.Items;
using Jalleren.Core.Randomness;

namespace Jalleren.Tests.CoreBattles;

/// <summary>Battlefield generation through <see cref="BattlefieldBuilder.Build"/>, for every kind of place.</summary>
public class BattlefieldTests
{
    /// <summary>
    /// A prepared-map archive for the test: every member is the same open field with the group
    /// markers 1 to 9 (marker n is keyed n + 11).
    /// </summary>
    internal sealed class OpenMaps : IBattlefieldMaps
    {
        public BattlefieldLevel Load(string member)
        {
            var level = new BattlefieldLevel();
            for (int x = 0; x < BattlefieldLevel.Size; x++)
            for (int y = 0; y < BattlefieldLevel.Size; y++)
            {
                level[x, y] = new BattlefieldCell(0);
                level.SetFloorByte(x, y, 16);
            }
            level.PartyStart = MapPoint.CentreOf(20, 20);
            for (int n = 1; n < 10; n++)
                level.SetObject(n, new BattlefieldObject(n * 64, 320, 32, 16, BattlefieldObject.GroupMarker, 0, n + 11, 0));
            return level;
        }
    }

    /// <summary>The Citadel's rooms for the test: the open field with one stored group, the group record, blank terrain.</summary>
    sealed class CitadelRooms : ICitadelFiles
    {
        public byte[] Read(string member) =>
            member.EndsWith(".atv") ? new EnemyGroup { X = 320, Y = 160, Spread = 16, Room = 0, Kinds = { [0] = 5 } }.ToRecord()
            : member.EndsWith(".fil") ? new TerrainDescription().Bytes
            : [.. new OpenMaps().Load(member).Image, 1, 0];
    }

    /// <summary>82 enemy types over 71 templates that carry a weapon, an item table and blank combat tables.</summary>
    internal static BattlefieldContext Context(IBattlefieldMaps maps) => new()
    {
        Citadel = new CitadelRooms(),
        Enemies = new EnemyCatalogue(
            [.. Enumerable.Range(0, 71).Select(i => new EnemyTemplate
            {
                Index = i, VariantCount = 1, ColourSchemes = 1, PalettesPerScheme = 1,
                Attributes = [30, 30, 30, 30, 30, 30, 30],
                WeaponTypes = [1, -1, -1, -1, -1, -1], WeaponItems = [1, -1, -1, -1, -1, -1],
                ArmourTypes = [-1, -1], ArmourItems = [-1, -1], ShieldType = -1, MissileType = -1,
            })],
            [.. Enumerable.Range(0, 82).Select(i => new EnemyType { Index = i, Template = (short)(i % 71), Flags = 1 })]),
        Items = [.. Enumerable.Range(0, 256).Select(i => new ItemDefinition(i, $"item{i}", $"i{i}", i, 0, 1, 25, 10))],
        Tables = new CombatTables(new byte[CombatTables.Length], new byte[16]),
        Maps = maps,
        Random = new MscRandom(1),
        Location = 7,
    };

    [Theory]
    [InlineData(0, BattlefieldGenerator.Castle)]
    [InlineData(10, BattlefieldGenerator.Mine)]
    [InlineData(17, BattlefieldGenerator.City)]
    [InlineData(46, BattlefieldGenerator.Wilderness)]
    [InlineData(94, BattlefieldGenerator.TemplarFortress)]
    [InlineData(95, BattlefieldGenerator.Tombs)]
    [InlineData(96, BattlefieldGenerator.DragonCave)]
    [InlineData(88, BattlefieldGenerator.Baphomet)]
    [InlineData(9, BattlefieldGenerator.Empty)]
    public void EachKindOfPlaceBuildsAFieldWithTheEnemies(int battlefield, BattlefieldGenerator kind)
    {
        Assert.Equal(kind, BattlefieldBuilder.Generator(battlefield));
        var field = BattlefieldBuilder.Build(Context(new OpenMaps()), battlefield, 3,
            [(5, 1, 4), (6, 1, 2)]);

        Assert.NotEmpty(field.Levels);
        var start = field.Levels[field.StartLevel];
        Assert.False(start[start.PartyStart.Column, start.PartyStart.Row].IsVoid);
        Assert.Contains(field.Forces.Groups, groups => groups.Count > 0);
    }

    /// <summary>The generated castles and mines: every exit leads to an open cell of a level that was built.</summary>
    [Theory]
    [InlineData(0, 8)]
    [InlineData(0, 11)]
    [InlineData(10, 8)]
    [InlineData(10, 11)]
    public void CastleAndMineExitsLeadToOpenCellsOfBuiltLevels(int battlefield, int seed)
    {
        var field = BattlefieldBuilder.Build(Context(new OpenMaps()), battlefield, seed, [(5, 1, 4)]);

        Assert.True(field.Persistent);
        // Seeds 8 and 11 give two and three levels: one way down and one way up between each pair.
        Assert.Equal(2 * (field.Levels.Count - 1), field.Levels.Sum(l => l.ExitCount));
        Assert.True(field.Levels.Count > 1);
        foreach (var level in field.Levels)
            for (int i = 0; i < level.ExitCount; i++)
            {
                var exit = level.Exit(i);
                int target = (sbyte)exit[6];
                Assert.InRange(target, 0, field.Levels.Count - 1);
                var arrival = new MapPoint(BitConverter.ToInt16(exit[8..]), BitConverter.ToInt16(exit[10..]));
                Assert.False(field.Levels[target][arrival.Column, arrival.Row].IsVoid);
            }
    }
}
