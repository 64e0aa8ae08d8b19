/*
 * Drives the merchant-leader card. Five entries are enabled, and the first calls Charm with a
 * chance of 100 for the party leader. The other enabled entries pass an hour, show a text, and
 * either stay on this card or go to c.ReturnCard; entry 6 passes zero hours before returning.
 * Charm practices SpeakCommon on the leader, passing 7 on success and 0 on failure.
 */
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Swaying the leader of a city's merchants; the party leader's charm decides
/// how the meeting goes.
/// </summary>
public sealed class SwayingAMerchantLeader : Card
{
    private const int Picture = 356;
    public override int Number => Cards.SwayingAMerchantLeader;

    public override int Run(CardContext c)
    {
        Show(c, Picture); c.Next = Number;
        var menu = Menu(c, 0);
        menu.Enable(0, 1, 2, 3, 6);
        return menu.Run([
            new MenuLine(() => Charm(c, 100), () => OptionHint.ChanceOf(100, c.Leader)),
            new MenuLine(() => { c.PassHours(1); c.Screen.Text(4, TextFrame.BlankPage); c.Next = Number; },
                () => OptionHint.Say("Success is assured.", c.Leader)),
            new MenuLine(() => { c.PassHours(1); c.Screen.Text(5, TextFrame.BlankPage); c.Next = c.ReturnCard; },
                () => OptionHint.Say("Success is assured.", c.Leader)),
            new MenuLine(() => { c.PassHours(1); c.Screen.Text(2); c.Next = c.ReturnCard; },
                () => OptionHint.Say("Success is assured.", c.Leader)),
            new MenuLine(() => { }),
            new MenuLine(() => { }),
            new MenuLine(() => { c.PassHours(0); c.Next = c.ReturnCard; }),
            new MenuLine(() => TheEnd(c)), new MenuLine(() => TheEnd(c)), new MenuLine(() => TheEnd(c))
        ]);
    }

    private static void Charm(CardContext c, int chance)
    {
        c.PassHours(1);
        // Time passes before the roll, and success needs a draw no greater than chance.
        int draw = c.Random(100);
        if (draw <= chance)
        {
            c.Screen.Text(1); c.PracticeSkill(c.Leader, Skill.SpeakCommon, 7, 7, -1);
        }
        else
        {
            // chance / 3 is integer division, so a chance of 100 gives 33.
            c.Screen.Text(chance / 3 >= draw ? 3 : 2);
            c.PracticeSkill(c.Leader, Skill.SpeakCommon, 0, 7, -1);
        }
        c.Next = Cards.SwayingAMerchantLeader;
    }

    private static void TheEnd(CardContext c)
    {
        c.Screen.Text(0); c.PassHours(0); c.Next = 98;
    }
}
