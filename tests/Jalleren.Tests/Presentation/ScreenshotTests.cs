/*
 * Runs the game to its title menu, copies the frame shown as F12 is taken, and checks that the one
 * jalleren-*.png written holds those same pixels.
 */
using Jalleren.Platform;
using Jalleren.Presentation;
using Jalleren.Rendering;
using Jalleren.Tests.Content;
using Jalleren.Tests.Platform;

namespace Jalleren.Tests.Presentation;

public class ScreenshotTests
{
    [Fact]
    public void F12AtTheTitleMenuWritesThePictureShownAsAPngInTheScreenshotFolder()
    {
        using var files = TitleMenuTests.Title(new ContentFiles());
        using var shots = new TempFolder();
        var host = new TestHost().Press(Keys.F12, Keys.AltQ, Keys.ForCharacter('y'));
        var game = new JallerenGame(host, files.Files()) { ShowStartUp = false, PlayOpening = false };
        // The folder the program gives it: the settings' screenshots folder or the working folder.
        game.Ui.ScreenshotFolder = shots.Path;
        uint[]? shown = null;
        host.Taking = key =>
        {
            // Each palette index becomes its colour with full alpha (0xFF000000), matching the
            // opaque ARGB the PNG reads back as.
            if (key == Keys.F12) shown = host.Shown.Pixels.Select(p => host.Shown.Palette[p] | 0xFF000000).ToArray();
        };
        game.Run();

        // No steps left and no close means the game ended on the yes, not on a stalled script.
        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        string shot = Assert.Single(Directory.GetFiles(shots.Path, "jalleren-*.png"));
        RgbaImage image = PngCodec.Read(shot);
        Assert.Equal((320, 200), (image.Width, image.Height));
        Assert.Equal(shown, image.Argb);
    }
}
