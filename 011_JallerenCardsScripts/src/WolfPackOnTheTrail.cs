/*
 * Runs card 160, a wolf pack met by day or night. The opening picture depends on IsDaylight and is
 * handed to CallASaint so a zero result can restore it. The options are frighten them, outride
 * them, call a saint, use potion item 95, or fight; frightening and outriding fall into Fight when
 * they fail. Unlike the other cards here, Run has no early return on c.Next and always runs the
 * menu.
 */
using System;
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

public sealed class WolfPackOnTheTrail : Card
{
    public const int CardNumber = 160;
    private const int WolvesPicture = 126;
    private const int EscapePicture = 139;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        int picture = c.IsDaylight
            ? 286
            : 61;
        Show(c, picture);
        c.Next = CardNumber;

        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 4);
        menu[1] = (c.PartyGet(5) == 0) ? OptionState.Hidden : OptionState.Enabled;

        // The returned skill is discarded; BestMember, read next, is stored in Chosen[0], which
        // WoodLoreChance names in its hint.
        c.PartyMaxSkill(18);
        c.Variables.Chosen[0] = (byte)c.BestMember;
        c.SetCardItems(95);
        c.SetCardSaints(3, 69, 107, 121);
        menu[3] = c.ItemsUsable();
        menu[2] = c.SaintsUsable();
        // Block is recomputed from IsDaylight inside the EachRound delegate, so it follows the
        // daylight state each time the delegate runs rather than only at setup.
        menu.EachRound = delegate
        {
            menu.Block = c.IsDaylight ? 0 : 1;
        };

        return menu.Run(
            new MenuLine(chance => FrightenThem(c, chance), () => WoodLoreChance(c)),
            new MenuLine(chance => OutrideThem(c, chance), () => RidingChance(c)),
            new MenuLine(() => CallASaint(c, picture), OptionHint.Saying("Select a person and a saint."), c.SaintPopupHint),
            new MenuLine(
                () =>
                {
                    // The potion has no roll: the item is taken and the card ends.
                    c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
                    ShowPicture(c, 20);
                    c.Screen.Text(9, TextFrame.OnPicture);
                    GoOn(c);
                },
                OptionHint.Saying("Select a person and a potion."),
                () => c.MemberPopupHint("Of course the potion will work!")
            ),
            new MenuLine(() => Fight(c), OptionHint.Saying("Enter Combat"))
        );
    }

    private static void GoOn(CardContext c)
    {
        c.State.CurrentLocation = -1;
        c.Next = 12;
    }

    private static void Fight(CardContext c)
    {
        ShowPicture(c, WolvesPicture);
        c.Screen.Text(6, TextFrame.OnPicture);
        int victorMessage = c.Random(5) + 3;
        switch (c.RunBattle(47, -1, 42, (c.PartyLoreLevel() / 4) + 1, victorMessage, -1, 0, 0, -1, 0, 0))
        {
            case (int)Core.Battles.BattleResult.Won:
                ShowPicture(c, 287);
                c.Screen.Text(10, TextFrame.OnPicture);
                c.PassHours(1);
                GoOn(c);
                return;
            case (int)Core.Battles.BattleResult.LeftBeforeFight:
                c.DropAway();
                GoOn(c);
                return;
            case (int)Core.Battles.BattleResult.Fled:
                // Fleeing costs two hours and keeps the card on this number, unlike leaving before
                // the fight.
                c.Screen.Text(11, TextFrame.OnPicture);
                c.PassHours(2);
                c.Next = CardNumber;
                return;
            case (int)Core.Battles.BattleResult.Lost:
            case (int)Core.Battles.BattleResult.AllDown:
                {
                    // A random member is picked; if that member is Able, j steps forward, wrapping
                    // at 5, to the next member whose status is not Able. With four members where 1
                    // and 2 are Able and 3 is not, picking 1 ends on 3.
                    int i = c.Random(c.PartySize);
                    if (c.Status(i) == CharacterStatus.Able)
                    {
                        int j = i;
                        do
                        {
                            j = (j + 1) % 5;
                        } while (c.Status(j) == CharacterStatus.Able);
                        i = j;
                    }
                    c.Variables.Chosen[0] = i;
                    c.SetStatus(i, CharacterStatus.Away);
                    ShowPicture(c, EscapePicture);
                    c.Screen.Text((c.PartyGet(5) != 0) ? 12 : 13, TextFrame.OnPicture);
                    // The member is marked Away, flagged items are removed and the card is set to
                    // leave; only then is the member reset to Able and deleted.
                    c.RemoveItemsWithFlags(-2, 8192u);
                    GoOn(c);
                    c.SetStatus(i, CharacterStatus.Able);
                    c.DeleteMember(i);
                    c.PassHours(0);
                    break;
                }
        }
    }

    private static OptionHint WoodLoreChance(CardContext c)
    {
        // Masking with 0x1E gives 0 at night (1 & 30) and 30 by day (-1 & 30), so daylight adds 30
        // to the best skill 18.
        int chance = ((!c.IsDaylight) ? 1 : (-1)) & 0x1E;
        chance += c.PartyMaxSkill(18);
        // Night caps the chance at 80 before the 1..99 clamp: by day skill 75 gives 105 and then
        // 99, at night skill 85 gives 80.
        if (!c.IsDaylight && chance > 80)
        {
            chance = 80;
        }
        return OptionHint.ChanceOf(Math.Clamp(chance, 1, 99), c.Variables.Chosen[0]);
    }

    private static void FrightenThem(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, EscapePicture);
            // Success by day takes no time; at night it costs three hours.
            if (c.IsDaylight)
            {
                c.Screen.Text(2, TextFrame.OnPicture);
            }
            else
            {
                c.PassHours(3);
                c.Screen.Text(3, TextFrame.OnPicture);
            }
            GoOn(c);
        }
        else
        {
            Fight(c);
        }
    }

    private static OptionHint RidingChance(CardContext c)
    {
        int skill = c.PartyMinSkill(17);
        byte chosen = (byte)c.BestMember;
        // The party's worst skill 17 plus the quality of BestMember's item with flag 33554432u,
        // clamped: quality 20 and skill 30 give 50.
        return OptionHint.ChanceOf(Math.Clamp(c.ItemQualityByFlags(chosen, 33554432u) + skill, 1, 99), chosen);
    }

    private static void OutrideThem(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.PassHours(3);
            ShowPicture(c, 286);
            c.Screen.Text(4, TextFrame.OnPicture);
            c.PracticeSkill(-2, 17, 7, 10);
            GoOn(c);
            return;
        }
        c.PassHours(2);
        ShowPicture(c, WolvesPicture);
        c.Screen.Text(5, TextFrame.OnPicture);
        Fight(c);
    }

    private static void CallASaint(CardContext c, int picture)
    {
        int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (result == -1) return;
        // The invoked saint is named into slot 1 before either text; a zero result redraws the
        // opening picture and keeps the card open.
        c.NameToSlot(1, c.CardSaints[c.MenuEntrySlot], 0);
        ShowPicture(c, EscapePicture);
        if (result != 0)
        {
            c.PassHours(1);
            c.Screen.Text(7, TextFrame.OnPicture);
            GoOn(c);
        }
        else
        {
            c.Screen.Text(8, TextFrame.OnPicture);
            ShowPicture(c, picture);
            c.Next = CardNumber;
        }
    }
}
