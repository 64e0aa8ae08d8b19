/*
 * Runs the priest's visit to a prison cell: confession, a plea for escape, a request for a good
 * word, or a return to the dungeon card. Standing is read once when the card opens and scales the
 * faith gained by confessing. The escape chance comes from party skills and an attribute, plus a
 * bonus when the city flags a church connection. Unless an escape or the rare card-140 reply
 * occurs, every path goes back to the dungeon.
 */
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 131 — PRIEST VISITS THE CELL.
/// </summary>
public sealed class PriestVisitsTheCell : Card
{
    public const int CardNumber = 131;

    private const int Picture = 244;
    private const int PriestPicture = 243;
    private const int Dungeon = 13;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = CardNumber;
        int standing = c.Reputation(c.Here);
        c.SetCardSaints();
        c.SetCardItems();

        CardMenu menu = Menu(c, 0);
        menu.Enable(0, 1, 2, 3);

        return menu.Run(
        // 1 Confess Your Sins.
        [
            new MenuLine(() => Confess(c, standing),
                () =>
                {
                    // The hint marks the leader as the chosen member, since confession always acts
                    // on the leader.
                    c.Variables.Chosen[0] = (byte)c.Leader;
                    return OptionHint.Say("Success is assured.", (byte)c.Leader);
                }),
            // 2 Ask for Escape.
            new MenuLine(chance => AskForEscape(c, chance),
                () => OptionHint.ChanceOf(EscapeChance(c), (byte)c.Leader)),
            // 3 Ask for a Good Word.
            new MenuLine(() => AskForAGoodWord(c), OptionHint.Saying("No risk.")),
            new MenuLine(() => { c.PassHours(0); c.Next = Dungeon; },
                OptionHint.Saying("Success is assured.")),
        ]);
    }

    private static int ChurchConnections()
    {
        return 0;
    }

    private static bool CityHasAChurchConnection(CardContext c) =>
        ((sbyte)c.LocationQuery(c.Here, 32) & 64) != 0;

    // ----- Replies --------------------------------------------------------------

    private static void Confess(CardContext c, int standing)
    {
        c.PracticeSkill(-1, 9, 1, 10, -1);
        // Standing divided by 20 truncates toward zero. For example, -75 adds -3 and 45 adds 2 to
        // a roll of 0–9, so faith can be negative.
        int faith = c.Random(10) + standing / 20;
        c.AddAttribute(c.Leader, 6, faith);
        c.PassHours(3);
        ShowPicture(c, PriestPicture);
        c.Screen.Text(1, TextFrame.OnPicture);
        c.Next = Dungeon;
    }

    /// <summary>
    /// The chance of escape from the party's skills and attribute, raised by
    /// 20 when the city has a church connection; capped at 99.
    /// </summary>
    private static int EscapeChance(CardContext c)
    {
        int basic = c.Skill(-1, 8)
            + c.Attribute(-1, 5)
            + c.Skill(-1, 11)
            + c.Skill(-1, 9);
        // With ChurchConnections at 0, the chance is a tenth of the summed skills. For example, 40
        // + 30 + 20 + 50 = 140 gives 14, or 34 with the connection bonus.
        int chance = ChurchConnections() * ChurchConnections() * 5 + basic / 10;
        if (CityHasAChurchConnection(c))
        {
            chance += 20;
        }

        // Any positive chance is kept within 1–99, and zero or below becomes 0.
        return chance > 0 ? Math.Clamp(chance, 1, 99) : 0;
    }

    private static void AskForEscape(CardContext c, int chance)
    {
        // A roll at or below the chance succeeds. A full day then passes.
        if (c.Random(100) <= chance)
        {
            c.PassHours(24);
            // Only chances above 25 lead to a real escape. Lower successes give the leader item 64
            // or 99 and leave him in the dungeon.
            if (chance > 25)
            {
                ShowPicture(c, 24);
                c.Screen.Text(2, TextFrame.OnPicture);
                c.Next = c.IsDaylight ? 52 : 53;
                return;
            }
            else
            {
                int item = c.Random(2) == 1 ? 64 : 99;
                c.AddItem(c.Leader, item);
                c.NameToSlot(0, item);
                c.Screen.Text(3, TextFrame.OnPicture);
            }
        }
        else
        {
            c.PassHours(1);
            ShowPicture(c, 288);
            c.Screen.Text(4, TextFrame.OnPicture);
            // A failed plea changes the city mark: 0 becomes 2, and any other value becomes 1.
            c.CityMark = c.CityMark is 0 ? 2 : 1;
        }

        c.Next = Dungeon;
    }

    /// <summary>A word of comfort; later in the day, once in a while, reply 140.</summary>
    private static void AskForAGoodWord(CardContext c)
    {
        ShowPicture(c, PriestPicture);
        c.Screen.Text(5, TextFrame.OnPicture);
        c.PassHours(12);
        // The hour is checked after the twelve hours pass, and even then only a roll of exactly 1
        // out of 10 leads to card 140.
        if (c.State.Date.Hour > 12 && c.Random(10) == 1)
        {
            ShowPicture(c, 279);
            c.Screen.Text(6, TextFrame.OnPicture);
            c.Next = 140;
        }
        else
        {
            ShowPicture(c, Picture);
            c.Next = Dungeon;
        }
    }
}
