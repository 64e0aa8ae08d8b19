/*
 * Runs the pub rumour scene. Option 0 leads to the job card, options 1 and 2 record or report
 * politics-quest facts as events at this place, and option 9 returns after an hour to the card
 * kept in SavedCard2. The rumours leave Next on this card, so the menu comes back after each one.
 */
using Jalleren.Cards;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Port of the original's Card 103: special-job rumors at a pub. One option goes to a special
/// job (card 360, on every twentieth value of the town query and only while no job event is
/// here); two rumours are enabled by the politics quest.
/// </summary>
public sealed class SpecialJobRumors : Card
{
    private const int CommonPicture = 0;
    private const int PoliticsQuest = 2;
    private const int FactKind = 28;
    private const int JobEventKind = 101;
    private const int JobCard = 360;

    public override int Number => 103;

    public override int Run(CardContext c)
    {
        Show(c, CommonPicture);
        c.Next = Number;
        CardMenu menu = Menu(c, 0);
        // Option 0 starts listed but unselectable. It is enabled only when the place's query 33 is
        // a multiple of 20 (40 yes, 41 no) and no job event is here.
        menu[0] = OptionState.Shown;
        menu[9] = OptionState.Enabled;
        if (c.HereQuery(33) % 20 == 0 && !c.Events.At(JobEventKind, c.Here))
        {
            menu[0] = OptionState.Enabled;
        }

        // Both rumours open once fact 0 of the politics quest is known at this place.
        if (c.Events.Fact(PoliticsQuest, 0, c.Here))
        {
            menu[1] = menu[2] = OptionState.Enabled;
        }

        c.RandomName(c.City.Ordinal + 12, c.LocationQuery(c.Here, 33) % 5 == 0 ? 1 : 0, 1);
        c.RandomName(c.City.Ordinal + 22, 2, 0);

        return menu.Run([
            new MenuLine(_ => c.Next = JobCard, Assured, popup: null),
            new MenuLine(_ => RumourOfTheAristocrat(c), Assured, popup: null),
            new MenuLine(_ => RumourOfTheEnemy(c), Assured, popup: null),
            new MenuLine(_ => { }, Assured, popup: null),
            new MenuLine(_ => { }, Assured, popup: null),
            new MenuLine(_ => { }, Assured, popup: null),
            new MenuLine(_ => { }, Assured, popup: null),
            new MenuLine(_ => { }, Assured, popup: null),
            new MenuLine(_ => { }, Assured, popup: null),
            new MenuLine(_ =>
            {
                c.PassHours(1);
                // CityNews writes its own card number to SavedCard2 before sending the party here,
                // so in that case this returns to the notice board.
                c.Next = c.State.SavedCard2;
            }, Assured, popup: null),
        ]);
    }

    private static OptionHint Assured() => OptionHint.Say("Success is assured.", -2);

    private static void RumourOfTheAristocrat(CardContext c)
    {
        c.Screen.Text(2, TextFrame.OnPicture);
        // Records fact 25 at this place; RumourOfTheEnemy checks for it.
        c.Events.Create(-2, c.Here, 90, FactKind, 25, 0, 0, 480, 0, PoliticsQuest);
        c.PassHours(0);
    }

    private static void RumourOfTheEnemy(CardContext c)
    {
        // If the aristocrat rumour's fact 25 is already here, text 4 is shown and nothing is
        // recorded; otherwise fact 26 is recorded and text 3 is shown.
        if (c.Events.Fact(PoliticsQuest, 25, c.Here))
        {
            c.Screen.Text(4, TextFrame.BlankPage);
        }
        else
        {
            c.Events.Create(-2, c.Here, 90, FactKind, 26, 0, 0, 480, 0, PoliticsQuest);
            c.Screen.Text(3, TextFrame.BlankPage);
        }
    }
}
