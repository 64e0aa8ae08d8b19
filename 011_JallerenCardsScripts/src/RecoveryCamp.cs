/*
 * Ends the recovery camp card. All ten menu options do the same thing through BackOutside: show
 * text 0, pass zero hours and set the next card to the city outskirts. Only their hints differ.
 */
using System;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

public sealed class RecoveryCamp : Card
{
    public const int CardNumber = 11;
    private const string MsgName = "$Recov00";
    private const int Picture = 0;
    private const int CityOutskirts = 4;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        c.Screen.Show(MsgName, PictureNames.Of(Picture));
        c.StandingSeen = c.Reputation(c.Here);
        c.Variables.Money[0] = Money.From(0, 0, 1);
        c.SetCardItems([95, 96, 101, 97]);
        c.SetCardSaints([0, 89, 97, 128]);

        // The leader is read once, before the menu is built, and each hint reports either that
        // member or -2 as certain.
        var leader = c.Leader;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        c.Next = Number;
        return menu.Run(
            BackOutside(c, () => OptionHint.ChanceOf(100, leader)),
            BackOutside(c, () => OptionHint.Say("Success is assured.", leader)),
            BackOutside(c, () => OptionHint.ChanceOf(100, leader)),
            BackOutside(c, () => OptionHint.Say("Success is assured.", -2)),
            BackOutside(c, () => OptionHint.Say("Success is assured.", leader)),
            BackOutside(c, () => OptionHint.Say("Success is assured.", -2)),
            BackOutside(c, () => OptionHint.ChanceOf(100, leader)),
            BackOutside(c, () => OptionHint.ChanceOf(100, leader)),
            BackOutside(c, () => OptionHint.ChanceOf(100, leader)),
            BackOutside(c, () => OptionHint.ChanceOf(100, leader)));
    }

    /// <summary>
    /// Builds a menu line whose choice always leaves the card; the hint is passed in so each slot
    /// can word its certainty differently.
    /// </summary>
    private static MenuLine BackOutside(CardContext c, Func<OptionHint> hint) =>
        new(
            choose: () =>
            {
                c.Screen.Text(0, TextFrame.OnPicture);
                c.PassHours(0);
                c.Next = CityOutskirts;
            },
            hint: hint);
}
