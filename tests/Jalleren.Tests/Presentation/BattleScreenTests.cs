using Jalleren.Cards;
using Jalleren.Core.Battles;
using Jalleren.Core.Characters;
using Jalleren.Platform;
using Jalleren.Presentation;
using Jalleren.Tests.Content;
using static Jalleren.Tests.Content.ContentFiles;

namespace Jalleren.Tests.Presentation;

public class BattleScreenTests
{
    /// <summary>
    /// An IMC animation of eight frames, every one a one-pixel sprite, whose first heading (the Down
    /// key's) steps 16 pixels up the field.
    /// </summary>
    private static byte[] Walk()
    {
        short[] header = [5, 2, 1, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0];
        sbyte[] stepX = [0, 1, 4, 3, 1, -1, -4, -3, 3, -3], stepY = [-16, -2, 0, 2, 2, 2, 0, -2, -2, 2];
        return Join([.. header.SelectMany(h => Word(h))], [.. stepX.Select(b => (byte)b)], [.. stepY.Select(b => (byte)b)],
            new byte[34], [8, 0], Word(5), new byte[8 * 8 * 2], [0, 1, 1, 0, 5]);
    }

    /// <summary>
    /// The battle's files: 71 blank enemy templates and 82 types, no prepared maps or castle rooms,
    /// the open field's one floor tile (a one-pixel sprite), 201 empty battle images, and for each of
    /// the quickstart's four figures a walk with the sword (every weapon's code is SW).
    /// </summary>
    private static ContentFiles Battle(ContentFiles game)
    {
        foreach (var figure in new[] { "F60", "F01", "A00", "C00" })
            game.With($"{figure}C.CAT", Cat(($"{figure}WKSW.IMC", Member(Walk()))));
        return game
            .With("DARKLAND.ENM", new byte[71 * 204 + 82 * 24])
            .With("IMAPS.CAT", Cat()).With("LCASTLE", Cat())
            .With("BC", Cat(("out.flc", Member([0, 0, 4, 0, 0, 1, 1, 0, 5]))))
            .With("BATTLEGR.IMG", new byte[2 + 2 * 201])
            .With("HITSEQ.DTA", []).With("ENEMYPAL.DAT", []).With("TACANIM.DB", [])
            .With("COMNCLRS.DAT", new byte[216]).With("BKGNDPAL.DAT", new byte[213]);
    }

    [Fact]
    public void OnAnOpenFieldThePartyWalksToTheEdgeAndLeavesBeforeAnyFight()
    {
        using var files = Battle(new ContentFiles().Screens().World().Goods());
        // Single file; the leader starts at row 7 and six steps reach the exit along row 1; X leaves
        // with the whole party. The last key is left over, keeping the window open through the
        // result's notice.
        var host = new TestHost().Press([Keys.ForCharacter('s'), .. Enumerable.Repeat(Keys.Down, 60), Keys.ForCharacter('x'),
            Keys.ForCharacter('z'), Keys.ForCharacter('z')]);
        var (_, state, _, ui, _) = ShopTests.Town(files, host);
        var battles = new BattleScreens(ui, () => state);

        // The open field (9), seed 3, no enemies.
        int result = battles.Battle(new BattleRequest(9, 3, [(-1, 0, 0), (-1, 0, 0), (-1, 0, 0)]));

        Assert.Equal((1, false), (host.StepsLeft, host.Closed));
        Assert.Equal(((int)BattleResult.LeftBeforeFight, 0), (result, battles.LastResultCard));
        Assert.All(state.Party.Members, m => Assert.Equal(CharacterStatus.Able, m.Status));
    }
}
