namespace Jalleren.Cards.Scripts;

using Jalleren.Core.Economy;
using Jalleren.Core.Rules;
using Jalleren.Core.World;

/// <summary>
/// The tavern card that starts a new game: the purse, the date, the opening quest, and the menu of
/// first moves.
/// </summary>
public sealed class PartyAtTheInn : Card
{
    /// <summary>The card ordinal -- the handler is routed by this number, not by the card's
    /// algorithm.</summary>
    public const int CardNumber = 41;

    private const int Picture = 340;
    private const int AlonePicture = 341; // shown on its own when the others do not come
    private const int CopyProtectionEvent = 99;
    // 30 days.
    private const int CopyProtectionHours = 720;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        var state = c.State;
        Show(c, Picture);

        // The leader first, then party slots 1-3.
        c.Variables.Chosen[0] = state.Party.LeaderIndex;
        // Slots 1-3 go in as they are, even when the leader is one of them.
        for (var i = 1; i < 4; i++) c.Variables.Chosen[i] = (byte)i;
        var here = state.Here;
        if (here is not null) here.Reputation = 9;

        // Runs before the items and saints are set and before the menu shows.
        StartTheAdventure(c);
        c.SetCardItems();
        c.SetCardSaints();

        // Alone or together, by whether anybody else is here.
        int hint;
        if (state.Party.Members.Count == 1)
        {
            ShowPicture(c, AlonePicture);
            hint = 1;
        }
        else
        {
            TellThePact(c);
            hint = 6;
        }

        var menu = Menu(c, hint, true);
        menu.Enable(0, 1, 2, 3);
        // The default next card is this one, so a line that sets none stays here, as the five that
        // pass no hours do.
        c.Next = 41;
        return menu.Run(
        [
            new MenuLine(
                () => c.Next = 29,
                () => OptionHint.Say("Success is assured.", state.Party.LeaderIndex)),
            new MenuLine(() => { c.PassHours(1); c.Next = 12; }),
            new MenuLine(() => c.Next = 6, OptionHint.Saying("No risk.", -2)),
            new MenuLine(() => c.Next = 9, OptionHint.Saying("No risk.", -2)),
            // Three events here, seven items, and on to the map at location 185.
            new MenuLine(() =>
            {
                c.PassHours(0);
                foreach (var tag in new[] { 1, 24, 22 })
                    state.Events.Create(-2, state.CurrentLocation, 0, 28, tag, 0, 0, 9999, 0, 1);
                foreach (var item in new[] { 140, 143, 140, 142, 141, 144, 145 })
                    c.AddItem(-1, item);
                state.MapPosition = new MapPosition(192, 927);
                state.CurrentLocation = 185;
                c.Next = 359;
            }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => c.PassHours(0), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => c.PassHours(0), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => c.PassHours(0), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => c.PassHours(0), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => c.PassHours(0), OptionHint.Saying("Success is assured.", -2)),
        ]);
    }

    /// <summary>The starting purse and date, the copy protection event, and the opening
    /// quest.</summary>
    private static void StartTheAdventure(CardContext c)
    {
        var state = c.State;
        // GetRandomValue 10 14 0 / 8 12 0: the florins and the groschen.
        var gulden = c.Random(5) + 10;
        var silver = c.Random(5) + 8;
        state.Party.Purse = Money.From(gulden, silver);
        // GetRandomValue 24 29 0 / 4 7 0: the day and the month within the year.
        var day = c.Random(6) + 24;
        var month = c.Random(4) + 4;
        // Only the hour, day and month change; the year is kept.
        state.Date = state.Date with { Hour = 9, Day = (short)day, Month = (short)month };

        // Both guards keep a second run from making a second event or quest.
        if (!state.Events.Started(CopyProtectionEvent))
            state.Events.CreateHere(CopyProtectionEvent, hours: CopyProtectionHours);
        if (!state.Events.QuestExists(Quests.Sabbat))
            c.StartSabbatQuest();
    }

    /// <summary>A picture and a sentence for each companion present, then the closing
    /// picture.</summary>
    private static void TellThePact(CardContext c)
    {
        var texts = new[] { 2, 3, 4, 5 };
        var pictures = new[] { 342, 343, 337, 339 };
        var count = System.Linq.Enumerable.Count(c.State.Party.Present);
        for (var i = 0; i < 4; i++)
        {
            // The first two companions are always told. The third and fourth are told only while
            // more are present than that: 2 present shows two, 4 shows all four.
            if (i >= 2 && count <= i) break;
            ShowPicture(c, pictures[i]);
            c.Screen.Text(texts[i], TextFrame.OnPicture);
        }
        ShowPicture(c, 338);
    }
}
