/*
 * Runs the merchant-house card as a two-level menu on one CardMenu. In the hall (Block 0), options
 * 3 to 6 pick an office and option 9 leaves. GoToTheOffice switches to Block 1, where options 0 to
 * 2 try the lock and option 8 returns to the hall. A successful pick or acid attempt runs
 * SearchTheOffice, which may finish quest 10 or bring FightTheGuards. Failures record LockFailed
 * or AcidFailed events for the office, and GoToTheOffice reads these to lower its lock options on
 * a later visit.
 */
using System;
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// A merchant house's locked offices. The party picks an office and tries
/// its lock by skill, by a corrosive item or by a Thunderbolt, looking for
/// the goods of quest 10. One office is trapped, and a careless search can
/// bring the guards.
/// </summary>
public sealed class MerchantHouseOffices : Card
{
    public override int Number => 257;

    private const int HallPicture = 29;
    private const int DoorPicture = 353;
    private const int StreetPicture = 34;
    private const int TrappedPicture = 333;

    private const int EaterWater = 99;
    private const int Thunderbolt = 102;
    private const int LockFailed = 85;
    private const int AcidFailed = 86;

    /// <summary>
    /// Holds the office index 0 to 3, compared with c.Here % 4 for the trap and with the quest
    /// event's Data1 % 4 for the goods.
    /// </summary>
    private int _office;

    /// <summary>
    /// This is the picture put back after door failure messages: the hall for office 0, which keeps
    /// the hall picture, and the door for the others.
    /// </summary>
    private int _picture = HallPicture;

    public override int Run(CardContext c)
    {
        // Reset at the start of each run so the hall is shown whatever an earlier call left in the
        // field.
        _picture = HallPicture;
        Show(c, _picture);
        c.Next = Number;

        var menu = Menu(c, 0, true);
        menu.Set(OptionState.Enabled, 3, 4, 5, 6, 9);

        // The quest event's detail is stored as Variables.Item and passed to name slot 0. Find's
        // return value is discarded, and c.LastEvent is read instead.
        if (c.Events.QuestAt(10, c.Here))
        {
            c.Events.Find(8, -1, c.Here, -1, 10, -1);
            c.Variables.Item = c.EventDetail(c.LastEvent);
            c.NameToSlot(0, c.EventDetail(c.LastEvent), 0);
        }

        c.PartyMaxSkill(14);
        // The pick and acid attempts practise skill 14 for this member, and SprungTheTrap harms
        // this member.
        c.Variables.Chosen[0] = c.BestMember;

        menu.Popup = () => c.MemberPopupHint("Success is assured.");

        return menu.Run(
            new(p => PickTheLock(c, menu, p), () => PickHint(c), popup: null),
            new(p => UseEaterWater(c, menu, p), () => EaterWaterHint(c), popup: null),
            new(p => UseAThunderbolt(c, menu, p), () => OptionHint.ChanceOf(
                    Math.Clamp(c.ItemQuality(-2, Thunderbolt) + c.PartyMaxSkill(14) * 2, 1, EaterWater), c.Variables.Chosen[0]),
                popup: null),
            new(_ => GoToTheOffice(c, menu, 0, changePicture: false), Unknown, popup: null),
            new(_ => GoToTheOffice(c, menu, 2, changePicture: true), Unknown, popup: null),
            new(_ => GoToTheOffice(c, menu, 1, changePicture: true), Unknown, popup: null),
            new(_ => GoToTheOffice(c, menu, 3, changePicture: true), Unknown, popup: null),
            new(_ => c.PassHours(0), Unknown, popup: null),
            new(_ => Reconsider(c, menu), Unknown, popup: null),
            new(
                _ =>
                    {
                        Card.ShowPicture(c, StreetPicture);
                        c.Screen.Text(12, TextFrame.OnPicture);
                        // Leaving goes to card 9 in daylight and card 10 otherwise.
                        c.Next = c.IsDaylight ? 9 : 10;
                    },
                Unknown,
                popup: null));
    }

    private static OptionHint Unknown() => OptionHint.Say("You can always encounter the unknown", -2);

    /// <summary>
    /// For example, with c.Here = 14, 14 % 4 = 2, so office 2 (menu option 4) is the trapped
    /// office.
    /// </summary>
    private bool AtTheTrappedOffice(CardContext c) => c.Here % 4 == _office;

    private OptionHint PickHint(CardContext c)
    {
        // For example, a best skill 14 of 30 gives 60, while skill 5 gives 10, raised to 20. At
        // the trapped office HereQuery(2) × 2 is subtracted, and without quest 10 here the chance
        // shown is 0.
        int chance = Math.Clamp(c.PartyMaxSkill(14) * 2, 20, EaterWater);
        if (AtTheTrappedOffice(c))
        {
            chance -= c.HereQuery(2) * 2;
        }

        if (!c.Events.QuestAt(10, c.Here))
        {
            chance = 0;
        }

        return OptionHint.ChanceOf(chance, c.Variables.Chosen[0]);
    }

    private static OptionHint EaterWaterHint(CardContext c)
    {
        int chance = Math.Clamp(c.ItemQuality(-2, EaterWater) + c.PartyMaxSkill(14) * 2, 1, EaterWater);
        if (!c.Events.QuestAt(10, c.Here))
        {
            chance = 0;
        }

        return OptionHint.ChanceOf(chance, c.Variables.Chosen[0]);
    }

    /// <summary>
    /// Goes to office <paramref name="office"/> and offers the ways to open
    /// its lock; the picture becomes the door when <paramref name="changePicture"/> is set.
    /// </summary>
    private void GoToTheOffice(CardContext c, CardMenu menu, int office, bool changePicture)
    {
        _office = office;
        if (changePicture)
        {
            _picture = DoorPicture;
            Card.ShowPicture(c, DoorPicture);
        }

        // In the office layout each check below can only lower an option to Shown. LockFailed
        // lowers picking, AcidFailed lowers picking and acid, and an empty stock lowers that
        // item's option.
        menu.Block = 1;
        menu.Set(OptionState.Enabled, 0, 1, 2, 8);
        menu.Set(OptionState.Hidden, 3, 4, 5, 6, 7, 9);

        if (c.EventTypeAtHere(LockFailed, _office))
        {
            menu[0] = OptionState.Shown;
        }

        if (c.EventTypeAtHere(AcidFailed, _office))
        {
            menu.Set(OptionState.Shown, 0, 1);
        }

        if (c.CountItems(-2, EaterWater) == 0)
        {
            menu[1] = OptionState.Shown;
        }

        if (c.CountItems(-2, Thunderbolt) == 0)
        {
            menu[2] = OptionState.Shown;
        }

        c.Next = Number;
    }

    /// <summary>Back to the hall to choose another office.</summary>
    private void Reconsider(CardContext c, CardMenu menu)
    {
        // Reconsider restores the hall layout and picture. _office keeps its last value until
        // another office is chosen.
        _picture = HallPicture;
        Card.ShowPicture(c, HallPicture);
        menu.Block = 0;
        menu.Set(OptionState.Hidden, 0, 1, 2, 7, 8);
        menu.Set(OptionState.Enabled, 3, 4, 5, 6, 9);
        c.Next = Number;
    }

    private static void SprungTheTrap(CardContext c)
    {
        int p = c.Variables.Chosen[0];
        // For example, attribute 5 of 30 loses 10 and its maximum of 30 loses 5, while attribute 3
        // of 16 loses 2 and its maximum loses 1. Integer division lets small values lose nothing.
        c.AddAttribute(p, 5, -(c.Attribute(p, 5) / 3));
        c.AddAttribute(p, 3, -(c.Attribute(p, 3) / 8));
        c.AddAttributeMaximum(p, 5, -(c.AttributeMaximum(p, 5) / 6));
        c.AddAttributeMaximum(p, 3, -(c.AttributeMaximum(p, 3) / 16));
        c.Injure(p, 2, 3, 9);
        Card.ShowPicture(c, TrappedPicture);
        c.Screen.Text(10, TextFrame.OnPicture);
        c.Next = c.IsDaylight ? 9 : 10;
    }

    /// <summary>
    /// Picks the lock. On success the office is searched; at the trapped
    /// office a bad failure springs the trap, otherwise the failure is noted.
    /// </summary>
    private void PickTheLock(CardContext c, CardMenu menu, int chance)
    {
        // One roll serves both the success test and the trap test. Picking is lowered to Shown
        // whatever the result.
        int hundred = c.Random(100);
        menu[0] = OptionState.Shown;

        // Success needs chance strictly above the roll, so a chance of 60 succeeds on rolls below
        // 60.
        if (chance > hundred)
        {
            SearchTheOffice(c);
            c.PracticeSkill(c.Variables.Chosen[0], 14, 1, 10, 0);
            return;
        }

        if (AtTheTrappedOffice(c))
        {
            // The trap springs only on a failed roll of 90 or more while no LockFailed event
            // exists for this office. After one ordinary failure here, picking can no longer
            // spring it.
            if (hundred >= 90 && !c.EventTypeAtHere(LockFailed, _office))
            {
                SprungTheTrap(c);
                c.PracticeSkill(c.Variables.Chosen[0], 14, 0, 10, 0);
                return;
            }

            // Recording LockFailed makes GoToTheOffice lower picking on the next visit. The door
            // text is shown first, then _picture is put back.
            c.EventHere(LockFailed, _office, 72);
            Card.ShowPicture(c, DoorPicture);
            c.Screen.Text(9, TextFrame.OnPicture);
            Card.ShowPicture(c, _picture);
            menu[1] = OptionState.Shown;
        }
        else
        {
            c.EventHere(LockFailed, _office, 72);
            Card.ShowPicture(c, DoorPicture);
            c.Screen.Text(2, TextFrame.OnPicture);
            Card.ShowPicture(c, _picture);
        }

        // A failed attempt stays on this card and practises skill 14 with third argument 0.
        c.Next = Number;
        c.PracticeSkill(c.Variables.Chosen[0], 14, 0, 10, 0);
    }

    /// <summary>
    /// Uses a corrosive item on the lock. On success the office is searched;
    /// at the trapped office a bad failure springs the trap.
    /// </summary>
    private void UseEaterWater(CardContext c, CardMenu menu, int chance)
    {
        int hundred = c.Random(100);
        // The acid is taken before the roll, and its option is lowered once the last one is used.
        c.TakeItem(-2, EaterWater);
        if (c.CountItems(-2, EaterWater) == 0)
        {
            menu[1] = OptionState.Shown;
        }

        if (chance > hundred)
        {
            SearchTheOffice(c);
            c.PracticeSkill(c.Variables.Chosen[0], 14, 1, 10, 0);
            return;
        }

        if (AtTheTrappedOffice(c))
        {
            menu[1] = OptionState.Shown;
            // The trap check here tests for LockFailed, not AcidFailed, with the same 90-or-more
            // rule.
            if (hundred >= 90 && !c.EventTypeAtHere(LockFailed, _office))
            {
                SprungTheTrap(c);
                c.PracticeSkill(c.Variables.Chosen[0], 14, 0, 10, 0);
                return;
            }

            // A survived failure at the trapped office also lowers picking. Both failure branches
            // record AcidFailed for this office.
            menu.Set(OptionState.Shown, 0, 1);
            c.EventHere(AcidFailed, _office, 72);
            Card.ShowPicture(c, DoorPicture);
            c.Screen.Text(9, TextFrame.OnPicture);
        }
        else
        {
            c.EventHere(AcidFailed, _office, 72);
            Card.ShowPicture(c, DoorPicture);
            c.Screen.Text(2, TextFrame.OnPicture);
        }

        Card.ShowPicture(c, _picture);
        c.Next = Number;
        c.PracticeSkill(c.Variables.Chosen[0], 14, 0, 10, 0);
    }

    /// <summary>
    /// Uses a Thunderbolt. On success the quest may be finished; otherwise
    /// the party slips away or, failing an agility check, fights the guards.
    /// A failed use marks the lock and sends the party out.
    /// </summary>
    private void UseAThunderbolt(CardContext c, CardMenu menu, int chance)
    {
        int hundred = c.Random(100);
        c.TakeItem(-2, Thunderbolt);
        if (c.CountItems(-2, Thunderbolt) == 0)
        {
            menu[2] = OptionState.Shown;
        }

        // Success here skips SearchTheOffice. With quest 10 here, the quest finishes at once.
        // Otherwise, a roll below average effective agility slips out to card 10, and any other
        // roll brings the guards.
        if (hundred < chance)
        {
            if (c.Events.QuestAt(10, c.Here))
            {
                c.FinishQuest10(c.Here);
                Card.ShowPicture(c, 189);
                c.Screen.Text(6, TextFrame.OnPicture);
                Card.ShowPicture(c, _picture);
            }
            else if (c.Random(100) < c.PartyAverageEffectiveAgility())
            {
                c.Screen.Text(18, TextFrame.BlankPage);
                c.Next = 10;
            }
            else
            {
                Card.ShowPicture(c, 189);
                c.Screen.Text(5, TextFrame.OnPicture);
                FightTheGuards(c);
            }
        }
        else
        {
            // A failed Thunderbolt records LockFailed and sends the party to card 10 after texts
            // 17 and 16.
            menu[2] = OptionState.Shown;
            c.EventHere(LockFailed, _office, 72);
            c.Screen.Text(17, TextFrame.BlankPage);
            c.Screen.Text(16, TextFrame.BlankPage);
            c.Next = 10;
        }
    }

    /// <summary>
    /// Searches the opened office. Where guards are about, a failed
    /// agility-and-skill check brings them down on the party; the goods are
    /// found if they are in this office.
    /// </summary>
    private void SearchTheOffice(CardContext c)
    {
        // The guard check applies only when an event of type 23 with detail 1, 2 or 3 is here. For
        // example, average agility 20 and skill 15 of 25 make 45, so a roll of 45 or more brings
        // the guards, though quest 10 still finishes if the goods are here.
        if (c.EventTypeAtHere(23, 1) || c.EventTypeAtHere(23, 2) || c.EventTypeAtHere(23, 3))
        {
            if (c.Random(100) >= c.PartyAverageEffectiveAgility() + c.PartyAverageSkill(15))
            {
                Card.ShowPicture(c, 30);
                if (ItemIsInThisOffice(c))
                {
                    c.FinishQuest10(c.Here);
                    c.Screen.Text(8, TextFrame.OnPicture);
                }
                else
                {
                    c.Screen.Text(7, TextFrame.OnPicture);
                }

                c.PracticeSkill(-2, 15, 0, 10, level: -1);
                FightTheGuards(c);
                return;
            }
        }

        if (ItemIsInThisOffice(c))
        {
            c.FinishQuest10(c.Here);
            Card.ShowPicture(c, 195);
            c.Screen.Text(4, TextFrame.OnPicture);
        }
        else
        {
            Card.ShowPicture(c, 190);
            c.Screen.Text(3, TextFrame.OnPicture);
        }

        // An undisturbed search practises skill 15 with third argument 1 and moves on to card 22.
        c.PracticeSkill(-2, 15, 1, 10, level: -1);
        c.Next = 22;
    }

    private bool ItemIsInThisOffice(CardContext c)
    {
        int ev = c.Events.Find(8, -1, c.Here, -1, 10, -1);
        // The goods' office is Data1 modulo 4, so Data1 = 9 gives office 1. When Events[ev] is
        // null, -4096 is used instead.
        return (c.Events[ev]?.Data1 ?? -(4096)) % 4 == _office;
    }

    /// <summary>The guards attack the party; the aftermath by the outcome.</summary>
    private static void FightTheGuards(CardContext c)
    {
        // The guard type is Random(5) + 3, for example 5 on a roll of 2, passed as the fifth
        // battle argument.
        int guardsType = c.Random(5) + 3;

        switch (c.RunBattle(
                    28,
                    -2,
                    3,
                    2,
                    guardsType,
                    0,
                    3,
                    1,
                    -1,
                    0,
                    0))
        {
            // Outcome 0 leaves by the street and records two events at this location. Outcomes 1
            // and 2 report the away members and go to card 122. Outcome 3 loses items and goes to
            // card 9 or 10, and outcome 4 loses items and goes to card 13.
            case 0:
                Card.ShowPicture(c, StreetPicture);
                c.Screen.Text(12, TextFrame.OnPicture);
                c.Next = c.IsDaylight ? 9 : 10;
                c.Events.Create(-2, c.Here, 30, 18, 1, EaterWater, 0, 36, 0, 0);
                c.EventHere(17, 240);
                break;

            case 1:
            case 2:
                c.ReportAway();
                c.PassHours(1);
                Card.ShowPicture(c, 46);
                c.Screen.Text(11, TextFrame.OnPicture);
                c.Next = 122;
                break;

            case 3:
                c.PassHours(2);
                c.LoseItems(-2);
                Card.ShowPicture(c, 55);
                c.Screen.Text(14, TextFrame.OnPicture);
                c.Next = c.IsDaylight ? 9 : 10;
                break;

            case 4:
                c.PassHours(1);
                c.LoseItems(-2);
                Card.ShowPicture(c, 279);
                c.Screen.Text(13, TextFrame.OnPicture);
                c.Next = 13;
                break;
        }
    }
}
