/*
 * Card 229 offers two choices: hearing out the dwarf hands control to card 227, the
 * potion-demanding dwarf, while taking him on stores battle settings and sets Next to -3.
 */
using Jalleren.Cards;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 229 — The Dwarf King (mine tag 02).</summary>
public sealed class DwarfKing_MineB02 : Card
{
    private const int Picture = 200;

    public override int Number => 229;

    /// <summary>Hear out the dwarf's demand, or take the dwarf king on.</summary>
    public override int Run(CardContext c)
    {
        Show(c, Picture);
        // Next starts as this card's own number, so the card stays put unless a chosen line
        // changes it.
        c.Next = Number;
        c.NameToSlot(7, c.MineDetail(), 0);
        c.SetCardSaints();
        c.SetCardItems();

        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1);

        return menu.Run(
        [
            new MenuLine(
                () => c.Next = 227,
                () => OptionHint.Say("No risk.", c.Leader)),

            new MenuLine(
                () =>
                {
                    c.Screen.Text(1, TextFrame.OnPicture);
                    c.BattleMode = 1;
                    c.BattleEnemy = 11;
                    c.BattleSeed = c.Random(1000);
                    c.Next = -3;
                },
                OptionHint.Saying("You can always encounter the unknown", -2))
        ]);
    }
}
