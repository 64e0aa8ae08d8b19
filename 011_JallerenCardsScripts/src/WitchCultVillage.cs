using System;
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

public sealed class WitchCultVillage : Card
{
    public new const int CardNumber = 138;

    public override int Number => CardNumber;

    /// <summary>Guarded village picture.</summary>
    private const int Picture = 160;

    /// <summary>Party bound for the cultists' sacrifice.</summary>
    private const int BoundForSacrificePicture = 144;

    /// <summary>Card 142 — the Witch Cult's altar.</summary>
    private const int TheAltar = 142;

    /// <summary>Card 143 — the Witch Cult's blood sacrifice.</summary>
    private const int TheSacrifice = 143;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        // Next is set to this card first, so the card comes back until a choice sends the party
        // elsewhere.
        c.Next = CardNumber;
        c.SetCardSaints(Array.Empty<int>());
        c.SetCardItems(Array.Empty<int>());

        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2);

        return menu.Run([
            new MenuLine(choose: () => DefendYourselves(c),
                hint: OptionHint.Saying("Enter Combat")),
            new MenuLine(choose: () => Surrender(c, 5),
                hint: OptionHint.Saying("Success is assured.")),
            new MenuLine(choose: () =>
            {
                c.PassHours(0);
                c.Next = 12;
            }, hint: OptionHint.Saying("Success is assured.")),
        ]);
    }

    /// <summary>Fighting the villagers: victory or retreat leads on to the altar, being driven off leaves the village, defeat ends in the sacrifice.</summary>
    private static void DefendYourselves(CardContext c)
    {
        // Integer division: at party lore level 12 the minimum is 4, the army luminance is
        // Random(4) + 5 and the army size is Random(3) + 6.
        var minimumLuminance = c.PartyLoreLevel() / 4 + 1;
        var armyLuminance    = c.Random(4) + c.PartyLoreLevel() / 3 + 1;
        var armySize         = c.Random(3) + c.PartyLoreLevel() / 4 + 3;
        var result = c.RunBattle(24, c.Here,
            [11, armySize, armyLuminance, 4, minimumLuminance, 1, -1, 0, 0]);
        // Results 3 and 4 differ only in the text shown. Result 4 shows the same text (5) as
        // choosing to surrender.
        switch (result)
        {
            case 0: // victorious — on to the altar
                c.Screen.Text(1, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = TheAltar;
                break;
            case 1: // retreat — on to the altar
                c.ReportAway();
                c.Screen.Text(2, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = TheAltar;
                break;
            case 2: // driven off
                c.ReportAway();
                c.Screen.Text(3, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = 12;
                break;
            case 3: // bound and abducted, sacrifice
                Surrender(c, 4);
                break;
            case 4: // bound and abducted, sacrifice
                Surrender(c, 5);
                break;
        }
    }

    /// <summary>The party is taken and bound for the cultists' sacrifice.</summary>
    private static void Surrender(CardContext c, int text)
    {
        ShowPicture(c, BoundForSacrificePicture);
        c.Screen.Text(text, TextFrame.OnPicture);
        // The wait runs to hour 0 so that the sacrifice card opens at midnight.
        c.WaitUntilHour(0);
        c.Next = TheSacrifice;
    }
}
