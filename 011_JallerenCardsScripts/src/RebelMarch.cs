/*
 * Runs a card where the party faces a rebel march. It first fills shared variables: the bribe
 * amount, the member with the best attribute 5 as speaker, and a condition flag taken from
 * HereQuery(41). A side percent of 200 or more skips the menu and goes straight to card 187 or
 * card 186. Otherwise the menu offers parley, bribe, prayer, a fight and slinking away. Each
 * successful action calls Advance. When the side percent is at least 50, the first success moves
 * the menu from block 0 to a second block and the card runs again. Any later success leaves for
 * one of the two cards.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Randomness;

namespace Jalleren.Cards.Scripts;

public sealed class RebelMarch : Card
{
    private const int Picture = 0;
    private const int ToTheFortress = 186;
    private const int ToTheCouncilHall = 187;

    public override int Number => 185;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3);
        // Integer division sets the bribe: a SidePercent(1) of 300 gives 15.
        c.Variables.Money[0] = Money.From(c.SidePercent(1) / 20);
        // PartyMaxAttribute sets BestMember, which the next line reads, so these two lines must
        // stay in this order.
        c.PartyMaxAttribute(5);
        c.Variables.Chosen[0] = (byte) c.BestMember;
        // Clears every condition flag first, so only the flag set below can be true.
        Array.Clear(c.Variables.Conditions);
        if (c.HereQuery(41) != 2)
        {
            c.Variables.Conditions[0] = true;
        }

        // This early exit depends on HereQuery(24): nonzero goes to the council hall, zero falls
        // through to the fortress check below.
        if (c.SidePercent(-1) >= 200 && c.HereQuery(24) != 0)
        {
            return c.Next = ToTheCouncilHall;
        }

        if (c.SidePercent(-1) >= 200)
        {
            return c.Next = ToTheFortress;
        }

        // Picks the block. A side percent of 50 or more gives block 0. Otherwise block 2 when
        // HereQuery(24) is nonzero, else block 1. For example, 30 with a zero query gives block 1.
        menu.Block = c.SidePercent(-1) >= 50 ? 0 : c.HereQuery(24) != 0 ? 2 : 1;
        c.SetCardSaints(12, 61, 54);
        menu[2] = c.SaintsUsable();
        // The hint closure captures speaker, and EachRound refreshes it from Chosen[0], so a
        // prayer chosen through the popup changes who the parley hint names.
        var speaker = c.Variables.Chosen[0];
        menu.EachRound = () => speaker = c.Variables.Chosen[0];
        // Advance leaves the card unless block 0 is active with the side percent at 50 or more. In
        // that case it moves to block 2 or 1, keeps the card running, hides prayer, and re-enables
        // parley, which a failed attempt may have made shown-only.
        void Advance()
        {
            if (c.SidePercent(-1) >= 50 && menu.Block == 0)
            {
                menu.Block = c.HereQuery(24) != 0 ? 2 : 1;
                c.Next = Number;
                menu[2] = OptionState.Hidden;
                menu[0] = OptionState.Enabled;
                return;
            }

            c.Next = c.HereQuery(24) != 0 ? ToTheCouncilHall : ToTheFortress;
        }

        return menu.Run(
            new MenuLine(
                chance =>
                {
                    if (Parley(c, menu, chance))
                    {
                        Advance();
                    }
                },
                () => OptionHint.ChanceOf(ParleyChance(c, speaker), speaker)),
            new MenuLine(
                () =>
                {
                    // Bribing has no roll, so it always advances.
                    BribeTheLieutenant(c);
                    Advance();
                },
                () => OptionHint.Say("No risk.", c.Leader)),
            new MenuLine(
                () =>
                {
                    if (Pray(c))
                    {
                        Advance();
                    }
                },
                OptionHint.Saying("Select a person and a saint."), c.SaintPopupMemberHint),
            new MenuLine(
                () =>
                {
                    if (FightTheGuard(c))
                    {
                        Advance();
                    }
                },
                OptionHint.Saying("Enter Combat")),
            new MenuLine(
                chance => SlinkAway(c, chance),
                () => OptionHint.ChanceOf(c.PartyAverageSkill(Skill.Stealth))),
            new MenuLine(() => c.PassHours(0)),
            new MenuLine(() => c.PassHours(0)),
            new MenuLine(() => c.PassHours(0)),
            new MenuLine(() => c.PassHours(0)),
            new MenuLine(() => c.PassHours(0)));
    }

    private static int ParleyChance(CardContext c, int speaker)
    {
        // Adds attribute 5, the reputation here and SpeakCommon, then divides by four. For
        // example, (60 + 40 + 50) / 4 = 37, and 22 when HereQuery(41) is not 2. The result is
        // clamped to 0..99.
        var chance = (c.Attribute(speaker, 5) + c.ReputationHere + c.Skill(speaker, Skill.SpeakCommon)) / 4;
        if (c.HereQuery(41) != 2)
        {
            chance -= 15;
        }

        return Math.Clamp(chance, 0, 99);
    }

    private static bool Parley(CardContext c, CardMenu menu, int chance)
    {
        // Reads Chosen[0] directly rather than the captured speaker. Both hold the same value once
        // EachRound has run.
        var speaker = c.Variables.Chosen[0];
        if (c.Random(100) <= chance)
        {
            c.AdjustReputation(c.Here, 5, 7);
            c.PracticeSkill(speaker, Skill.SpeakCommon, 1, 10, -1);
            c.PassHours(1);
            c.Screen.Text(3, TextFrame.OnPicture);
            return true;
        }

        // A failed parley leaves option 0 shown-only, so it cannot be retried until Advance
        // enables it again.
        menu[0] = OptionState.Shown;
        c.PracticeSkill(speaker, Skill.SpeakCommon, 0, 10, -1);
        c.PassHours(1);
        c.Screen.Text(c.HereQuery(41) != 2 ? 4 : 5, TextFrame.OnPicture);
        return false;
    }

    private static void BribeTheLieutenant(CardContext c)
    {
        // Subtracts the amount stored in money slot 0 during Run.
        c.State.Party.Purse = c.State.Party.Purse.Subtract(c.Variables.Money[0]);
        c.Screen.Text(13, TextFrame.OnPicture);
        c.PassHours(1);
    }

    private static bool Pray(CardContext c)
    {
        // Choosing through the popup also makes this member the speaker for parley.
        if (c.MenuPopup)
        {
            c.Variables.Chosen[0] = c.MenuMember;
        }

        var result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A result of -1 returns without passing time or recording who prayed.
        if (result == -1)
        {
            return false;
        }

        c.Variables.Chosen[1] = c.MenuMember;
        if (result == 1)
        {
            c.AdjustReputation(c.Here, 5, 7);
            c.Screen.Text(6, TextFrame.OnPicture);
            c.PassHours(1);
            return true;
        }

        c.Screen.Text(7, TextFrame.OnPicture);
        c.PassHours(1);
        return false;
    }

    private static bool FightTheGuard(CardContext c)
    {
        // Guard numbers grow with the party lore level. At level 12 there are 12 / 4 + 1 = 4
        // guards, strength is Random(4) + 5, and weapon is Random(3) + 6.
        var guardCount = c.PartyLoreLevel() / 4 + 1;
        var guardStrength = c.Random(4) + c.PartyLoreLevel() / 3 + 1;
        var guardWeapon = c.Random(3) + c.PartyLoreLevel() / 4 + 3;
        var outcome = c.BattleResult = c.RunBattle(37, c.Here + 37, 3, guardWeapon, guardStrength, 22, guardCount, 1, -1, 0, 0);
        // Only outcome 0 returns true and advances. The other outcomes set their own next card and
        // return false, so Advance cannot overwrite it.
        switch (outcome)
        {
            case 0:
                c.Screen.Text(c.HereQuery(41) == 2 ? 9 : 8, TextFrame.OnPicture);
                c.PassHours(1);
                return true;
            case 1:
            case 2:
                c.ReportAway();
                c.AdjustReputation(c.Here, -5, -5);
                c.ConflictOutcome(-1, -1, 1);
                c.Screen.Text(10, TextFrame.OnPicture);
                c.PassHours(1);
                // Daylight sends the party to card 9, darkness to card 10.
                c.Next = c.IsDaylight ? 9 : 10;
                break;
            case 3:
                c.ConflictOutcome(-1, -1, 1);
                c.Screen.Text(12, TextFrame.OnPicture);
                c.PassHours(3);
                c.LoseItems(-2);
                c.Next = c.IsDaylight ? 9 : 10;
                break;
            case 4:
                c.AdjustReputation(c.Here, -5, -5);
                c.ConflictOutcome(-1, -1, 1);
                c.Screen.Text(11, TextFrame.OnPicture);
                c.PassHours(2);
                c.LoseItems(-2);
                c.Next = 13;
                break;
        }

        return false;
    }

    /// <summary>
    /// Either way the party leaves. A failed attempt costs far more reputation and also creates an
    /// event at this place.
    /// </summary>
    private static void SlinkAway(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.AdjustReputation(c.Here, -5, -5);
            c.Screen.Text(15, TextFrame.OnPicture);
        }
        else
        {
            c.AdjustReputation(c.Here, -30, -35);
            c.Events.Create(-2, c.Here, 90, 28, 37, 0, 0, 1440, 0, 2);
            c.Screen.Text(14, TextFrame.OnPicture);
        }

        c.PassHours(1);
        c.Next = c.IsDaylight ? 9 : 10;
    }
}
