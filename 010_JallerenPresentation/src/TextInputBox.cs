using Jalleren.Content.Formats.Graphics;
using Jalleren.Platform;
using Jalleren.Presentation.Graphics;
using System.Text;
namespace Jalleren.Presentation;
/// <summary>
/// The one-string text prompt, as the save dialog uses it: the textback box drawn behind
/// the edit field, Return accepts, Escape clears, and Backspace or Left removes the last
/// character.
/// </summary>
public sealed class TextInputBox(GameUi ui)
{
    /// <summary>The box's fixed position.</summary>
    private const int X = 110, Y = 80;
    /// <summary>The box's height.</summary>
    private const int Height = 50;
    /// <summary>The width of the recoloured area.</summary>
    private const int RecolorWidth = 155;
    /// <summary>The ink of the prompt and the typed text.</summary>
    private const byte TextColor = 0;

    private const int EnterKey = 7181, EscapeKey = 283, BackspaceKey = 3592, LeftArrowKey = 19200;

    /// <summary>
    /// The prompt window's screen rectangle.
    /// </summary>
    public static (int X, int Y, int Width, int Height) Area => (X, Y, 160, Height);

    /// <summary>Reads one string. An empty return means the player pressed Escape or left it blank.</summary>
    public string Ask(string prompt, int maxLength, string text = "")
    {
        using GameUi.SelectionListScope rest = ui.UseSelectionList(null);
        // The pointer is hidden for the whole prompt and restored even if the prompt throws.
        // Present comes after the restore, so the pointer reappears on screen.
        bool pointerWasVisible = ui.PointerVisible;
        ui.PointerVisible = false;
        string answer;
        try { answer = AskWithoutPointer(prompt, maxLength, text); }
        finally
        {
            ui.PointerVisible = pointerWasVisible;
        }
        ui.Present();
        return answer;
    }

    private string AskWithoutPointer(string prompt, int maxLength, string text)
    {
        Canvas canvas = ui.Canvas;
        bool clean = ui.Options.CleanDrawing;
        // Without clean drawing, the area is recoloured from 0 to 5 before the save. The saved
        // pixels therefore hold colour 5, and the exit recolours them back.
        if (!clean) canvas.Recolor(X, Y, RecolorWidth, Height, 0, 5);
        var below = canvas.Save(X, Y, 160, Height);
        Pic box = ui.Assets.Picture("textback");
        var buffer = new StringBuilder(text);
        void Draw()
        {
            canvas.Draw(box.Image, X, Y, transparent: true);
            ui.Text.Draw(canvas, X + 15, Y + 10, prompt, TextColor);
            ui.Text.Draw(canvas, X + 25, Y + 20, buffer.ToString(), TextColor);
        }
        Draw();
        while (true)
        {
            PlayerAction action = ui.WaitForAction();
            // Mouse actions are ignored; only keys edit the text.
            if (!action.IsKey) continue;
            int key = action.Key;
            if (key == EnterKey) break;
            if (key == EscapeKey) { buffer.Clear(); break; }
            if ((key == BackspaceKey || key == LeftArrowKey) && buffer.Length > 0) buffer.Length--;
            // At the limit a typed character is dropped and the box is not redrawn. A deletion at
            // the limit frees a place, so it does redraw.
            if (maxLength > buffer.Length)
            {
                if (Keys.CharacterOf(key) is var c and >= ' ' and <= '~') buffer.Append(c);
                Draw();
            }
        }
        if (clean) canvas.Restore(below);
        else
        {
            // Restore from the saved area, then recolor the same area back.
            canvas.RestoreTransparent(below);
            canvas.Recolor(X, Y, RecolorWidth, Height, 5, 0);
        }
        return buffer.ToString();
    }
}
