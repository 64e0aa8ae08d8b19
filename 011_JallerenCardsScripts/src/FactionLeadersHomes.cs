/*
 * Runs the faction leaders' homes card, offering to join either side of a quest conflict and two
 * exits. The join entries are enabled only when quest 2 is active here and the matching fact 26 or
 * 25 holds. Joining records the side in CityMark, then compares event fact 0 with the side's
 * expected value to choose between the planning session and a day or night card.
 */
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 124 — VISIT LEADER'S HOMES.
/// </summary>
public sealed class FactionLeadersHomes : Card
{
    public const int CardNumber = 124;

    private const int PlanningSession = 121;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, 34);
        c.Next = CardNumber;

        var menu = Menu(c, 0);
        menu.Enable(8, 9);
        // Without quest 2 at this location, both join entries keep whatever state Menu gave them.
        if (c.Events.QuestAt(2, c.Here))
        {
            if (c.Events.Fact(2, 26, c.Here))
            {
                menu[0] = OptionState.Enabled;
            }

            if (c.Events.Fact(2, 25, c.Here))
            {
                menu[1] = OptionState.Enabled;
            }
        }

        // The second argument is 1 only when location value 33 is a multiple of five. For example,
        // 15 gives 1 and 16 gives 0.
        c.RandomName(c.City.Ordinal + 12,
            c.LocationQuery(c.Here, 33) % 5 == 0 ? 1 : 0, 0);
        c.RandomName(c.City.Ordinal + 22, 2, 1);
        c.SetCardItems(95, 96, 101, 97);
        c.SetCardSaints(0, 89, 97, 128);
        // One shared line stands for entries 2 through 7. Each of them spends no time and goes to
        // card 98.
        var doesNothing = new MenuLine(
            () => { c.PassHours(0); c.Next = 98; },
            OptionHint.Saying("Success is assured."));

        return menu.Run(
        // 1 Join side 0.
        [
            new MenuLine(() =>
            {
                c.PassHours(0);
                JoinSide(c, 0, -1);
            },
                OptionHint.Saying("Success is assured.")),
            // 2 Join side 1.
            new MenuLine(() => JoinSide(c, 1, +1),
                OptionHint.Saying("Success is assured.")),
            doesNothing,
            doesNothing,
            doesNothing,
            doesNothing,
            doesNothing,
            doesNothing,
            new MenuLine(() =>
            {
                c.PassHours(0);
                c.Next = c.IsDaylight ? 6 : 8;
            },
                OptionHint.Saying("Success is assured.")),
            new MenuLine(() =>
            {
                c.PassHours(0);
                c.Next = c.IsDaylight ? 9 : 10;
            },
                OptionHint.Saying("Success is assured.")),
        ]);
    }

    private static void JoinSide(CardContext c, int side, int servesThatSide)
    {
        c.CityMark = side;
        // Side 0 matches when the fact value is -1, and side 1 when it is +1. A match leads to
        // card 121. Anything else, including 0, leads to card 16 by day or 17 by night.
        c.Next = c.Events.FactValue(2, 0, c.Here) == servesThatSide
            ? PlanningSession
            : (c.IsDaylight ? 16 : 17);
    }
}
