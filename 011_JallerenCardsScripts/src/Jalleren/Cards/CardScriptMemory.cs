namespace Jalleren.Cards;

/// <summary>
/// The card-level memory shared by the card interpreters: the battle words.
/// </summary>
public sealed class CardScriptMemory(Jalleren.Core.Battles.BattleOrders orders)
{
    /// <summary>
    /// The battle words — the mode, the enemy, the seed and the three
    /// enemy-type cells — backed by the battle orders.
    /// </summary>
    public BattleWords Battle { get; } = new(orders);
}

/// <summary>
/// The card-level battle words by their engine names: the order register and
/// the enemy-type cells.
/// </summary>
public sealed class BattleWords(Jalleren.Core.Battles.BattleOrders orders)
{
    /// <summary>
    /// The words keep no values of their own. Every read and write goes straight to these orders,
    /// so any other holder of the same orders sees a change at once. Word76C, Word76E and Word770
    /// are EnemyTypes cells 0, 1 and 2.
    /// </summary>
    private readonly Jalleren.Core.Battles.BattleOrders _orders = orders;

    /// <c>battle_mode</c>.
    public int Mode { get => _orders.Mode; set => _orders.Mode = value; }

    /// <c>battle_enemy</c>.
    public int Enemy { get => _orders.Enemy; set => _orders.Enemy = value; }

    /// <c>battle_random</c> — the seed.
    public int Seed { get => _orders.Seed; set => _orders.Seed = value; }

    /// <c>word_76C</c> — the first enemy type.
    public int Word76C { get => _orders.EnemyTypes[0]; set => _orders.EnemyTypes[0] = value; }

    /// <c>word_76E</c>.
    public int Word76E { get => _orders.EnemyTypes[1]; set => _orders.EnemyTypes[1] = value; }

    /// <c>word_770</c>.
    public int Word770 { get => _orders.EnemyTypes[2]; set => _orders.EnemyTypes[2] = value; }

    /// <summary>The battle's flag bits, ORed in by the cards.</summary>
    public int Flags { get => _orders.Flags; set => _orders.Flags = value; }

    /// <summary>The three enemy-type cells by index, as the cards fill them.</summary>
    public int[] Parameters => _orders.EnemyTypes;
}
