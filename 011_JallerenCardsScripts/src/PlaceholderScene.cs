/*
 * Base for scene cards whose only content is a message file, e.g. "$Pharm01" or "$Trade00". Run
 * shows that file over picture 0, sets the card's items and saints, and enables all ten menu
 * slots. Every slot does the same thing: show text 0, pass no time and go to card 4. Slots differ
 * only in frame (on the picture for slot 0, a blank page otherwise) and hint (a 100% leader hint
 * for slots 0 and 7).
 */
namespace Jalleren.Cards.Scripts;

public abstract class PlaceholderScene : Card
{
    private const int CommonPicture = 0;
    private const int CityEntry = 4;

    protected abstract string MessageFile { get; }

    public override int Run(CardContext c)
    {
        c.Screen.Show(MessageFile, PictureNames.Of(CommonPicture));
        c.SetCardItems(95, 96, 101, 97);
        c.SetCardSaints(0, 89, 97, 128);
        var menu = Menu(c);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        var lines = new MenuLine[10];
        for (var i = 0; i < lines.Length; i++)
        {
            // frame and leaderAssured are declared inside the loop, so each lambda captures its
            // own copy rather than the final loop value.
            var frame = i == 0 ? TextFrame.OnPicture : TextFrame.BlankPage;
            var leaderAssured = i == 0 || i == 7;
            lines[i] = new(
                () => ShowFirstTextAndLeave(c, frame),
                () => leaderAssured
                    ? new OptionHint(100, "Success is assured.", c.Leader)
                    : OptionHint.Say("Success is assured.", -2));
        }

        // Next is set to this card before the menu runs, in line with the other cards.
        c.Next = Number;
        return menu.Run(lines);
    }

    private static void ShowFirstTextAndLeave(CardContext c, TextFrame frame)
    {
        c.Screen.Text(0, frame);
        c.PassHours(0);
        c.Next = CityEntry;
    }
}
