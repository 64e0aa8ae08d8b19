using System.Globalization;
using Jalleren.Core;
using Jalleren.Core.Items;
using Jalleren.Core.Rules;
using Jalleren.Platform;

namespace Jalleren.Presentation;

/// <summary>
/// The alchemist's bench, shown in a menu window beside the party panel: every formula the member
/// knows, with the batches set to brew. Up and down
/// (or a click) pick a formula; plus and minus set its batches, as far as the ingredients the party
/// carries allow; leaving starts every batch set, at the place the party is staying
/// (<see cref="BrewingBench"/> keeps the rules).
/// </summary>
public sealed class AlchemyScreen(GameUi ui, PartyPanel panel, IReadOnlyList<Formula> formulas)
{
    private const byte Background = 255, TextColor = 15, ChosenColor = 11, HeadColor = 14;
    private const int WindowX = 66, WindowY = 10, WindowWidth = 248, WindowHeight = 180;
    private const int ListX = 76, ListTop = 30, RowHeight = 9, Rows = 15;
    private const int CountX = 270;
    private const int LeaveY = WindowY + WindowHeight - 14;

    /// <summary>Sets the member's brews at the bench and starts them on leaving.</summary>
    public void Use(GameState state, int member, int place)
    {
        var bench = new BrewingBench(state, formulas, member);
        // Brews taken back from the event list come back with their counts; their ingredients are
        // counted off the stock again, as far as it covers them.
        foreach (var batch in bench.Batches)
        {
            var kept = batch.Count;
            batch.Count = 0;
            while (batch.Count < kept && bench.Reserve(batch.Formula)) batch.Count++;
        }

        var chosen = 0;
        Draw(state, bench, chosen);
        ui.WaitForButtonRelease();
        while (true)
        {
            var action = ui.WaitForAction();
            var key = action.Key;
            if (action.IsLeftClick)
            {
                if (action.Y >= LeaveY && action.X >= ListX) break;
                var row = (action.Y - ListTop) / RowHeight;
                if (action.X >= WindowX && action.Y >= ListTop && row < bench.Batches.Count && row < Rows) chosen = row;
                ui.WaitForButtonRelease();
            }
            if (key == Keys.Escape || Keys.IsLetter(key, 'l')) break;
            if (bench.Batches.Count > 0)
            {
                if (key == Keys.Up) chosen = Math.Max(0, chosen - 1);
                else if (key == Keys.Down) chosen = Math.Min(Math.Min(bench.Batches.Count, Rows) - 1, chosen + 1);
                else if (Keys.CharacterOf(key) is '+' || key == Keys.Right)
                {
                    var batch = bench.Batches[chosen];
                    if (bench.Reserve(batch.Formula)) batch.Count++;
                }
                else if (Keys.CharacterOf(key) is '-' || key == Keys.Left)
                {
                    var batch = bench.Batches[chosen];
                    if (batch.Count > 0) { bench.Release(batch.Formula); batch.Count--; }
                }
            }
            Draw(state, bench, chosen);
        }

        foreach (var batch in bench.Batches.Where(b => b.Count > 0))
            bench.Brew(batch, place, 0);
        panel.Draw(ui.Canvas, state.Party);
        ui.Present();
    }

    /// <summary>The window: the alchemist's name, one line per formula, and the leave line.</summary>
    private void Draw(GameState state, BrewingBench bench, int chosen)
    {
        var canvas = ui.Canvas;
        ScreenDrawing.FrameBox(canvas, ui.Assets.CommonSprites, WindowX, WindowY, WindowWidth, WindowHeight, Background);
        ui.Text.Draw(canvas, ListX, WindowY + 8, state.Party.Slot(bench.Alchemist).ShortName + "...", HeadColor);
        ui.Text.Draw(canvas, CountX - 8, WindowY + 8, "Batches", HeadColor);
        for (var row = 0; row < bench.Batches.Count && row < Rows; row++)
        {
            var batch = bench.Batches[row];
            var y = ListTop + row * RowHeight;
            // A formula whose ingredients are not carried for one more batch stays grey.
            var color = row == chosen ? ChosenColor : bench.HasIngredients(batch.Formula) || batch.Count > 0 ? TextColor : (byte)7;
            ui.Text.Draw(canvas, ListX, y, batch.Formula.Name, color, CountX - 4);
            ui.Text.Draw(canvas, CountX, y, batch.Count.ToString(CultureInfo.InvariantCulture), color);
        }
        ui.Text.Draw(canvas, ListX, LeaveY, ScreenDrawing.Hotkey('L') + "eave", TextColor);
        ui.Present();
    }
}
