/*
 * Card 223 lists seven answers with Right fifth, surrounded by DivineFavor Wrong lines taking 1,
 * and TurnAway -2 last.
 */
using Jalleren.Cards;
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>Riddle Door mine tag 28.</summary>
public sealed class RiddleDoor_MineT28 : DwarfRiddleDoor
{
    /// <summary>Card number.</summary>
    public override int Number => 223;
    /// <summary>
    /// Beyond starts at 230, the red cap card, like every door numbered 221 and above here.
    /// </summary>
    protected override (int, int, int) Beyond => (230, 231, 235);

    protected override MenuLine[] Answers(CardContext c)
    {
        return
        [
            Wrong(c, 1, Attribute.DivineFavor),
            Wrong(c, 1, Attribute.DivineFavor),
            Wrong(c, 1, Attribute.DivineFavor),
            Wrong(c, 1, Attribute.DivineFavor),
            Right(c, 2, true, true),
            Wrong(c, 1, Attribute.DivineFavor),
            TurnAway(c, -2, "Success is assured."),
        ];
    }
}
