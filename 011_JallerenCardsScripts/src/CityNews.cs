using Jalleren.Cards;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Port of the original's Card 102: the town's notice board. Options read the notices, ask
/// about the Empire, the politics or special jobs; a second politics option is enabled while
/// the politics quest is here. Reading the notices and asking about the Empire pass time.
/// </summary>
public sealed class CityNews : Card
{
    private const int NoticeBoardPicture = 22;
    private const int PoliticsQuest = 2;
    private const int ReadNotices = 109;
    private const int AskAboutTheEmpire = 110;
    private const int SpecialJobs = 103;
    private const int Politics = 174;

    public override int Number => 102;

    public override int Run(CardContext c)
    {
        Show(c, NoticeBoardPicture);
        c.Next = Number;
        CardMenu menu = Menu(c, 0);
        // Option 4, the second politics entry, stays off unless the politics quest is at this
        // location.
        menu.Enable(0, 1, 2, 3, 9);
        if (c.Events.QuestAt(PoliticsQuest, c.Here))
        {
            menu[4] = OptionState.Enabled;
        }

        return menu.Run([
            new MenuLine(_ => GoOn(c, ReadNotices, letTimePass: true), Assured, popup: null),
            new MenuLine(_ => GoOn(c, AskAboutTheEmpire, letTimePass: true), Assured, popup: null),
            new MenuLine(_ => GoOn(c, Politics, letTimePass: false), Assured, popup: null),
            new MenuLine(_ => GoOn(c, SpecialJobs, letTimePass: false), Assured, popup: null),
            new MenuLine(_ => GoOn(c, Politics, letTimePass: false), Assured, popup: null),
            new MenuLine(_ => { }, Assured, popup: null),
            new MenuLine(_ => { }, Assured, popup: null),
            new MenuLine(_ => { }, Assured, popup: null),
            new MenuLine(_ => { }, Assured, popup: null),
            new MenuLine(_ => { c.PassHours(0); c.Next = c.SavedCard; }, Assured, popup: null),
        ]);
    }

    private static OptionHint Assured() => OptionHint.Say("Success is assured.", -2);

    /// <summary>
    /// GoOn stores this card in SavedCard2. The rumours card (103) returns through SavedCard2 when
    /// it is left.
    /// </summary>
    private void GoOn(CardContext c, int card, bool letTimePass)
    {
        if (letTimePass)
        {
            c.PassHours(0);
        }

        c.State.SavedCard2 = Number;
        c.Next = card;
    }
}
