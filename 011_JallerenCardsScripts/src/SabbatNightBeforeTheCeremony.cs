/*
 * Runs card 327 without a menu: 24 hours pass over three pictures and texts, SightsVisited is
 * cleared to 0, NightPassed is noted for 48 hours, and card 328 is returned directly rather than
 * through c.Next.
 */
using Jalleren.Cards.Scripts;

namespace Jalleren.Cards.Scripts;

public sealed class SabbatNightBeforeTheCeremony : Card
{
    private const int Picture = 144;
    private const int DreamPicture = 170;
    private const int MorningPicture = 88;

    public override int Number => 327;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.PassHours(24);
        c.Screen.Text(0, TextFrame.OnPicture);
        ShowPicture(c, DreamPicture);
        c.Screen.Text(1, TextFrame.OnPicture);
        ShowPicture(c, MorningPicture);
        c.Screen.Text(2, TextFrame.OnPicture);
        SabbatFieldFacts.Clear(c, SabbatFieldFacts.SightsVisited);
        SabbatFieldFacts.Note(c, SabbatFieldFacts.NightPassed, 48);
        return 328;
    }

    internal static MenuLine[] DormantOptions(CardContext c) =>
        CardMenu.FirstTextAndEndTable(c, "Success is assured.", true);
}
