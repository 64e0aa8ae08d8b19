using Jalleren.Platform;
using Jalleren.Presentation;
using Jalleren.Tests.Content;
using static Jalleren.Tests.Content.ContentFiles;

namespace Jalleren.Tests.Presentation;

public class PartySheetsTests
{
    /// <summary>A card number the card table does not know: the game tells so and waits for a key.</summary>
    private const int NoSuchCard = 999;

    private static JallerenGame Quickstart(ContentFiles files, TestHost host)
        => new(host, files.Files()) { ShowStartUp = false, PlayOpening = false, QuickstartCard = NoSuchCard, Seed = () => 7 };

    [Fact]
    public void F6OnACardShowsThePartyInfoScreenUntilAKeyOtherThanTab()
    {
        using var files = TitleMenuTests.Title(new ContentFiles()).World().Picture("textback", 4, 4, 6).Picture("ptystats", 64, 3, 11);
        var host = new TestHost().Press(Keys.ForCharacter('q'), Keys.F6, Keys.Tab, Keys.Escape, Keys.AltQ, Keys.ForCharacter('y'));
        var shown = new List<byte>();
        host.Taking = key => { if (key is Keys.Tab or Keys.Escape) shown.Add(host.Shown.Pixels[61]); };
        Quickstart(files, host).Run();

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        // The party info's backdrop was up for Tab and still for Escape.
        Assert.Equal([11, 11], shown);
    }

    [Fact]
    public void F2OnACardOpensTheSecondMembersSheetWhereLMakesThemLeader()
    {
        // Card 0 ($Initi00, no script of its own) shows its text block and waits to go on.
        using var files = TitleMenuTests.Title(new ContentFiles()).World().Picture("xhouse3", 4, 4, 9)
            .With("MSGFILES/$INITI00.MSG", Join([1], [10], Word(20), Word(200), "Hello"u8.ToArray(), [0]));
        var host = new TestHost().Press(Keys.ForCharacter('q'), Keys.F2, Keys.ForCharacter('l'), Keys.ForCharacter('e'), Keys.AltQ, Keys.ForCharacter('y'));
        int leader = -1;
        var game = new JallerenGame(host, files.Files()) { ShowStartUp = false, PlayOpening = false, QuickstartCard = 0, Seed = () => 7 };
        host.Taking = key => { if (key == Keys.AltQ) leader = game.Playing.Party.LeaderIndex; };
        game.Run();

        Assert.Equal((0, false, 1), (host.StepsLeft, host.Closed, leader));
    }
}
