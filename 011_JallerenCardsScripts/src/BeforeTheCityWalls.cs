/*
 * Offers ways past a city wall: the gate by day, the gate by night, examining the wall, climbing
 * it, or turning back to the road. Run picks a backdrop, applies the city's reputation and builds
 * a five-line menu. The time-of-day handlers wait until a set hour when the party has arrived at
 * the wrong time. A failed climb sets event 30 at this location, fights a battle, and sends the
 * party on according to the battle's result. Run checks the same event 30 on later visits to
 * change the climb option's state.
 */
using Jalleren.Core.Rules;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 115: BeforeTheCityWalls.</summary>
public sealed class BeforeTheCityWalls : Card
{
    private const int MainGate = 120;

    public override int Number => (int)CardCode.BeforeTheCityWalls;

    public override int Run(CardContext c)
    {
        c.PlaySound(6);
        // Query 33 is split three ways. A negative value gives a negative remainder in C#, for
        // example -4 % 3 = -1. That falls to -1, and the card is then named without a backdrop.
        int backdrop = (c.HereQuery(33) % 3) switch
        {
            0 => 4,
            1 => 6,
            2 => 7,
            _ => -1,
        };
        c.Screen.NameTheCard(Name, backdrop >= 0 ? PictureNames.Of(backdrop) : null);
        // Any handler that does not set Next leaves the party on this card.
        c.Next = Number;
        CardMenu menu = Menu(c);
        menu.Enable(0, 1, 2, 3, 4);
        c.Reputation(c.Here);
        // Event 30 is set here by a failed climb, so on a later visit option 3 is put in the Shown
        // state instead of left enabled.
        if (c.EventAtHere(30))
        {
            menu[3] = OptionState.Shown;
        }
        // The lines map in order to options 0 to 4. Only the climb line uses the chance passed in,
        // which comes from ClimbChance's hint.
        return menu.Run(
            new MenuLine((_) => GateByDay(c), () => OptionHint.Say(c.IsDaylight ? "No risk." : "You'll sleep until dawn.")),
            new MenuLine((_) => GateByNight(c), () => OptionHint.Say(c.IsDaylight ? "You'll wait for night." : "No risk.")),
            new MenuLine((_) => ExamineTheWalls(c), OptionHint.Saying("You can always encounter the unknown")),
            new MenuLine((chance) => ClimbTheWall(c, menu, chance), () => ClimbChance(c)),
            new MenuLine((_) =>
            {
                c.PassHours(0);
                c.Next = (int)CardCode.TheRoad;
            }, OptionHint.Saying("No risk.")));
    }

    /// <summary>
    /// By day straight on to the main gate; at night the party first sleeps
    /// until dawn.
    /// </summary>
    private static void GateByDay(CardContext c)
    {
        if (!c.IsDaylight)
        {
            ShowPicture(c, 6);
            c.Screen.Text(1, TextFrame.OnPicture);
            c.WaitUntilHour(5);
        }
        c.Next = MainGate;
    }

    /// <summary>By day the party waits for night first; either way on to the main gate.</summary>
    private static void GateByNight(CardContext c)
    {
        if (c.IsDaylight)
        {
            c.Screen.Text(2, TextFrame.BlankPage);
            c.WaitUntilHour(19);
        }
        else
        {
            c.PassHours(0);
        }
        c.Next = MainGate;
    }

    /// <summary>
    /// At night the party waits for dawn before looking the walls over.
    /// </summary>
    private static void ExamineTheWalls(CardContext c)
    {
        if (!c.IsDaylight)
        {
            c.Screen.Text(9, TextFrame.BlankPage);
            c.WaitUntilHour(5);
        }
        c.Screen.Text(3, TextFrame.BlankPage);
        c.Next = (int)CardCode.CityWallsInscription;
    }

    private static OptionHint ClimbChance(CardContext c)
    {
        // The climb chance is the party's lowest skill 15. The member named in the hint and in
        // Chosen[0] is whatever BestMember holds after that call.
        int wall = c.PartyMinSkill(15);
        c.Variables.Chosen[0] = c.BestMember;
        return new OptionHint(wall, "", c.BestMember);
    }

    private void ClimbTheWall(CardContext c, CardMenu menu, int chance)
    {
        if (c.IsDaylight)
        {
            c.Screen.Text(4, TextFrame.BlankPage);
            // By day, the climb waits until hour 3.
            c.WaitUntilHour(3);
        }
        if (c.Succeeds(chance))
        {
            c.PracticeSkill(-2, 15, 1, 10, 0);
            c.Next = (int)CardCode.StreetsAndBuildings;
            return;
        }
        c.Screen.Text(5, TextFrame.BlankPage);
        // A failure sets event 30 here, which Run checks on later visits, and extends event 19.
        c.EventHere(30, 12);
        c.ExtendEventHere(19, 24);
        c.PracticeSkill(-2, 15, 0, 10, 0);
        menu[3] = OptionState.Shown;
        c.LocationQuery(c.Here, 2);
        int veteran = c.Random(3) + 1;
        int swordsmen = c.Random(5) + 4;
        // There is one extra archer for every four lore levels. For example, lore level 8 adds 2.
        int archers = c.Random(3) + c.PartyLoreLevel() / 4 + 1;
        // Results 0 to 2 return to this card after an hour. Result 3 clears the current location
        // and goes to card 12. Result 4 goes to card 13 after three hours. Any other result leaves
        // Next as Run set it.
        switch (c.RunBattle(83, c.Here + 111, [3, archers, swordsmen, 0, veteran, 1, -1, 3, 0]))
        {
            case 0:
            case 1:
            case 2:
                c.ReportAway();
                c.Screen.Text(6, TextFrame.BlankPage);
                c.PassHours(1);
                c.Next = Number;
                return;
            case 3:
                c.Screen.Text(7, TextFrame.BlankPage);
                Disgrace(c);
                c.State.CurrentLocation = -1;
                c.Next = 12;
                return;
            case 4:
                c.Screen.Text(8, TextFrame.BlankPage);
                Disgrace(c);
                c.PassHours(3);
                c.Next = 13;
                return;
        }
    }

    /// <summary>The party's standing in this city suffers.</summary>
    private static void Disgrace(CardContext c)
    {
        int standing = c.LocationQuery(c.Here, 0);
        if (standing <= -40)
        {
            c.ImproveRoll(standing, -3, -9);
        }
        else
        {
            // Above -40 the standing drops by 40. For example, 20 becomes -20.
            standing -= 40;
        }
        LocationRules.SetReputation(c.State, c.Here, standing);
    }
}
