/*
 * Card 222 sets HoursThrough to 1, as card 212 does. Right is the first of six answers, followed
 * by four Charisma Wrong lines and TurnAway -2.
 */
using Jalleren.Cards;
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>Riddle Door mine tag 27.</summary>
public sealed class RiddleDoor_MineT27 : DwarfRiddleDoor
{
    /// <summary>Card number.</summary>
    public override int Number => 222;
    /// <summary>
    /// Beyond 230, 231, 235 is shared by cards 221 to 226.
    /// </summary>
    protected override (int, int, int) Beyond => (230, 231, 235);
    protected override int HoursThrough => 1;

    protected override MenuLine[] Answers(CardContext c)
    {
        return
        [
            Right(c, 2, true, true),
            Wrong(c, 1, Attribute.Charisma),
            Wrong(c, 1, Attribute.Charisma),
            Wrong(c, 1, Attribute.Charisma),
            Wrong(c, 1, Attribute.Charisma),
            TurnAway(c, -2, "Success is assured."),
        ];
    }
}
