/*
 * Runs the card where the party stands before the council hall with the rebels. Setup picks the
 * best stealth member, computes the bribe from HereQuery(2) and the side percent, and, once a
 * refusal fact exists here, makes talking and bribing shown-only. Every successful option calls
 * StormTheHall. That method runs a battle and picks the next card from its outcome. Most failures
 * make their option shown-only and set the card to run again. Waiting leaves for card 188, and
 * deserting ends the conflict. Chosen[0] is shared: the inspire hint and the night break-in each
 * overwrite it.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Randomness;

namespace Jalleren.Cards.Scripts;

public sealed class RebelsBeforeTheCouncilHall : Card
{
    private const int Picture = 0;
    private const int FirePotion = 99;
    private const int AcidPotion = 102;
    private const int SergeantRefused = 38;
    private const int RebelsTag = 2;

    public override int Number => 187;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        // The item box hint always shows a chance of 100 for the selected member.
        menu.ItemBox = () => OptionHint.ChanceOf(100, c.MenuMember);
        // Options 3 and 5 are set below from saint and item usability. Option 6 is only ever
        // shown, never enabled.
        menu.Enable(0, 1, 2, 4, 7);
        c.RandomName(c.City.Ordinal + 12, c.LocationQuery(c.Here, 33) % 5 == 0 ? 1 : 0);
        c.PartyMaxSkill(Skill.Stealth);
        // Chosen[0] starts as the best stealth member, read right after PartyMaxSkill sets
        // BestMember.
        c.Variables.Chosen[0] = (byte) c.BestMember;
        // Adds HereQuery(2) to SidePercent(1) / 18. For example, 10 + 90 / 18 = 15.
        var bribe = Money.From(c.HereQuery(2) + c.SidePercent(1) / 18);
        c.Variables.Money[0] = bribe;
        if (c.State.Party.Purse < bribe)
        {
            menu[1] = OptionState.Shown;
        }

        // Both talk and bribe become shown-only on any run where this fact holds, and RefuseToMove
        // does the same within a run.
        if (c.Events.Fact(RebelsTag, SergeantRefused, c.Here))
        {
            menu[0] = OptionState.Shown;
            menu[1] = OptionState.Shown;
        }

        c.State.PreviousCard = 188;
        menu[6] = OptionState.Shown;
        c.SetCardItems(FirePotion, AcidPotion);
        c.SetCardSaints(12, 54, 61);
        menu[5] = c.ItemsUsable();
        menu[3] = c.SaintsUsable();
        return menu.Run(
            new MenuLine(
                () =>
                {
                    if (Succeeds(c, TalkChance(c)))
                    {
                        c.Screen.Text(1, TextFrame.OnPicture);
                        c.PassHours(1);
                        // Passing an hour before the battle keeps the time order of the other
                        // success paths.
                        StormTheHall(c);
                    }
                    else
                    {
                        RefuseToMove(c, menu);
                    }
                },
                () => OptionHint.ChanceOf(TalkChance(c), c.Leader)),
            new MenuLine(
                () =>
                {
                    if (Succeeds(c, BribeChance(c)))
                    {
                        // Money is taken only when the bribe succeeds.
                        c.State.Party.Purse = c.State.Party.Purse.Subtract(c.Variables.Money[0]);
                        c.Screen.Text(3, TextFrame.OnPicture);
                        c.PassHours(1);
                        StormTheHall(c);
                    }
                    else
                    {
                        RefuseToMove(c, menu);
                    }
                },
                () => OptionHint.ChanceOf(BribeChance(c), c.Leader)),
            new MenuLine(
                chance => InspireTheCrowd(c, chance, menu),
                () => OptionHint.ChanceOf(InspireChance(c), c.Variables.Chosen[0])),
            new MenuLine(
                () => Pray(c),
                OptionHint.Saying("Select a person and a saint."), c.SaintPopupMemberHint),
            new MenuLine(
                chance => BreakInAtNight(c, chance, menu),
                () => OptionHint.ChanceOf(BreakInChance(c))),
            new MenuLine(chance => UseAPotion(c, chance), OptionHint.Saying("Select a person and a potion.")),
            new MenuLine(
                () =>
                {
                    // Waiting leaves for card 188, which was also stored as the previous card
                    // during setup.
                    c.PassHours(22);
                    c.Next = 188;
                },
                OptionHint.Saying("No risk.")),
            new MenuLine(
                () => Desert(c),
                OptionHint.Saying("Coward!")),
            new MenuLine(() => c.PassHours(0)),
            new MenuLine(() => c.PassHours(0)));
    }

    /// <summary>
    /// A chance of 0 still succeeds when Random(100) returns 0 or less.
    /// </summary>
    private static bool Succeeds(CardContext c, int chance) => c.Random(100) <= chance;

    private static void RefuseToMove(CardContext c, CardMenu menu)
    {
        // Records an event for SergeantRefused at this place and blocks both talking options for
        // the rest of the run.
        c.Events.Create(-2, c.Here, 90, 28, SergeantRefused, 0, 0, 48, 0, 2);
        menu[0] = OptionState.Shown;
        menu[1] = OptionState.Shown;
        c.Screen.Text(2, TextFrame.OnPicture);
        c.PassHours(1);
    }

    private static int TalkChance(CardContext c)
        => Math.Clamp((c.Attribute(-1, 5) + c.SidePercent(-1) + c.Skill(-1, Skill.SpeakCommon) - 70) / 3, 0, 99);

    private static int BribeChance(CardContext c)
        => Math.Clamp(c.Skill(-1, Skill.SpeakCommon) / 2 + (c.Attribute(-1, 5) + 20) * 2, 0, 99);

    private static int InspireChance(CardContext c)
    {
        c.PartyMaxAttribute(5);
        var speaker = c.Variables.Chosen[0] = (byte) c.BestMember;
        // SideStrength, reputation, double attribute 5 and SpeakCommon are averaged over four. For
        // example, (100 + 40 + 60 + 40) / 4 = 60, which becomes 70 when HereQuery(41) is not 2.
        var chance = (c.SideStrength(-1) + c.ReputationHere + c.Attribute(speaker, 5) * 2 + c.Skill(speaker, Skill.SpeakCommon)) / 4;
        if (c.HereQuery(41) != 2)
        {
            chance += 10;
        }

        return Math.Clamp(chance, 0, 99);
    }

    private static int BreakInChance(CardContext c)
    {
        // Also sets BestMember as a side effect.
        var attack = c.PartyMaxSkill(Skill.EdgedWeapons);
        // The weaker of average stealth and best edged weapons skill limits the chance.
        return Math.Min(c.PartyAverageSkill(Skill.Stealth), attack);
    }

    private static void InspireTheCrowd(CardContext c, int chance, CardMenu menu)
    {
        if (Succeeds(c, chance))
        {
            c.AdjustReputation(c.Here, 15, 15);
            c.PassHours(1);
            c.Screen.Text(4, TextFrame.OnPicture);
            StormTheHall(c);
            return;
        }

        menu[2] = OptionState.Shown;
        c.AdjustReputation(c.Here, -5, -5);
        c.Screen.Text(5, TextFrame.OnPicture);
        c.PassHours(1);
        c.Next = 187;
    }

    private static void Pray(CardContext c)
    {
        if (c.MenuPopup)
        {
            c.Variables.Chosen[0] = c.MenuMember;
        }

        c.Variables.Chosen[1] = c.MenuMember;
        var result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (result == -1)
        {
            return;
        }

        if (result == 1)
        {
            c.PassHours(1);
            c.Screen.Text(6, TextFrame.OnPicture);
            StormTheHall(c);
            return;
        }

        c.AdjustReputation(c.Here, -2, -1);
        c.PassHours(1);
        c.Screen.Text(7, TextFrame.OnPicture);
        c.Next = 187;
    }

    private static void BreakInAtNight(CardContext c, int chance, CardMenu menu)
    {
        var attack = c.PartyMaxSkill(Skill.EdgedWeapons);
        // Chosen[0] becomes the best at edged weapons, whose skill is practised below.
        c.Variables.Chosen[0] = (byte) c.BestMember;
        var stealth = c.PartyAverageSkill(Skill.Stealth);
        // By day the party waits 22 hours for night before the attempt. At night it waits only
        // one.
        c.PassHours(c.IsDaylight ? 22 : 1);
        if (Succeeds(c, chance))
        {
            c.PassHours(2);
            c.Screen.Text(8, TextFrame.OnPicture);
            c.PracticeSkill(-2, Skill.Stealth, 1, 6, 0);
            c.PracticeSkill(c.Variables.Chosen[0], Skill.EdgedWeapons, 1, 6, 0);
            StormTheHall(c);
        }
        else
        {
            menu[4] = OptionState.Shown;
            c.AdjustReputation(c.Here, -5, -5);
            // The higher skill did not limit the attempt, so the other skill is the one practised.
            // With attack 60 and stealth 35, stealth is practised and text 10 is shown.
            if (attack > stealth)
            {
                c.PracticeSkill(-2, Skill.Stealth, 0, 10, 0);
                c.Screen.Text(10, TextFrame.OnPicture);
            }
            else
            {
                c.PracticeSkill(c.Variables.Chosen[0], Skill.EdgedWeapons, 0, 10, 0);
                c.Screen.Text(9, TextFrame.OnPicture);
            }

            c.PassHours(1);
            c.Next = 187;
        }

        // Restores Chosen[0] to the best stealth member after either branch, including after the
        // battle.
        c.PartyMaxSkill(Skill.Stealth);
        c.Variables.Chosen[0] = (byte) c.BestMember;
    }

    private static void UseAPotion(CardContext c, int chance)
    {
        var potion = c.CardItems[c.MenuSlot];
        // The potion is taken before the roll, so it is spent even when the attempt fails.
        c.TakeItem(c.MenuMember, potion);
        if (Succeeds(c, chance))
        {
            // Acid shows text 11. Fire, or any other item in the slot, shows text 12.
            c.Screen.Text(potion == AcidPotion ? 11 : 12, TextFrame.OnPicture);
            c.PassHours(1);
            StormTheHall(c);
            return;
        }

        c.Injure(c.MenuMember, 1, 2, 7);
        c.Screen.Text(13, TextFrame.OnPicture);
        c.PassHours(1);
        c.Next = 187;
    }

    private static void Desert(CardContext c)
    {
        c.ConflictOutcome(-1, -1, 1);
        c.Screen.Text(16, TextFrame.OnPicture);
        c.PassHours(0);
        c.Next = c.IsDaylight ? 9 : 10;
    }

    private static void StormTheHall(CardContext c)
    {
        // Three to six guards under the usual zero-based Random, with strength Random(5) + 3.
        var guardCount = c.Random(4) + 3;
        var guardStrength = c.Random(5) + 3;
        var outcome = c.BattleResult = c.RunBattle(37, c.Here + 112, 3, 2, guardStrength, 0, 2, guardCount, -1, 0, 0);
        switch (outcome)
        {
            // Victory goes to card 96. Outcomes 1 and 2 report the party away and go to card 130.
            // Outcomes 3 and 4 lose items and go to card 13, after different delays and texts.
            case 0:
                c.PassHours(0);
                c.Next = 96;
                break;
            case 1:
            case 2:
                c.PassHours(1);
                c.ReportAway();
                c.ConflictOutcome(-1, -1, 1);
                c.Next = 130;
                break;
            case 3:
                c.ConflictOutcome(-1, -1, 1);
                c.LoseItems(-2);
                c.Screen.Text(14, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = 13;
                break;
            case 4:
                c.ConflictOutcome(-1, -1, 1);
                c.LoseItems(-2);
                c.Screen.Text(15, TextFrame.OnPicture);
                c.PassHours(2);
                c.Next = 13;
                break;
        }
    }
}
