/*
 * Card 212 is one of two doors here, with card 222, that override HoursThrough, setting it to 1.
 */
using Jalleren.Cards;
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>Riddle Door mine tag 17.</summary>
public sealed class RiddleDoor_MineT17 : DwarfRiddleDoor
{
    /// <summary>Card number.</summary>
    public override int Number => 212;
    protected override (int, int, int) Beyond => (229, 231, 234);
    protected override int HoursThrough => 1;

    protected override MenuLine[] Answers(CardContext c)
    {
        // The first two answers use Shifting with their first two numbers swapped, 3 then 4
        // against 4 then 3; Right comes third.
        return
        [
            Shifting(c, 3, 4, 2, 1, Attribute.Charisma),
            Shifting(c, 4, 3, 2, 1, Attribute.Charisma),
            Right(c, 2, true, true),
            TurnAway(c, -2, "Success is assured."),
        ];
    }
}
