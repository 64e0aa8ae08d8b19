/*
 * Card 210, the lowest-numbered door here, names 229, 231 and 234 in Beyond, the first being the
 * dwarf king card.
 */
using Jalleren.Cards;
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>Riddle Door mine tag 15.</summary>
public sealed class RiddleDoor_MineT15 : DwarfRiddleDoor
{
    /// <summary>Card number.</summary>
    public override int Number => 210;
    protected override (int, int, int) Beyond => (229, 231, 234);

    /// <summary>
    /// The last two answers bypass the base helpers. Both mark the leader in Chosen[0] and show
    /// text 2, and they differ only in their hint.
    /// </summary>
    private static void ShowTheCurse(CardContext c)
    {
        c.Variables.Chosen[0] = c.Leader;
        c.Screen.Text(2, TextFrame.OnPicture);
    }

    /// <summary>
    /// Wrong takes 2 where Right takes 1, a pairing shared with cards 217, 218 and 220.
    /// </summary>
    protected override MenuLine[] Answers(CardContext c)
    {
        return
        [
            Wrong(c, 2, Attribute.Agility),
            Wrong(c, 2, Attribute.Agility),
            Wrong(c, 2, Attribute.Agility),
            Right(c, 1, true, true),
            new MenuLine(() => ShowTheCurse(c), () => DwarfRiddleDoor.Unknown(c)),
            new MenuLine(() => ShowTheCurse(c),
                () => OptionHint.Say("Success is assured.", -2)),
        ];
    }
}
