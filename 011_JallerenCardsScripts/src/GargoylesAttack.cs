/*
 * Encounter card 61: the party meets gargoyles and may fight, run or pray to a saint. Running and
 * praying roll a chance and on failure fall through to Fight, so every resolved path ends in
 * BackToTheMap, which clears the current location and sends the party to card 12. Fight maps the
 * battle result to a win, a drop-away, one member carried off, or a surrender that costs items and
 * skill. Only when InvokeSaint returns -1 does the card stay put, because Run set Next to its own
 * number first.
 */
using System;
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

public sealed class GargoylesAttack : Card
{
    private const int OverlandMap = 12;

    public override int Number => 61;

    public override int Run(CardContext c)
    {
        Show(c, 241);
        // Next is set to this card before the menu runs, so an option that sets no Next leaves the
        // party here.
        c.Next = Number;
        var menu = Menu(c);
        // Only slots 0-2 are enabled; the remaining MenuLine entries exist to fill the ten slots.
        menu.Enable(0, 1, 2);
        // Slot 2 is offered only when one of saints 9, 23, 29 or 108 can be invoked by someone in
        // the party.
        c.SetCardSaints(9, 23, 29, 108);
        menu[2] = c.SaintsUsable();
        return menu.Run(new MenuLine(_ => Fight(c), OptionHint.Saying("Enter Combat", -2)), new MenuLine(chance => RunForIt(c, chance), () => EscapeChance(c)), new MenuLine(_ => Pray(c), OptionHint.Saying("Select a person and a saint.", -2), c.SaintPopupHint), new MenuLine(_ =>
        {
        }, OptionHint.Saying("screwed up.", -2)), new MenuLine(_ =>
        {
        }, OptionHint.Saying("screwed up.", -2)), new MenuLine(_ =>
        {
        }, OptionHint.Saying("screwed up.", -2)), new MenuLine(_ =>
        {
        }, OptionHint.Saying("screwed up.", -2)), new MenuLine(_ =>
        {
        }, OptionHint.Saying("screwed up.", -2)), new MenuLine(_ =>
        {
        }, OptionHint.Saying("screwed up.", -2)), new MenuLine(_ =>
        {
        }, OptionHint.Saying("screwed up.", -2)));
    }

    /// <summary>
    /// When PartyGet(5) is non-zero the chance comes from the party's lowest skill 17, otherwise
    /// from its lowest attribute 2, clamped to 1..99 so running is never sure or hopeless.
    /// </summary>
    private static OptionHint EscapeChance(CardContext c)
    {
        var skill = c.PartyGet(5) != 0 ? c.PartyMinSkill(17) : c.PartyMinAttribute(2);
        // BestMember is read after the skill or attribute query and named in Chosen[0] for the
        // card text.
        c.Variables.Chosen[0] = c.BestMember;
        return new OptionHint(Math.Clamp(skill, 1, 99), "", c.BestMember);
    }

    /// <summary>
    /// The same PartyGet(5) test as EscapeChance picks the outcome: non-zero costs 1 hour and
    /// practises skill 17 with 7, otherwise it costs 3 hours and practises with 0.
    /// </summary>
    private static void RunForIt(CardContext c, int chance)
    {
        if (c.Succeeds(chance))
        {
            if (c.PartyGet(5) != 0)
            {
                c.PassHours(1);
                ShowPicture(c, 240);
                c.Screen.Text(1, TextFrame.OnPicture);
                c.PracticeSkill(-2, 17, 7, 10);
            }
            else
            {
                c.PassHours(3);
                ShowPicture(c, 242);
                c.Screen.Text(2, TextFrame.OnPicture);
                c.PracticeSkill(-2, 17, 0, 10);
            }

            BackToTheMap(c);
        }
        else
        {
            // A failed escape goes straight into combat, so Fight's result and BackToTheMap decide
            // the ending.
            ShowPicture(c, 239);
            c.Screen.Text(3, TextFrame.OnPicture);
            Fight(c);
        }
    }

    private static void Pray(CardContext c)
    {
        // -1 returns with no change, keeping Next on this card; non-zero answers the prayer and
        // leaves to the map; zero shows text 5 and forces a fight.
        var result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (result == -1)
        {
            return;
        }

        if (result != 0)
        {
            ShowPicture(c, 234);
            c.Screen.Text(4, TextFrame.OnPicture);
            BackToTheMap(c);
            return;
        }

        ShowPicture(c, 240);
        c.Screen.Text(5, TextFrame.OnPicture);
        Fight(c);
    }

    private static void Fight(CardContext c)
    {
        // Enemy count is 2 plus Random(3) plus lore level / 6; with lore 12 and a roll of 1 that
        // is 1 + 2 + 2 = 5 gargoyles.
        var enemyCount = c.Random(3) + c.PartyLoreLevel() / 6 + 2;
        switch (c.RunBattle(51, -1,
            47, 1, enemyCount, -1, 0, 0,
            -1, 0, 0))
        {
            // Result 0 is a win practising skill 9; 1 and 2 drop away; 3 and 4 lose a member or
            // items; any other result only returns to the map.
            case 0:
                c.PracticeSkill(-2, 9, 7, 10);
                ShowPicture(c, 242);
                c.Screen.Text(6, TextFrame.OnPicture);
                break;
            case 1:
            case 2:
                c.DropAway();
                break;
            case 3:
                CarriedOffToHell(c);
                break;
            case 4:
                SurrenderToThem(c);
                break;
        }

        BackToTheMap(c);
    }

    private static void CarriedOffToHell(CardContext c)
    {
        // Starts at a random slot and steps forward, wrapping modulo 5, until it finds a member
        // whose status is not Able; from start 3 with members 3 and 4 Able it takes member 0.
        var member = c.Random(5);
        while (c.Status(member) == CharacterStatus.Able)
        {
            member = (member + 1) % 5;
        }

        // The member is named in Chosen[0] before the text is shown, and only afterwards are items
        // lost and the member deleted.
        c.Variables.Chosen[0] = member;
        ShowPicture(c, 242);
        c.Screen.Text(7, TextFrame.OnPicture);
        c.LoseItems(-2);
        c.DeleteMember(member);
        c.PassHours(0);
    }

    private static void SurrenderToThem(CardContext c)
    {
        ShowPicture(c, 240);
        c.Screen.Text(8, TextFrame.OnPicture);
        // Each member who is not Able loses Random(6) points of skill 9, never going below 0.
        for (var member = 0; member < c.PartySize; member++)
        {
            if (c.Status(member) != CharacterStatus.Able)
            {
                var skills = c.State.Party.Members[member].Skills;
                skills[9] = Math.Max(0, skills[9] - c.Random(6));
            }
        }

        c.LoseItems(-2);
    }

    private static void BackToTheMap(CardContext c)
    {
        // -1 marks the party as at no location while it is back on the overland map card.
        c.State.CurrentLocation = -1;
        c.Next = OverlandMap;
    }
}
