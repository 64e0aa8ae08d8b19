namespace Jalleren.Core.Battles;

/// <summary>A level's floor, activations and enemies bytestreams.</summary>
/// <param name="Floor">The floor bytestream ($20).</param>
/// <param name="Activations">The activations bytestream ($22).</param>
/// <param name="Enemies">The enemies bytestream ($23).</param>
public sealed record LevelFiles(byte[] Floor, byte[] Activations, byte[] Enemies);

/// <summary>The orders for a battle, laid down by the previous phase. The battle draws its
/// random choices from one seeded stream: the same seed gives the same battle.
/// </summary>
public sealed class BattleOrders
{
    /// <summary>The fight mode.</summary>
    public int Mode { get; set; }

    /// <summary>Select an enemy (an index into the type tables).</summary>
    public int Enemy { get; set; }

    /// <summary>The enemy types of a pack (up to three).</summary>
    public int[] EnemyTypes { get; } = new int[3];

    /// <summary>The seed of the battle's random stream.</summary>
    public int Seed { get; set; }

    /// <summary>The battle's flag bits.</summary>
    public int Flags { get; set; }

    /// <summary>The battle's result: 1 victory, 2 defeat, 3 retreat, 4 surrender.</summary>
    public int Result { get; set; }
}

/// <summary>
/// A battle in progress as the save keeps it: the battle variables, the levels' bytestreams, the
/// terrain and loot work files, and the header of packed sizes the last write left.
/// </summary>
public sealed class BattleFile
{
    /// <summary>The battle variables (6520 bytes); byte 0 is 1 while a battle is running.</summary>
    public byte[] Variables { get; set; } = new byte[6520];

    /// <summary>The levels' floor, activations and enemies.</summary>
    public List<LevelFiles> Levels { get; } = [];

    /// <summary>The terrain work file; null when there is none.</summary>
    public byte[]? Terrain { get; set; }

    /// <summary>The loot work file; null when there is none.</summary>
    public byte[]? Loot { get; set; }

    /// <summary>The 21 header words: the packed and unpacked sizes of the blocks.</summary>
    public ushort[] Header { get; } = new ushort[21];

    /// <summary>The compressor the save writer keeps here, so later writes reuse it.</summary>
    public object? Compressor { get; set; }
}
