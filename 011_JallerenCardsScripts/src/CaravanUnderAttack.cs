/*
 * Runs the caravan encounter card: Run shows the valley picture and offers three choices (fight,
 * pray or ride on), each handled by its own method. The winning branches of ChargeIntoTheFray and
 * PrayForTheMerchants both end in TheMerchantsReward, which adds coins to the party purse and one
 * randomly drawn item. Results reach the story texts through c.Variables.Chosen, Variables.Money
 * and the name slot set by NameToSlot. The fight, a successful prayer and riding on end with
 * LeaveForTheMap. A failed prayer sets c.Next back to 261, this card's Number.
 */
using System;
using Jalleren.Content.Formats.World;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// A merchant caravan under attack on the road. The party may join the
/// fight, pray for the merchants or ride on. Saving the caravan earns a
/// purse of coins and a trade item.
/// </summary>
public sealed class CaravanUnderAttack : Card
{
    private const int ValleyPicture = 87;

    public override int Number => 261;

    public override int Run(CardContext c)
    {
        Show(c, ValleyPicture);
        // c.Next is set to this card's own number before the menu runs, and handlers that neither
        // leave for the map nor set c.Next keep this value.
        c.Next = Number;

        var menu = Menu(c, 0, true);
        // Options 0 to 2 start enabled. The prayer option is then overwritten by the saints check
        // below.
        menu.Set(OptionState.Enabled, 0, 1, 2);

        c.SetCardSaints(12, 63, 80);
        // These three saint numbers are what PrayForTheMerchants later indexes through
        // c.CardSaints.
        menu[1] = c.SaintsUsable();                                      // P(1)

        menu.Popup = () => c.SaintPopupChanceHint();

        return menu.Run(
            new(_ => ChargeIntoTheFray(c), () => OptionHint.Say("Enter Combat", -2), popup: null), // A
            new(_ => PrayForTheMerchants(c), () => OptionHint.Say("XXX Saint % success msg XXX.", -2), popup: null), // P
            new(
                _ =>
                    {
                        // Riding on puts the leader in Chosen[0] for text 11 and passes two hours.
                        // The party then leaves without a reward.
                        c.Variables.Chosen[0] = c.Leader;
                        Card.ShowPicture(c, 145);
                        c.Screen.Text(11, TextFrame.OnPicture);
                        c.PassHours(2);
                        c.LeaveForTheMap();
                    },
                () => OptionHint.Say("Success is assured.", c.Leader),
                popup: null), // Continue
            new(_ => c.PassHours(0), popup: null),
            new(_ => c.PassHours(0), popup: null),
            new(_ => c.PassHours(0), popup: null),
            new(_ => c.PassHours(0), popup: null),
            new(_ => c.PassHours(0), popup: null),
            new(_ => c.PassHours(0), popup: null),
            new(_ => c.PassHours(0), popup: null)); // Cancel
    }

    /// <summary>The merchants' reward: a purse of coins and a trade item.</summary>
    private static void TheMerchantsReward(CardContext c)
    {
        c.PracticeSkill(-2, 9, 7, 15, 0);

        // The middle unit of Money.From is (c.Random(3) + 1) * 12, so a roll of 2 gives 36. The
        // amount is kept in Money[0] and then added to the purse.
        c.Variables.Money[0] = Jalleren.Core.Economy.Money.From(0, (c.Random(3) + 1) * 12, 0);
        c.State.Party.Purse = c.State.Party.Purse.Add(c.Variables.Money[0]);

        int item;
        int quality;
        // Case 1 has no branch of its own, so it falls to the default item 32 along with any other
        // unlisted roll. Case 0 gives item 95 plus a Random(22) roll at fixed quality 45. The
        // other cases add 42 (43 for item 18) to a Random(5) roll.
        switch (c.Random(7))
        {
            case 0:
                item = c.Random(22) + 95;
                quality = 45;
                break;
            case 2:
                item = 3;
                quality = c.Random(5) + 42;
                break;
            case 3:
                item = 10;
                quality = c.Random(5) + 42;
                break;
            case 4:
                item = 18;
                quality = c.Random(5) + 43;
                break;
            case 5:
                item = 26;
                quality = c.Random(5) + 42;
                break;
            default:
                item = 32;
                quality = c.Random(5) + 42;
                break;
        }

        // The item's type and weight come from the world item table, indexed by the chosen item
        // number. They are narrowed to sbyte together with the quality for a stack of one.
        DarklandItemDefinition definition = c.World.Items.Items[item];
        c.AddItemStack(-1, new ItemStack(item, (sbyte)definition.Type, (sbyte)quality, 1, (sbyte)definition.Weight));
        c.NameToSlot(0, item, 0);

        Card.ShowPicture(c, 194);
        c.Screen.Text(3, TextFrame.OnPicture);
    }

    /// <summary>
    /// Joins the fight on the merchants' side. Victory earns the merchants'
    /// reward; the other outcomes cost time, and a defeat can cost members.
    /// </summary>
    private static void ChargeIntoTheFray(CardContext c)
    {
        // The fifth battle argument is a caravan type of Random(3) + 5, for example 7 on a roll of
        // 2.
        int caravanType = c.Random(3) + 5;
        switch (c.RunBattle(
                    56,
                    -1,
                    7,
                    2,
                    caravanType,
                    0,
                    3,
                    1,
                    -1,
                    0,
                    0))
        {
            // Outcome 0 is the only battle branch that grants TheMerchantsReward, after one hour
            // passes.
            case 0:
                c.PassHours(1);
                TheMerchantsReward(c);
                break;

            case 1 or 2:
                c.PassHours(4);
                c.RejoinAway();
                Card.ShowPicture(c, 145);
                c.Screen.Text(5, TextFrame.OnPicture);
                break;

            // Outcome 3 runs the clock on to hour 18 through HoursUntil(18) rather than passing a
            // fixed number of hours.
            case 3:
                c.PassHours(c.HoursUntil(18));
                c.RejoinAway();
                c.PracticeSkill(-2, 9, 0, 10, 0);
                Card.ShowPicture(c, 288);
                c.Screen.Text(7, TextFrame.OnPicture);
                break;

            case 4:
                // Outcome 4 walks the first five member slots, and each non-empty member loses
                // half of attribute 1 plus 5. A value of 10 drops to 0 and removes the member,
                // while 11 drops to 1 and stays. The first removed member goes to Chosen[0], and
                // each later one overwrites Chosen[1].
                int slaved = 0;
                for (int m = 0; m < 5; m++)
                {
                    if (c.Status(m) != CharacterStatus.Empty)
                    {
                        c.AddAttribute(m, 1, -(c.Attribute(m, 1) / 2 + 5));
                        if (c.Attribute(m, 1) <= 0)
                        {
                            c.SetStatus(m, CharacterStatus.Empty);
                            c.DeleteMember(m);
                            if (slaved++ != 0)
                            {
                                c.Variables.Chosen[1] = m;
                            }
                            else
                            {
                                c.Variables.Chosen[0] = m;
                            }
                        }
                    }
                }

                c.PassHours(c.HoursUntil(18));
                c.PracticeSkill(-2, 9, 0, 10, 0);
                Card.ShowPicture(c, 177);
                // The text is 6 when nobody was removed, 12 for exactly one and 13 for two or
                // more.
                c.Screen.Text(slaved switch
                {
                    1 => 12,
                    0 => 6,
                    _ => 13,
                }, TextFrame.OnPicture);
                break;
        }

        // Every battle outcome, including any value outside 0 to 4, ends by leaving for the map.
        c.LeaveForTheMap();
    }

    /// <summary>
    /// Prays to the chosen saint for the caravan. With the first saint the
    /// merchants pay their reward; failure returns to the menu.
    /// </summary>
    private static void PrayForTheMerchants(CardContext c)
    {
        // The praying member is stored before the roll, so the success or failure text can name
        // them.
        c.Variables.Chosen[0] = c.MenuMember;
        // The saint is taken from CardSaints at MenuEntrySlot, while the branch below switches on
        // MenuSlot. A result of -1 returns with no text and keeps c.Next as Run set it.
        int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (result == -1)
        {
            return;
        }

        if (result == 1)
        {
            // Menu slot 0 shows text 9 and pays the reward. Slots 1 and 2 show text 8 and practise
            // skill 9 instead, and any other slot leaves without text.
            switch (c.MenuSlot)
            {
                case 0:
                    Card.ShowPicture(c, 196);
                    c.Screen.Text(9, TextFrame.OnPicture);
                    TheMerchantsReward(c);
                    break;

                case 1 or 2:
                    Card.ShowPicture(c, 196);
                    c.Screen.Text(8, TextFrame.OnPicture);
                    c.PracticeSkill(-2, 9, 7, 10, 0);
                    break;
            }

            c.LeaveForTheMap();
        }
        else
        {
            // A failed prayer shows text 10 and sets c.Next to 261, this card's Number.
            c.Screen.Text(10, TextFrame.OnPicture);
            c.Next = 261;
        }
    }
}
