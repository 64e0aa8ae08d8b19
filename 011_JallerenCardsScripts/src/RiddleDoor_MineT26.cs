/*
 * Card 221 is the first door whose Beyond starts at 230, the red cap card, instead of 229. It has
 * nine answers, with Right seventh.
 */
using Jalleren.Cards;
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>Riddle Door mine tag 26.</summary>
public sealed class RiddleDoor_MineT26 : DwarfRiddleDoor
{
    /// <summary>Card number.</summary>
    public override int Number => 221;
    protected override (int, int, int) Beyond => (230, 231, 235);

    protected override MenuLine[] Answers(CardContext c)
    {
        // The last three lines carry the same custom hint text, on the Right line, the final Wrong
        // and TurnAway alike.
        return
        [
            Wrong(c, 1, Attribute.Strength),
            Wrong(c, 1, Attribute.Strength),
            Wrong(c, 1, Attribute.Strength),
            Wrong(c, 1, Attribute.Strength),
            Wrong(c, 1, Attribute.Strength),
            Wrong(c, 1, Attribute.Strength),
            Right(c, 2, true, true, () => OptionHint.Say("screwed up.", -2)),
            Wrong(c, 1, Attribute.Strength, () => OptionHint.Say("screwed up.", -2)),
            TurnAway(c, -2, "screwed up."),
        ];
    }
}
