/*
 * Runs the panicked flight from the city: it offers two fixed escape cards and a third that
 * depends on the time of day, which is shown only when location value 18 is zero.
 */
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 130 — PANICKED FLIGHT FROM THE CITY.
/// </summary>
public sealed class PanickedFlightFromTheCity : Card
{
    public const int CardNumber = 130;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = CardNumber;
        CardMenu menu = Menu(c, 0);
        menu.Enable(0, 1);
        // Any non-zero value 18 hides the third route.
        menu[2] = c.HereQuery(18) is 0 ? OptionState.Enabled : OptionState.Hidden;

        return menu.Run(
        [
            new MenuLine(() => c.Next = 58, OptionHint.Saying("You can always encounter the unknown")),
            new MenuLine(() => c.Next = 59, OptionHint.Saying("You can always encounter the unknown")),
            new MenuLine(() => c.Next = c.IsDaylight ? 31 : 32, OptionHint.Saying("You can always encounter the unknown")),
        ]);
    }
}
