/*
 * Runs card 320, the wolf sentry at the watchfire. The party can offer a hand, fight or call a
 * saint. Success brings up lines that lead to the kitchen (323) or the field (322), and most
 * actions add to the shared alarm fact (7) that the field card checks. Several lines reach Fight,
 * and so does an unanswered saint; its handled outcomes lead on to the field or end on card 334.
 */
using System;
using Jalleren.Core.Events;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 320: the wolf sentry at the witches' watchfire.
/// </summary>
public sealed class SentryWolfAtTheWatchfire : Card
{
    private const int WatchfirePicture = 155;
    private const int WolfPicture = 153;
    private const int CooksPicture = 138;

    public override int Number => 320;

    public override int Run(CardContext c)
    {
        Show(c, WatchfirePicture);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3);
        c.SetCardItems();
        c.SetCardSaints(3, 61, 107, 121);
        menu[3] = c.SaintsUsable();
        Func<OptionHint> safe = OptionHint.Saying("Success is assured.");
        Func<OptionHint> unknown = OptionHint.Saying("You can always encounter the unknown");
        return menu.Run(
            new MenuLine(chance => OfferAHand(c, menu, chance), () => VirtueChance(c)),
            new MenuLine(_ => { c.Screen.Text(2); Fight(c); }, safe),
            new MenuLine(_ => Fight(c), safe),
            new MenuLine(_ => CallASaint(c, menu), OptionHint.Saying("Select a person and a saint."),
                c.SaintPopupChanceHint),
            new MenuLine(_ => FollowThem(c), unknown),
            new MenuLine(_ =>
            {
                // Slipping off to the field costs 1 alarm.
                RaiseTheAlarm(c, 1);
                c.Next = 322;
            }, unknown),
            new MenuLine(_ => ClaimToSeekInitiation(c), unknown),
            new MenuLine(_ => OfferAFriendAsCook(c, menu), safe),
            new MenuLine(_ =>
            {
                c.Screen.Text(2); Fight(c);
            }, unknown),
            new MenuLine(_ => c.PassHours(0), safe));
    }

    private static void RaiseTheAlarm(CardContext c, int amount)
        => c.Events.Update(-1, -1, 28, 7, amount, 1, EventUpdate.Add);

    private static OptionHint VirtueChance(CardContext c)
        => OptionHint.ChanceOf(c.PartyMaxSkill(9) - 25, c.BestMember);

    private static void OfferAHand(CardContext c, CardMenu menu, int chance)
    {
        c.Screen.Text(1);
        if (c.Random(100) <= chance)
        {
            menu.Offer(4, 4, 5);
            return;
        }
        menu.Offer(5, 6, 7, 8);
    }

    private static void CallASaint(CardContext c, CardMenu menu)
    {
        int saint = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (saint == -1) return;
        ShowPicture(c, WolfPicture);
        // An unanswered saint costs 2 alarm and goes straight to the fight.
        if (saint == 0)
        {
            c.Screen.Text(10);
            RaiseTheAlarm(c, 2);
            Fight(c);
        }
        else
        {
            // An answered saint changes the alarm by slot: 0, +2, -1 or +1 for slots 0 to 3. It
            // then offers the same lines as a successful offer of help.
            switch (c.MenuSlot)
            {
                case 0:
                    c.Screen.Text(7);
                    break;
                case 1:
                    RaiseTheAlarm(c, 2);
                    c.Screen.Text(8);
                    break;
                case 2:
                    RaiseTheAlarm(c, -1);
                    c.Screen.Text(9);
                    break;
                case 3:
                    RaiseTheAlarm(c, 1);
                    c.Screen.Text(9);
                    break;
            }
            menu.Offer(4, 4, 5);
            ShowPicture(c, WatchfirePicture);
        }
    }

    private static void FollowThem(CardContext c)
    {
        ShowPicture(c, CooksPicture);
        c.Screen.Text(6);
        c.Next = 323;
    }

    private static void ClaimToSeekInitiation(CardContext c)
    {
        ShowPicture(c, WolfPicture);
        c.Screen.Text(11);
        RaiseTheAlarm(c, 2);
        c.Next = 322;
    }

    private static void OfferAFriendAsCook(CardContext c, CardMenu menu)
    {
        ShowPicture(c, WolfPicture);
        c.Screen.Text(12);
        // Offering a friend as cook costs 1 alarm but opens the follow line.
        RaiseTheAlarm(c, 1);
        menu.Offer(4, 4, 5);
        ShowPicture(c, WatchfirePicture);
    }

    /// <summary>
    /// Four or five sentries. Winning leads on to the field; losing ends on card 334.
    /// </summary>
    private static void Fight(CardContext c)
    {
        int group = c.Random(2) + 4;
        int outcome = c.RunBattle(72, -1,
            [42, 3, group, 13, 4, 3, -1, 0, 0]);
        // An outcome outside 0 to 4 leaves c.Next as it was.
        switch (outcome)
        {
            case 0:
            case 1:
                c.DropAway();
                // The leader is stored as Chosen[0] before the move to the field.
                c.Variables.Chosen[0] = c.Leader;
                ShowPicture(c, WatchfirePicture);
                c.Screen.Text(3);
                // Even a won fight adds 2 alarm.
                RaiseTheAlarm(c, 2);
                c.Next = 322;
                return;
            case 2:
            case 3:
            case 4:
                c.DropAway();
                c.Next = 334;
                return;
        }
    }
}
