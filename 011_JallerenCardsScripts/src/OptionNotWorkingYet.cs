/*
 * Shows the placeholder screen reached from unfinished options: ten enabled choices, none of which
 * pass time. They return to the previous card, go on to a day or night town card, go to the city
 * entry, or show an apology text and then return.
 */
using Jalleren.Cards;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Port of the original's Card 98: the "option not working yet" screen. Options return to
/// the previous card, go on to other town cards, or apologise and go back.
/// </summary>
public sealed class OptionNotWorkingYet : Card
{
    private const int CommonPicture = 0;
    private const int CityEntry = 4;

    public override int Number => 98;

    public override int Run(CardContext c)
    {
        Show(c, CommonPicture);
        // Next starts as this card so the screen repeats unless an option picks another.
        c.Next = Number;
        c.SetCardItems(95, 96, 101, 97);
        c.SetCardSaints(0, 89, 97, 128);
        CardMenu menu = Menu(c, 0);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        return menu.Run([
            new MenuLine(_ =>
            {
                c.PassHours(0);
                // PreviousCard is read when the option is chosen, so this returns to whichever
                // card led here.
                c.Next = c.PreviousCard;
            }, () => new OptionHint(-1, "Success is assured.", c.Leader), popup: null),
            new MenuLine(_ =>
            {
                c.PassHours(0);
                // Daylight picks the first card number and night the second; the next option
                // follows the same pattern.
                c.Next = c.IsDaylight ? 6 : 8;
            }, () => new OptionHint(-1, "Success is assured.", c.Leader), popup: null),
            new MenuLine(_ =>
            {
                c.PassHours(0);
                c.Next = c.IsDaylight ? 9 : 10;
            }, () => new OptionHint(100, "Success is assured.", c.Leader), popup: null),
            new MenuLine(_ =>
            {
                c.PassHours(0);
                c.Next = CityEntry;
            }, OptionHint.Saying("Success is assured.", -2), popup: null),
            new MenuLine(_ => SorryAndBack(c),
                () => new OptionHint(-1, "Success is assured.", c.Leader), popup: null),
            new MenuLine(_ => SorryAndBack(c), OptionHint.Saying("Success is assured.", -2), popup: null),
            new MenuLine(_ => SorryAndBack(c),
                () => new OptionHint(100, "Success is assured.", c.Leader), popup: null),
            new MenuLine(_ => SorryAndBack(c),
                () => new OptionHint(100, "Success is assured.", c.Leader), popup: null),
            new MenuLine(_ => SorryAndBack(c),
                () => new OptionHint(100, "Success is assured.", c.Leader), popup: null),
            new MenuLine(_ => SorryAndBack(c),
                () => new OptionHint(100, "Success is assured.", c.Leader), popup: null),
        ]);
    }

    private static void SorryAndBack(CardContext c)
    {
        // The apology is text 0 shown over the picture before returning, and options 4 to 9 all
        // share this path.
        c.Screen.Text(0, TextFrame.OnPicture);
        c.PassHours(0);
        c.Next = c.PreviousCard;
    }
}
