/*
 * Holds a formula whose usable ingredients end at the first slot with a zero count.
 */
using System.Collections.Generic;
using System.Linq;

namespace Jalleren.Core.Items;

public sealed record Formula(
    int Index,
    string Name,
    string ShortName,
    string Description,
    int MysticNumber,
    int Risk,
    IReadOnlyList<Ingredient> Slots)
{
    public IEnumerable<Ingredient> Ingredients => Slots.TakeWhile(i => i.Count != 0);

    /// <summary>
    /// Any risk above 1, or a negative one, reads High.
    /// </summary>
    public string RiskName => Risk switch
    {
        0 => "Low",
        1 => "Medium",
        _ => "High",
    };
}
