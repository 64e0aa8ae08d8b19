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
    /// An enemy template (204 bytes of DARKLAND.ENM): figure E00, whose cabinet is not there, one
    /// variant, colour scheme and palette, every attribute 5, and no armour, shield or weapons.
    /// </summary>
    private static byte[] Enemy()
    {
        var template = Text("E00", 204);
        (template[14], template[15], template[16]) = (1, 1, 1);
        Array.Fill(template, (byte)5, 20, 7);
        Array.Fill(template, (byte)0xFF, 146, 26);
        return template;
    }

    /// <summary>
    /// The battle's files: 71 enemy templates and 82 types of template 0, no prepared maps or castle
    /// rooms, the open field's one floor tile (a one-pixel sprite), 201 empty battle images, and for
    /// each of the quickstart's four figures a walk with the sword (every weapon's code is SW).
    /// </summary>
    internal static ContentFiles Battle(ContentFiles game)
    {
        foreach (var figure in new[] { "F60", "F01", "A00", "C00" })
            game.With($"{figure}C.CAT", Cat(($"{figure}WKSW.IMC", Member(Walk()))));
        return game
            .With("DARKLAND.ENM", Join([.. Enumerable.Repeat(Enemy(), 71), new byte[82 * 24]]))
            .With("IMAPS.CAT", Cat()).With("LCASTLE", Cat())
            .With("BC", Cat(("out.flc", Member([0, 0, 4, 0, 0, 1, 1, 0, 5]))))
            .With("BATTLEGR.IMG", new byte[2 + 2 * 201])
            .With("HITSEQ.DTA", []).With("ENEMYPAL.DAT", []).With("TACANIM.DB", [])
            .With("COMNCLRS.DAT", new byte[216]).With("BKGNDPAL.DAT", new byte[213]);
    }

    /// <summary>
    /// Card 105, the assassins' ambush ($McGuf09): with this seed the party spots them, and its
    /// menu's first line (block 0) lets them charge; the first line left then (block 1) fights, on
    /// the open field (9) against the card's two groups.
    /// </summary>
    internal static ContentFiles Ambush() => Battle(TitleMenuTests.Title(new ContentFiles()).World().Goods())
        .Card("$McGuf09", [GameFolder.Menu, GameFolder.Menu, .. Enumerable.Repeat("Text", 14)]);

    /// <summary>The keys on card 105 from its menu to the fight: each menu read, then its first line.</summary>
    internal static readonly int[] IntoTheFight = [Keys.Enter, Keys.ForCharacter('1'), Keys.Enter, Keys.ForCharacter('1')];

    /// <summary>The quickstart at the ambush; card lines are taken by number, as the program's card menu keys let the player.</summary>
    internal static JallerenGame AtTheAmbush(ContentFiles files, TestHost host)
    {
        var game = new JallerenGame(host, files.Files()) { ShowStartUp = false, PlayOpening = false, QuickstartCard = 105, Seed = () => 7, PartyTicks = () => 7 };
        game.Ui.KeyboardCardMenus = true;
        return game;
    }

    [Fact]
    public void ACardsFightOpensTheBattleWithTheEnemiesTheCardNames()
    {
        using var files = Ambush();
        var host = new TestHost().Press([Keys.ForCharacter('q'), .. IntoTheFight, Keys.AltQ, Keys.ForCharacter('y')]);
        var game = AtTheAmbush(files, host);
        (bool, int, int, int) seen = default;
        host.Taking = key =>
        {
            if (key != Keys.AltQ) return;
            var fighters = game.Battles.Current.Tactics.Battle.Combatants;
            seen = (game.Fighting, fighters.Take(5).Count(m => m.IsAble), fighters.Skip(5).Count(m => m.IsAble), game.Playing.Battlefield.BattlesFought);
        };
        game.Run();

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        // The quickstart's four men against the card's groups: three of the first kind (with this
        // seed) and one of the second.
        Assert.Equal((true, 4, 4, 1), seen);
    }
}
