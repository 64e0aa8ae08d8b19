using System;
using Jalleren.Cards;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Shared body for the original's unfinished scenes (100, 101): ten options, every one
/// marked success-assured, that pass no time and continue to card 98.
/// </summary>
public abstract class UnfinishedPauseScene : Card
{
    private const int CommonPicture = 0;
    private const int NotWorkingYet = 98;

    /// <summary>"Option Not Working Yet": no time passes, continue to card 98.</summary>
    public override int Run(CardContext c)
    {
        Show(c, CommonPicture);
        c.Next = Number;
        // These are the same item and saint lists as card 98, so the placeholder looks like that
        // screen.
        c.SetCardItems(95, 96, 101, 97);
        c.SetCardSaints(0, 89, 97, 128);
        CardMenu menu = Menu(c, 0);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        // Only the hints differ between the options, and every action is the same.
        return menu.Run(
        [
            Line(c, () => new OptionHint(100, "Success is assured.", c.Leader)),
            Line(c, () => new OptionHint(-1, "Success is assured.", c.Leader)),
            Line(c, () => new OptionHint(100, "Success is assured.", c.Leader)),
            Line(c, () => OptionHint.Say("Success is assured.", -2)),
            Line(c, () => new OptionHint(-1, "Success is assured.", c.Leader)),
            Line(c, () => OptionHint.Say("Success is assured.", -2)),
            Line(c, () => new OptionHint(100, "Success is assured.", c.Leader)),
            Line(c, () => new OptionHint(100, "Success is assured.", c.Leader)),
            Line(c, () => new OptionHint(100, "Success is assured.", c.Leader)),
            Line(c, () => new OptionHint(100, "Success is assured.", c.Leader)),
        ]);
    }

    /// <summary>
    /// Every option builds the same action: no time passes and the game goes on to card 98.
    /// </summary>
    private static MenuLine Line(CardContext c, Func<OptionHint> hint) =>
        new(_ =>
        {
            c.PassHours(0);
            c.Next = NotWorkingYet;
        }, hint, popup: null);
}
