using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;
/// <summary>
/// Dwarf riddle door; the third answer is right.
/// </summary>
public sealed class RiddleDoor_MineT02 : DwarfRiddleDoor
{
    public override int Number => Cards.RiddleDoor_MineT02;
    protected override (int, int, int) Beyond => (227, 231, 234);
    /// <summary>
    /// Array order is menu order, so Right at index 2 makes the third answer correct.
    /// </summary>
    protected override MenuLine[] Answers(CardContext c) => [Wrong(c, 2, Attribute.Strength), Wrong(c, 2, Attribute.Strength), Right(c, 1, true, true), Wrong(c, 2, Attribute.Strength), TurnAway(c)];
}
