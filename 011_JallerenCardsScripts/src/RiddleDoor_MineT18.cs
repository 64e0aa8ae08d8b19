/*
 * Card 213 gives seven answers built on DivineFavor, with Right fourth and taking 2, and TurnAway
 * -2 closing the list.
 */
using Jalleren.Cards;
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>Riddle Door mine tag 18.</summary>
public sealed class RiddleDoor_MineT18 : DwarfRiddleDoor
{
    /// <summary>Card number.</summary>
    public override int Number => 213;
    /// <summary>
    /// Beyond is the same triple that cards 210 to 214 use: 229, 231, 234.
    /// </summary>
    protected override (int, int, int) Beyond => (229, 231, 234);

    protected override MenuLine[] Answers(CardContext c)
    {
        return
        [
            Wrong(c, 1, Attribute.DivineFavor),
            Wrong(c, 1, Attribute.DivineFavor),
            Wrong(c, 1, Attribute.DivineFavor),
            Right(c, 2, true, true),
            Wrong(c, 1, Attribute.DivineFavor),
            Wrong(c, 1, Attribute.DivineFavor),
            TurnAway(c, -2, "Success is assured."),
        ];
    }
}
