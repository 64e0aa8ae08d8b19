/*
 * Card 226, the highest-numbered door here, has the shortest list: Right, one Strength Wrong line
 * and TurnAway -2.
 */
using Jalleren.Cards;
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>Riddle Door mine tag 31.</summary>
public sealed class RiddleDoor_MineT31 : DwarfRiddleDoor
{
    /// <summary>Card number.</summary>
    public override int Number => 226;
    protected override (int, int, int) Beyond => (230, 231, 235);

    protected override MenuLine[] Answers(CardContext c)
    {
        // Like every door here, its number is its mine tag plus 195: 31 + 195 = 226.
        return
        [
            Right(c, 2, true, true),
            Wrong(c, 1, Attribute.Strength),
            TurnAway(c, -2, "Success is assured."),
        ];
    }
}
