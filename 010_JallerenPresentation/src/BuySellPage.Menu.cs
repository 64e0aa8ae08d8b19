namespace Jalleren.Presentation;

// The left hand menu under the mouse.
public sealed partial class BuySellPage
{
    /// <summary>The menu lines' width, as <see cref="MenuLineAt"/> tests it.</summary>
    const int MenuWidth = 150;

    /// <summary>
    /// One mouse frame over the left hand menu, in the way of the other screens' menus: the line
    /// under the pointer is lit while the button is up (<paramref name="lit"/> remembers which, -1
    /// for none) and goes out when the pointer leaves the menu; a press on a line waits for the
    /// release and gives that line's key from <paramref name="keys"/>. <paramref name="height"/> is
    /// how many rows of pixels the light covers from the line's top.
    /// </summary>
    public int MenuStep(ref int lit, int[] keys, int height)
    {
        var mouse = _ui.Mouse;
        if (MenuLineAt(mouse.X, mouse.Y) is not { } line || line >= keys.Length)
        {
            if (lit >= 0) Recolor(MenuX, lit * RowHeight + MenuY, MenuWidth, height, Lit, Ink);
            lit = -1;
            return 0;
        }
        if (mouse.Left)
        {
            WaitForRelease();
            return MenuKey(line, keys);
        }
        if (line != lit)
        {
            if (lit >= 0) Recolor(MenuX, lit * RowHeight + MenuY, MenuWidth, height, Lit, Ink);
            lit = line;
            Recolor(MenuX, line * RowHeight + MenuY, MenuWidth, height, Ink, Lit);
        }
        return 0;
    }
}
