using Jalleren.Content;
using Jalleren.Content.Formats.World;
using Jalleren.Core.Items;

namespace Jalleren.Presentation;

/// <summary>
/// The alchemist's formulas as the screens use them: the recipes of DARKLAND.ALC joined with their
/// full and short names from the world's list (DARKLAND.LST), loaded once and shared by the alchemy,
/// character sheet and camp screens.
/// </summary>
public static class FormulaBook
{
    /// <summary>Reads every formula; a formula the list has no name for is named blank.</summary>
    public static IReadOnlyList<Formula> Load(GameFiles files, WorldData world)
    {
        var names = world.Items.Formulae;
        return AlchemyDecoder.DecodeBytes(files.Read("DARKLAND.ALC"), "DARKLAND.ALC").Formulas
            .Select(f => new Formula(f.Index,
                f.Index < names.Count ? names[f.Index].FullName : "",
                f.Index < names.Count ? names[f.Index].ShortName : "",
                f.Description, f.MysticalNumber, f.RiskFactor,
                f.RawIngredientSlots.Select(i => new Ingredient(i.Quantity, i.ItemCode)).ToList()))
            .ToList();
    }
}
