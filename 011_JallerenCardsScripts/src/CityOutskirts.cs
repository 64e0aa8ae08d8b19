using Jalleren.Cards;
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 4: the city outskirts -- go to the gate, wait for night, walk around the walls, or leave
/// for the map.
/// </summary>
public sealed class CityOutskirts : Card
{
    public const int CardNumber = 4;
    private const int Picture = 4, ApproachPicture = 5, WallsPicture = 6, NightPicture = 63;
    private const int CityGate = 2, CityGateAtNight = 3, OverlandMap = 12, WallsByDay = 14, WallsByNight = 15;
    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        c.PlayMusic(c.IsDaylight ? 27 : 28);
        Show(c, Picture);
        c.StandingSeen = c.Reputation(c.Here);
        // These are the walk hours used below: HereQuery(2) = 7 gives 4 by day and 5 by night.
        c.Variables.Numbers[0] = c.HereQuery(2) / 2 + 1;
        c.Variables.Numbers[1] = c.HereQuery(2) / 2 + 2;
        // The menu picture comes from HereQuery(40): 0 gives 5, 1 gives 0, anything else 6.
        int picture = c.HereQuery(40) switch { 0 => 5, 1 => 0, _ => 6 };
        CardMenu menu = Menu(c, picture, true);
        menu.Enable(0, 1, 2, 3, 4);
        c.Next = Number;
        return menu.Run(new MenuLine[]
        {
            new(() => GoToTheGate(c),
                () => OptionHint.Say(c.IsDaylight ? "No risk." : "You'll sleep until dawn.", -2)),
            new(() => WaitForNight(c),
                () => OptionHint.Say(c.IsDaylight ? "You'll wait for night." : "No risk.", -2)),
            new(() => WalkAroundTheWalls(c),
                OptionHint.Saying("No risk.", -2)),
            new(() => CreepAlongTheWallsByNight(c),
                OptionHint.Saying("No risk.", -2)),
            new(() => { c.Next = OverlandMap; c.PassHours(0); },
                () => OptionHint.Say("No risk.", c.Leader)),
        });
    }

    /// <summary>By day, go straight to the gate. By night, wait for the gate to open at dawn.</summary>
    private static void GoToTheGate(CardContext c)
    {
        // At night the party waits until hour 7 before reaching the day gate.
        if (!c.IsDaylight) { ShowPicture(c, ApproachPicture); c.Screen.Text(1, TextFrame.OnPicture); c.WaitUntilHour(7); }
        else c.PassHours(0);
        c.Next = CityGate;
        c.PassHours(0);
    }

    /// <summary>By day, wait until nightfall. Either way, go to the gate at night.</summary>
    private static void WaitForNight(CardContext c)
    {
        // By day the party waits until hour 20. At night no time passes.
        if (c.IsDaylight) { ShowPicture(c, ApproachPicture); c.Screen.Text(2, TextFrame.OnPicture); c.WaitUntilHour(20); }
        else c.PassHours(0);
        c.Next = CityGateAtNight;
    }

    /// <summary>Walk around the walls by day.</summary>
    private static void WalkAroundTheWalls(CardContext c)
    {
        ShowPicture(c, WallsPicture);
        c.Screen.Text(3, TextFrame.OnPicture);
        c.PassHours(c.HereQuery(2) / 2 + 1);
        c.Next = WallsByDay;
    }

    /// <summary>Creep along the walls by night.</summary>
    private static void CreepAlongTheWallsByNight(CardContext c)
    {
        ShowPicture(c, NightPicture);
        c.Screen.Text(4, TextFrame.OnPicture);
        int walk = c.HereQuery(2) / 2 + 2;
        int arrives = c.State.Date.Hour + walk;
        // If the walk ends by midnight the party waits until hour 0, otherwise the walk hours
        // pass. Hour 21 with walk 3 waits until 0. Hour 23 with walk 3 passes 3 hours. At hour 0,
        // arrives equals walk, so the hours pass.
        if (arrives <= 24 && arrives != walk) c.WaitUntilHour(0); else c.PassHours(walk);
        c.Next = WallsByNight;
    }
}
