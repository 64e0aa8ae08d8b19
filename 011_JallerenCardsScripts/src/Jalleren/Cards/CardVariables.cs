using Jalleren.Core.Economy;

namespace Jalleren.Cards;

/// <summary>
/// The card game's variable block: locations, money, numbers, conditions,
/// choices, support and the name and text tables the cards fill.
/// </summary>
public sealed class CardVariables
{
    public int Item { get; set; }

    /// <summary>
    /// The block as the program starts it: both locations at zero and every
    /// choice cleared.
    /// </summary>
    public static CardVariables ProgramStart()
    {
        // Both locations start at zero here rather than at the -1 the properties default to.
        var variables = new CardVariables { Location = 0, Location2 = 0 };
        // Zeroes the 0 to 4 sequence that Chosen is created with, so at program start every choice
        // reads 0.
        Array.Clear(variables.Chosen);
        return variables;
    }

    public int CityLocation { get; set; }

    /// <summary>
    /// The first location cell; -1 until a card sets it.
    /// </summary>
    public int Location { get; set; } = -1;

    /// <summary>
    /// The second location cell; -1 until a card sets it.
    /// </summary>
    public int Location2 { get; set; } = -1;

    public Money[] Money { get; } = new Money[5];

    public int[] Numbers { get; } = new int[2];

    public bool[] Conditions { get; } = new bool[10];

    /// <summary>
    /// Each cell starts holding its own index, and keeps it only until ProgramStart clears it.
    /// </summary>
    public int[] Chosen { get; } = [0, 1, 2, 3, 4];

    public int[] Support { get; } = new int[7];

    /// <summary>
    /// The five name cells the cards write, empty until set.
    /// </summary>
    public string[] Named { get; init; } = ["", "", "", "", ""];

    /// <summary>
    /// Four text cells, empty until set.
    /// </summary>
    public string[] Texts { get; } = ["", "", "", ""];
}
