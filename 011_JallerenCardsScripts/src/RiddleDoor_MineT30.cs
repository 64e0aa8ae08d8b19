/*
 * Card 225 puts Right first, then three Agility Wrong lines, and gives TurnAway c.Leader rather
 * than -2, as card 215 does.
 */
using Jalleren.Cards;
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>Riddle Door mine tag 30.</summary>
public sealed class RiddleDoor_MineT30 : DwarfRiddleDoor
{
    /// <summary>Card number.</summary>
    public override int Number => 225;
    /// <summary>
    /// Beyond is 230, 231, 235, as it is for cards 221 to 226.
    /// </summary>
    protected override (int, int, int) Beyond => (230, 231, 235);

    protected override MenuLine[] Answers(CardContext c)
    {
        return
        [
            Right(c, 2, true, true),
            Wrong(c, 1, Attribute.Agility),
            Wrong(c, 1, Attribute.Agility),
            Wrong(c, 1, Attribute.Agility),
            TurnAway(c, c.Leader, "Success is assured."),
        ];
    }
}
