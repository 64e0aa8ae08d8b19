/*
 * Drives the unfinished-gate card. It sets the card's saints and items, first with defaults and
 * then with explicit lists, and enables all ten entries. Every entry runs one shared action that
 * shows text 0, passes zero hours and moves to card 98.
 */
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Arrival at an unfinished city gate; every choice leaves the scene.
/// </summary>
public sealed class UnfinishedCityGate_CityG07 : Card
{
    private const int Picture = 95;
    public override int Number => Cards.UnfinishedCityGate_CityG07;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;
        c.SetCardSaints();
        c.SetCardItems();
        c.SetCardItems(Picture, 96, 101, 97);
        c.SetCardSaints(0, 89, 97, 128);
        var menu = Menu(c, 0);
        menu.Enable(Enumerable.Range(0, 10).ToArray());
        MenuLine leave = new(() => { c.Screen.Text(0); c.PassHours(0); c.Next = 98; });
        return menu.Run([
            leave, leave, leave, leave, leave, leave, leave, leave, leave, leave
        ]);
    }
}
