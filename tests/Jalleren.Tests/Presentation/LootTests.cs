using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Rules;
using Jalleren.Platform;
using Jalleren.Tests.Content;
using Jalleren.Tests.Core;
using static Jalleren.Tests.Content.ContentFiles;

namespace Jalleren.Tests.Presentation;

public class LootTests
{
    /// <summary>
    /// An IMC animation of one-pixel frames whose headings each step a few pixels; its header's
    /// byte 7 marks a dying animation that leaves the body's things on a pile (shown, byte 8).
    /// </summary>
    private static byte[] Animation(int frames, bool leavesLoot = false)
    {
        short[] header = [5, 2, 1, 1, 0, 0, 1, (short)(leavesLoot ? 1 : 0), (short)(leavesLoot ? 1 : 0), 0, 0, 0, 0];
        sbyte[] stepX = [0, 1, 4, 3, 1, -1, -4, -3, 3, -3], stepY = [-2, -2, 0, 2, 2, 2, 0, -2, -2, 2];
        return Join([.. header.SelectMany(h => Word(h))], [.. stepX.Select(b => (byte)b)], [.. stepY.Select(b => (byte)b)],
            new byte[34], [(byte)frames, 0], Word(5), new byte[frames * 8 * 2], [0, 1, 1, 0, 5]);
    }

    /// <summary>
    /// An enemy template (204 bytes of DARKLAND.ENM): figure E00, endurance and strength 1, no
    /// armour, shield or weapons, as its weapon's drop a rope (item 1, type 64) of quality 50, and
    /// 3 groschen and 1 pfennig a head.
    /// </summary>
    private static byte[] Enemy()
    {
        var template = Text("E00", 204);
        (template[14], template[15], template[16]) = (1, 1, 1);
        Array.Fill(template, (byte)5, 20, 7);
        (template[20], template[21]) = (1, 1);
        Array.Fill(template, (byte)0xFF, 146, 37);
        (template[166], template[179], template[180], template[200], template[202]) = (1, 64, 50, 3, 1);
        return template;
    }

    /// <summary>
    /// The ambush with what its fight needs to be won: the enemies' walk and their dying that
    /// leaves a pile, the four figures' walk and blow (CB) with the sword, the sword's hit
    /// sequence (HITSEQ.DTA's first record, named SW at 321A:1836, four frames); and the loot
    /// screen's picture.
    /// </summary>
    private static ContentFiles Fight()
    {
        var game = BattleScreenTests.Ambush().Picture("buysell", 4, 4, 6)
            .With("E00C.CAT", Cat(("E00WKSW.IMC", Member(Animation(8))), ("E00DY.IMC", Member(Animation(2, leavesLoot: true)))))
            .With("DARKLAND.ENM", Join([.. Enumerable.Repeat(Enemy(), 71), new byte[82 * 24]]))
            .With("HITSEQ.DTA", [0, 1, 2, 3, 0, 0, 0, 0, 0, 0, 1, 1, 1, 4, 2]);
        foreach (var figure in new[] { "F60", "F01", "A00", "C00" })
            game.With($"{figure}C.CAT", Cat(($"{figure}WKSW.IMC", Member(Animation(8))), ($"{figure}CBSW.IMC", Member(Animation(8)))));
        var exe = File.ReadAllBytes(Path.Combine(game.Folder, "DARKLAND.EXE"));
        // The data group's place in the file: segment 0x20A5 starts at 0x2000.
        int data = 0x2000 + (0x321A - 0x20A5) * 16;
        "SW"u8.ToArray().CopyTo(exe, data + 0x1836);
        return game.With("DARKLAND.EXE", exe);
    }

    [Fact]
    public void AWonFightsPileAndCoinGoToTheLootScreenWhereGTakesARopeIntoTheLeadersPack()
    {
        // Into the ambush's fight: the four enemies come on and fall to the party's blows, and
        // their ropes lie on one pile. After the fight (20 s on), on the loot screen, G and L.
        using var files = Fight();
        var host = new TestHost().Press([Keys.ForCharacter('q'), .. BattleScreenTests.IntoTheFight])
            .PressAt(20_000, Keys.ForCharacter('g')).Press(Keys.ForCharacter('l'), Keys.AltQ, Keys.ForCharacter('y'));
        var game = BattleScreenTests.AtTheAmbush(files, host);
        var (pack, purse) = (new List<(int, int)>(), Money.Zero);
        host.Taking = key =>
        {
            if (key != Keys.AltQ) return;
            var party = game.Playing.Party;
            (pack, purse) = ([.. party.Slot(party.LeaderIndex).Pack.Select(s => (s.Code & 0xFFF, s.Quality))], party.Purse);
        };
        game.Run();

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        // The four heads' 12 groschen and 4 pfennigs go to the empty purse, the groschen capped at
        // ten; the ropes are found at quality 25, and the leader took one, which the fight's end
        // leaves him.
        Assert.Equal(Money.From(0, 10, 4), purse);
        Assert.Contains((1, 25), pack);
    }

    [Fact]
    public void APackChangeOnTheSheetOpenedInTheFightIsStillInThePackAfterTheBattle()
    {
        // In the fight F1 opens the first member's sheet, P its pack page, where Down and M move the
        // second stack to the top, and E leaves; L leaves the loot screen after the won fight.
        using var files = Fight();
        var host = new TestHost().Press([Keys.ForCharacter('q'), .. BattleScreenTests.IntoTheFight, Keys.F1, Keys.ForCharacter('p'),
            Keys.Down, Keys.ForCharacter('m'), Keys.ForCharacter('e')]).PressAt(20_000, Keys.ForCharacter('l')).Press(Keys.AltQ, Keys.ForCharacter('y'));
        var game = BattleScreenTests.AtTheAmbush(files, host);
        var (before, after) = (new List<int>(), new List<int>());
        host.Taking = key =>
        {
            if (key == Keys.F1) before = [.. game.Playing.Party.Slot(0).Pack.Select(s => s.Code)];
            if (key == Keys.AltQ) after = [.. game.Playing.Party.Slot(0).Pack.Select(s => s.Code)];
        };
        game.Run();

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        Assert.Equal([before[1], before[0], .. before.Skip(2)], after);
    }

    [Fact]
    public void APieceOfANewKindPutOnAFullPileStaysInThePack()
    {
        // The pile holds 45 entries of items 0–44; the member puts item 45, which it has no room for.
        var s = CoreWorld.State(new FixedRandom(false), 1, [.. Enumerable.Range(0, 46).Select(c => CoreWorld.Item(c))]);
        var pile = new List<ItemStack>(Enumerable.Range(0, LootSharing.MaxPileEntries).Select(c => new ItemStack(c, 1, 25, 1, 1)));
        Inventory.Add(s, 0, 45);

        Assert.Equal(-1, LootSharing.Put(s, pile, 0, 0));
        Assert.Equal((1, LootSharing.MaxPileEntries), (Inventory.Count(s, 0, 45), pile.Count));
    }
}
