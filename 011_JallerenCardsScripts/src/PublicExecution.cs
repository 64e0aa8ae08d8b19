/*
 * Runs a card where the party faces a public execution and chooses from a menu: accept the
 * verdict, break the ropes, or pray to a saint. The location's standing is read once in Run and
 * passed by reference through the handlers, so FightTheGuards can lower it and write it back.
 * Verdict rolls a fate from standing, party skills, purse and fame. A saint may overturn a
 * hanging, and each fate sets c.Next to the following card. A failed rope-breaking and a refused
 * prayer both fall through into Verdict, and a mob rising leads into ArmedByTheMob and then
 * FightTheGuards.
 */
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 141 — public execution.
/// </summary>
public sealed class PublicExecution : Card
{
    public const int CardNumber = 141;
    const string MsgName = "$Execu01";
    const int Picture = 350;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        c.Screen.Show(MsgName, PictureNames.Of(Picture));
        // Defaults the next card to this one, so a handler that leaves c.Next alone shows this
        // card again.
        c.Next = CardNumber;
        // Standing is read here once; the handlers get it by reference, and only FightTheGuards
        // stores a changed value back with LocationSet.
        int standing = c.LocationQuery(c.Here, 0);
        c.SetCardItems(Array.Empty<int>());
        c.SetCardSaints(new[] { 5, 63, 78, 80 });

        CardMenu menu = Menu(c, 0);
        // Options 0 and 1 are always offered; option 2 depends on whether the saints set above can
        // be used.
        menu.Enable(0, 1);
        menu[2] = c.SaintsUsable();
        c.Variables.Chosen[0] = (sbyte)c.Leader;
        return menu.Run(
            new MenuLine(() => Verdict(c, -1, ref standing),
                OptionHint.Saying("Success is assured.", -2), null),
            new MenuLine((int chance) => BreakTheRopes(c, chance, ref standing),
                () => StrengthChance(c), null),
            new MenuLine(() => PrayForDeliverance(c, ref standing),
                OptionHint.Saying("Select a person and a saint.", -2), c.SaintPopupHint));
    }

    /// <summary>
    /// Destination card after a release or a fine: 18 by day, 25 by night.
    /// </summary>
    static int TownSquare(CardContext c) => c.IsDaylight ? 18 : 25;

    /// <summary>
    /// Starts at a random slot from c.Random(5) and walks forward, wrapping modulo 5, to the first
    /// slot whose status is not Empty; a start of 3 with slots 3 and 4 empty returns 0. Both
    /// callers first check that PresentCount is above zero.
    /// </summary>
    static int SomeMember(CardContext c)
    {
        int s = c.Random(5);
        while (c.Status(s) == CharacterStatus.Empty)
            s = (s + 1) % 5;
        return s;
    }

    /// <summary>
    /// Decides the party's fate; saint is -1 when no saint helps. Each check compares a fresh
    /// c.Random(odds) roll with a threshold and the first one that passes wins, so the order of the
    /// checks sets their priority; fate 6, the hanging, is what remains.
    /// </summary>
    static void Verdict(CardContext c, int saint, ref int standing)
    {
        int severity = 0;
        c.Events.Fact(2, 0, c.Here);
        int penitents = 0;
        for (int s = 0; s < c.PartySize; s++)
            if (c.Status(s) != CharacterStatus.Empty)
            {
                // Severity comes from the single member with the highest sum of these three skills
                // and one attribute, so a best sum of 73 adds 7.
                int p = c.Skill(s, 9) + c.Skill(s, 8)
                      + c.Attribute(s, 5) + c.Skill(s, 11);
                if (p > penitents)
                    penitents = p;
            }
        severity += penitents / 10;
        // Example: standing 250 gives support 25, so a roll of 25 or less on the first check sets
        // fate 0.
        int support = standing / 10;
        // Saint 80 halves the roll range, so each threshold below is passed more easily.
        int odds = saint == 80 ? 50 : 100;

        int fate;
        // The fine is tested against the florins in the purse, and fate 3 against a fifth of the
        // standing's magnitude, so a strongly negative standing also raises it; fate 5 also needs
        // no event 37 here.
        if (c.Random(odds) <= support)
            fate = 0;                                  // rescued
        else if (c.Random(odds) <= severity)
            fate = 1;
        else if (c.Random(odds) <= c.State.Party.Purse.Florins)
            fate = 2;                                  // fine
        else if (c.Random(odds) <= Math.Abs(standing / 5))
            fate = 3;                                  // mob decides
        else if (c.Random(odds) <= c.State.Party.Fame / 10)
            fate = 4;
        else if (c.Random(odds) <= c.State.Party.Fame / 10 && !c.EventAtHere(37))
            fate = 5;
        else
            fate = 6;                                  // hanging

        // Only a hanging can be overturned: saint 5 replaces it with c.Random(2), saint 78 with 0,
        // and saint 80 with c.Random(6); any other saint number leaves fate 6.
        if (fate == 6)
        {                                              // saints intervene
            if (saint == 5)
                fate = c.Random(2);
            else if (saint == 78)
                fate = 0;
            else if (saint == 80)
                fate = c.Random(6);
        }

        // One hour passes whatever the fate; some branches add more.
        c.PassHours(1);
        switch (fate)
        {
            case 0:                                    // frees them
                ShowPicture(c, Picture);
                c.Screen.Text(7, TextFrame.OnPicture);
                // Being freed sets this location's reputation to -9.
                c.State.Locations[c.Here].Reputation = -9;
                c.Next = TownSquare(c);
                break;
            case 1:
                ShowPicture(c, 269);
                c.Screen.Text(8, TextFrame.OnPicture);
                // Fate 1 moves to card 52 by day or 53 by night.
                c.Next = c.IsDaylight ? 52 : 53;
                break;
            case 2:
                ShowPicture(c, Picture);
                c.Screen.Text(9, TextFrame.OnPicture);
                c.PassHours(5);
                c.Next = TownSquare(c);
                break;
            case 3:
                ShowPicture(c, 250);
                c.Screen.Text(10, TextFrame.OnPicture);
                ArmedByTheMob(c);
                FightTheGuards(c, ref standing);
                break;
            case 4:
            case 5:
                // Fates 4 and 5 both continue at card 132 without showing text here.
                c.Next = 132;
                break;
            case 6:
                // With nobody present there is no victim, so play moves to card 98.
                if (c.PresentCount() == 0)
                {
                    c.Next = 98;
                    break;
                }
                // A random present member is removed; Chosen[0] holds the victim while text 1
                // shows and is reset to the leader afterwards, and the card repeats.
                int victim = SomeMember(c);
                c.Variables.Chosen[0] = victim;
                ShowPicture(c, Picture);
                c.Screen.Text(1, TextFrame.OnPicture);
                ShowPicture(c, Picture);
                c.DeleteMember(victim);
                c.PassHours(0);
                c.Variables.Chosen[0] = (sbyte)c.Leader;
                c.Next = CardNumber;
                break;
        }
    }

    /// <summary>
    /// Gives each occupied slot of the first five one item chosen by the category BestWeaponSkill
    /// leaves in c.BestSkillFound: 0, 5 and 6 get item 4, 1 and 2 get item 14, 3 and 4 get item 21,
    /// and any other value gets nothing.
    /// </summary>
    static void ArmedByTheMob(CardContext c)
    {
        for (int s = 0; s < 5; s++)
        {
            if (c.Status(s) == CharacterStatus.Empty)
                continue;
            // Called for its effect on c.BestSkillFound; the returned value is not used here.
            c.BestWeaponSkill(s);
            switch (c.BestSkillFound)
            {
                case 0:
                case 5:
                case 6:
                    c.AddItem(s, 4);
                    break;
                case 1:
                case 2:
                    c.AddItem(s, 14);
                    break;
                case 3:
                case 4:
                    c.AddItem(s, 21);
                    break;
            }
        }
    }

    /// <summary>
    /// Sizes the guard force from the party's lore level, runs the battle, then lowers standing and
    /// stores it. Example at lore level 7: crossbows 7 % 3 + 1 = 2, axes c.Random(4) + 3, clubs
    /// c.Random(2) + 2.
    /// </summary>
    static void FightTheGuards(CardContext c, ref int standing)
    {
        int crossbows = (c.PartyLoreLevel() % 3) + 1;
        int axes = c.Random(4) + (c.PartyLoreLevel() / 3) + 1;
        int clubs = c.Random(2) + (c.PartyLoreLevel() / 4) + 1;
        int outcome = c.RunBattle(27, -1, new[] { 3, clubs, axes, 23, crossbows, 1, -1, 0, 0 });
        // The loss of c.Random(15) + 5 applies whatever the outcome and is written to location
        // value 0, the value Run read.
        standing -= c.Random(15) + 5;
        c.LocationSet(c.Here, 0, standing);
        // Reward for the created event: with location value 2 equal to 4 it is 500.
        int reward = 2000 / c.LocationQuery(c.Here, 2);
        // Outcomes 0 to 2 report the party away and move to card 122; 3 and 4 return here after
        // three hours; any other outcome leaves c.Next unchanged.
        switch (outcome)
        {
            case 0:
            case 1:
            case 2:
                c.ReportAway();
                ShowPicture(c, 46);
                c.Screen.Text(12, TextFrame.OnPicture);
                c.Events.Create(-2, c.Here, 30, 18, 1, 99, 0, reward, 0, 0);
                c.PassHours(1);
                c.Next = 122;
                break;
            case 3:
            case 4:
                ShowPicture(c, Picture);
                c.Screen.Text(13, TextFrame.OnPicture);
                ShowPicture(c, Picture);
                c.PassHours(3);
                c.Next = CardNumber;
                break;
        }
        // Event 17 lasts 480 once standing is -75 or below, otherwise 240.
        c.EventHere(17, standing <= -75 ? 480 : 240);
    }

    /// <summary>
    /// Hint for breaking the ropes, from the highest value of attribute 1 in the party and the
    /// member c.BestMember.
    /// </summary>
    static OptionHint StrengthChance(CardContext c)
        => OptionHint.ChanceOf(c.PartyMaxAttribute(1), (byte)c.BestMember);

    /// <summary>
    /// chance is the value the menu passes in for this option. On success the party gets item 7 and
    /// fights the guards; on failure a present member, or slot 0 when none, is named, and the
    /// verdict follows with no saint.
    /// </summary>
    static void BreakTheRopes(CardContext c, int chance, ref int standing)
    {
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, 236);
            c.Screen.Text(6, TextFrame.OnPicture);
            c.PassHours(0);
            c.AddItem(-2, 7);
            FightTheGuards(c, ref standing);
        }
        else
        {
            ShowPicture(c, Picture);
            c.Variables.Chosen[0] = c.PresentCount() > 0 ? SomeMember(c) : 0;
            c.Screen.Text(11, TextFrame.OnPicture);
            Verdict(c, -1, ref standing);
        }
    }

    /// <summary>
    /// A result of -1 returns with c.Next still this card, 0 means no help and the verdict follows
    /// without a saint, and any other result acts by c.MenuSlot.
    /// </summary>
    static void PrayForDeliverance(CardContext c, ref int standing)
    {
        int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (result == -1)
            return;
        if (result == 0)
        {
            ShowPicture(c, 288);
            c.Screen.Text(4, TextFrame.OnPicture);
            Verdict(c, -1, ref standing);
            return;
        }
        switch (c.MenuSlot)
        {
            // Slot 0 passes saint 5 to Verdict, so a hanging becomes c.Random(2).
            case 0:
                c.NameToSlot(1, 5, 0);
                ShowPicture(c, 355);
                c.Screen.Text(2, TextFrame.OnPicture);
                Verdict(c, 5, ref standing);
                break;
            // Slot 1 avoids the verdict: three hours pass and play moves to card 9 by day or 10 by
            // night.
            case 1:
                ShowPicture(c, 46);
                c.Screen.Text(3, TextFrame.OnPicture);
                c.PassHours(3);
                c.Next = c.IsDaylight ? 9 : 10;
                break;
            // Slots 2 and 3 pass the saint number from c.CardSaints; Verdict changes a hanging
            // only for 5, 78 and 80.
            case 2:
            case 3:
                c.NameToSlot(1, c.CardSaints[c.MenuEntrySlot], 0);
                ShowPicture(c, 355);
                c.Screen.Text(2, TextFrame.OnPicture);
                Verdict(c, c.CardSaints[c.MenuEntrySlot], ref standing);
                break;
        }
    }
}
