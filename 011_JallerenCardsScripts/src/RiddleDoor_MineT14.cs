using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;
/// <summary>
/// Dwarf riddle door; the third answer is right.
/// </summary>
public sealed class RiddleDoor_MineT14 : DwarfRiddleDoor
{
    public override int Number => Cards.RiddleDoor_MineT14;
    protected override (int, int, int) Beyond => (229, 231, 234);
    /// <summary>
    /// Shares the 229 exit set with T12 and T13. The wrong answers test Intelligence.
    /// </summary>
    protected override MenuLine[] Answers(CardContext c) => [Wrong(c, 1, Attribute.Intelligence), Wrong(c, 1, Attribute.Intelligence), Right(c, 2, true, true), TurnAway(c)];
}
