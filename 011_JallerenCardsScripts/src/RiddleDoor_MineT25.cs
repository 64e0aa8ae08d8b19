/*
 * Card 220 is the only door here that passes Right true and then false, and it is the last card
 * whose Beyond starts at 229.
 */
using Jalleren.Cards;
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>Riddle Door mine tag 25.</summary>
public sealed class RiddleDoor_MineT25 : DwarfRiddleDoor
{
    /// <summary>Card number.</summary>
    public override int Number => 220;
    protected override (int, int, int) Beyond => (229, 231, 235);

    protected override MenuLine[] Answers(CardContext c)
    {
        // There is no TurnAway: the sixth line is an ordinary Agility Wrong carrying the hint that
        // other doors put on TurnAway.
        return
        [
            Wrong(c, 2, Attribute.Agility),
            Right(c, 1, true, false),
            Wrong(c, 2, Attribute.Agility),
            Wrong(c, 2, Attribute.Agility),
            Wrong(c, 2, Attribute.Agility),
            Wrong(c, 2, Attribute.Agility, () => OptionHint.Say("Success is assured.", -2)),
        ];
    }
}
