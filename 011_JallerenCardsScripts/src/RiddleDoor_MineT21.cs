/*
 * Card 216 is the only door here that calls Right with false and false. Three Strength Wrong lines
 * come before it and TurnAway -2 follows it.
 */
using Jalleren.Cards;
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>Riddle Door mine tag 21.</summary>
public sealed class RiddleDoor_MineT21 : DwarfRiddleDoor
{
    /// <summary>Card number.</summary>
    public override int Number => 216;
    /// <summary>
    /// Beyond keeps the 229, 231, 235 triple shared by cards 215 to 220.
    /// </summary>
    protected override (int, int, int) Beyond => (229, 231, 235);

    protected override MenuLine[] Answers(CardContext c)
    {
        return
        [
            Wrong(c, 1, Attribute.Strength),
            Wrong(c, 1, Attribute.Strength),
            Wrong(c, 1, Attribute.Strength),
            Right(c, 2, false, false),
            TurnAway(c, -2, "Success is assured."),
        ];
    }
}
