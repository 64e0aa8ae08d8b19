/*
 * Card 215 is the first door whose Beyond ends in 235 rather than 234, a change every later card
 * here keeps.
 */
using Jalleren.Cards;
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>Riddle Door mine tag 20.</summary>
public sealed class RiddleDoor_MineT20 : DwarfRiddleDoor
{
    /// <summary>Card number.</summary>
    public override int Number => 215;
    protected override (int, int, int) Beyond => (229, 231, 235);

    protected override MenuLine[] Answers(CardContext c)
    {
        // TurnAway gets c.Leader instead of -2, which only card 225 also does.
        return
        [
            Wrong(c, 1, Attribute.Agility),
            Right(c, 2, true, true),
            Wrong(c, 1, Attribute.Agility),
            TurnAway(c, c.Leader, "Success is assured."),
        ];
    }
}
