/*
 * Runs a shrine location card with four options: take the quest item outright, pay the larger
 * computed offering for it, pay the smaller offering, or leave. Run computes both offering amounts
 * once from the number present and the purse. It stores them in Variables.Money, and the menu
 * handlers capture them. Options are hidden when no quest is active here, and shown but not
 * enabled when the purse cannot cover their amount.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

public sealed class WaysideShrineOfOurLady : Card
{
    private const int ShrinePicture = 0x9b;

    public override int Number => 251;

    public override int Run(CardContext c)
    {
        Show(c, ShrinePicture);
        c.Next = Number;

        var menu = Menu(c, 0, true);
        menu.Set(OptionState.Enabled, [0, 1, 2, 3]);
        if (c.Events.QuestAt(10, c.Here))
        {
            c.NameToSlot(0, c.EventDetail(c.Events.Find(8, -1, c.Here, -1, 10)));
        }
        else
        {
            // Without a quest here, only the modest offering and leaving remain.
            menu.Set(OptionState.Hidden, [0, 1]);
        }

        c.Variables.Chosen[0] = c.Leader;
        // For example, with 3 present and 200 pfennigs, generous is 18 + 8 = 26, clamped to 24,
        // and modest is 12 + 4 = 16.
        Money generous = Offering(c, perHead: 6, share: 25);
        Money modest = Offering(c, perHead: 4, share: 50);
        c.Variables.Money[0] = generous;
        c.Variables.Money[1] = modest;

        // Slot 1 is downgraded only when it is Enabled, so a Hidden slot 1 stays hidden. Slot 2 is
        // checked without that condition.
        if (menu[1] == OptionState.Enabled && c.State.Party.Purse < generous)
        {
            menu[1] = OptionState.Shown;
        }
        if (c.State.Party.Purse < modest)
        {
            menu[2] = OptionState.Shown;
        }
        menu.Popup = () => c.MemberPopupHint("Success is assured.");

        return menu.Run(
            new MenuLine(_ => { LeaderSpeaks(c); DemandTheItem(c); }, NoRiskForAll),
            new MenuLine(_ => { LeaderSpeaks(c); BuyTheItem(c, generous); }, NoRiskForAll),
            new MenuLine(_ => { LeaderSpeaks(c); MakeAnOffering(c, modest); }, NoRiskForAll),
            new MenuLine(_ => { LeaderSpeaks(c); c.Screen.Text(4); c.Next = 12; }, NoRiskForAll),
            new MenuLine(_ => LeaderSpeaks(c)), new MenuLine(_ => LeaderSpeaks(c)), new MenuLine(_ => LeaderSpeaks(c)),
            new MenuLine(_ => LeaderSpeaks(c)), new MenuLine(_ => LeaderSpeaks(c)), new MenuLine(_ => LeaderSpeaks(c)));
    }

    private static OptionHint NoRiskForAll() => OptionHint.Say("No risk.", -2);

    private static void LeaderSpeaks(CardContext c) => c.Variables.Chosen[0] = c.Leader;

    /// <summary>
    /// The sum is clamped to 1..24 and passed as the second argument of Money.From, with 0 as the
    /// first.
    /// </summary>
    private static Money Offering(CardContext c, int perHead, int share) =>
        Money.From(0, (int)System.Math.Clamp(c.PresentCount() * perHead + c.State.Party.Purse.TotalPfennigs / share, 1, 24));

    private static void DemandTheItem(CardContext c)
    {
        c.FinishQuest10(c.Here);
        c.Screen.Text(1);
        c.PassHours(1);
        c.Next = 12;
    }

    private static void BuyTheItem(CardContext c, Money offering)
    {
        c.FinishQuest10(c.Here);
        // Subtracts the amount computed in Run. The option stayed enabled only if the purse
        // covered that amount at that time.
        c.State.Party.Purse = c.State.Party.Purse.Subtract(offering);
        c.Variables.Chosen[0] = c.Leader;
        c.Screen.Text(2);
        c.PracticeSkill(-2, 9, 7, 5);
        c.PassHours(1);
        c.Next = 12;
    }

    private static void MakeAnOffering(CardContext c, Money offering)
    {
        c.State.Party.Purse = c.State.Party.Purse.Subtract(offering);
        c.Screen.Text(3);
        c.PracticeSkill(-2, 9, 7, 5);
        c.PassHours(1);

        // Both saved slots are set to 12 before Next moves to card 110.
        c.State.SavedCard = 12;
        c.State.SavedCard2 = 12;
        c.Next = 110;
    }
}
