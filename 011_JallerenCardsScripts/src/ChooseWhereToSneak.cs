/*
 * Runs card 97: it shows the card's picture, registers the card's items and saints, then runs a
 * ten-line menu with every option enabled. Next is set to this card before the menu, so any line
 * that does not set Next keeps the party here. Options 0 to 6 only pass zero hours. Option 7 moves
 * to the quiet side street. The last two lines go through TalkAndGo back to the city entry.
 */
using Jalleren.Cards;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 97 — the choice of where to sneak next, or back to the quiet side street or the city.</summary>
public sealed class ChooseWhereToSneak : Card
{
    public override int Number => 97;

    private const int MainPicture = 49;
    private const int CityEntry = 4;
    private const int QuietSideStreet = 10;

    public override int Run(CardContext c)
    {
        Show(c, MainPicture);
        c.Next = Number;
        c.SetCardItems(95, 96, 101, 97);
        c.SetCardSaints(0, 89, 97, 128);

        var choice = Menu(c, 0);
        // Indices 0 to 9 match, in order, the ten MenuLine entries passed to choice.Run below.
        choice.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        return choice.Run(
            new MenuLine(_ => c.PassHours(0), OptionHint.Saying("Success is assured.")),
            new MenuLine(_ => c.PassHours(0), () => new OptionHint(-1, "Success is assured.", c.Leader)),
            new MenuLine(_ => c.PassHours(0), OptionHint.Saying("Success is assured.")),
            new MenuLine(_ => c.PassHours(0), OptionHint.Saying("Success is assured.")),
            new MenuLine(_ => c.PassHours(0), OptionHint.Saying("Success is assured.")),
            new MenuLine(_ => c.PassHours(0), OptionHint.Saying("Success is assured.")),
            new MenuLine(_ => c.PassHours(0), () => new OptionHint(100, "Success is assured.", -2)),
            new MenuLine(_ => { c.PassHours(0); c.Next = QuietSideStreet; }, OptionHint.Saying("Success is assured.")),
            new MenuLine(_ => TalkAndGo(c), () => new OptionHint(100, "Success is assured.", c.Leader)),
            new MenuLine(_ => TalkAndGo(c), () => new OptionHint(100, "Success is assured.", c.Leader)));
    }

    /// <summary>Back to the city.</summary>
    private static void TalkAndGo(CardContext c)
    {
        // Options 8 and 9 both use this path, so they show the same text and spend no time.
        c.Screen.Text(0, TextFrame.OnPicture);
        c.PassHours(0);
        c.Next = CityEntry;
    }
}
