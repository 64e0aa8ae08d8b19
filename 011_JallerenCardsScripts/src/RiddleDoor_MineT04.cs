using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;
/// <summary>
/// Dwarf riddle door; the second answer is right.
/// </summary>
public sealed class RiddleDoor_MineT04 : DwarfRiddleDoor
{
    public override int Number => Cards.RiddleDoor_MineT04;
    protected override (int, int, int) Beyond => (227, 231, 234);
    /// <summary>
    /// Right is second. All three wrong answers test Agility with 1, and TurnAway stays last.
    /// </summary>
    protected override MenuLine[] Answers(CardContext c) => [Wrong(c, 1, Attribute.Agility), Right(c, 2, true, false), Wrong(c, 1, Attribute.Agility), Wrong(c, 1, Attribute.Agility), TurnAway(c)];
}
