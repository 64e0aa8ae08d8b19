using System;
using Jalleren.Core.Characters;
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// The Witch Cult's blood sacrifice — the party bound on the altar at midnight.
/// </summary>
public sealed class CultistSacrifice : Card
{
    public new const int CardNumber = 143;

    private const int TheAltar = 142;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = CardNumber;

        var menu = Menu(c, 0, true);
        // The bribe option is selectable only while the purse holds at least one pfennig.
        menu[2] = c.State.Party.Purse.TotalPfennigs <= 0 ? OptionState.Shown :
            OptionState.Enabled;

        menu.Enable(0, 1, 3, 4);

        c.SetCardItems([99, 116]);
        c.SetCardSaints([15, 80, 84, 111]);

        menu[5] = c.ItemsUsable();
        menu[6] = c.SaintsUsable();

        return menu.Run([
            new MenuLine(choose: () => BearYourFate(c),
                hint: OptionHint.Saying("Success is assured.")),
            new MenuLine(choose: (int chance) => BegForMercy(c, chance),
                hint: () => MercyChance(c)),
            new MenuLine(choose: () =>
            {
                if (!BribeACultist(c, BribeChance(c).Chance))
                {
                    menu[2] = OptionState.Shown;
                }
            }, hint: () => BribeChance(c)),
            new MenuLine(choose: () =>
            {
                if (!BreakTheRopes(c, StrengthChance(c).Chance))
                {
                    menu[3] = OptionState.Shown;
                }
            }, hint: () => StrengthChance(c)),
            new MenuLine(choose: () =>
            {
                if (!CutTheRopes(c, NimblenessChance(c).Chance))
                {
                    menu[4] = OptionState.Shown;
                }
            }, hint: () => NimblenessChance(c)),
            new MenuLine(choose: (int chance) => SlipOutAPotion(c, chance),
                hint: OptionHint.Saying("Select a person and a potion."),
                popup: () => PotionHint(c, c.MenuMember)),
            new MenuLine(choose: () => CallOnASaint(c), hint: OptionHint.Saying("Select a person and a saint."),
                popup: c.SaintPopupHint),
        ]);
    }

    /// <summary>Fight the cultists; victory returns to the altar (142), retreat leaves (12), and defeat binds the party again (143).</summary>
    private static void FightTheCultists(CardContext c)
    {
        // Cultist luminance is never below 3.
        var cultLuminance = c.Random(5) + 3;
        var result = c.RunBattle(57, -1,
            [7, 1, cultLuminance, 0, 2, 1, -1, 0, 0]);

        switch (result)
        {
            case 0: // victory — back to the altar
                c.Screen.Text(6, TextFrame.BlankPage);
                c.Next = TheAltar;
                break;
            case 1: // retreat
            case 2:
                c.DropAway();
                c.Screen.Text(7, TextFrame.BlankPage);
                c.PassHours(1);
                c.Next = 12;
                break;
            case 3: // defeat — again bound and tied
            case 4:
                c.Screen.Text(8, TextFrame.BlankPage);
                c.PassHours(1);
                // Defeat returns the party to this card one hour later, with the full menu again.
                c.Next = CardNumber;
                break;
        }
    }

    /// <summary>Bear your fate: stripped of belongings and fighting on the altar; defeat is death for everyone.</summary>
    private static void BearYourFate(CardContext c)
    {
        c.Screen.Text(11, TextFrame.BlankPage);
        // Belongings are lost before the battle, whatever the outcome.
        c.LoseItems(-2);

        var cultLuminance = c.Random(5) + 3;
        var result = c.RunBattle(57, -1,
            [7, 1, cultLuminance, 0, 2, 1, -1, 0, 0]);

        switch (result)
        {
            case 0: // victory — back to the altar
                c.Screen.Text(6, TextFrame.BlankPage);
                c.Next = TheAltar;
                break;
            case 1: // retreat
            case 2:
                c.Screen.Text(7, TextFrame.BlankPage);
                c.PassHours(1);
                c.Next = 12;
                break;
            case 3: // defeat — the sacrifice
            case 4:
                c.Screen.Text(12, TextFrame.BlankPage);
                // At most five slots are checked, and any index at or beyond PartySize is skipped.
                for (var i = 0; i < 5; i++)
                {
                    if (i < c.PartySize)
                    {
                        c.SetStatus(i, CharacterStatus.Dead);
                    }
                }

                c.PassHours(0);
                break;
        }
    }

    /// <summary>
    /// The chance of mercy, falling as the party's fame grows.
    /// </summary>
    private static OptionHint MercyChance(CardContext c) =>
        OptionHint.ChanceOf((1000 - c.State.Party.Fame) / 10, -2);

    /// <summary>Beg for mercy; on success the party is let go, shamed and stripped, otherwise shamed and still bound.</summary>
    private static void BegForMercy(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.Screen.Text(9, TextFrame.BlankPage);
            c.Injure(-2, 1, 1, 10);
            // Success costs 100 of attribute 6 and 1 + Random(6) of skill 9. Failure costs half as
            // much attribute and a smaller skill loss.
            c.AddAttribute(-2, 6, -100);
            c.AddSkill(-2, 9, -(c.Random(6) + 1));
            c.PassHours(3);
            c.LoseItems(-2);
            c.Next = 12;
        }
        else
        {
            c.Screen.Text(10, TextFrame.BlankPage);
            c.AddAttribute(-2, 6, -50);
            c.AddSkill(-2, 9, -(c.Random(3) + 1));
            c.Next = CardNumber;
        }
    }

    /// <summary>
    /// Bribing a cultist; the whole purse is offered, and the chance grows with it.
    /// </summary>
    private static OptionHint BribeChance(CardContext c)
    {
        // The whole purse is recorded as the offer.
        c.Variables.Money[0] = c.State.Party.Purse;
        // 1,200 pfennigs give 1,200 / 120 = 10. The result is clamped to 1–99.
        var chance = (int)System.Math.Clamp(c.State.Party.Purse.TotalPfennigs / 120, 1, 99);
        return OptionHint.ChanceOf(chance, -2);
    }

    /// <summary>Bribing a cultist; on success the purse is gone and the party fights its way out.</summary>
    private static bool BribeACultist(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.Screen.Text(1, TextFrame.BlankPage);
            c.PassHours(4);
            // The purse is emptied only when the bribe works; a failed bribe costs nothing.
            c.State.Party.Purse = Jalleren.Core.Economy.Money.Zero;

            FightTheCultists(c);
            return true;
        }

        c.Screen.Text(2, TextFrame.BlankPage);
        c.Next = CardNumber;

        return false;
    }

    private static OptionHint StrengthChance(CardContext c)
    {
        var chance = c.PartyMaxAttribute(1);
        c.Variables.Chosen[0] = (byte)c.BestMember;
        return OptionHint.ChanceOf(chance, (byte)c.BestMember);
    }

    // the mighty thews shatter the ropes; returns if chance not met. Chance met begins battle with cultists.
    private static bool BreakTheRopes(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.Screen.Text(13, TextFrame.BlankPage);
            FightTheCultists(c);
            return true;
        }

        c.Screen.Text(14, TextFrame.BlankPage);
        c.Next = CardNumber;
        return false;
    }

    private static OptionHint NimblenessChance(CardContext c)
    {
        var chance = c.PartyMaxAttributeAtSkillOne();

        c.Variables.Chosen[0] = (byte)c.BestMember;
        return OptionHint.ChanceOf(chance, (byte)c.BestMember);
    }

    // cutting the ropes; nimbleness; returns if chance not met. Chance met begins battle with cultists.
    private static bool CutTheRopes(CardContext c, int chance)
    {
        // Chosen[0] is the member NimblenessChance recorded when the hint was built.
        var member = c.Variables.Chosen[0];

        if (c.Random(100) <= chance)
        {
            c.Screen.Text(15, TextFrame.BlankPage);
            c.PracticeSkill(member, 15, 1, 10, 0);
            FightTheCultists(c);
            return true;
        }

        c.Screen.Text(16, TextFrame.BlankPage);
        c.PracticeSkill(member, 15, 0, 10, 0);
        // On failure the whole party is hurt, and the chosen member is hurt a second time.
        c.Injure(-2, 1, 1, 10);
        c.Injure(member, 1, 1, 10);
        c.Next = CardNumber;

        return false;
    }

    private static OptionHint PotionHint(CardContext c, int member)
    {
        c.Variables.Chosen[0] = member;
        return OptionHint.ChanceOf(c.Skill(member, 15), member);
    }

    /// <summary>Slipping a potion to the cultists: the first leads to a fight, the second frees the party to the altar.</summary>
    private static void SlipOutAPotion(CardContext c, int chance)
    {
        // The potion is taken before the roll, so it is used up even when the roll fails.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        c.Variables.Chosen[0] = c.MenuMember;

        var member = c.Variables.Chosen[0];

        if (c.Random(100) <= chance)
        {
            c.PracticeSkill(member, 15, 1, 10, 0);
            // Follows the order of SetCardItems, [99, 116]. Slot 0 starts a fight, and slot 1
            // frees the party straight to the altar.
            switch (c.MenuSlot)
            {
                case 0:
                    c.Screen.Text(5, TextFrame.BlankPage);
                    FightTheCultists(c);
                    break;
                case 1:
                    c.Screen.Text(4, TextFrame.BlankPage);
                    c.PassHours(1);
                    c.Next = TheAltar;
                    break;
            }

            return;
        }

        c.PracticeSkill(member, 15, 0, 10, 0);
        c.Screen.Text(3, TextFrame.BlankPage);
        c.PassHours(0);
        c.Next = CardNumber;
    }

    private static void CallOnASaint(CardContext c)
    {
        var target = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);

        if (target == -1)
        {
            return;
        }

        // Slots 0 and 3 cleanse the place and go to card 12. Slots 1 and 2 take the branch below.
        // The two branches never both run.
        if (c.MenuSlot is 0 or 3)
        {
            c.Screen.Text(17, TextFrame.BlankPage);
            c.PassHours(1);
            c.PracticeSkill(-2, 9, 1, 10, 0);
            var homed   = c.State.Locations[c.Here];
            homed.ArrivalCard = 136;
            // Assigns 4 outright, replacing any other flag bits on the location.
            homed.Flags      = 4;
            homed.Icon       = 9;
            c.Next           = 12;
        }

        // Slots 0 and 3 have already finished above, and any other slot ends here without effect.
        if (c.MenuSlot is not 1 and not 2)
        {
            return;
        }

        c.Screen.Text(18, TextFrame.BlankPage);
        c.PassHours(3);
        c.Next = 12;
    }
}
