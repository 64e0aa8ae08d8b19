/*
 * Runs card 161, where peasants demand a maiden from the party. Setup either picks the party's
 * best woman by attribute 5 as Chosen[0], or, on a failed coin flip or with no able women, shows a
 * scene and redirects to card 162. The menu offers talking, outrunning, giving her up, hiding,
 * calling a saint or waiting an hour. Saving her runs AMaidenSaved before GoOn, while giving her
 * up or losing or fleeing the fight deletes the Chosen[0] member. Failed outrunning or hiding
 * falls into Fight; a failed talk or saint call keeps the card open.
 */
using System;
using Jalleren.Core.Characters;
using Jalleren.Core.Events;

namespace Jalleren.Cards.Scripts;

public sealed class PeasantsDemandAMaiden : Card
{
    public const int CardNumber = 161;
    private const int Picture = 237;
    private const int LostPicture = 121;
    private const int DragonQuest = 4;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = CardNumber;

        CardMenu menu = Menu(c, 0, true);
        // Option 4 is set from the card saints below instead of being enabled here.
        menu.Enable(0, 1, 2, 3, 5);

        // default chosen member is leader
        c.Variables.Chosen[0] = c.Leader;

        // The coin flip is tested first, so AbleWomen is only consulted when it passes.
        if (c.Random(2) != 0 && c.AbleWomen() != 0)
        {
            // Called for its effect on BestMember, which is read on the next line; any return
            // value is ignored.
            c.PartyMaxAttributeOfWomen(5);
            c.Variables.Chosen[0] = (byte)c.BestMember;
        }
        else
        {
            ShowPicture(c, 145);
            c.Screen.Text(1, TextFrame.OnPicture);
            c.Next = 162;
        }

        c.SetCardItems();
        c.SetCardSaints(21, 54, 61);
        menu[4] = c.SaintsUsable();

        if (c.Next != CardNumber)
            return c.Next;

        return menu.Run(
            new MenuLine(
                (chance) =>
                {
                    // A failed talk changes option 0 from enabled to Shown; TalkThemOutOfIt has
                    // already kept the card on this number.
                    if (!TalkThemOutOfIt(c, chance))
                        menu[0] = OptionState.Shown;
                },
                () => PersuasionChance(c)
            ),
            new MenuLine(chance => OutrunThem(c, chance), () => RunningChance(c)),
            new MenuLine(() => GiveHerUp(c), OptionHint.Saying("You dog!", -2)),
            new MenuLine(chance => Hide(c, chance), () => HidingChance(c)),
            new MenuLine(() => CallASaint(c), OptionHint.Saying("Select a person and a saint."), c.SaintPopupHint),
            new MenuLine(
                () =>
                {
                    // Waiting passes one hour and redraws the scene, leaving the card on this
                    // number.
                    c.PassHours(1);
                    ShowPicture(c, Picture);
                    c.Screen.Text(17, TextFrame.OnPicture);
                    c.Next = CardNumber;
                },
                OptionHint.Saying("Success is assured.")
            )
        );
    }

    private static void AMaidenSaved(CardContext c)
    {
        c.Events.Update(-1, -1, 28, 6, 1, 4, EventUpdate.Set);
    }

    private static void GoOn(CardContext c)
    {
        c.State.CurrentLocation = -1;
        c.Next = 12;
    }

    private static void SheIsTaken(CardContext c)
    {
        // The index is read before deletion and compared with PartySize afterwards, so the size
        // after removal decides whether SetStatus runs; GiveHerUp does the same two steps in the
        // other order.
        int i = c.Variables.Chosen[0];
        c.DeleteMember(i);
        if (i < c.PartySize)
        {
            c.SetStatus(i, CharacterStatus.Able);
        }
    }

    /// <summary>
    /// ambush is 0 when reached from OutrunThem and 1 from Hide. Strength is Random(3) + lore / 4 +
    /// 1, so lore 8 adds 3 to the roll. Results outside the listed cases leave c.Next unchanged.
    /// </summary>
    private static void Fight(CardContext c, int ambush)
    {
        int victorMessage = c.Random(3) + 2;
        int strength = c.Random(3) + (c.PartyLoreLevel() / 4) + 1;
        switch (c.RunBattle(66, -1, 53, strength, victorMessage, -1, 0, 0, -1, ambush, 0))
        {
            case (int)Core.Battles.BattleResult.Won:
                ShowPicture(c, Picture);
                c.Screen.Text(7, TextFrame.OnPicture);
                c.PassHours(1);
                AMaidenSaved(c);
                GoOn(c);
                return;
            case (int)Core.Battles.BattleResult.LeftBeforeFight:
            case (int)Core.Battles.BattleResult.Fled:
                // Fleeing rejoins members who were away; a loss skips that step but calls
                // LoseItems.
                c.RejoinAway();
                ShowPicture(c, 224);
                c.Screen.Text(8, TextFrame.OnPicture);
                ShowPicture(c, LostPicture);
                c.Screen.Text(9, TextFrame.OnPicture);
                SheIsTaken(c);
                c.PassHours(2);
                GoOn(c);
                return;
            case (int)Core.Battles.BattleResult.Lost:
            case (int)Core.Battles.BattleResult.AllDown:
                ShowPicture(c, 224);
                c.Screen.Text(10, TextFrame.OnPicture);
                ShowPicture(c, LostPicture);
                c.Screen.Text(9, TextFrame.OnPicture);
                SheIsTaken(c);
                c.PassHours(2);
                c.LoseItems(-2);
                GoOn(c);
                break;
        }
    }

    private static OptionHint PersuasionChance(CardContext c)
    {
        // Skill 10 plus attribute 5, both read for member -1, divided by 3: 45 and 54 give 33.
        int chance = (c.Skill(-1, 10) + c.Attribute(-1, 5)) / 3;
        return OptionHint.ChanceOf(chance, c.Leader);
    }

    private static bool TalkThemOutOfIt(CardContext c, int chance)
    {
        ShowPicture(c, Picture);
        if (c.Random(100) <= chance)
        {
            c.Screen.Text(2, TextFrame.OnPicture);
            c.PassHours(1);
            AMaidenSaved(c);
            GoOn(c);
            return true;
        }
        c.Screen.Text(3, TextFrame.OnPicture);
        // A failed talk creates an event with DragonQuest as its last argument and keeps the card
        // on this number.
        c.Events.Create(-2, c.Here, 0, 28, 11, 0, 0, 26280, 0, DragonQuest);
        c.Next = CardNumber;
        return false;
    }

    private static OptionHint RunningChance(CardContext c)
    {
        // The party's best and worst mounted agility are summed and clamped: 70 and 45 give 115,
        // clamped to 99.
        int chance = Math.Clamp(c.PartyMaxMountedAgility() + c.PartyMinMountedAgility(), 1, 99);
        return OptionHint.ChanceOf(chance, -2);
    }

    private static void OutrunThem(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            // Only the PartyGet(5) branch counts as saving her and practises skill 17; otherwise
            // three hours pass and the card still ends through GoOn.
            if (c.PartyGet(5) != 0)
            {
                ShowPicture(c, 286);
                c.Screen.Text(4, TextFrame.OnPicture);
                AMaidenSaved(c);
                c.PracticeSkill(-2, 17, 1, 10);
                c.PassHours(1);
            }
            else
            {
                ShowPicture(c, 287);
                c.Screen.Text(5, TextFrame.OnPicture);
                c.PassHours(3);
            }
            GoOn(c);
            return;
        }
        ShowPicture(c, Picture);
        c.Screen.Text(6, TextFrame.OnPicture);
        Fight(c, 0);
    }

    private static void GiveHerUp(CardContext c)
    {
        ShowPicture(c, Picture);
        c.Screen.Text(11, TextFrame.OnPicture);
        ShowPicture(c, LostPicture);
        c.Screen.Text(9, TextFrame.OnPicture);

        // Status is set before DeleteMember here, and afterwards skill 9 of -2 drops by Random(6)
        // + 2.
        int i = c.Variables.Chosen[0];
        if (i < c.PartySize)
        {
            c.SetStatus(i, CharacterStatus.Able);
        }
        c.DeleteMember(i);
        c.PassHours(0);
        c.AddSkill(-2, 9, -(c.Random(6) + 2));
        GoOn(c);
    }

    private static OptionHint HidingChance(CardContext c)
    {
        int chance = c.Skill(-1, 18);
        // Computing this hint also resets Chosen[0] to the leader, replacing the woman picked
        // during setup.
        c.Variables.Chosen[0] = c.Leader;
        return OptionHint.ChanceOf(chance, c.Leader);
    }

    private static void Hide(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, 145);
            c.Screen.Text(12, TextFrame.OnPicture);
            c.PassHours(6);
            AMaidenSaved(c);
            // Success practises the same skill 18 that set the chance, after six hours pass.
            c.PracticeSkill(-1, 18, 1, 10);
            GoOn(c);
            return;
        }
        ShowPicture(c, LostPicture);
        c.Screen.Text(13, TextFrame.OnPicture);
        Fight(c, 1);
    }

    private static void CallASaint(CardContext c)
    {
        int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (result == -1) return;
        if (result != 0)
        {
            switch (c.MenuSlot)
            {
                case 0:
                    ShowPicture(c, 286);
                    c.Screen.Text(15, TextFrame.OnPicture);
                    break;
                case 1:
                // Slots 1 and 2 share one picture and text; any nonzero result then saves her.
                case 2:
                    ShowPicture(c, 287);
                    c.Screen.Text(16, TextFrame.OnPicture);
                    break;
            }
            AMaidenSaved(c);
            GoOn(c);
            return;
        }
        ShowPicture(c, Picture);
        c.Screen.Text(14, TextFrame.OnPicture);
        // A zero result shows text 14 and keeps the card on this number.
        c.Next = CardNumber;
    }
}
