/*
 * Animates the passing of game time in a dial drawn over the shown canvas. Show turns hours into
 * three-hour steps and advances a local copy of the bell band, day and month. For each step it
 * draws an hourglass frame with the bell name, day and month through DrawHourglass, then waits
 * with Delay. A key press or left mouse button skips the drawing and waiting but not the date
 * stepping, and a last frame is drawn after the loop. The dial area is saved before drawing and
 * restored at the end.
 */
namespace Jalleren.Presentation;

internal static class Hourglass
{
    private const int DialX = 120;
    private const int DialY = 50;
    private const int DialWidth = 120;
    private const int DialHeight = 102;
    public static void Show(GameUi ui, Jalleren.Core.Time.GameDate date, int hours)
    {
        // Integer division: 8 hours gives 2 turns, and fewer than 3 hours returns before anything
        // is drawn.
        int turns = hours / 3;
        if (turns == 0)
        {
            return;
        }
        ScreenDrawing.WaitForRelease(ui);
        Jalleren.Presentation.Graphics.Canvas shownCanvas = ui.ShownCanvas;
        // band is the three-hour slot of the day, 0 to 7; reaching 8 rolls the date to the next
        // day.
        int band = date.Hour / 3;
        int day = date.Day;
        int month = date.Month;
        // Recolors the dial rectangle from 0 to 5 before saving it; the 5-to-0 call after the
        // restore reverses it.
        shownCanvas.Recolor(120, 50, 120, 102, 0, 5);
        Jalleren.Presentation.Graphics.SavedRegion region = shownCanvas.Save(120, 50, 120, 102);
        if (ui.Assets.PictureExists("timer01"))
        {
            shownCanvas.Draw(ui.Assets.Picture("timer01").Image, 120, 50, true);
        }
        int turn = 0;
        while (turn < turns)
        {
            // The day rolls past the month's length into the next month. Months count from 0, wrap
            // after 11, and are displayed plus one.
            if (band >= 8)
            {
                if (++day > Jalleren.Core.Time.GameDate.DaysInMonth(month))
                {
                    day -= Jalleren.Core.Time.GameDate.DaysInMonth(month);
                    if (++month > 11)
                    {
                        month = 0;
                    }
                }
                band -= 8;
            }
            if (!ui.KeyWaiting && !ui.Mouse.Left)
            {
                DrawHourglass(ui, shownCanvas, band % 8, day, month);
                Delay(ui, 400);
            }
            band++;
            turn++;
        }
        // band can be 8 here after the last increment, so % 8 keeps the frame in 0..7.
        DrawHourglass(ui, shownCanvas, band % 8, day, month);
        if (!ui.KeyWaiting && !ui.Mouse.Left)
        {
            Delay(ui, 1000);
        }
        // A key that cut the animation short is read here, so it is consumed.
        if (ui.KeyWaiting)
        {
            ui.ReadKey();
        }
        shownCanvas.RestoreTransparent(region);
        shownCanvas.Recolor(120, 50, 120, 102, 5, 0);
        ui.Present();
    }
    /// <summary>
    /// Busy-waits until the clock has advanced by the given milliseconds, presenting and idling on
    /// each pass.
    /// </summary>
    private static void Delay(GameUi ui, int milliseconds)
    {
        long until = ui.Clock.Milliseconds + milliseconds;
        while (ui.Clock.Milliseconds < until)
        {
            ui.Present();
            ui.Idle();
        }
    }
    private static void DrawHourglass(GameUi ui, Jalleren.Presentation.Graphics.Canvas canvas, int frame, int day, int month)
    {
        string picture;
        bool mirror;
        bool flip;
        // Eight frames cycle through three pictures, with the mirror and flip flags giving the
        // in-between positions; frames 0 and 4 use the same picture, flipped and unflipped.
        switch (frame)
        {
            case 0:
                (picture, mirror, flip) = ("timer03", false, true);
                break;
            case 1:
                (picture, mirror, flip) = ("timer04", true, true);
                break;
            case 2:
                (picture, mirror, flip) = ("timer05", true, false);
                break;
            case 3:
                (picture, mirror, flip) = ("timer04", true, false);
                break;
            case 4:
                (picture, mirror, flip) = ("timer03", false, false);
                break;
            case 5:
                (picture, mirror, flip) = ("timer04", false, false);
                break;
            case 6:
                (picture, mirror, flip) = ("timer05", false, false);
                break;
            case 7:
                (picture, mirror, flip) = ("timer04", false, true);
                break;
            // Show only passes frame values 0..7, so this case is not reached from there; an empty
            // name skips the picture.
            default:
                (picture, mirror, flip) = ("", false, false);
                break;
        }
        if (picture.Length > 0 && ui.Assets.PictureExists(picture))
        {
            canvas.DrawMirrored(ui.Assets.Picture(picture).Image, 168, 83, mirror, flip);
        }
        // Fills the three text fields with 0 before writing, so shorter text leaves no old
        // characters behind.
        canvas.Fill(132, 130, 40, 8, 0);
        canvas.Fill(192, 130, 12, 8, 0);
        canvas.Fill(220, 130, 12, 8, 0);
        System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;
        // frame * 3 turns the frame back into the first hour of its band (frame 5 gives hour 15)
        // for the bell-name lookup.
        ui.CardText.Draw(canvas, 132, 130, Jalleren.Cards.TextVariables.BellNames[Jalleren.Core.Time.TimeOfDay.Band(frame * 3)], 14);
        ui.CardText.Draw(canvas, 192, 130, day.ToString(invariantCulture), 14);
        ui.CardText.Draw(canvas, 220, 130, (month + 1).ToString(invariantCulture), 14);
    }
}
