/*
 * Card 217 puts Right second, taking 1, between two Charisma Wrong lines that take 2, and ends
 * with TurnAway -2.
 */
using Jalleren.Cards;
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>Riddle Door mine tag 22.</summary>
public sealed class RiddleDoor_MineT22 : DwarfRiddleDoor
{
    /// <summary>Card number.</summary>
    public override int Number => 217;
    protected override (int, int, int) Beyond => (229, 231, 235);

    /// <summary>
    /// There are four answers in all, the same count as cards 212, 214 and 215.
    /// </summary>
    protected override MenuLine[] Answers(CardContext c)
    {
        return
        [
            Wrong(c, 2, Attribute.Charisma),
            Right(c, 1, true, true),
            Wrong(c, 2, Attribute.Charisma),
            TurnAway(c, -2, "Success is assured."),
        ];
    }
}
