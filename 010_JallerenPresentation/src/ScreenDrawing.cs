using Jalleren.Content.Formats.Graphics;
using Jalleren.Core.Characters;
using Jalleren.Presentation.Graphics;

namespace Jalleren.Presentation;

/// <summary>Small shared screen painters below <see cref="GameUi"/>.</summary>
internal static class ScreenDrawing
{
    /// <summary>
    /// The standard screen start: draw the backdrop, redraw the party panel into it,
    /// and capture the result.
    /// </summary>
    public static SavedScreen DrawBackground(
        GameUi ui, PartyPanel panel, Party party, string picture)
    {
        // The backdrop goes first and the panel second, so SaveScreen captures both and a restore
        // brings the panel back too.
        ui.Canvas.DrawPicture(ui.Assets.Picture(picture), 0, 0);
        panel.Draw(ui.Canvas, party);
        return ui.Canvas.SaveScreen();
    }

    /// <summary>
    /// A picture laid transparently over the backdrop at the given position.
    /// Missing art is quietly skipped.
    /// </summary>
    public static void Overlay(GameUi ui, string picture, int x, int y, Canvas? on = null)
    {
        // The existence check means a missing picture is never requested from Picture.
        if (ui.Assets.PictureExists(picture))
            (on ?? ui.Canvas).Draw(ui.Assets.Picture(picture).Image, x, y, transparent: true);
    }

    /// <summary>
    /// One wrapping description text into a content window, in the given colour, letter
    /// spacing and leading.
    /// </summary>
    public static void Wrapped(
        GameUi ui, string text, int width, int x, int y, byte color, int spacing = 8, int leading = 1)
        => new CardTextLayout(ui.Text).Draw(ui.Canvas, TextPainter.Encode(text), x, y, width,
            new CardTextLayout.Settings { Color = color, Spacing = spacing, Leading = leading });

    /// <summary>A centred proportional label.</summary>
    public static void Centered(GameUi ui, int centerX, int y, string text, byte color)
    {
        int width = ui.Text.Measure(text);
        // Halving an odd width rounds the start to the left: width 37 at centre 160 starts at 142.
        ui.Text.Draw(ui.Canvas, centerX - width / 2, y, text, color);
    }

    /// <summary>
    /// The face button prompts draw: a hotkey as one code-140-bracketed keycap. Returns the
    /// code string to drop into a <see cref="CardTextLayout"/> span.
    /// </summary>
    public static string Hotkey(char letter) => "\u008C " + letter + (char)255;

    /// <summary>
    /// The menu window: background, then the two outline rectangles, then the four-corner
    /// frame art laid over them.
    /// </summary>
    public static void FrameBox(Canvas canvas, CommonSprites sprites, int x, int y,
        int width, int height, byte background)
    {
        canvas.Fill(x, y, width, height, background);
        // right and bottom are the last pixel column and row: x 10 with width 100 gives right 109.
        int right = x + width - 1, bottom = y + height - 1;
        // The outer outline is in colour 134, then one inset by a pixel on each side in 130.
        canvas.Outline(x, y, width - 1, height - 1, 134);
        canvas.Outline(x + 1, y + 1, width - 3, height - 3, 130);
        // Corners go last so their art lies over both outlines. The far ones sit 3 pixels in from
        // right and bottom.
        SpriteDrawing.Draw(canvas, sprites.CornerTopLeft, x, y);
        SpriteDrawing.Draw(canvas, sprites.CornerBottomLeft, x, bottom - 3);
        SpriteDrawing.Draw(canvas, sprites.CornerTopRight, right - 3, y);
        SpriteDrawing.Draw(canvas, sprites.CornerBottomRight, right - 3, bottom - 3);
    }

    /// <summary>Waits until the mouse buttons are released.</summary>
    public static void WaitForRelease(GameUi ui) => ui.WaitForButtonRelease();
}
