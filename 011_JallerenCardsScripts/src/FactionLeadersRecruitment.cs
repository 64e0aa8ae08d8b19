/*
 * Runs card 116, where the party may join one of the two sides in a place. Run picks the side from
 * the guild code and settles any pending fact with one roll. It then sets the names, the price and
 * the saints, and hands the menu a list of actions, each paired with a hint that computes its
 * chance. The persuasion and prayer actions share TakeTheirSide and Briefing, which store the
 * chosen side as a politics fact and show that side's briefing before moving on to card 121. Run
 * first sets c.Next to this card, so any action that leaves it alone keeps the party here.
 */
using System;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Events;

namespace Jalleren.Cards.Scripts;

// Card 116: "Faction Leaders' Recruitment".
public sealed class FactionLeadersRecruitment : Card
{
    private const int PoliticsQuest = 2;
    private const int FactKind = 28;
    private const int JoinTheFaction = 121;

    public override int Number => 116;

    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable([0, 1, 2, 3, 4, 7]);
        c.PartyMinAttribute(PoliticsQuest);
        // A guild code of zero means the rebel side. This flag chooses the name pool, the price,
        // the hidden option and the side stored by TakeTheirSide.
        bool rebels = c.GuildCode == 0;
        // If either fact is pending here, one roll settles it before the menu opens. The menu
        // still runs afterwards, so a later action can overwrite the Next chosen here.
        if (c.Events.Fact(2, 36, c.Here) || c.Events.Fact(2, 37, c.Here))
        {
            // The chance is the attribute above 20, clamped to 0..99, plus half of the place's
            // value. For example, attribute 50 and value 40 give 30 + 20 = 50, so a roll up to 50
            // passes.
            if (System.Math.Clamp(c.Attribute(-1, 5) - 20, 0, 99) + c.HereQuery(0) / 2 >= c.Random(100))
            {
                // Both facts are removed on success, so no roll is made on the next visit.
                c.Events.Remove(FactKind, 36, -1, -1, 2);
                c.Events.Remove(FactKind, 37, -1, -1, 2);
                c.Screen.Text(14, TextFrame.BlankPage);
                c.Next = JoinTheFaction;
            }
            else
            {
                c.AdjustReputation(c.Here, -1, -2);
                c.Screen.Text(13, TextFrame.BlankPage);
                c.Next = c.IsDaylight ? 9 : 10;
            }
        }
        if (rebels)
        {
            c.RandomName(c.City.Ordinal + 12,
                (c.LocationQuery(c.Here, 33) % 5) == 0 ? 1 : 0, 0);
            // The price grows with the place's value. A value of 3 gives (3 + 5) * 2 = 16 for
            // rebels, against (3 + 4) * 3 = 21 on the other side.
            c.Variables.Money[0] = Money.From(0, 0, (short)((c.HereQuery(2) + 5) * 2));
            // Option 2 is hidden for rebels and option 1 for the other side, so each side offers
            // only one of the two cause appeals.
            menu[2] = OptionState.Hidden;
        }
        else
        {
            c.RandomName(c.City.Ordinal + 22, 2, 0);
            c.Variables.Money[0] = Money.From(0, 0, (short)((c.HereQuery(2) + 4) * 3));
            menu[1] = OptionState.Hidden;
        }
        c.LocationQuery(c.Here, 0);
        // These three saints fill the card's saint slots, which Pray reads back through
        // c.MenuEntrySlot.
        c.CardSaints[0] = 106;
        c.CardSaints[1] = 57;
        c.CardSaints[2] = 68;
        menu[4] = c.SaintsUsable();

        return menu.Run([
            new MenuLine(chance => Persuade(c, rebels, chance, 1, 2), () => MercenaryChance(c, rebels)),
            new MenuLine(chance => Persuade(c, rebels, chance, 3, 4), () => CauseChance(c, 30)),
            new MenuLine(chance => Persuade(c, rebels, chance, 3, 4), () => CauseChance(c, 40)),
            new MenuLine(chance => Persuade(c, rebels, chance, 5, 6), () => VirtueChance(c)),
            new MenuLine(_ => Pray(c, rebels), OptionHint.Saying("Select a person and a saint.", -2), c.SaintPopupHint),
            new MenuLine(_ =>
            {
                c.PassHours(0);
            }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ =>
            {
                c.PassHours(0);
            }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ =>
            {
                c.PassHours(1);
                c.Next = c.PreviousCard;
            }, OptionHint.Saying("No risk.", -2)),
            new MenuLine(_ =>
            {
                c.PassHours(0);
            }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ =>
            {
                c.PassHours(0);
            }, OptionHint.Saying("Success is assured.", -2)),
        ]);
    }

    private static OptionHint MercenaryChance(CardContext c, bool rebels)
    {
        // The more the party already leans to the asked side, the less this help adds. SidePercent
        // 60 gives 133 - 60 = 73. Party value 200 and place value -35 then add 200 / 20 + |-35 /
        // 10| = 10 + 3, for 86 in all.
        int help = 133 - (rebels ? c.SidePercent(-1) : c.SidePercent(1));
        return new OptionHint(Math.Clamp(c.PartyGet(4) / 20 +
            Math.Abs(c.HereQuery(0) / 10) + help, 0, 100), "", -2);
    }

    private static OptionHint CauseChance(CardContext c, int fameDivisor)
    {
        // Options 1 and 2 differ only in fameDivisor (30 or 40), so the party value counts for
        // more in option 1. The sum is clamped to 0..100, and the hint reveals c.Leader.
        int sway = c.Skill(-1, 10) + (c.Attribute(-1, 5) +
            (c.PartyGet(4) / fameDivisor +
            Math.Abs(c.HereQuery(0) / 15)));
        return new OptionHint(Math.Clamp(sway, 0, 100), "", c.Leader);
    }

    private static OptionHint VirtueChance(CardContext c)
    {
        int sway = c.PartyAverageSkill(9) + c.Skill(-1, 9) +
            c.Attribute(-1, 5) + c.HereQuery(0) +
            c.PartyGet(4) / 10;
        return new OptionHint(Math.Clamp(sway, 0, 100), "", c.Leader);
    }

    private static void TakeTheirSide(CardContext c, bool rebels)
    {
        // Stores the chosen side in the politics fact for this place: -1 for rebels, 1 otherwise.
        c.Events.Update(-2, c.Here, FactKind, 0, rebels ? -1 : 1, PoliticsQuest, EventUpdate.Set);
    }

    private static void Briefing(CardContext c, bool rebels)
    {
        // Rebels see text 7 where the place's value 33 is odd and text 8 otherwise; the other side
        // always gets text 9.
        if (rebels && c.HereQuery(33) % 2 != 0) c.Screen.Text(7, TextFrame.OnPicture);
        else c.Screen.Text(rebels ? 8 : 9, TextFrame.OnPicture);
    }

    // The persuasion roll: won, and the cause is yours; lost, back where
    // you came from.
    private void Persuade(CardContext c, bool rebels, int chance, int wonText, int lostText)
    {
        // The hour passes before the roll, whether it is won or lost.
        c.PassHours(1);
        if (c.Succeeds(chance))
        {
            TakeTheirSide(c, rebels);
            c.Screen.Text(wonText, TextFrame.OnPicture);
            Briefing(c, rebels);
            c.Next = JoinTheFaction;
        }
        else
        {
            c.Screen.Text(lostText, TextFrame.OnPicture);
            c.Next = c.PreviousCard;
        }
    }

    private void Pray(CardContext c, bool rebels)
    {
        c.PassHours(1);
        // An outcome of -1 leaves Next untouched, so after the hour the party stays on this card;
        // an outcome of 0 shows text 11 and also stays.
        int outcome = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        switch (outcome)
        {
            case -1:
                return;
            case 0:
                c.Screen.Text(11, TextFrame.OnPicture);
                c.Next = Number;
                break;
            default:
                // A granted prayer wins the side over only if that side holds more than 33
                // percent. Otherwise the party goes to the saved card.
                if ((rebels && c.SidePercent(-1) > 33) || (!rebels && c.SidePercent(1) > 33))
                {
                    TakeTheirSide(c, rebels);
                    c.Screen.Text(10, TextFrame.OnPicture);
                    Briefing(c, rebels);
                    c.Next = JoinTheFaction;
                }
                else
                {
                    c.Screen.Text(12, TextFrame.OnPicture);
                    c.Next = c.SavedCard;
                }
                break;
        }
    }
}
