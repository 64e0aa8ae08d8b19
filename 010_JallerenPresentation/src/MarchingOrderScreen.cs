using Jalleren.Core;
using Jalleren.Core.Rules;

namespace Jalleren.Presentation;

/// <summary>
/// The marching order (Alt-O): the player clicks the able men into line on the party panel, front to
/// back, each prompt naming the place to fill ("Select first", …); whoever is left goes in after.
/// The choice is kept in <see cref="GameState.MarchingOrder"/>, which battles line up from.
/// </summary>
public sealed class MarchingOrderScreen(GameUi ui, PartyPanel panel, Func<int, string> selectOrdinal)
{
    /// <summary>The party panel's rows are this many pixels tall, left of this column.</summary>
    const int RowHeight = 40, PanelWidth = 60;

    /// <summary>Asks for each place but the last, marking each man on the panel as he is taken.</summary>
    public void Run(GameState state)
    {
        var choice = new MarchingOrderChoice(state.MarchingOrder, slot => state.Party.Slot(slot).IsAble);
        try
        {
            for (var place = 1; place <= choice.Prompts; place++)
            {
                var box = new MessageBox(ui).Open(selectOrdinal(place));
                int slot;
                do
                {
                    var action = ui.WaitForAction();
                    slot = action.IsLeftClick && action.X < PanelWidth ? action.Y / RowHeight : -1;
                }
                while (!choice.CanClick(slot, slot >= 0 && state.Party.Slot(slot).IsAble));
                new MessageBox(ui).Close(box);
                choice.Take(slot);
                ui.PanelSelection[slot] = true;
                panel.Draw(ui.Canvas, state.Party);
                ui.Present();
                ui.WaitForButtonRelease();
            }
            choice.Finish();
        }
        finally
        {
            // The marks go with the dialog.
            Array.Clear(ui.PanelSelection);
            panel.Draw(ui.Canvas, state.Party);
            ui.Present();
        }
    }
}
