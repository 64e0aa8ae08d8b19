using Jalleren.Platform;
using Jalleren.Presentation;
using Jalleren.Tests.Content;
using static Jalleren.Tests.Content.ContentFiles;

namespace Jalleren.Tests.Presentation;

public class CardScreenTests
{
    [Fact]
    public void ACardShowsItsPictureThenItsTextBlockWhereTheMessageFilePutsIt()
    {
        // Card 0 is $Initi00 with picture xhouse3; with no script of its own it shows its first
        // block, then says so. An x picture sets the text in colour 15.
        using var files = TitleMenuTests.Title(new ContentFiles()).World().Picture("xhouse3", 4, 4, 9)
            .With("MSGFILES/$INITI00.MSG", Join([1], [10], Word(20), Word(200), "Hello"u8.ToArray(), [0]));
        byte[] shown = [];
        uint white = 0;
        var host = new TestHost().Press(Keys.ForCharacter('q'), Keys.Enter, Keys.AltQ, Keys.ForCharacter('y'));
        host.Taking = key => { if (key == Keys.Enter) (shown, white) = (host.Shown.Pixels.ToArray(), host.Shown.Palette[1]); };
        new JallerenGame(host, files.Files()) { ShowStartUp = false, PlayOpening = false, QuickstartCard = 0 }.Run();

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        // The picture's palette is on screen, and the text starts at the block's place in the window (60 + 20 + 5, 10 + 5).
        Assert.Equal(0xFFFFFFu, white & 0xFFFFFF);
        Assert.Equal(15, shown[15 * 320 + 85]);
        Assert.All(Enumerable.Range(0, 10), row => Assert.NotEqual(15, shown[(15 + row) * 320 + 84]));
    }
}
