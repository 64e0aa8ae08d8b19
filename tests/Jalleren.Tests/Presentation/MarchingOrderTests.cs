using Jalleren.Cards;
using Jalleren.Core.Rules;
using Jalleren.Platform;
using Jalleren.Presentation;
using Jalleren.Tests.Content;
using static Jalleren.Tests.Content.ContentFiles;

namespace Jalleren.Tests.Presentation;

public class MarchingOrderTests
{
    /// <summary>A card number the card table does not know: the game tells so and waits for a key.</summary>
    private const int NoSuchCard = 999;

    /// <summary>
    /// What the battle screens read at once (the prompts' ordinals come from their executable): no
    /// enemies, prepared maps, castle rooms or battle images, empty tables, and the open field's one
    /// floor tile.
    /// </summary>
    private static ContentFiles BattleAssets(ContentFiles game) => game
        .With("DARKLAND.ENM", new byte[71 * 204 + 82 * 24]).With("IMAPS.CAT", Cat()).With("LCASTLE", Cat())
        .With("BC", Cat(("out.flc", Member([0, 0, 4, 0, 0, 1, 1, 0, 5])))).With("TACANIM.DB", [])
        .With("BATTLEGR.IMG", new byte[2 + 2 * 201]).With("HITSEQ.DTA", []).With("ENEMYPAL.DAT", [])
        .With("COMNCLRS.DAT", new byte[216]).With("BKGNDPAL.DAT", new byte[213]);

    [Fact]
    public void AltOLetsThePlayerClickTheMenIntoLineOnThePanelAndTheRestFollow()
    {
        // The quickstart's four men: the fourth is clicked first, then the second; a click past
        // the panel, and one on the man already taken, choose nothing; the third prompt takes the
        // first, and the third man follows.
        using var files = BattleAssets(TitleMenuTests.Title(new ContentFiles()).World());
        var host = new TestHost().Press(Keys.ForCharacter('q'), Keys.AltO).Click(10, 125).Click(100, 45).Click(10, 130).Click(10, 45)
            .Click(10, 5).Press(Keys.AltQ, Keys.ForCharacter('y'));
        var game = new JallerenGame(host, files.Files()) { ShowStartUp = false, PlayOpening = false, QuickstartCard = NoSuchCard, Seed = () => 7 };
        IReadOnlyList<int>? order = null;
        host.Taking = key => { if (key == Keys.AltQ) order = MarchingOrderChoice.Entries(game.Playing.MarchingOrder); };
        game.Run();

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        Assert.Equal([3, 1, 0, 2], order);
    }

    [Fact]
    public void TheNextBattleLinesThePartyUpInTheChosenMarchingOrder()
    {
        using var files = BattleAssets(new ContentFiles().Screens().World().Goods());
        var host = new TestHost();
        var (_, state, _, ui, _) = ShopTests.Town(files, host);
        MarchingOrderChoice.Store([3, 1, 0, 2], state.MarchingOrder);
        var battles = new BattleScreens(ui, () => state);

        // On the open field, with no enemies, until the window is closed.
        Assert.Throws<QuitGameException>(() => battles.Battle(new BattleRequest(9, 3, [(-1, 0, 0), (-1, 0, 0), (-1, 0, 0)])));

        Assert.Equal([3, 1, 0, 2], battles.Current.Tactics.MarchingOrder);
    }
}
