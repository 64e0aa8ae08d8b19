using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Time;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// The locked council hall: most choices lead out to the city outskirts, the rest back to the square or
/// the streets.
/// </summary>
public sealed class LockedCouncilHall : Card
{
    public const int CardNumber = 44;
    private const int Picture = 95;
    private const int DungeonCellPicture = 347;
    private const int CityOutskirts = 4;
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

        var m = Menu(c, 0);
        m.Enable(7, 8, 9);

        var lines = new[]
        {
            new MenuLine(() => c.Next = c.IsDaylight ? CitySquare : CitySquareAtNight, () => OptionHint.ChanceOf(100, c.Leader)),
            new MenuLine(
                () =>
                {
                    Card.ShowPicture(c, DungeonCellPicture);
                    c.Screen.Text(1);
                    c.PassHours(0);
                    c.Next = CityOutskirts;
                },
                Assured),
            new MenuLine(() => c.Next = CityOutskirts, Assured),
            new MenuLine(() => c.Next = CityOutskirts, Assured),
            new MenuLine(() => c.Next = CityOutskirts, Assured),
            new MenuLine(() => c.Next = CityOutskirts, Assured),
            new MenuLine(() => c.Next = CityOutskirts, Assured),
            new MenuLine(() => c.Next = c.IsDaylight ? CitySquare : CitySquareAtNight, Assured),
            new MenuLine(() => c.Next = c.IsDaylight ? MainStreet : MainStreetAtNight, Assured),
            new MenuLine(() => c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight, Assured),
        };

        // Next defaults to this card for any choice that does not set it.
        c.Next = Number;
        return m.Run(lines);
    }

    private static OptionHint Assured() => OptionHint.Say("Success is assured.");
}
