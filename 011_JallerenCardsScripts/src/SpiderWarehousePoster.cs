/*
 * Runs card 360, a poster that leads to a warehouse. The party can ask the locals, take a fee into
 * the purse, enter the warehouse at night or by day, or walk away at a cost in reputation and
 * skill. Most exits go through ToTheStreets, which picks card 9 by day and 10 at night. The first
 * option instead returns to the saved card, and a battle result of 3 or 4 blocks with 13.
 */
using System;
using Jalleren.Core.Time;

namespace Jalleren.Cards.Scripts;

public sealed class SpiderWarehousePoster : Card
{
    public override int Number => 360;

    private const int Picture = 0;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2);
        // The fee is 2 plus the roll: a roll of 3 gives 5, which TakeTheFee adds to the purse.
        c.Variables.Numbers[0] = c.Random(5) + 2;
        c.SetCardItems(95, 96, 101, 97);
        c.SetCardSaints(0, 89, 97, 128);
        var assured = OptionHint.Saying(CardTexts.SuccessAssured);
        Func<OptionHint> popup = () => c.MemberPopupHint(CardTexts.SuccessAssured);
        return menu.Run(
            new MenuLine(_ => { c.Next = c.State.SavedCard; }, assured, popup),
            new MenuLine(_ =>
            {
                c.Screen.Text(c.IsDaylight ? 1 : 2, TextFrame.OnPicture);
                c.Screen.Text(5, TextFrame.OnPicture);
                menu.Offer(6, 3, 4);
            }, assured, popup),
            new MenuLine(chance => AskTheLocals(c, menu, chance), () => LocalsChance(c), popup),
            new MenuLine(_ => ToTheStreets(c), assured, popup),
            new MenuLine(_ => menu.Offer(7, 5, 6), assured, popup),
            new MenuLine(_ =>
            {
                TakeTheFee(c);
                menu.Offer(8, 8, 9);
                // Option 7, the night entry, is offered only when it is not daylight.
                menu[7] = c.IsDaylight ? OptionState.Hidden : OptionState.Enabled;
            }, assured, popup),
            new MenuLine(_ =>
            {
                TakeTheFee(c);
                c.AdjustReputation(c.Here, -20, -40);
                c.AddSkill(-2, 9, -1);
                ToTheStreets(c);
            }, assured, popup),
            new MenuLine(_ =>
            {
                // Waits until hour 5 and two hours more; unless Random(4) gives 0, the spiders are
                // ordinary.
                c.PassHours(TimeOfDay.HoursUntil((int)c.State.Date.Hour, 5) + 2);
                EnterTheWarehouse(c, menu, c.Random(4) != 0, 3);
            }, assured, popup),
            new MenuLine(_ => EnterTheWarehouse(c, menu, c.Random(2) != 0, 5), assured, popup),
            new MenuLine(_ =>
            {
                c.AdjustReputation(c.Here, -2, -4);
                c.AddSkill(-2, 9, -1);
                ToTheStreets(c);
            }, assured, popup));
    }

    private static OptionHint LocalsChance(CardContext c)
    {
        // Doubled skill, 10 less by day, held between 1 and 99: skill 4 by day gives -2, raised to
        // 1; skill 60 gives 120, cut to 99.
        var chance = c.Skill(-1, 10) * 2;
        if (c.IsDaylight)
        {
            chance -= 10;
        }
        return OptionHint.ChanceOf(Math.Clamp(chance, 1, 99), c.Leader);
    }

    private static void AskTheLocals(CardContext c, CardMenu menu, int chance)
    {
        menu[2] = OptionState.Shown;
        // c.Next is left on this card, so the menu comes back after either text.
        c.Screen.Text(c.Random(100) <= chance ? 3 : 4, TextFrame.OnPicture);
    }

    private static void TakeTheFee(CardContext c)
    {
        c.EventHere(101, 9999);
        c.State.Party.Purse = c.State.Party.Purse.Add(c.Variables.Numbers[0], 0, 0);
    }

    private static void EnterTheWarehouse(CardContext c, CardMenu menu, bool ordinarySpiders, int quality)
    {
        if (ordinarySpiders)
        {
            // Ordinary spiders add a roll to attribute 0 for target -2 and need no battle.
            c.AddAttribute(-2, 0, c.Random(10));
            c.Screen.Text(9, TextFrame.OnPicture);
            ToTheStreets(c);
            return;
        }

        c.Screen.Text(10, TextFrame.OnPicture);
        var spiders = c.Random(5) + 1;
        // Quality fills the second battle entry, 3 from option 7 and 5 from option 8, next to 1 to
        // 5 spiders from the roll.
        switch (c.RunBattle(19, -2, new[] { 57, quality, spiders, -1, 0, 0, -1, 0, 0 }))
        {
            default:
                break;
            case 0:
                c.AdjustReputation(c.Here, 4, 4);
                c.Screen.Text(11, TextFrame.OnPicture);
                ToTheStreets(c);
                break;
            case 1:
            case 2:
                c.DropAway();
                c.Screen.Text(12, TextFrame.OnPicture);
                c.PassHours(TimeOfDay.HoursUntil((int)c.State.Date.Hour, 5));
                c.AdjustReputation(c.Here, -2, -2);
                ToTheStreets(c);
                break;
            case 3:
            case 4:
                c.AdjustReputation(c.Here, -4, -4);
                menu.Block = 13;
                break;
        }
    }

    private static void ToTheStreets(CardContext c)
    {
        c.Next = c.IsDaylight ? 9 : 10;
    }
}
