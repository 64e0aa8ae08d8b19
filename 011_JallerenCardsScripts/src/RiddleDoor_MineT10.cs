using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;
/// <summary>
/// Dwarf riddle door; the first answer is right, the other two shift.
/// </summary>
public sealed class RiddleDoor_MineT10 : DwarfRiddleDoor
{
    public override int Number => Cards.RiddleDoor_MineT10;
    protected override (int, int, int) Beyond => (227, 231, 234);
    /// <summary>
    /// The two Shifting answers swap their first two numbers. TurnAway here takes the party leader.
    /// </summary>
    protected override MenuLine[] Answers(CardContext c) => [Right(c, 2, true, true), Shifting(c, 2, 3, 2, 1, Attribute.Strength), Shifting(c, 3, 2, 2, 1, Attribute.Strength), TurnAway(c, c.Leader)];
}
