
/*
 * Runs the walled city approach: it picks a picture from a location query, offers five routes and
 * sends each to another card through Next, waiting for day or night first where the route needs
 * it. Numbers[0] and Numbers[1] hold the hours the two wall routes pass.
 */
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Walled City Approach (ordinal 277): the party approaches a walled city and goes to the
/// gate or tries the wall, by day or by night.
/// </summary>
public sealed class WalledCityApproach_CityE00 : Card
{
    /// <summary>Picture of the wall.</summary>
    private const int NightPicture = 6;

    /// <inheritdoc />
    public override int Number => 277;

    /// <inheritdoc />
    public override int Run(CardContext c)
    {
        c.PlaySound(6);

        // C# keeps the sign in %, so a negative query such as -4 gives -1 and falls to the last
        // picture shown.
        int picture = (c.HereQuery(33) % 3) switch
        {
            0 => 4,
            1 => NightPicture,
            2 => 7,
            _ => -1,
        };
        if (picture < 0)
        {
            c.Screen.ShowWithTheLastPicture(Name);
        }
        else
        {
            Show(c, picture);
        }

        c.Next = Number;
        var menu = Menu(c, TextForTheRule(c), true);
        menu.Set(OptionState.Enabled, 0, 1, 2, 3, 4);

        // A location value of 7 gives 3 here, so Numbers holds 4 and 5, the same hours
        // TryTheWallByDay and TryTheWallByNight pass.
        int legged = c.LocationQuery(c.Here, 2) / 2;
        c.Variables.Numbers[0] = legged + 1;
        c.Variables.Numbers[1] = legged + 2;
        menu.Popup = () => c.MemberPopupHint("Success is assured.");

        return menu.Run(
            new MenuLine(_ => ToTheGateByDay(c), () => OptionHint.Say(c.IsDaylight ? "No risk." : "You'll sleep until dawn.", -2)),
            new MenuLine(_ => ToTheGateByNight(c), () => OptionHint.Say(c.IsDaylight ? "You'll wait for night." : "No risk.", -2)),
            new MenuLine(_ => TryTheWallByDay(c), () => OptionHint.Say("No risk.", -2)),
            new MenuLine(_ => TryTheWallByNight(c), () => OptionHint.Say("No risk.", -2)),
            new MenuLine(_ =>
            {
                c.Next = 12;
                c.PassHours(0);
            }, () => OptionHint.Say("No risk.", c.Leader))
        );
    }

    private static int TextForTheRule(CardContext c) => c.HereQuery(40) switch
    {
        0 => 5,
        1 => 0,
        _ => 6,
    };

    private static void ToTheGateByDay(CardContext c)
    {
        // At night the party waits until hour 5 before moving on to the gate card.
        if (!c.IsDaylight)
        {
            ShowPicture(c, NightPicture);
            c.Screen.Text(1, TextFrame.OnPicture);
            c.WaitUntilHour(5);
        }
        else
        {
            c.PassHours(0);
        }

        c.Next = 2;
        c.PassHours(0);
    }

    private static void ToTheGateByNight(CardContext c)
    {
        if (c.IsDaylight)
        {
            c.Screen.Text(2, TextFrame.OnPicture);
            c.WaitUntilHour(19);
        }
        else
        {
            c.PassHours(0);
        }

        c.Next = 3;
    }

    private static void TryTheWallByDay(CardContext c)
    {
        ShowPicture(c, NightPicture);
        c.Screen.Text(3, TextFrame.OnPicture);
        c.PassHours((c.LocationQuery(c.Here, 2) / 2) + 1);
        c.Next = 14;
    }

    private static void TryTheWallByNight(CardContext c)
    {
        ShowPicture(c, NightPicture);
        c.Screen.Text(4, TextFrame.OnPicture);
        int leg = (c.LocationQuery(c.Here, 2) / 2) + 2;
        int midnight = c.State.Date.Hour + leg;
        // At hour 20 with leg 3 the sum is 23, so the party waits until midnight; at hour 23 it is
        // 26, and at hour 0 it equals leg, and both of those just pass leg hours.
        if (midnight <= 24 && midnight != leg)
        {
            c.WaitUntilHour(0);
        }
        else
        {
            c.PassHours(leg);
        }

        c.Next = 15;
    }
}
