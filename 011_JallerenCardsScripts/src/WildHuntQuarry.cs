/*
 * Presents four choices: remain hidden, fight a hound battle, lead the hounds off with skill 18,
 * or hide the quarry with skill 15. Outcomes are recorded as facts tagged QuarryTag. A type 1 fact
 * switches the fight and the successful hide onto different paths, and RemainHidden replaces it
 * with a type 2 fact. Failed skill checks fall through to FightTheHounds. Other paths end at card
 * 175, at card 65, or at the usual exit to card 12.
 */
using System;
using Jalleren.Cards;
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

public sealed class WildHuntQuarry : Card
{
    /// <summary>
    /// cs room 168 - Wild hunt quarry.
    /// </summary>
    public const int CardNumber = 168;
    private const int Picture = 125;
    private const int ForestPicture = 131;
    private const int HoundsPicture = 61;
    private const int SchratDeadPicture = 130;
    private const int HiddenPicture = 145;
    private const int QuarryTag = 7;
    private const int SchratGratitude = 175;

    /// <inheritdoc />
    public override int Number => CardNumber;

    /// <inheritdoc />
    public override int Run(CardContext c)
    {
        c.PlaySound(37);
        Show(c, Picture);
        c.Next = CardNumber;
        CardMenu menu = Menu(c, 0);
        menu.Enable(0, 1, 2, 3);
        c.SetCardSaints(Array.Empty<int>());
        c.SetCardItems(Array.Empty<int>());
        // The lambda reads c.MenuMember each time the popup is raised.
        menu.Popup = () => PopupHint(c, c.MenuMember);
        // Next was set to CardNumber just above, so this returns early only if Show or Menu
        // changed it.
        if (c.Next != CardNumber)
        {
            return c.Next;
        }

        // Options 2 and 3 pair an action that takes a chance value with a hint built by LeadChance
        // or HideChance.
        return menu.Run(
            new MenuLine(() => RemainHidden(c), OptionHint.Saying("Endurance", -2)),
            new MenuLine(() => FightTheHounds(c), OptionHint.Saying("Enter Combat", -2)),
            new MenuLine(chance => LeadThemOff(c, chance), () => LeadChance(c)),
            new MenuLine(chance => HideTheQuarry(c, chance), () => HideChance(c)));
    }

    private static OptionHint PopupHint(CardContext c, int member)
    {
        c.Variables.Chosen[0] = member;
        return OptionHint.Say("Success is assured.", member);
    }

    private static void LeaveTheScene(CardContext c)
    {
        c.State.CurrentLocation = -1;
        c.Next = 12;
    }

    /// <summary>
    /// Creates a fact of the given type at this location, tagged QuarryTag. All other arguments are
    /// fixed.
    /// </summary>
    private static void RememberQuarry(CardContext c, int type) => c.Events.Create(-2, c.Here, 0, 28, type, 0, 0, 9999, 0, QuarryTag);

    private static void RemainHidden(CardContext c)
    {
        c.PassHours(1);
        // If a type 1 quarry fact already exists, a type 2 fact is recorded and events matching 1
        // and the quarry tag are removed. Otherwise a type 1 fact is recorded.
        if (c.Events.FactAnywhere(QuarryTag, 1))
        {
            RememberQuarry(c, 2);
            c.Events.Remove(1, -1, -1, -1, QuarryTag);
        }
        else
        {
            RememberQuarry(c, 1);
        }

        ShowPicture(c, HiddenPicture);
        c.Screen.Text(1, TextFrame.OnPicture);
        LeaveTheScene(c);
    }

    private static void FightTheHounds(CardContext c)
    {
        // A type 1 fact or a party of five or more takes this path. Results 0 to 2 show text 15
        // and leave. Results 3 or 4 let TheHunterTakesOne remove a member, and other results
        // return at once.
        if (c.Events.FactAnywhere(QuarryTag, 1) || c.PartySize >= 5)
        {
            ShowPicture(c, ForestPicture);
            c.Screen.Text(13, TextFrame.OnPicture);
            int result = HoundBattle(c);
            // Results 0 to 2 share one outcome, with DropAway called, and 3 or 4 share another,
            // both here and in the second path below.
            if (result >= 0 && result <= 2)
            {
                c.DropAway();
                ShowPicture(c, HoundsPicture);
                c.Screen.Text(15, TextFrame.OnPicture);
                LeaveTheScene(c);
                return;
            }

            if (result != 3 && result != 4)
            {
                return;
            }

            TheHunterTakesOne(c);
            return;
        }

        ShowPicture(c, Picture);
        c.Screen.Text(9, TextFrame.OnPicture);
        {
            int result = HoundBattle(c);
            if (result >= 0 && result <= 2)
            {
                c.DropAway();
                // An odd Random(100) value records a type 1 fact and leaves with text 10.
                // Otherwise the card moves to 175, and text 11 is shown first only when the result
                // is 1 or 2.
                if (c.Random(100) % 2 != 0)
                {
                    RememberQuarry(c, 1);
                    ShowPicture(c, HoundsPicture);
                    c.Screen.Text(10, TextFrame.OnPicture);
                    LeaveTheScene(c);
                    return;
                }

                if (result > 0)
                {
                    ShowPicture(c, Picture);
                    c.Screen.Text(11, TextFrame.OnPicture);
                }

                c.Next = SchratGratitude;
                return;
            }

            // Results 3 or 4 record a type 1 fact, show text 12 and leave. Any other result
            // returns without a further step.
            if (result == 3 || result == 4)
            {
                RememberQuarry(c, 1);
                ShowPicture(c, SchratDeadPicture);
                c.Screen.Text(12, TextFrame.OnPicture);
                LeaveTheScene(c);
            }
        }
    }

    private static int HoundBattle(CardContext c)
    {
        // The hound count grows with party lore. For example, Random giving 1 with lore 9 gives 1
        // + 2 + 2 = 5 hounds.
        int hounds = c.Random(3) + (c.PartyLoreLevel() / 4) + 2;
        return c.RunBattle(
            47,
            -1,
            HoundsPicture,
            2,
            hounds,
            -1,
            0,
            0,
            -1,
            0,
            0);
    }

    private static void TheHunterTakesOne(CardContext c)
    {
        // Starts at a random slot and steps forward, wrapping modulo PartySize, until it finds an
        // Able or Unconscious member. After more than PartySize steps it gives up with -1. For
        // example, with PartySize 3, a start at slot 2 and only slot 0 eligible, it checks slot 2
        // and then stops at slot 0.
        int member = c.Random(c.PartySize);
        int count = 0;
        while (c.Status(member) != CharacterStatus.Able && c.Status(member) != CharacterStatus.Unconscious)
        {
            member = (member + 1) % c.PartySize;
            if (++count > c.PartySize)
            {
                member = -1;
                break;
            }
        }

        // When no member qualifies, no status is changed, but text 14 still shows and the quarry
        // facts are cleared.
        if (member >= 0)
        {
            c.SetStatus(member, CharacterStatus.Away);
            c.Variables.Chosen[0] = member;
        }

        ShowPicture(c, ForestPicture);
        c.Screen.Text(14, TextFrame.OnPicture);
        c.Events.ClearFacts(QuarryTag);
        LeaveTheScene(c);
    }

    private static OptionHint LeadChance(CardContext c)
    {
        // BestMember is read right after PartyMaxSkill(18), as LeadThemOff also does.
        int skill = c.PartyMaxSkill(18);
        return OptionHint.ChanceOf(skill, c.BestMember);
    }

    private static void LeadThemOff(CardContext c, int chance)
    {
        // Called again with its result unused, before BestMember is copied into Chosen[0].
        c.PartyMaxSkill(18);
        c.Variables.Chosen[0] = c.BestMember;
        // The roll succeeds when Random(100) is at most the chance value. Success waits until hour
        // 5, practices skill 18 with 7 and goes to card 65. Failure passes 2 hours, practices with
        // 0 and runs FightTheHounds.
        if (c.Random(100) <= chance)
        {
            c.WaitUntilHour(5);
            ShowPicture(c, ForestPicture);
            c.Screen.Text(2, TextFrame.OnPicture);
            ShowPicture(c, Picture);
            c.PracticeSkill(c.Variables.Chosen[0], 18, 7, 10, 0);
            c.Next = 65;
            return;
        }

        c.PassHours(2);
        ShowPicture(c, ForestPicture);
        c.Screen.Text(3, TextFrame.OnPicture);
        c.PracticeSkill(c.Variables.Chosen[0], 18, 0, 10, 0);
        FightTheHounds(c);
    }

    /// <summary>
    /// Unlike LeadChance, this also stores BestMember in Chosen[0] when the hint is built.
    /// HideTheQuarry passes that stored value to PracticeSkill.
    /// </summary>
    private static OptionHint HideChance(CardContext c)
    {
        int skill = c.PartyMaxSkill(15);
        c.Variables.Chosen[0] = c.BestMember;
        return OptionHint.ChanceOf(skill, c.BestMember);
    }

    private static void HideTheQuarry(CardContext c, int chance)
    {
        // On success with a type 1 fact, texts 4 and 5 show on blank pages and the scene ends.
        // Without that fact, texts 6 and 7 show and the card moves to 175. Either way skill 15 is
        // practiced with 1.
        if (c.Random(100) <= chance)
        {
            if (c.Events.FactAnywhere(QuarryTag, 1))
            {
                c.Screen.Text(4, TextFrame.BlankPage);
                c.Screen.Text(5, TextFrame.BlankPage);
                LeaveTheScene(c);
            }
            else
            {
                ShowPicture(c, Picture);
                c.Screen.Text(6, TextFrame.OnPicture);
                c.Screen.Text(7, TextFrame.OnPicture);
                c.Next = SchratGratitude;
            }

            c.PracticeSkill(c.Variables.Chosen[0], 15, 1, 10, 0);
            return;
        }

        // On a failed roll, text 8 shows, skill 15 is practiced with 0, and FightTheHounds decides
        // the rest.
        ShowPicture(c, ForestPicture);
        c.Screen.Text(8, TextFrame.OnPicture);
        c.PracticeSkill(c.Variables.Chosen[0], 15, 0, 10, 0);
        FightTheHounds(c);
    }
}
