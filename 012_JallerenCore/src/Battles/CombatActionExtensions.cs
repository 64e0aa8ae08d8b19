/*
 * Checks that an action has every bit of the mask set.
 */
namespace Jalleren.Core.Battles;

public static class CombatActionExtensions
{
    public static bool Has(this CombatAction action, CombatAction mask) =>
        (action & mask) == mask;
}
