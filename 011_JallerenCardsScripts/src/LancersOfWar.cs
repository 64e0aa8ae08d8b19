/*
 * Runs card 357, which opens only when fact (1, 22) exists among the events; otherwise it shows
 * the closed gate and goes to the courtyard setup. The party can send a champion, attack together,
 * call on a saint or leave. Winning either fight, or giving blood, hands over item 145, one of the
 * keys GateOfTheSixKeys checks. A successful saint hides the fights, enables the blood option and
 * switches the captured background, which the fight lambdas read when they run.
 */
using System;

namespace Jalleren.Cards.Scripts;

public sealed class LancersOfWar : Card
{
    public override int Number => 357;

    private const int Picture = 0;
    private const int ClosedGate = 231;
    private const int Amphitheatre = 251;
    private const int Bleeding = 252;
    private const int Lancers = 253;
    private const int Beaten = 254;
    private const int Victory = 255;
    private const int SwordOfWar = 145;      // item 145

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        if (!c.Events.FactAnywhere(1, 22))
        {
            Show(c, ClosedGate);
            c.Screen.Text(0, TextFrame.OnPicture);
            BackToTheCourtyard(c);
            // BackToTheCourtyard has just set c.Next to -2, so that is what returns.
            return c.Next;
        }
        Show(c, Amphitheatre);
        var background = Amphitheatre;
        c.Next = Number;
        var menu = Menu(c, 1, true);
        // Option 3, giving blood, stays off until a saint succeeds.
        menu.Enable(0, 1, 2, 4);
        c.SetCardItems();
        c.SetCardSaints(12, 54, 61);
        menu[1] = c.SaintsUsable();
        return menu.Run(
            new MenuLine(chance => SingleCombat(c, chance, background), () => ChampionsChance(c)),
            new MenuLine(_ =>
            {
                if (CallOnASaint(c, menu, background))
                {
                    background = Lancers;
                }
            }, OptionHint.Saying(CardTexts.SelectSaint), () => SaintHint(c)),
            new MenuLine(chance => AttackThemAll(c, chance, background), () => PartysChance(c)),
            new MenuLine(_ => GiveBlood(c), OptionHint.Saying(CardTexts.Unknown)),
            new MenuLine(_ => BackToTheCourtyard(c), OptionHint.Saying(CardTexts.SuccessAssured)));
    }

    private static OptionHint ChampionsChance(CardContext c)
    {
        // Half the best hand weapon skill: 70 gives 35. Setting Chosen[0] here names the champion
        // that SingleCombat reads.
        var chance = c.PartyBestHandWeaponSkill() / 2;
        c.Variables.Chosen[0] = c.BestMember;
        return OptionHint.ChanceOf(chance, c.BestMember);
    }

    private static OptionHint PartysChance(CardContext c)
    {
        // No member is set here, so AttackThemAll uses whoever the last hint stored in Chosen[0].
        return OptionHint.ChanceOf(c.PartyAverageSkill(0) / 2 + c.PartyBestHandWeaponSkill() / 2);
    }

    private static OptionHint SaintHint(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        var low = c.SaintChanceLow(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        var high = c.SaintChanceHigh(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        return OptionHint.Say(c.ChanceText(low, high));
    }

    private void SingleCombat(CardContext c, int chance, int background)
    {
        var who = c.Variables.Chosen[0];
        var roll = c.Random(100);
        // Strictly below the chance, so a roll equal to it fails. Winning costs half of the
        // champion's own maxima, losing costs a quarter.
        if (roll < chance)
        {
            Show(c, Victory);
            c.Screen.Text(2, TextFrame.OnPicture);
            Weaken(c, who, who, 2);
            c.AddItem(-1, SwordOfWar);
            BackToTheCourtyard(c);
        }
        else
        {
            Show(c, Beaten);
            c.Screen.Text(3, TextFrame.OnPicture);
            Weaken(c, who, who, 4);
            Show(c, background);
            c.Next = Number;
        }
    }

    private void AttackThemAll(CardContext c, int chance, int background)
    {
        var who = c.Variables.Chosen[0];
        var roll = c.Random(100);
        if (roll < chance)
        {
            Show(c, Victory);
            c.Screen.Text(7, TextFrame.OnPicture);
            // The whole party loses amounts measured on the member in Chosen[0]: with that
            // member's maximum at 40, each loses 10 on victory and 6 on defeat.
            Weaken(c, -2, who, 4);
            c.AddItem(-1, SwordOfWar);
            BackToTheCourtyard(c);
        }
        else
        {
            Show(c, Lancers);
            c.Screen.Text(8, TextFrame.OnPicture);
            Weaken(c, -2, who, 6);
            Show(c, background);
            c.Next = Number;
        }
    }

    /// Lowers maximum and current values of attributes 1 and 0 by a part of the measured member's maximum.
    private static void Weaken(CardContext c, int who, int measure, int part)
    {
        // Each amount is read anew from the measured maximum at its own call. When who equals
        // measure, any change the earlier calls make to that maximum carries into the later
        // amounts.
        c.AddAttributeMaximum(who, 1, -(c.AttributeMaximum(measure, 1) / part));
        c.AddAttributeMaximum(who, 0, -(c.AttributeMaximum(measure, 0) / part));
        c.AddAttribute(who, 1, -(c.AttributeMaximum(measure, 1) / part));
        c.AddAttribute(who, 0, -(c.AttributeMaximum(measure, 0) / part));
    }

    private bool CallOnASaint(CardContext c, CardMenu menu, int background)
    {
        var outcome = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (outcome == -1)
        {
            return false;
        }
        menu[1] = OptionState.Shown;
        if (outcome != 0)
        {
            // Success hides options 0 to 2, enables option 3 and blocks with 4; the true return
            // makes Run switch the background to the lancers.
            menu.Set(OptionState.Hidden, 0, 1, 2);
            menu[3] = OptionState.Enabled;
            menu.Block = 4;
            Show(c, Lancers);
            return true;
        }
        Show(c, Amphitheatre);
        c.Screen.Text(5, TextFrame.OnPicture);
        Show(c, background);
        c.Next = Number;
        return false;
    }

    private void GiveBlood(CardContext c)
    {
        c.AddAttributeMaximum(-2, 1, -5);
        c.AddAttribute(-2, 1, -20);
        c.AddAttribute(-2, 1, 1);
        Show(c, Bleeding);
        c.Screen.Text(6, TextFrame.OnPicture);
        c.AddItem(-1, SwordOfWar);
        BackToTheCourtyard(c);
    }

    private static void BackToTheCourtyard(CardContext c)
    {
        // FamineHorseman sets 0x1010, so the two cards' bits do not overlap.
        c.LastCastleFlags |= 0x2020;
        c.BattleMode = 0;
        c.BattleEnemy = 87;
        c.BattleSeed = c.Random(1000);
        c.Next = -2;
    }
}
