/*
 * Runs card 244, a night attempt on a keep. Run first advances time to the night if needed, prices
 * the bribe from the purse, and dims entries the party can't use: bribery without enough money,
 * the rope climb without rope, and both climbs unless everyone is well. It also picks the best
 * climber into _climber, which the rope hint and ClimbWithARope both read, and chooses the saints
 * according to LordIsCruel. Every way in ends in StormTheKeep with a code for the route taken.
 * Under a lord who isn't cruel, that code only costs reputation; under a cruel lord, it selects
 * the battle setup whose outcome decides reward, retreat or capture.
 */
namespace Jalleren.Cards.Scripts;

using System;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

/// <summary>
/// Card #244 — night assault on a keep.  The party may bribe a guard,
/// climb the wall, pray for a way in or use a potion; any way in leads
/// to storming the keep.
/// </summary>
public sealed class NightAssaultOnTheKeep : Card
{
    private const int KeepPicture = 67;

    public override int Number => 244;

    /// <summary>
    /// Holds the slot of the best climber found. It starts at 1 and changes only when a member
    /// scores above the running best.
    /// </summary>
    private int _climber = 1;

    public override int Run(CardContext c)
    {
        // The screen template alternates with the parity of the location number.
        c.Screen.Show(c.Here % 2 != 0 ? "$Count02" : "$CountX2",
                      PictureNames.Of(KeepPicture));
        c.Next = Number;
        var menu = Menu(c, 0);

        menu.Set(OptionState.Enabled, 0, 1, 2, 3, 4, 7);

        if (c.IsDaylight)
        {
            // Wait until two hours after dusk.
            c.PassHours(c.HoursUntil(18) + 2);
        }
        // The price is also stored in Money[0] so the texts can show it.
        var bribe = Bribe(c);
        c.Variables.Money[0] = bribe;
        if (c.State.Party.Purse < bribe)
        {
            menu[0] = OptionState.Shown;          // can't afford it
        }

        if (c.CountItems(-2, 59) == 0)            // no rope
        {
            menu[1] = OptionState.Shown;
        }

        // A party that isn't all well can neither climb with a rope nor climb together.
        if (!c.PartyAllWell())
        {
            menu.Set(OptionState.Shown, 1, 2);
        }

        // This must run before Chosen[0] is set and before the rope hint, which uses both the
        // returned chance and _climber.
        var climb = FindTheBestClimber(c);
        c.Variables.Chosen[0] = _climber;
        // The three items line up with MenuSlot 0–2 in PotionHint and UseAPotion.
        c.SetCardItems(99, 102, 103);
        // Under a cruel lord, four saints are offered; otherwise only saint 114.
        if (LordIsCruel(c))
        {
            c.SetCardSaints(114, 89, 97, 135);
        }
        else
        {
            c.SetCardSaints(114);
        }
        menu[3] = c.SaintsUsable();
        menu[4] = c.ItemsUsable();
        menu.Popup = () => c.SaintPopupChanceHint();

        return menu.Run(
            new MenuLine(p => BribeAGuard(c, p),
                         () => BribeHint(c)),
            new MenuLine(p => ClimbWithARope(c, menu, p),
                         () => OptionHint.ChanceOf(climb, _climber)),
            new MenuLine(p => AllClimb(c, menu, p),
                         () => WorstClimberHint(c)),
            new MenuLine(_ => PrayForAWayIn(c),
                         () => OptionHint.Say("Select a person and a saint.")),
            new MenuLine(p => UseAPotion(c, p),
                         () => OptionHint.Say("Select a person and a potion."),
                         () => PotionHint(c)),
            new MenuLine(_ => c.PassHours(0), Assured),
            new MenuLine(_ => c.PassHours(0), Assured),
            new MenuLine(_ => { c.Next = 12; }, Assured),
            new MenuLine(_ => c.PassHours(0), Assured),
            new MenuLine(_ => c.PassHours(0), Assured));
    }

    private static OptionHint Assured() => OptionHint.Say("Success is assured.");

    // We serve a cruel lord.
    private static bool LordIsCruel(CardContext c)
        => ((c.State.Party.Seed + (sbyte)c.Here) & 1) != 0;

    // The bribe grows with the party's purse, from 12 Sh upwards.
    private static Money Bribe(CardContext c)
    {
        // Converts the purse to pfennigs, clamps it to 1–20000 and divides by 100, then adds 12 in
        // the middle unit of Money.From. A purse of 5000 pfennigs gives 50 + 12 = 62, and an empty
        // purse gives 12.
        var rand = (int)Math.Clamp(c.State.Party.Purse.TotalPfennigs,
                                   1, 20000) / 100;
        return Money.From(0, rand + 12, 0);
    }

    private int FindTheBestClimber(CardContext c)
    {
        // Checks the first five slots and skips empty ones. Quality is (skill 15 + effective
        // agility) / 2, and a tie keeps the earlier member.
        var best = 0;
        for (var i = 0; i < 5; i++)
        {
            if (c.Status(i) == CharacterStatus.Empty)
            {
                continue;
            }
            var q = (c.Skill(i, 15) + c.EffectiveAgility(i)) / 2;
            if (best < q)
            {
                _climber = i;
                best = q;
            }
        }
        return best;
    }

    private static OptionHint BribeHint(CardContext c)
    {
        // The leader's chance is skill 16 + attribute 5 + skill 10 / 2, divided by 3 when the lord
        // isn't cruel. For example, 30 + 20 + 10 = 60 becomes 20.
        var chance = c.Skill(-1, 16) + c.Attribute(-1, 5) + c.Skill(-1, 10) / 2;
        if (!LordIsCruel(c))
        {
            chance /= 3;
        }
        return OptionHint.ChanceOf(chance, c.Leader);
    }

    private static OptionHint WorstClimberHint(CardContext c)
    {
        // Starts at 999 so that the first occupied slot always replaces it.
        var worst = 999;
        for (var i = 0; i < 5; i++)
        {
            if (c.Status(i) == CharacterStatus.Empty)
            {
                continue;
            }
            var q = (c.EffectiveAgility(i) * 2 + c.Skill(i, 15)) / 2;
            if (q < worst)
            {
                // As a side effect, the worst climber becomes Chosen[0]. AllClimb's failure branch
                // injures that member.
                c.Variables.Chosen[0] = i;
                worst = q;
            }
        }
        return OptionHint.ChanceOf(worst);
    }

    private static OptionHint PotionHint(CardContext c)
    {
        var member = c.MenuMember;
        // The chance depends on the potion slot. With agility 20, slot 0 gives 55, slot 1 gives
        // 60, and slot 2 adds skill 4 to 20.
        var skill = c.MenuSlot switch
        {
            0 => c.EffectiveAgility(member) * 2 + 15,
            1 => (c.EffectiveAgility(member) + 10) * 2,
            2 => c.Skill(member, 4) + c.EffectiveAgility(member),
            _ => -1,
        };
        return skill == -1 ? OptionHint.Say("Success is assured.", member)
                           : OptionHint.ChanceOf(skill, member);
    }

    private static void BribeAGuard(CardContext c, int chance)
    {
        c.Variables.Chosen[0] = c.Leader;
        // This roll uses strict less-than, while the other handlers use less-than-or-equal.
        if (c.Random(100) < chance)
        {
            // A bribe accepted under a lord who isn't cruel ends the attempt right away, without
            // storming the keep.
            if (!LordIsCruel(c))
            {
                c.PassHours(1);
                ShowPicture(c, 236);
                c.Screen.Text(14, TextFrame.OnPicture);
                c.Next = 12;
                return;
            }
            ShowPicture(c, 260);
            c.Screen.Text(1, TextFrame.OnPicture);
            StormTheKeep(c, 2);
        }
        else
        {
            ShowPicture(c, 145);
            c.Screen.Text(2, TextFrame.OnPicture);
            // On failure, the party waits until hour 5 and then leaves for card 12.
            c.PassHours(c.HoursUntil(5));
            c.Next = 12;
        }
    }

    private void ClimbWithARope(CardContext c, CardMenu menu, int chance)
    {
        c.Variables.Chosen[0] = _climber;
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, 32);
            c.Screen.Text(3, TextFrame.OnPicture);
            c.PracticeSkill(_climber, 15, 1, 10);
            c.PassHours(1);
            StormTheKeep(c, 0);
        }
        else
        {
            ShowPicture(c, 66);
            c.Screen.Text(5, TextFrame.OnPicture);
            // On a failed climb, the climber is injured, the rope entry becomes shown-only, and
            // the card repeats.
            c.Injure(_climber, 0, 15, 2);
            c.PracticeSkill(_climber, 15, 0, 10);
            c.PassHours(1);
            menu[1] = OptionState.Shown;
            c.Next = Number;
        }
    }

    private void AllClimb(CardContext c, CardMenu menu, int chance)
    {
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, 32);
            c.Screen.Text(4, TextFrame.OnPicture);
            c.PracticeSkill(-2, 15, 1, 10);
            c.PassHours(1);
            StormTheKeep(c, 0);
        }
        else
        {
            ShowPicture(c, 66);
            c.Screen.Text(5, TextFrame.OnPicture);
            // Chosen[0] holds the member that WorstClimberHint picked as the weakest climber.
            var old = c.Variables.Chosen[0];
            c.Injure(old, 0, 16, 4);
            c.PracticeSkill(old, 15, 0, 5);
            c.PassHours(1);
            menu[2] = OptionState.Shown;
            c.Next = Number;
        }
    }

    private static void PrayForAWayIn(CardContext c)
    {
        var r = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (r == -1)
        {
            return;
        }
        // The member chosen before the prayer is restored at the end, so the prayer's texts can
        // name the one who prayed without changing the selection afterwards.
        var old = c.Variables.Chosen[0];
        c.Variables.Chosen[0] = c.MenuMember;
        if (r == 1)
        {
            // The saint's slot decides the route: slots 0–2 storm the keep with code 0, and slot 3
            // uses code 1 after an hour.
            switch (c.MenuSlot)
            {
                case 0:
                    ShowPicture(c, 32);
                    c.Screen.Text(6, TextFrame.OnPicture);
                    StormTheKeep(c, 0);
                    break;
                case 1:
                case 2:
                    ShowPicture(c, 29);
                    c.Screen.Text(8, TextFrame.OnPicture);
                    StormTheKeep(c, 0);
                    break;
                case 3:
                    c.PassHours(1);
                    ShowPicture(c, 275);
                    c.Screen.Text(7, TextFrame.OnPicture);
                    StormTheKeep(c, 1);
                    break;
            }
        }
        else
        {
            c.PassHours(1);
            ShowPicture(c, 67);
            c.Screen.Text(9, TextFrame.OnPicture);
        }
        c.Variables.Chosen[0] = old;
    }

    private static void UseAPotion(CardContext c, int chance)
    {
        var member = c.MenuMember;
        c.Variables.Chosen[0] = member;
        // The potion is taken before the roll, so it is used up even when the attempt fails.
        c.TakeItem(member, c.CardItems[c.MenuSlot]);
        if (c.Random(100) <= chance)
        {
            switch (c.MenuSlot)
            {
                case 0:
                    c.PassHours(1);
                    ShowPicture(c, 333);
                    c.Screen.Text(10, TextFrame.OnPicture);
                    StormTheKeep(c, 2);
                    break;
                case 1:
                    c.PassHours(1);
                    ShowPicture(c, 189);
                    c.Screen.Text(12, TextFrame.OnPicture);
                    StormTheKeep(c, 3);
                    break;
                case 2:
                    c.PassHours(1);
                    ShowPicture(c, 236);
                    c.Screen.Text(13, TextFrame.OnPicture);
                    StormTheKeep(c, 3);
                    break;
            }
            return;
        }
        // On failure, attributes 0 and 1 drop by random amounts, and attribute 1 is then raised
        // back to at least 1.
        c.AddAttribute(member, 0, -(c.Random(3) + 3));
        c.AddAttribute(member, 1, -c.Random(3));
        if (c.Attribute(member, 1) < 1)
        {
            c.SetAttribute(member, 1, 1);
        }
        ShowPicture(c, 145);
        c.Screen.Text(11, TextFrame.OnPicture);
        c.PassHours(c.HoursUntil(5));
        c.Next = 12;
    }

    private static int NearestCityToParty(CardContext c)
        => c.NearestCity(c.State.MapPosition.X, c.State.MapPosition.Y);

    /// <summary>
    /// The party storms the keep.  Unless the lord is cruel, the attempt
    /// only costs reputation; otherwise a battle decides between reward,
    /// retreat and capture.
    /// </summary>
    private static void StormTheKeep(CardContext c, int wayIn)
    {
        // Every caller reaches this check. Only BribeAGuard tests the lord beforehand, so the
        // climbs, prayers and potions can end here with a loss of reputation in both the nearest
        // city and this location.
        if (!LordIsCruel(c))
        {
            ShowPicture(c, 236);
            c.Screen.Text(14, TextFrame.OnPicture);
            c.AdjustReputation(NearestCityToParty(c), -10, -20);
            c.AdjustReputation(c.Here, -10, -20);
            c.Next = 12;
            return;
        }

        // The route codes map to battle setups: 0 covers the rope, the group climb and prayer
        // slots 0–2; 1 covers prayer slot 3; 2 covers the bribe and potion 0; 3 covers potions 1
        // and 2.
        var chances = wayIn switch
        {
            0 => 123,   // climb over with a rope
            1 => 124,
            2 => 125,
            _ => 126,
        };

        var okay = c.Random(5) + 3;
        var battle = c.RunBattle(chances, -2, 3, 2, okay, 36, 4, 1, -1, 0, 0);
        switch (battle)
        {
            case 0: // party wins
                c.AdjustReputation(NearestCityToParty(c), 10, 20);
                c.GiveReward(1);
                ShowPicture(c, 31);
                c.Screen.Text(15, TextFrame.OnPicture);
                c.PracticeSkill(-2, 9, 1, 10, 1);
                // After a win, the location's icon and its arrival and encounter cards are
                // replaced, so later visits use cards 133 and 98 instead of this one.
                var loc = c.State.Locations[c.Here];
                loc.Icon = 8;
                loc.ArrivalCard = 133;
                loc.EncounterCard = 98;
                break;

            case 1:
            case 2: // rout away or cut away
                c.RejoinAway();
                ShowPicture(c, 287);
                c.Screen.Text(17, TextFrame.OnPicture);
                c.PassHours(c.HoursUntil(5));
                break;

            case 3:
            case 4: // party wipeout
                // After a wipeout, the party loses items and takes injuries, and the best member
                // becomes Chosen[0] for text 16.
                c.LoseItems(-2);
                c.Injure(-2, 1, 39, 5);
                c.PartyMaxAttributeSum(1, 0);
                c.Variables.Chosen[0] = c.BestMember;
                c.PassHours(c.HoursUntil(5));
                ShowPicture(c, 59);
                c.Screen.Text(16, TextFrame.OnPicture);
                c.PracticeSkill(-2, 9, 0, 10);
                break;

            // Any other battle result returns without setting c.Next, so it keeps its earlier
            // value, which is this card's number unless a handler changed it.
            default:
                return;
        }
        c.Next = 12;
    }
}
