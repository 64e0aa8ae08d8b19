/*
 * Configures a DwarfRiddleDoor with Beyond (227, 231, 234). The third of five lines is Right(c, 2,
 * false, false), the Wrong lines pass 1 and Intelligence, and the last line turns away.
 */
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;
/// <summary>
/// Dwarf riddle door; the third answer is right.
/// </summary>
public sealed class RiddleDoor_MineT09 : DwarfRiddleDoor
{
    public override int Number => Cards.RiddleDoor_MineT09;
    protected override (int, int, int) Beyond => (227, 231, 234);
    protected override MenuLine[] Answers(CardContext c) => [Wrong(c, 1, Attribute.Intelligence), Wrong(c, 1, Attribute.Intelligence), Right(c, 2, false, false), Wrong(c, 1, Attribute.Intelligence), TurnAway(c)];
}
