using System.Text;
using Jalleren.Core.Economy;
using Jalleren.Platform;
using Jalleren.Presentation;
using Jalleren.Tests.Content;
using static Jalleren.Tests.Content.ContentFiles;

namespace Jalleren.Tests.Presentation;

public class CardScriptTests
{
    /// <summary>A card's message file: each block at (20, 10) of the window, 240 wide; "\u0015" starts an option line, "\u0016" a saint line.</summary>
    internal static ContentFiles Texts(ContentFiles game, string card, params string[] blocks)
        => game.With($"MSGFILES/{card}.MSG", Join([[(byte)blocks.Length], .. blocks.Select(b => Join([10], Word(20), Word(260), Encoding.Latin1.GetBytes(b), [0]))]));

    /// <summary>
    /// Where a click takes the <paramref name="row"/>th line shown of a block <see cref="Texts"/> wrote: the
    /// text starts 5 pixels into the block, and its rows are the test fonts' 9 plus the card's leading of 1.
    /// </summary>
    internal static (int X, int Y) Line(int row) => (CardScreen.WindowX + 20 + 6, 10 + 6 + row * 10);

    [Fact]
    public void AQuickstartsFirstCardSetsThePurseAndTheDateItsScriptDraws()
    {
        // Card 41, the inn where a quickstart begins, tells the companions' pact first; Alt-Q leaves there.
        using var files = TitleMenuTests.Title(new ContentFiles()).World();
        var host = new TestHost().Press(Keys.ForCharacter('q'), Keys.AltQ, Keys.ForCharacter('y'));
        var game = new JallerenGame(host, files.Files()) { ShowStartUp = false, PlayOpening = false, Seed = () => 7 };
        (Money Purse, int Month) begun = default;
        host.Taking = key => { if (key == Keys.AltQ) begun = (game.Playing.Party.Purse, game.Playing.Date.Month); };
        game.Run();

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        // Ten to fourteen florins and eight to twelve groschen, in April to July.
        Assert.InRange(begun.Purse.Florins, 10, 14);
        Assert.InRange(begun.Purse.Groschen, 8, 12);
        Assert.InRange(begun.Month, 4, 7);
    }
}
