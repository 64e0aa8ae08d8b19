/*
 * Rewards the party for a resolved quest found at this location and returns to the card saved in
 * State.SavedCard. It finds the resolved-quest event, takes the location from its Data2, and fills
 * two names from the event value and that location. It then frees the event and shows a text
 * chosen by the saved card. Because c.Next is set to the saved card, the menu is reached only when
 * the saved card equals this card's number.
 */
namespace Jalleren.Cards.Scripts;

using System.Linq;

/// <summary>Robber Knight Task Rewarded</summary>
public sealed class RobberKnightTaskRewarded : Card
{
    public const int CardNumber = 145;

    private const int EventKindsResolvedQuest = 36;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, 94);
        var previous = c.State.SavedCard;
        var robberKnightQuest = c.Events.Find(EventKindsResolvedQuest, -1, c.Here, c.State.SavedCard2, 3);
        // When no event is found at that index, the location becomes 0.
        c.Variables.Location = c.Events[robberKnightQuest]?.Data2 ?? 0;
        c.RandomName(c.EventValue(robberKnightQuest), 0, 0);
        c.RandomName(c.Variables.Location + 1100, 0, 1);
        // The event value has already been read for the first name, so freeing it here loses
        // nothing the card still needs.
        c.Events.Free(robberKnightQuest);

        switch (previous)
        {
            case 18:
            case 25:
            case 27:
            case 28:
            case 43:
            case 132:
                // Only these saved cards raise reputation at the current location.
                c.AdjustReputation(c.Here, 40, 50);
                c.Screen.Text(0, TextFrame.OnPicture);
                break;
            case 21:
                ShowPicture(c, 356);
                c.Screen.Text(2, TextFrame.OnPicture);
                break;
            case 63:
                ShowPicture(c, 194);
                c.Screen.Text(3, TextFrame.OnPicture);
                break;
            case 71:
                ShowPicture(c, 194);
                c.Screen.Text(c.Random(2) != 0 ? 6 : 7, TextFrame.OnPicture);
                break;
            case 89:
                ShowPicture(c, 197);
                c.Screen.Text(4, TextFrame.OnPicture);
                break;
            case 134:
                ShowPicture(c, 345);
                c.Screen.Text(1, TextFrame.OnPicture);
                break;
            // These saved cards get no picture and no text.
            case 50:
            case 51:
                break;
            default:
                ShowPicture(c, 356);
                // Random(4) picks text 8 on any nonzero roll and text 5 only on 0.
                c.Screen.Text(c.Random(4) != 0 ? 8 : 5, TextFrame.OnPicture);
                break;
        }

        c.Next = previous;
        c.SetCardSaints(System.Array.Empty<int>());
        c.SetCardItems(System.Array.Empty<int>());
        if (c.Next != CardNumber)
        {
            return c.Next;
        }

        // Twenty entries that do nothing, all enabled below; they are reached only in the case
        // described for the menu above.
        var menuLines = System.Linq.Enumerable.Range(0, 20)
            .Select(_ => new MenuLine(() => { }, OptionHint.Saying("screwed up.")))
            .ToArray();

        var menu = Menu(c, 0);
        menu.Enable(System.Linq.Enumerable.Range(0, 20).ToArray());
        return menu.Run(menuLines);
    }
}
