/*
 * Configures a DwarfRiddleDoor with Beyond (227, 231, 234). The second of six lines is Right(c, 2,
 * true, true), the four Wrong lines pass 1 and Agility, and the last line turns away.
 */
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;
/// <summary>
/// Dwarf riddle door; the second answer is right.
/// </summary>
public sealed class RiddleDoor_MineT08 : DwarfRiddleDoor
{
    public override int Number => Cards.RiddleDoor_MineT08;
    protected override (int, int, int) Beyond => (227, 231, 234);
    protected override MenuLine[] Answers(CardContext c) => [Wrong(c, 1, Attribute.Agility), Right(c, 2, true, true), Wrong(c, 1, Attribute.Agility), Wrong(c, 1, Attribute.Agility), Wrong(c, 1, Attribute.Agility), TurnAway(c)];
}
