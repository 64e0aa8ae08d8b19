/*
 * Card 214 is the last door here whose Beyond ends in 234. Its four answers put Right second,
 * between two Intelligence Wrong lines.
 */
using Jalleren.Cards;
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>Riddle Door mine tag 19.</summary>
public sealed class RiddleDoor_MineT19 : DwarfRiddleDoor
{
    /// <summary>Card number.</summary>
    public override int Number => 214;
    protected override (int, int, int) Beyond => (229, 231, 234);

    protected override MenuLine[] Answers(CardContext c)
    {
        // The list ends with TurnAway -2, as it does in most of these doors.
        return
        [
            Wrong(c, 1, Attribute.Intelligence),
            Right(c, 2, true, true),
            Wrong(c, 1, Attribute.Intelligence),
            TurnAway(c, -2, "Success is assured."),
        ];
    }
}
