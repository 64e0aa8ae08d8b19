using Jalleren.Platform;
using Jalleren.Presentation.Graphics;

namespace Jalleren.Presentation;

/// <summary>Message boxes drawn in the middle of the game's window.</summary>
public sealed class MessageBox(GameUi ui)
{
    private GameUi gm = ui;
    private const int WindowX = 60;
    private const int WindowWidth = 260;
    public const byte TextColor = 1;
    private const byte Background = 255;
    public const int MessageMilliseconds = 1000;
    private const int Centred = -1;
    public const int MaxNoticeLines = 6;

    /// <summary>Show a message, pause for a few moments, and then hide it again.</summary>
    public void Show(string text, int milliseconds = MessageMilliseconds)
    {
        // The pointer is hidden while the box is up, and the finally gives it back its earlier
        // state even if drawing or the delay throws.
        bool pointer = gm.PointerVisible;
        gm.PointerVisible = false;
        try
        {
            SavedRegion saved = Draw(text, Centred);
            gm.Delay(milliseconds);
            // Put back what the box covered before the final Present, so the frame with the box
            // gone is what shows.
            gm.Canvas.Restore(saved);
        }
        finally
        {
            gm.PointerVisible = pointer;
        }
        gm.Present();
    }

    /// <summary>Put a message box up and leave it there.</summary>
    public SavedRegion Open(string text, byte textColor = TextColor)
    {
        // The pointer is left as it is here. The caller keeps the returned region and hands it to
        // Close. Overlapping boxes must be closed in the reverse order they were opened.
        SavedRegion saved = Draw(text, Centred, textColor);
        gm.Present();
        return saved;
    }

    /// <summary>Take a message box down again.</summary>
    public void Close(SavedRegion saved)
    {
        gm.Canvas.Restore(saved);
        gm.Present();
    }

    /// <summary>Ask the question, and wait for yes or no. The capitals answer too.</summary>
    public bool Ask(string question)
    {
        bool pointer = gm.PointerVisible;
        gm.PointerVisible = false;
        bool answer;
        try
        {
            answer = AskWithoutPointer(question);
        }
        finally
        {
            gm.PointerVisible = pointer;
        }
        gm.Present();
        return answer;
    }

    /// <summary>Ask with the pointer already hidden.</summary>
    private bool AskWithoutPointer(string question)
    {
        // Any key but y or n is ignored, and the loop waits for the next one.
        SavedRegion saved = Draw(question + " y/n", Centred);
        bool? answer = null;
        while (answer is null)
        {
            foreach (byte key in GetchBytes())
            {
                int character = key;
                // Subtracting 32 folds lower case onto capitals, so 'y' (121) becomes 'Y' (89).
                if (character >= 'a') character -= 'a' - 'A';
                if (character is 'Y' or 'N')
                {
                    answer = character == 'Y';
                    break;
                }
            }
        }
        gm.Canvas.Restore(saved);
        return answer.Value;
    }

    /// <summary>Wait for a keystroke and give its bytes: an extended key comes as a zero and its scan code.</summary>
    private IEnumerable<byte> GetchBytes()
    {
        int key;
        while ((key = gm.PollKeyOnly()) == 0) ;
        byte low = (byte)key;
        // A low byte of 0 or 224 marks an extended key whose scan code is in the high byte. So
        // 0x4800 gives [0, 0x48].
        if (low is 0 or 224) return [0, (byte)(key >> 8)];
        return [low];
    }

    /// <summary>Wait until a key is struck, with the game paused. Any key does it.</summary>
    public void Pause()
    {
        bool pointer = gm.PointerVisible;
        gm.PointerVisible = false;
        try
        {
            // The banner sits at row 50, and the hint below it at the centred row.
            SavedRegion banner = Draw("Game Paused", 50);
            // Say how to go on, under it.
            SavedRegion how = Draw("Press a key to resume", Centred);
            // The pointer may show while waiting, but it is hidden again before the boxes come
            // down.
            gm.PointerVisible = pointer;
            // No timeout: the pause waits on the keyboard, and until then nothing moves.
            while (gm.PollKeyOnly() == 0) ;
            gm.PointerVisible = false;
            // Taken down in the reverse of drawing order.
            gm.Canvas.Restore(how);
            gm.Canvas.Restore(banner);
        }
        finally
        {
            gm.PointerVisible = pointer;
        }
        gm.Present();
    }

    /// <summary>The notice box on a card, one line to a row, up to <see cref="MaxNoticeLines"/> of them.</summary>
    public void Notice(IReadOnlyList<string> lines)
    {
        if (lines.Count > MaxNoticeLines)
            lines = [.. lines.Take(MaxNoticeLines - 1), $"... and {(lines.Count - MaxNoticeLines) + 1} more"];
        List<SavedRegion> boxes = [];
        int y = 50;
        foreach (string line in lines)
        {
            boxes.Add(Draw(line, y));
            // Boxes are LineHeight + 7 high and rows are LineHeight + 9 apart, leaving a two-pixel
            // gap between boxes.
            y += gm.CardWindowText.LineHeight + 9;
        }
        while (gm.PollKeyOnly() == 0) ;
        // Last drawn first showing again, as the rectangles took each other in: what each one covered comes back behind
        // the one over it.
        for (int box = boxes.Count - 1; box >= 0; box--)
            gm.Canvas.Restore(boxes[box]);
        gm.Present();
    }

    /// <summary>Draw a line in a framed box and save what the box covers.</summary>
    private SavedRegion Draw(string text, int y, byte textColor = TextColor)
    {
        Canvas canvas = gm.Canvas;
        TextPainter text_painter = gm.CardWindowText;
        // A line at Centred sits in the middle of the screen's height.
        int row = y != Centred ? y : 100 - text_painter.LineHeight / 2;
        int width = text_painter.Measure(text);
        // ...and horizontally in the middle of the window's width.
        int x = WindowX + (WindowWidth - width) / 2;
        // The box reaches five pixels round the text, four above it.
        int left = x - 5, top = row - 4, boxWidth = width + 10, boxHeight = text_painter.LineHeight + 7;
        // Saved before the frame is drawn, so Restore brings back what was under the box.
        SavedRegion saved = canvas.Save(left, top, boxWidth, boxHeight);
        // The frame, on the background colour.
        ScreenDrawing.FrameBox(canvas, gm.Assets.CommonSprites, left, top, boxWidth, boxHeight, 255);
        // The caller says which colour the line is in.
        text_painter.Draw(canvas, x, row, text, textColor);
        gm.Present();
        return saved;
    }
}
