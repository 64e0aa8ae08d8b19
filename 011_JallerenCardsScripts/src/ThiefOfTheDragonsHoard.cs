/*
 * Runs the encounter with the thief who carries the Dragon's Cup. Run sends the party to 151 once
 * fact 8 exists, then branches on dragon-quest fact 7: values 0 to 3 show a message and leave
 * through 12, 4 keeps the menu on this card, and anything else goes to 151. After any branch it
 * stores a random value in fact 1 and sets fact 7 to 1. The three chance hints share Best.
 * Successful tracking, waylaying or riding down ends in TheCupIsRecovered, which records fact 8
 * and gives the cup to the leader.
 */
using System;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Quest encounter with a thief carrying the Dragon&apos;s Cup.
/// </summary>
public sealed class ThiefOfTheDragonsHoard : Card
{
    public const int CardNumber = 158;
    private const int Picture = 286;
    private const int WastePicture = 237;
    private const int DragonQuest = 4;
    private const int TheDragonsCup = 149;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = CardNumber;
        // Fact 8 is the one TheCupIsRecovered creates, so once the cup has been recovered this
        // card sends the party to 151.
        if (c.Events.FactAnywhere(DragonQuest, 8))
        {
            c.Next = 151;
        }

        c.State.CurrentLocation = -1;
        c.NameToSlot(6, c.DragonDetail(), 1);

        // Case 4 does not reset Next, so when fact 8 also exists Run still returns 151 instead of
        // opening the menu.
        switch (c.Events.FactValueAnywhere(DragonQuest, 7))
        {
            case 0:
                ShowPicture(c, 128);
                c.Screen.Text(0, TextFrame.OnPicture);
                c.Next = 12;
                break;
            case 1:
            case 2:
            case 3:
                ShowPicture(c, WastePicture);
                // Values 1 to 3 are used as the text number, so each value shows its own message.
                c.Screen.Text(c.Events.FactValueAnywhere(DragonQuest, 7), TextFrame.OnPicture);
                c.Next = 12;
                break;
            case 4:
                ShowPicture(c, Picture);
                c.OptionsBlock = DragonQuest;
                break;
            default:
                c.Next = 151;
                break;
        }

        // Both updates run on every path, early exits included.
        int direction = c.Random(2);
        c.Events.Update(-1, -1, 28, 1, direction, DragonQuest, Jalleren.Core.Events.EventUpdate.Set);
        c.Events.Update(-1, -1, 28, 7, 1, DragonQuest, Jalleren.Core.Events.EventUpdate.Set);

        c.SetCardItems();
        c.SetCardSaints(37, 66, 67, 93);
        CardMenu menu = Menu(c, 4, true);
        menu.Enable(0, 1, 3, 4);
        menu[2] = c.SaintsUsable();
        // The menu runs only when no step changed Next, which means fact 7 equals 4 and fact 8 is
        // absent.
        return c.Next != CardNumber
            ? c.Next
            : menu.Run(
                new MenuLine(
                    chance => TrackHim(c, chance),
                    () => PerceptionChance(c)),
                new MenuLine(
                    chance => WaylayHim(c, chance),
                    () => WoodLoreChance(c)),
                new MenuLine(
                    () => InvokeASaint(c),
                    OptionHint.Saying("Select a person and a saint."),
                    c.SaintPopupHint),
                new MenuLine(
                    chance => RunHimDown(c, chance),
                    () => RidingChance(c)),
                new MenuLine(
                    () => { c.State.CurrentLocation = -1; c.Next = 12; },
                    OptionHint.Saying("Success is assured.")));
    }

    /// <summary>
    /// Stores the best member in Chosen[0] and reports the chance against that member, for all
    /// three chance hints.
    /// </summary>
    static OptionHint Best(CardContext c, int chance)
    {
        c.Variables.Chosen[0] = c.BestMember;
        return OptionHint.ChanceOf(chance, c.BestMember);
    }

    static OptionHint PerceptionChance(CardContext c) => Best(c, c.PartyMaxAttribute(3));
    static OptionHint WoodLoreChance(CardContext c) => Best(c, c.PartyMaxSkill(18));
    /// <summary>
    /// Mounted agility is clamped to 0 to 99, so 130 becomes 99 and a negative value becomes 0.
    /// </summary>
    static OptionHint RidingChance(CardContext c) => Best(c, Math.Clamp(c.PartyMaxMountedAgility(), 0, 99));

    static void TheCupIsRecovered(CardContext c)
    {
        c.Screen.Text(7, TextFrame.OnPicture);
        c.Screen.Text(8, TextFrame.OnPicture);
        c.Events.Create(-2, c.Here, 0, 28, 8, 0, 0, 26280, 0, DragonQuest);
        // The cup goes to the leader, not to the member whose chance was used.
        c.AddItem(c.Leader, TheDragonsCup);
    }

    static void GoOn(CardContext c)
    {
        c.State.CurrentLocation = -1;
        c.Next = 12;
    }

    static void TrackHim(CardContext c, int chance)
    {
        // The test is a strict <, so a roll equal to chance fails. Success costs Random(3) hours
        // and failure costs Random(6).
        if (c.Random(100) < chance)
        {
            c.PassHours(c.Random(3));
            ShowPicture(c, 287);
            c.Screen.Text(5, TextFrame.OnPicture);
            ShowPicture(c, WastePicture);
            TheCupIsRecovered(c);
        }
        else
        {
            c.PassHours(c.Random(6));
            ShowPicture(c, Picture);
            c.Screen.Text(6, TextFrame.OnPicture);
        }

        GoOn(c);
    }

    static void WaylayHim(CardContext c, int chance)
    {
        if (c.Random(100) < chance)
        {
            c.PassHours(2);
            ShowPicture(c, 287);
            c.Screen.Text(9, TextFrame.OnPicture);
            ShowPicture(c, WastePicture);
            TheCupIsRecovered(c);
        }
        else
        {
            c.PassHours(c.Random(4));
            ShowPicture(c, Picture);
            c.Screen.Text(6, TextFrame.OnPicture);
        }

        GoOn(c);
    }

    static void InvokeASaint(CardContext c)
    {
        // The saint is picked with MenuEntrySlot, while the evidence name below uses MenuSlot.
        int success = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A result of -1 returns at once without setting Next.
        if (success == -1)
        {
            return;
        }

        if (success != 0)
        {
            // These are the same saint numbers, in the same order, that Run passes to
            // SetCardSaints.
            int[] evidence = { 37, 66, 67, 93 };
            int slot = c.MenuSlot;
            if (slot >= 0 && slot < evidence.Length)
            {
                c.NameToSlot(1, evidence[slot], 0);
            }

            c.PassHours(2);
            ShowPicture(c, Picture);
            c.Screen.Text(10, TextFrame.OnPicture);
            ShowPicture(c, WastePicture);
            // Texts 7 and 8 are shown on blank pages here, without the event or the cup that
            // TheCupIsRecovered adds.
            c.Screen.Text(7, TextFrame.BlankPage);
            c.Screen.Text(8, TextFrame.BlankPage);
            GoOn(c);
            return;
        }

        ShowPicture(c, WastePicture);
        c.Screen.Text(11, TextFrame.OnPicture);
        ShowPicture(c, Picture);
        c.Next = CardNumber;
    }

    static void RunHimDown(CardContext c, int chance)
    {
        if (c.Random(100) < chance)
        {
            ShowPicture(c, WastePicture);
            // When PartyGet(5) is nonzero the chase takes four hours and shows text 12; otherwise
            // it takes one hour and shows text 13.
            if (c.PartyGet(5) != 0)
            {
                c.PassHours(4);
                c.Screen.Text(12, TextFrame.OnPicture);
            }
            else
            {
                c.PassHours(1);
                c.Screen.Text(13, TextFrame.OnPicture);
            }

            TheCupIsRecovered(c);
        }
        else
        {
            c.PassHours(3);
            ShowPicture(c, Picture);
            c.Screen.Text(14, TextFrame.OnPicture);
        }

        GoOn(c);
    }
}
