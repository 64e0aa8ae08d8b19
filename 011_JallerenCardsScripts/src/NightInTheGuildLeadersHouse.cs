/*
 * Offers ways to break into the guild leader's house at night in the current city. The party can
 * search for evidence, wait in hiding, or frighten the family. Each rolls against a sneaking
 * chance built from the party's average skill 15 and the hour. A failed roll rouses the house,
 * which names a member, lowers the stored standing and picks the next card by daylight. A
 * successful search can OR the party's guild code into politics-quest facts 9 and 10. Run checks
 * fact 9 on later visits to put the search option in the Shown state.
 */
using System;
using Jalleren.Core;
using Jalleren.Core.Events;
using Jalleren.Core.Rules;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 108: NightInTheGuildLeadersHouse — breaking into the party's own guild leader's house.</summary>
public sealed class NightInTheGuildLeadersHouse : Card
{
    private const int PoliticsQuest = 2;
    private const int FactKind = 28;
    private const int EndOfTheGameLoop = 98;

    public override int Number => (int)CardCode.NightInTheGuildLeadersHouse;

    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = Number;
        CardMenu menu = Menu(c);
        menu.Enable(0, 1, 2, 3, 9);
        // The guild's bit in fact 9 is set by FoundTheEvidence, so after evidence has been found
        // the search option is put in the Shown state.
        if ((c.GuildCode & Fact(c, 9)) != 0)
        {
            menu[0] = OptionState.Shown;
        }
        // The standing is read once and passed by ref, so RaiseTheHouse can lower it and write it
        // back.
        int standing = c.LocationQuery(c.Here, 0);
        c.SetCardItems(95, 96, 101, 97);
        c.SetCardSaints(0, 89, 97, 128);

        return menu.Run(
            new MenuLine((chance) => SearchForEvidence(c, ref standing, chance), () => SneakChance(c)),
            new MenuLine((chance) => WaitInHiding(c, ref standing, chance), () => SneakChance(c)),
            new MenuLine((chance) => FrightenTheFamily(c, ref standing, chance), () => SneakChance(c)),
            new MenuLine((_) => { }, () => SneakChance(c)),
            new MenuLine((_) =>
            {
                c.PassHours(0);
                // This option goes back to the previous card without passing any time.
                c.Next = c.PreviousCard;
            }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine((_) => LeaveTheGame(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine((_) => LeaveTheGame(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine((_) => LeaveTheGame(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine((_) => LeaveTheGame(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine((_) => LeaveTheGame(c), OptionHint.Saying("Success is assured.", -2)));
    }

    private static void LeaveTheGame(CardContext c)
    {
        c.PassHours(0);
        c.Next = EndOfTheGameLoop;
    }

    /// <summary>
    /// Reads the politics quest's fact of the given type at the current location.
    /// </summary>
    private static int Fact(CardContext c, int type) => c.Events.FactValue(PoliticsQuest, type, c.Here);

    /// <summary>The party's average skill 15: the small hours add ten, the day
    /// takes ten off.</summary>
    private static OptionHint SneakChance(CardContext c)
    {
        int chance = c.PartyAverageSkill(15);
        short hour = c.State.Date.Hour;
        // The two hour ranges overlap at hour 5, which gets +10 and -10 for a net change of 0.
        // Hour 2 gets +10, and hour 12 gets -10.
        if (hour is >= 0 and <= 5)
        {
            chance += 10;
        }
        if (hour is >= 5 and <= 18)
        {
            chance -= 10;
        }
        // The chance is clamped to the range 0 to 99. For example, an average of 95 at hour 3
        // gives 105, which becomes 99.
        return new OptionHint(Math.Clamp(chance, 0, 99), "");
    }

    /// <summary>The house is roused: a member is named, the party's standing
    /// here falls and it is thrown out.</summary>
    private static void RaiseTheHouse(CardContext c, ref int standing)
    {
        if (c.Random(2) == 1)
        {
            c.Variables.Chosen[0] = c.PartyMinAttribute(2);
            c.Screen.Text(1, TextFrame.OnPicture);
        }
        else
        {
            c.Variables.Chosen[0] = c.Leader;
            c.Screen.Text(2, TextFrame.OnPicture);
        }
        // A standing of -10 or better drops to exactly -30. A lower standing loses a further 20.
        // For example, 5 becomes -30, and -25 becomes -45.
        standing = standing >= -10 ? -30 : standing - 20;
        c.LocationSet(c.Here, 0, standing);
        c.PracticeSkill(-2, 15, 0, 10, 0);
        // The search action overwrites this with SavedCard straight after the call.
        c.Next = c.IsDaylight ? 9 : 10;
    }

    /// <summary>Files both pieces of evidence against the guild under quest [2].</summary>
    private static void FoundTheEvidence(CardContext c)
    {
        // An OR sets the guild's bit in facts 9 and 10 without clearing other guilds' bits.
        c.Events.Update(-2, c.Here, FactKind, 9, c.GuildCode, PoliticsQuest, EventUpdate.Or);
        c.Events.Update(-2, c.Here, FactKind, 10, c.GuildCode, PoliticsQuest, EventUpdate.Or);
    }

    private static void SearchForEvidence(CardContext c, ref int standing, int chance)
    {
        // A roll equal to or above the chance fails and rouses the house.
        if (c.Random(100) >= chance)
        {
            RaiseTheHouse(c, ref standing);
            c.Next = c.SavedCard;
            return;
        }
        // Without the guild's bit in fact 8, the search finds nothing, shows text 9 and returns
        // after an hour.
        if ((c.GuildCode & Fact(c, 8)) == 0)
        {
            c.Screen.Text(9, TextFrame.BlankPage);
            c.PracticeSkill(-2, 15, 7, 5, 1);
            c.PassHours(1);
            c.Next = c.SavedCard;
            return;
        }
        // The cases below compare against BestValue and BestMember as they stand after this call.
        c.PartyMaxSkill(12);
        c.Variables.Chosen[0] = c.BestMember;
        // The case is picked from the city ordinal plus the guild fact. For example, 3 + 4 = 7
        // gives case 2. Case 3 matches no branch and goes straight to the practice and the hour
        // below.
        int line = (c.City.Ordinal + c.GuildFact) % 5;
        switch (line)
        {
            case 0:
                if (c.Random(50) > (byte)c.BestValue)
                {
                    c.Screen.Text(3, TextFrame.OnPicture);
                    break;
                }
                // The maximum of attribute 3 is compared with a roll. Case 2 doubles it first, so
                // for example 30 becomes 60.
                if (c.PartyMaxAttribute(3) >= c.Random(100))
                {
                    FoundTheEvidence(c);
                    c.Screen.Text(10, TextFrame.OnPicture);
                    break;
                }
                c.Screen.Text(4, TextFrame.OnPicture);
                break;
            case 1:
                if (c.Random(50) > (byte)c.BestValue)
                {
                    c.Screen.Text(3, TextFrame.OnPicture);
                    break;
                }
                // The blade check switches BestMember to the party's best at skill 14.
                c.PartyMaxSkill(14);
                int blademan = c.BestMember;
                c.Variables.Chosen[0] = blademan;
                if (c.Random(100) <= (byte)c.BestValue)
                {
                    c.PracticeSkill(blademan, 14, 7, 10, 0);
                    FoundTheEvidence(c);
                    c.Screen.Text(5, TextFrame.OnPicture);
                    break;
                }
                c.PracticeSkill(blademan, 14, 0, 10, 0);
                c.Screen.Text(6, TextFrame.OnPicture);
                break;
            case 2:
                if (c.Random(50) > (byte)c.BestValue)
                {
                    c.Screen.Text(3, TextFrame.OnPicture);
                    break;
                }
                if ((c.PartyMaxAttribute(3) << 1) >= c.Random(100))
                {
                    FoundTheEvidence(c);
                    c.RandomName(c.City.Ordinal + 27, 1, 39);
                    c.Screen.Text(7, TextFrame.OnPicture);
                    break;
                }
                c.Screen.Text(4, TextFrame.OnPicture);
                break;
            case 4:
                c.Screen.Text(8, TextFrame.OnPicture);
                // Text 8 is shown first. All three checks must pass, and the first needs the roll
                // to be no more than the best skill 12, as in cases 0–2.
                if (c.Random(50) <= c.PartyMaxSkill(12) && (c.PartyMaxAttribute(3) << 1) >= c.Random(100)
                    && c.Random(100) <= c.PartyMaxSkill(14))
                {
                    FoundTheEvidence(c);
                    c.Screen.Text(9, TextFrame.OnPicture);
                }
                break;
        }
        // Every search that got past the fact-8 check ends the same way: skill 15 is practised
        // with mode 7, one hour passes, and the party goes to SavedCard.
        c.PracticeSkill(-2, 15, 7, 5, 1);
        c.PassHours(1);
        c.Next = c.SavedCard;
    }

    private static void WaitInHiding(CardContext c, ref int standing, int chance)
    {
        if (c.Random(100) >= chance)
        {
            RaiseTheHouse(c, ref standing);
            return;
        }
        // On success two hours pass and Next stays on this card.
        c.PassHours(2);
    }

    private static void FrightenTheFamily(CardContext c, ref int standing, int chance)
    {
        if (c.Random(100) >= chance)
        {
            RaiseTheHouse(c, ref standing);
            return;
        }
        c.PassHours(1);
        // For example, an attribute of 40, PartyGet(4) of 100 and a HereQuery(0) of 20 give 40 + 5
        // - 10 = 35. Any roll above 35 fails with text 13.
        if (c.Attribute(-1, 5) + c.PartyGet(4) / 20 - c.HereQuery(0) / 2 < c.Random(100))
        {
            c.Screen.Text(13, TextFrame.OnPicture);
        }
        else
        {
            int gone = c.GuildCode;
            c.Support[0] = c.SideOf(gone);
            // If the guild already holds a side, it is set to 0. Otherwise it takes the quest's
            // fact 0 here. Support[0] is then read again so it reflects the new side.
            c.SetSide(gone, c.Support[0] != 0 ? 0 : Fact(c, 0));
            c.Support[0] = c.SideOf(gone);
            c.Screen.Text(12, TextFrame.OnPicture);
        }
        c.Screen.Text(14, TextFrame.OnPicture);
        // Both outcomes show text 14 and go to card 20.
        c.Next = 20;
    }
}
