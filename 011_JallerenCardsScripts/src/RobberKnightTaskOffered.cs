/*
 * Shows an offer of a guide to a castle. The patron card comes from c.State.SavedCard and the
 * castle location from c.State.SavedCard2. It names the event and the castle and picks text by
 * patron. Only for patrons 134 and 71 with at most four present does it show a menu; otherwise it
 * returns straight to the patron.
 */
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 144 — offered as a guide to the bandit castle.
/// </summary>
public sealed class RobberKnightTaskOffered : Card
{
    public const int CardNumber = 144;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, 94);
        int patron = c.State.SavedCard;
        // Event of type 8 at the castle location; its type gives a name and its owner picks the
        // text for patrons 21 and 22.
        int ev = c.Events.Find(8, -1, -1, c.State.SavedCard2, 3, -1);
        c.Variables.Location = c.State.SavedCard2;
        Location toCastle = c.State.Locations[c.Variables.Location];
        c.Variables.Location2 = c.NearestCity(toCastle.X, toCastle.Y);

        c.RandomName(c.EventType(ev), 0, 0);
        c.RandomName(c.Variables.Location + 1100, 0, 1);
        // `is 134 or 71` binds before &&, so the menu needs patron 134 or 71 and at most four
        // present; patron 71 with five present goes straight back to card 71.
        c.Next = patron is 134 or 71 && c.PresentCount() <= 4 ? CardNumber : patron;

        switch (patron)
        {
            case 21:
            case 22:
                c.Screen.Text(c.EventOwner(ev) == 4 ? 4 : 3, TextFrame.OnPicture);
                break;
            case 50:
            case 51:
                c.Screen.Text(0, TextFrame.OnPicture);
                break;
            case 67:
                c.Screen.Text(6, TextFrame.OnPicture);
                break;
            case 69:
                c.Screen.Text(8, TextFrame.OnPicture);
                break;
            case 71:
                c.Screen.Text(7, TextFrame.OnPicture);
                break;
            case 89:
                c.Screen.Text(5, TextFrame.OnPicture);
                break;
            case 134:
                c.Screen.Text(2, TextFrame.OnPicture);
                break;
            default:
                c.Screen.Text(1, TextFrame.OnPicture);
                break;
        }
        c.Screen.Text(14, TextFrame.OnPicture);
        c.SetCardSaints(Array.Empty<int>());
        c.SetCardItems(Array.Empty<int>());

        if (c.Next != CardNumber)
            return c.Next;

        // Menu block 10 for patron 134, 13 for the rest.
        CardMenu menu = Menu(c, patron == 134 ? 10 : 13);
        menu.Enable(0, 1);
        return menu.Run(
            new MenuLine(() => TakeTheGuideAlong(c, patron),
                OptionHint.Saying("No risk.", -2), null),
            new MenuLine(() => c.Next = patron,
                OptionHint.Saying("No risk.", -2), null));
    }

    /// <summary>
    /// Adds the guide named from this location, with values that differ between patron 134 and the
    /// rest, then returns to the patron.
    /// </summary>
    static void TakeTheGuideAlong(CardContext c, int patron)
    {
        c.RandomName(c.Here, 0, 0);
        if (patron == 134)
            c.AddMember(c.Variables.Named[0], "Schulz", "F01", 2160, 9);
        else
            c.AddMember(c.Variables.Named[0], "Hanse", "F01", 8640, 7);
        c.Next = patron;
    }
}
