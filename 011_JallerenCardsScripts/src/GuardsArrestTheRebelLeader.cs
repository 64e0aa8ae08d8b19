/*
 * Runs the card where guards arrest the rebel leader, offering to fight beside him or abandon him.
 * Whether the previous card was 16, 17, 112 or 121 decides the menu's opening variant and the text
 * after a victory. The fight scales the guards with party lore and sends the party to a day or
 * night card, card 13 or the flight card 130, depending on the outcome. Every path records a
 * conflict outcome.
 */
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 128 — GUARDS ARREST THE REBEL LEADER.
/// </summary>
public sealed class GuardsArrestTheRebelLeader : Card
{
    public const int CardNumber = 128;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = CardNumber;
        c.RandomName(c.City.Ordinal + 12, c.LocationQuery(c.Here, 33) % 5 == 0 ? 1 : 0, 0);
        c.RandomName(c.City.Ordinal + 35, 1, 1);
        // The amount is ten times location value 2, placed in the middle money unit. For example,
        // a value of 3 gives From(0, 30, 0).
        c.Variables.Money[0] = Money.From(0, c.HereQuery(2) * 10, 0);
        bool messengerComes = c.State.PreviousCard is 16 or 17 or 112 or 121;

        // The second argument selects 0 when a messenger comes and 4 otherwise.
        CardMenu menu = Menu(c, messengerComes ? 0 : 4);
        menu.Enable(0, 1);

        return menu.Run(
        // 1 Fight by him.
        [
            new MenuLine(() => Fight(c, messengerComes), OptionHint.Saying("Enter Combat")),
            // 2 Abandon him.
            new MenuLine(() => AbandonHim(c), OptionHint.Saying("Coward!")),
        ]);
    }

    private static void Fight(CardContext c, bool messengerComes)
    {
        // Tier cycles from 1 to 3 with lore. For example, lore 7 gives 7 % 3 + 1 = 2, while level
        // and swordwork grow more slowly with lore.
        int tier = c.PartyLoreLevel() % 3 + 1;
        int swordwork = c.Random(4) + c.PartyLoreLevel() / 3 + 1;
        int level = c.Random(2) + c.PartyLoreLevel() / 4 + 1;
        switch (c.RunBattle(30, -1, new[] { 8, level, swordwork, 33, tier, 1, -1, 0, 0 }))
        {
            case 0:
                // Only a win passes -1 as the last conflict argument. All other outcomes pass 0.
                c.ConflictOutcome(1, -1, -1);
                c.Screen.Text(messengerComes ? 7 : 6, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = c.IsDaylight ? 9 : 10;
                break;

            case 1:
            case 2:
                c.ReportAway();
                c.AdjustReputation(c.Here, -5, -5);
                c.ConflictOutcome(1, -1, 0);
                c.Screen.Text(8, TextFrame.OnPicture);
                c.PassHours(1);
                // Being beaten or routed sends the party to the panicked flight card.
                c.Next = 130;
                break;

            case 3:
                c.PassHours(2);
                c.ConflictOutcome(1, -1, 0);
                c.LoseItems(-2);
                c.Screen.Text(9, TextFrame.OnPicture);
                c.Next = c.IsDaylight ? 9 : 10;
                break;

            case 4:
                c.PassHours(2);
                c.AdjustReputation(c.Here, -5, -5);
                c.ConflictOutcome(1, -1, 0);
                c.LoseItems(-2);
                c.Screen.Text(10, TextFrame.OnPicture);
                c.Next = 13;
                break;
        }
    }

    private static void AbandonHim(CardContext c)
    {
        c.PassHours(1);
        // Abandoning him creates an event here lasting 1440 before the party flees to card 130.
        c.Events.Create(-2, c.Here, 90, 28, 36, 0, 0, 1440, 0, 2);
        c.ConflictOutcome(1, -1, 0);
        c.Screen.Text(2, TextFrame.OnPicture);
        c.Next = 130;
    }
}
