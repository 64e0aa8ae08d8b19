using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;
/// <summary>
/// Dwarf riddle door; the second answer is right.
/// </summary>
public sealed class RiddleDoor_MineT03 : DwarfRiddleDoor
{
    public override int Number => Cards.RiddleDoor_MineT03;
    protected override (int, int, int) Beyond => (227, 231, 234);
    /// <summary>
    /// Three answers plus TurnAway. Both wrong answers test Strength with 1.
    /// </summary>
    protected override MenuLine[] Answers(CardContext c) => [Wrong(c, 1, Attribute.Strength), Right(c, 2, true, false), Wrong(c, 1, Attribute.Strength), TurnAway(c)];
}
