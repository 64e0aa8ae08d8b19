using Jalleren.Platform;
using Jalleren.Presentation;
using Jalleren.Tests.Content;

namespace Jalleren.Tests.Presentation;

public class TitleMenuTests
{
    /// <summary>The title's backdrop in colour 2 and its three pressed buttons in colours 3, 4 and 5.</summary>
    internal static ContentFiles Title(ContentFiles game) => game.Screens().Picture("startscr", 8, 8, 2)
        .Picture("button1", 4, 4, 3).Picture("button2", 4, 4, 4).Picture("button3", 4, 4, 5);

    [Theory]
    [InlineData('c', 0, StartChoice.CreateCharacters)]
    [InlineData('T', 0, StartChoice.LoadGame)]
    [InlineData('\0', 60, StartChoice.Quickstart)]
    [InlineData('\0', 129, StartChoice.LoadGame)]
    public void TheTitleMenuPressesTheButtonOfTheKeyOrTheClickedBand(char key, int clickY, StartChoice expected)
    {
        using var game = Title(new ContentFiles());
        // A click on the band's top edge, and a key no button has, choose nothing.
        var host = new TestHost().Click(200, 50).Press(Keys.ForCharacter('x'));
        if (key != '\0') host.Press(Keys.ForCharacter(key)); else host.Click(300, clickY);
        var ui = new JallerenGame(host, game.Files()).Ui;

        Assert.Equal(expected, new StartScreen(ui).Run());
        int[] pressedY = [55, 87, 120];
        Assert.Equal(3 + (int)expected, host.Shown.Pixels[pressedY[(int)expected] * 320 + 81]);
        Assert.Equal(0, host.StepsLeft);
    }

    [Fact]
    public void QuittingFromTheTitleMenuAsksFirstAndEndsTheGameOnYes()
    {
        using var game = Title(new ContentFiles());
        var host = new TestHost().Press(Keys.AltQ, Keys.ForCharacter('n'), Keys.AltQ, Keys.ForCharacter('Y'));
        var jalleren = new JallerenGame(host, game.Files()) { ShowStartUp = false, PlayOpening = false };
        jalleren.Run();

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        Assert.Null(jalleren.ProgramExit);
        // The box came down again over the backdrop.
        Assert.Equal(2, host.Shown.Pixels[0]);
    }
}
