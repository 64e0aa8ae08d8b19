/*
 * Card 211 offers ten answers: Right sits sixth, taking 2, and the other eight before TurnAway are
 * all Wrong lines taking 1 and Strength.
 */
using Jalleren.Cards;
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>Riddle Door mine tag 16.</summary>
public sealed class RiddleDoor_MineT16 : DwarfRiddleDoor
{
    /// <summary>Card number.</summary>
    public override int Number => 211;
    protected override (int, int, int) Beyond => (229, 231, 234);

    protected override MenuLine[] Answers(CardContext c)
    {
        // Wrong takes 1 wherever Right takes 2, the pattern most of these doors follow.
        return
        [
            Wrong(c, 1, Attribute.Strength),
            Wrong(c, 1, Attribute.Strength),
            Wrong(c, 1, Attribute.Strength),
            Wrong(c, 1, Attribute.Strength),
            Wrong(c, 1, Attribute.Strength),
            Right(c, 2, true, true),
            Wrong(c, 1, Attribute.Strength),
            Wrong(c, 1, Attribute.Strength),
            Wrong(c, 1, Attribute.Strength),
            TurnAway(c, -2, "Success is assured."),
        ];
    }
}
