/*
 * Offers four replies to a dwarf. Three go through Answer, which shows the dwarf picture and a
 * text and sets a retreat battle with Next -3, -4 or -2. The second reply shows text 2 and returns
 * to card 234 without a battle.
 */
namespace Jalleren.Cards.Scripts;


public sealed class SurlyDwarf_MineR06 : Card
{
    const int Picture = 200;
    const int DwarfPicture = 207;

    public override int Number => 234;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;

        c.NameToSlot(7, c.MineDetail(), 0);
        c.SetCardSaints();
        c.SetCardItems();

        CardMenu m = Menu(c, 0);
        m.Enable(0, 1, 2, 3);

        return m.Run(
            new MenuLine(() => Answer(c, 1, -3), OptionHint.Saying("You can always encounter the unknown", -2), null),
            new MenuLine(() => { ShowPicture(c, DwarfPicture); c.Screen.Text (2, TextFrame.OnPicture); c.Next = 234; }, OptionHint.Saying("You can always encounter the unknown", -2), null),
            new MenuLine(() => Answer(c, 3, -4), OptionHint.Saying("Enter Combat", -2), null),
            new MenuLine(() => Answer(c, 4, -2), OptionHint.Saying("No risk.", -2), null));
    }

    static void Answer(CardContext c, int text, int fight)
    {
        ShowPicture(c, DwarfPicture);
        c.Screen.Text(text, TextFrame.OnPicture);
        c.BattleMode = BattleMode.Retreat; c.Next = fight;
    }
}
