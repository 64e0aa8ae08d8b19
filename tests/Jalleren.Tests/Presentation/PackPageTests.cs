using Jalleren.Platform;
using Jalleren.Presentation;
using Jalleren.Tests.Content;
using static Jalleren.Tests.Content.ContentFiles;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Tests.Presentation;

public class PackPageTests
{
    [Fact]
    public void DOnTheSheetsPackPageDrinksTheChosenPotion()
    {
        // The 116 items the quickstart packs name; 115, Hans's Essence of Grace, carries the potion flag (0x800).
        byte[] Item(int code) { var item = Text($"Thing {code}", 46); if (code == 115) item[33] = 0x08; return item; }
        using var files = TitleMenuTests.Title(new ContentFiles()).World().Picture("xhouse3", 4, 4, 9)
            .With("MSGFILES/$INITI00.MSG", Join([1], [10], Word(20), Word(200), "Hello"u8.ToArray(), [0]))
            .With("DARKLAND.LST", Join([[116, 1, 0], .. Enumerable.Range(0, 116).Select(Item), "St. Anne\0Anne\0"u8.ToArray()]));
        // F3 opens Hans's sheet and P its pack page; the potion is his fifth stack.
        var host = new TestHost().Press(Keys.ForCharacter('q'), Keys.F3, Keys.ForCharacter('p'), Keys.Down, Keys.Down, Keys.Down,
            Keys.Down, Keys.ForCharacter('d'), Keys.ForCharacter('e'), Keys.AltQ, Keys.ForCharacter('y'));
        var game = new JallerenGame(host, files.Files()) { ShowStartUp = false, PlayOpening = false, QuickstartCard = 0, Seed = () => 7 };
        (int, bool, bool) hans = default;
        host.Taking = key =>
        {
            if (key != Keys.AltQ) return;
            var who = game.Playing.Party.Slot(2);
            hans = (who.Pack.Count, who.Pack.Any(s => s.Code == 115), who[Attribute.Endurance] > who.Maximum(Attribute.Endurance));
        };
        game.Run();

        // The potion left the pack, and its boost raised Endurance over the maximum.
        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        Assert.Equal((7, false, true), hans);
    }
}
