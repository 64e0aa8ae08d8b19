using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;
/// <summary>
/// Card 291: the witch at your mercy. Each of her offers plays out and sends
/// the party back to the map.
/// </summary>
public sealed class WitchAtYourMercy : Card
{
    public override int Number => 291;

    public override int Run(CardContext c)
    {
        Show(c, 162);
        c.Next = Number;

        var menu = Menu(c, 0, true);
        menu.Set(OptionState.Enabled, 0, 1, 2, 3, 4);

        // Started before the menu, so the quest begins whichever offer is taken.
        c.StartQuest7();
        c.Variables.Chosen[0] = c.Leader;

        menu.Popup = () => c.MemberPopupHint("Success is assured.");

        return menu.Run(
            new MenuLine(_ => TheStrengthRoots(c), Unknown),
            new MenuLine(_ => HerFormulas(c), Unknown),
            new MenuLine(_ =>
            {
                // The location is set before the text is shown and before the party leaves for the
                // map.
                c.Variables.Location = c.SabbatSite();
                c.Screen.Text(3, TextFrame.OnPicture);
                c.PassHours(1);
                c.LeaveForTheMap();
            }, Unknown),
            new MenuLine(_ =>
            {
                c.Screen.Text(4, TextFrame.OnPicture);
                c.PassHours(1);
                c.LeaveForTheMap();
            }, Unknown),
            new MenuLine(_ => HerPenance(c), Unknown),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }));
    }

    private static OptionHint Unknown() => OptionHint.Say("You can always encounter the unknown");

    /// <summary>
    /// The first offer: the leader is lost to the party.
    /// </summary>
    private static void TheStrengthRoots(CardContext c)
    {
        // The leader is read once, before the member is removed.
        int leader = c.Leader;
        c.Variables.Chosen[0] = leader;

        c.PassHours(2);
        c.Screen.Text(1, TextFrame.OnPicture);

        c.SetStatus(leader, CharacterStatus.Dead);
        c.DeleteMember(leader);
        c.PassHours();
        c.LeaveForTheMap();
    }

    /// <summary>
    /// The second offer: her formulas. Three random pieces of knowledge are
    /// given for every member still alive; then the time passes until 18:00.
    /// </summary>
    private static void HerFormulas(CardContext c)
    {
        // The three draws are independent and may repeat, giving fewer than three distinct pieces.
        int given = c.Random(3 * 66);
        int second = c.Random(3 * 66);
        int third = c.Random(3 * 66);

        // Only slots 0 to 3 are checked, and each living member's draws are spread over other
        // slots too.
        for (int member = 0; member < 4; member++)
        {
            if (c.Status(member) == CharacterStatus.Dead) continue;

            SetFormulaBit(c, member, given);
            SetFormulaBit(c, member, second);
            SetFormulaBit(c, member, third);
        }

        c.Screen.Text(2, TextFrame.OnPicture);
        c.PassHours(c.HoursUntil(18));
        c.LeaveForTheMap();
    }

    private static void SetFormulaBit(CardContext c, int member, int n)
    {
        // For example, member 0 with n = 100 gives bit 33 and sub 1, which is formula 11 * 3 + 1 =
        // 34 of slot 1. Member 3 with n = 150 gives bit 116 and sub 0, which is saint 6 * 8 + 7 =
        // 55 of slot 0.
        int bit = member * 22 + n / 3;
        int sub = n % 3;
        if (bit < 110)
            c.State.Party.Slot(bit / 22).Formulas.Add(bit % 22 * 3 + sub);
        else
        {
            int saint = bit - 110;
            c.State.Party.Slot(saint / 20).Saints.Add(saint % 20 * 8 + 7 - sub);
        }
    }

    /// <summary>
    /// The fifth offer: her penance. The time passes until 5:00, and the party
    /// gains in skill 9 and attribute 6.
    /// </summary>
    private static void HerPenance(CardContext c)
    {
        c.Screen.Text(5, TextFrame.OnPicture);

        // For example, from 22:00 this passes 7 hours, to 5:00.
        c.PassHours(c.HoursUntil(5));
        c.PracticeSkill(-2, 9, 1, 20, 1);
        c.AddAttribute(-2, 6, 35);
        c.LeaveForTheMap();
    }
}
