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
