namespace Jalleren.Cards.Scripts;

public sealed class EmptyPrisonCell : Card
{
    public override int Number => 363;

    private const int Picture = 0;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        // No options are drawn. The card returns -2 with Next still pointing here.
        c.Next = Number;
        c.Screen.OptionLines(0);
        c.BattleMode = 1;
        return -2;
    }

    internal static MenuLine[] DormantOptions(CardContext c)
    {
        // The shared table is reused with back disabled.
        return CardMenu.FirstTextAndEndTable(c, CardTexts.SuccessAssured, false);
    }
}
