using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;
/// <summary>
/// Dwarf riddle door; the first answer is right.
/// </summary>
public sealed class RiddleDoor_MineT11 : DwarfRiddleDoor
{
    public override int Number => Cards.RiddleDoor_MineT11;
    protected override (int, int, int) Beyond => (227, 231, 234);
    /// <summary>
    /// Right comes first. Two Agility tests follow, then TurnAway.
    /// </summary>
    protected override MenuLine[] Answers(CardContext c) => [Right(c, 2, true, true), Wrong(c, 1, Attribute.Agility), Wrong(c, 1, Attribute.Agility), TurnAway(c)];
}
