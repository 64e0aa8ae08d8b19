/*
 * Shows a fixed message and picture, loads a fixed money value, item list and saint list into the
 * context, then runs a ten-line menu. Five listed lines jump to the previous card or to cards 1 to
 * 4. The other five lines are built by Unlisted; each shows text 0 and goes to card 4. Every jump
 * goes through GoTo, which calls PassHours(0) before it sets Next.
 */
using Jalleren.Cards;
using Jalleren.Core.Economy;
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 5: a stand-in test card for battle -- a placeholder screen that can go back or jump to
/// one of the first cards.
/// </summary>
public sealed class BattleStandIn : Card
{
    public const int CardNumber = 5;
    private const string MsgName = "$Tacti00", PictureName = "city3a";
    private const int Challenged = 1, CityGate = 2, CityGateAtNight = 3, CityOutskirts = 4;
    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        c.Screen.Show(MsgName, PictureName);
        c.StandingSeen = c.Reputation(c.Here);
        c.Variables.Money[0] = Money.From(0, 0, 1);
        c.SetCardItems(new[] { 95, 96, 101, 97 });
        c.SetCardSaints(new[] { 0, 89, 97, 128 });
        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        // Next starts as this card's own number, and each menu action overwrites it with its
        // destination.
        c.Next = Number;
        return menu.Run(new MenuLine[]
        {
            new(() => GoTo(c, c.State.PreviousCard),      () => OptionHint.ChanceOf(100, c.Leader)),
            new(() => GoTo(c, Challenged),       () => OptionHint.Say("Success is assured.", c.Leader)),
            new(() => GoTo(c, CityGate),         OptionHint.Saying("No risk.", -2)),
            new(() => GoTo(c, CityGateAtNight),  OptionHint.Saying("Success is assured.", -2)),
            new(() => GoTo(c, CityOutskirts),    () => OptionHint.ChanceOf(100, c.Leader)),
            Unlisted(c), Unlisted(c), Unlisted(c), Unlisted(c), Unlisted(c),
        });
    }

    /// <summary>
    /// Every destination on this card is reached through this helper, so time is always passed
    /// before Next changes.
    /// </summary>
    private static void GoTo(CardContext c, int card) { c.PassHours(0); c.Next = card; }
    /// <summary>
    /// Builds one filler line for slots 5 to 9; all five behave the same.
    /// </summary>
    private static MenuLine Unlisted(CardContext c) =>
        new(() => { c.Screen.Text(0, TextFrame.OnPicture); GoTo(c, CityOutskirts); }, OptionHint.Saying("screwed up.", -2));
}
