using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;
/// <summary>
/// Dwarf riddle door; the second answer is right.
/// </summary>
public sealed class RiddleDoor_MineT07 : DwarfRiddleDoor
{
    public override int Number => Cards.RiddleDoor_MineT07;
    protected override (int, int, int) Beyond => (227, 231, 234);
    /// <summary>
    /// Only one wrong answer, testing Constitution, sits before the right one.
    /// </summary>
    protected override MenuLine[] Answers(CardContext c) => [Wrong(c, 1, Attribute.Endurance), Right(c, 2, true, true), TurnAway(c)];
}
