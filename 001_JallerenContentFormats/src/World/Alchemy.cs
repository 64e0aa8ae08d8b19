/*
 * Models a decoded alchemy asset. By default, RawIngredientSlots is the ingredient list padded
 * with zero entries, or cut, to exactly five slots.
 */
namespace Jalleren.Content.Formats.World;

public sealed record Alchemy(string AssetName, IReadOnlyList<AlchemyFormula> Formulas);

public sealed record AlchemyFormula(int Index, string Description, int MysticalNumber, int RiskFactor, IReadOnlyList<AlchemyIngredient> Ingredients)
{
    public IReadOnlyList<AlchemyIngredient> RawIngredientSlots { get; init; } =
        Ingredients.Concat(Enumerable.Repeat(new AlchemyIngredient(0, 0), 5)).Take(5).ToArray();
}

public sealed record AlchemyIngredient(int Quantity, int ItemCode);
