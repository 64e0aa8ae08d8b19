/*
 * Card 219 gives six answers: Intelligence Wrong lines taking 1 surround Right, which takes 2 in
 * fourth place, and TurnAway -2 comes last.
 */
using Jalleren.Cards;
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>Riddle Door mine tag 24.</summary>
public sealed class RiddleDoor_MineT24 : DwarfRiddleDoor
{
    /// <summary>Card number.</summary>
    public override int Number => 219;
    /// <summary>
    /// Beyond is 229, 231, 235, the triple shared with cards 215 to 220.
    /// </summary>
    protected override (int, int, int) Beyond => (229, 231, 235);

    protected override MenuLine[] Answers(CardContext c)
    {
        return
        [
            Wrong(c, 1, Attribute.Intelligence),
            Wrong(c, 1, Attribute.Intelligence),
            Wrong(c, 1, Attribute.Intelligence),
            Right(c, 2, true, true),
            Wrong(c, 1, Attribute.Intelligence),
            TurnAway(c, -2, "Success is assured."),
        ];
    }
}
