/*
 * Configures a DwarfRiddleDoor with Beyond (229, 231, 234). Three Wrong lines pass 2 and
 * Endurance, the fourth line is Right(c, 1, true, true), and the fifth turns away.
 */
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;
/// <summary>
/// Dwarf riddle door; the fourth answer is right.
/// </summary>
public sealed class RiddleDoor_MineT12 : DwarfRiddleDoor
{
    public override int Number => Cards.RiddleDoor_MineT12;
    protected override (int, int, int) Beyond => (229, 231, 234);
    protected override MenuLine[] Answers(CardContext c) => [Wrong(c, 2, Attribute.Endurance), Wrong(c, 2, Attribute.Endurance), Wrong(c, 2, Attribute.Endurance), Right(c, 1, true, true), TurnAway(c)];
}
