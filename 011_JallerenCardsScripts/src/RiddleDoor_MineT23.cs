/*
 * Card 218 has no TurnAway. Its list ends with two Right lines that have the same arguments, the
 * last one given its own hint.
 */
using Jalleren.Cards;
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>Riddle Door mine tag 23.</summary>
public sealed class RiddleDoor_MineT23 : DwarfRiddleDoor
{
    /// <summary>Card number.</summary>
    public override int Number => 218;
    protected override (int, int, int) Beyond => (229, 231, 235);

    protected override MenuLine[] Answers(CardContext c)
    {
        // Both Right lines take 1, matching the 2 passed to the DivineFavor Wrong lines.
        return
        [
            Wrong(c, 2, Attribute.DivineFavor),
            Wrong(c, 2, Attribute.DivineFavor),
            Right(c, 1, true, true),
            Right(c, 1, true, true, () => OptionHint.Say("Success is assured.", -2)),
        ];
    }
}
