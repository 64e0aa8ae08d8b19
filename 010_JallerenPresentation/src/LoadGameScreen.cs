using Jalleren.Cards;
using Jalleren.Persistence;
using Jalleren.Platform;

namespace Jalleren.Presentation;

/// <summary>
/// The list of saved games to load (T on the title screen, Alt-L and Game ▸ Load in play): the
/// screen's own texts above, then one line per saved game - its comment, the place and the date it
/// was saved at. Up and down (or a click) pick a game, Return loads it, D deletes it (never the game
/// being played), Escape leaves with none. A game that does not load (the loader has told the
/// player why) leaves the list up. The game's own picture for this screen is not known here, so
/// the list is drawn in the menu window of the screens beside it.
/// </summary>
public sealed class LoadGameScreen(GameUi ui, SaveFolder folder, IReadOnlyList<string> texts)
{
    private const byte Background = 255, TextColor = 15, ChosenColor = 11, HeadColor = 14;
    private const int WindowX = 10, WindowY = 10, WindowWidth = 300, WindowHeight = 180;
    private const int ListX = 20, RowHeight = 9, PlaceX = 150, DateX = 240;

    /// <summary>The saved game being played, which cannot be deleted; null at the title screen.</summary>
    public string? Playing { get; init; }

    /// <summary>Paints the screen the list stands on, also under a notice given before any screen is up.</summary>
    public static void PaintBackdrop(GameUi ui)
    {
        ui.Canvas.Clear(0);
        ScreenDrawing.FrameBox(ui.Canvas, ui.Assets.CommonSprites, WindowX, WindowY, WindowWidth, WindowHeight, Background);
        ui.Present();
    }

    /// <summary>Lets the player pick a saved game and loads it; null when the player leaves with none.</summary>
    /// <param name="atStart">True at the title screen, where nothing is under the list to come back to.</param>
    /// <param name="load">Loads a saved game by name; null when it would not load.</param>
    public LoadedGame? Run(bool atStart, Func<string, LoadedGame?> load)
    {
        var under = ui.Canvas.SaveScreen();
        var chosen = 0;
        var listY = WindowY + 8 + texts.Count * RowHeight + 4;
        var rows = (WindowY + WindowHeight - 8 - listY) / RowHeight;
        try
        {
            ui.WaitForButtonRelease();
            while (true)
            {
                var names = folder.Names();
                chosen = Math.Clamp(chosen, 0, Math.Max(0, names.Count - 1));
                var first = Math.Max(0, chosen - rows + 1);
                Draw(names, first, chosen, listY, rows);
                var action = ui.WaitForAction();
                var key = action.Key;
                if (action.IsLeftClick)
                {
                    ui.WaitForButtonRelease();
                    var row = (action.Y - listY) / RowHeight;
                    if (action.Y < listY || row >= rows || first + row >= names.Count) continue;
                    (chosen, key) = (first + row, Keys.Enter);
                }
                if (key == Keys.Escape || action.IsRightClick) return null;
                if (key == Keys.Up) chosen--;
                else if (key == Keys.Down) chosen++;
                else if (names.Count == 0) continue;
                else if (key == Keys.Enter && load(names[chosen]) is { } loaded) return loaded;
                else if (Keys.IsLetter(key, 'd') && new MessageBox(ui).Ask("Delete this saved game?"))
                    folder.Delete(names[chosen], Playing);
            }
        }
        finally
        {
            if (!atStart) { ui.Canvas.Restore(under); ui.Present(); }
        }
    }

    /// <summary>The backdrop, the screen's texts, and the visible rows of the list.</summary>
    private void Draw(IReadOnlyList<string> names, int first, int chosen, int listY, int rows)
    {
        PaintBackdrop(ui);
        var canvas = ui.Canvas;
        for (var line = 0; line < texts.Count; line++)
            ui.Text.Draw(canvas, ListX, WindowY + 8 + line * RowHeight, texts[line], HeadColor);
        for (var row = 0; row < rows && first + row < names.Count; row++)
        {
            var summary = folder.Summary(names[first + row]);
            var color = first + row == chosen ? ChosenColor : TextColor;
            var y = listY + row * RowHeight;
            ui.Text.Draw(canvas, ListX, y, summary.Comment, color, PlaceX - 4);
            ui.Text.Draw(canvas, PlaceX, y, summary.Place, color, DateX - 4);
            ui.Text.Draw(canvas, DateX, y,
                $"{summary.Day} {TextVariables.MonthNames[summary.Month % 12]} {summary.Year}", color);
        }
        ui.Present();
    }
}
