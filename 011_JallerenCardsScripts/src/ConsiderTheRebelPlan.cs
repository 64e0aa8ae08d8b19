/*
 * Shows the rebel plan with its menu. Only option 6 is enabled, and the card's items and saints
 * are set before the menu runs. The ten menu lines pick between three endings. Some stay on this
 * card, some go back to SavedCard, and the rest go to card 98 after showing text 0.
 */
using Jalleren.Core;
using Jalleren.Core.Events;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 112: ConsiderTheRebelPlan.</summary>
public sealed class ConsiderTheRebelPlan : Card
{
    private const int PlanPicture = 356;
    private const int NotWorkingYet = 98;

    public override int Number => (int)CardCode.ConsiderTheRebelPlan;

    public override int Run(CardContext c)
    {
        Show(c, PlanPicture);
        c.Next = Number;
        // Only option 6 is enabled here. It leads to NotImplementThePlanYet.
        CardMenu menu = Menu(c, 1);
        menu.Enable(6);
        c.SetCardItems(95, 96, 101, 97);
        c.SetCardSaints(0, 89, 97, 128);

        return menu.Run(
            new MenuLine((_) => c.Next = Number, OptionHint.Saying("No risk.")),
            new MenuLine((_) =>
            {
                c.Screen.Text(4, TextFrame.OnPicture);
                c.Next = Number;
            }, OptionHint.Saying("No risk.")),
            new MenuLine((_) =>
            {
                c.Variables.Chosen[0] = c.Leader;
                c.Next = c.SavedCard;
            }, () => new OptionHint(-1, "You can always encounter the unknown", c.Leader)),
            new MenuLine((_) =>
            {
                c.Variables.Chosen[0] = c.Leader;
                c.Screen.Text(4, TextFrame.OnPicture);
                c.Next = c.SavedCard;
            }, () => new OptionHint(-1, "You can always encounter the unknown", c.Leader)),
            new MenuLine((_) => ShowTheTallyAndLeave(c), OptionHint.Saying("Success is assured.")),
            new MenuLine((_) => ShowTheTallyAndLeave(c), OptionHint.Saying("Success is assured.")),
            new MenuLine((_) => NotImplementThePlanYet(c), OptionHint.Saying("No risk.")),
            new MenuLine((_) => ShowTheTallyAndLeave(c), OptionHint.Saying("Success is assured.")),
            new MenuLine((_) => ShowTheTallyAndLeave(c), OptionHint.Saying("Success is assured.")),
            new MenuLine((_) => ShowTheTallyAndLeave(c), OptionHint.Saying("Success is assured.")));
    }

    /// <summary>
    /// Shows text 0, passes no hours and sends the party to card 98. Five of the menu lines share
    /// this ending.
    /// </summary>
    private static void ShowTheTallyAndLeave(CardContext c)
    {
        c.Screen.Text(0, TextFrame.OnPicture);
        c.PassHours(0);
        c.Next = NotWorkingYet;
    }

    /// <summary>
    /// This line costs one hour and, unlike the tally ending, goes back to SavedCard.
    /// </summary>
    private static void NotImplementThePlanYet(CardContext c)
    {
        c.PassHours(1);
        c.Screen.Text(8, TextFrame.OnPicture);
        c.Next = c.SavedCard;
    }
}
