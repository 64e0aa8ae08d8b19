using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;
/// <summary>
/// Dwarf riddle door; the first answer is right.
/// </summary>
public sealed class RiddleDoor_MineT05 : DwarfRiddleDoor
{
    public override int Number => Cards.RiddleDoor_MineT05;
    protected override (int, int, int) Beyond => (227, 231, 234);
    /// <summary>
    /// The shortest door: one right answer, one Constitution test, then TurnAway.
    /// </summary>
    protected override MenuLine[] Answers(CardContext c) => [Right(c, 1, true, false), Wrong(c, 2, Attribute.Endurance), TurnAway(c)];
}
