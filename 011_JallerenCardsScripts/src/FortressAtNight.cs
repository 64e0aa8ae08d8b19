// Card 28 — the fortress at night: back to the streets or the city square.
// Card wants: (nothing).
// Card provides: (nothing).

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Fortress at night: every line either idles or moves to the main street, side street or city
/// square, choosing the day or night card by the current hour.
/// </summary>
public sealed class FortressAtNight : Card
{
    public const int CardNumber = 28;

    private const int Picture = 267;
    private const int MainStreet = 6;
    private const int MainStreetAtNight = 8;
    private const int SideStreet = 9;
    private const int SideStreetAtNight = 10;
    private const int CitySquare = 18;
    private const int CitySquareAtNight = 25;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);

        // Sets the item and saint lists this card offers before the menu is built.
        c.SetCardItems(95, 96, 101, 97);
        c.SetCardSaints(0, 89, 97, 128);

        var menu = Menu(c, 0, true);
        menu.Enable(8, 9);

        c.Next = CardNumber;
        return menu.Run(
            new MenuLine(() => { c.PassHours(0); c.Next = StreetForTheHour(c, MainStreet, MainStreetAtNight); }, () => OptionHint.ChanceOf(100, c.Leader)),
            new MenuLine(() => { c.PassHours(0); c.Next = StreetForTheHour(c, SideStreet, SideStreetAtNight); }, OptionHint.Saying("Success is assured.")),
            Idle(c), Idle(c), Idle(c), Idle(c), Idle(c),
            new MenuLine(() => { c.Next = StreetForTheHour(c, CitySquare, CitySquareAtNight); }, () => OptionHint.ChanceOf(100, c.Leader)),
            new MenuLine(() => { c.Next = StreetForTheHour(c, MainStreet, MainStreetAtNight); }, OptionHint.Saying("Success is assured.")),
            new MenuLine(() => { c.Next = StreetForTheHour(c, SideStreet, SideStreetAtNight); }, OptionHint.Saying("Success is assured."))
        );
    }

    /// <summary>
    /// Picks the day card when daylight and the night card otherwise.
    /// </summary>
    private static int StreetForTheHour(CardContext c, int byDay, int byNight)
    {
        return c.IsDaylight ? byDay : byNight;
    }

    // For the lines that just pass no time and keep you here.
    private static MenuLine Idle(CardContext c)
    {
        return new MenuLine(() => { c.PassHours(0); }, OptionHint.Saying("Success is assured."));
    }
}
