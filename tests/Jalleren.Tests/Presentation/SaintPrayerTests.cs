using Jalleren.Core.Characters;
using Jalleren.Core.Rules;
using Jalleren.Platform;
using Jalleren.Presentation;
using Jalleren.Tests.Content;
using static Jalleren.Tests.Content.ContentFiles;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Tests.Presentation;

public class SaintPrayerTests
{
    /// <summary>
    /// The world with four saints named and described (DARKLAND.LST, whose 116 items cover the
    /// quickstart's packs, and DARKLAND.SNT), and card 320's texts: its block 0 offers three lines
    /// and, last, the saints it lists (3, 61, 107 and 121).
    /// </summary>
    private static ContentFiles Watchfire() => CardScriptTests.Texts(TitleMenuTests.Title(new ContentFiles()).World()
            .With("DARKLAND.LST", Join([[116, 4, 0], .. Enumerable.Repeat(Text("Thing", 46), 116), "St. A\0St. B\0St. C\0St. D\0A\0B\0C\0D\0"u8.ToArray()]))
            .With("DARKLAND.SNT", Join([[4], .. Enumerable.Repeat(Text("Patron of miners.", 360), 4)])),
        "$Witcd24", "\u0015Offer\n\u0015Talk\n\u0015Fight\n\u0016Saint");

    [Fact]
    public void ACardsSaintLineOpensThePrayerWhichStakesTheFavorOfferedUnderThePrayerMusic()
    {
        using var files = Watchfire();
        // A click on the saint line opens its popup beside it, at its height: under Ebhard's name
        // (the one who knows saint 3) his saint's line, at (248, 59). The first click there brings
        // the pointer into the popup, the second takes the line. In the prayer M offers one favor
        // more than the saint's least, P prays.
        var line = CardScriptTests.Line(3);
        var host = new TestHost().Press(Keys.ForCharacter('q'), Keys.Enter).Click(line.X, line.Y).Click(250, 61).Click(250, 61)
            .Press(Keys.ForCharacter('m'), Keys.ForCharacter('p'), Keys.AltQ, Keys.ForCharacter('y'));
        var game = new JallerenGame(host, files.Files()) { ShowStartUp = false, PlayOpening = false, QuickstartCard = 320, Seed = () => 7 };
        (int Before, int Stake, int After) favor = default;
        host.Taking = key =>
        {
            if (key == Keys.ForCharacter('m'))
                favor = (game.Playing.Party.Members[3][Attribute.DivineFavor], new SaintPrayer(game.Playing, 3, 3, PrayerMode.CardPlay).Favor + 1, 0);
            if (key == Keys.AltQ) favor.After = game.Playing.Party.Members[3][Attribute.DivineFavor];
        };
        game.Run();

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        Assert.True(favor.After <= favor.Before - favor.Stake, $"{favor}");
        // The driver is asked its piece (request 5; the test host cannot tell, -1), the prayer music
        // plays, and the piece asked for is played again.
        Assert.Equal([5, 13, -1], host.Music);
    }

    [Fact]
    public void OnASheetsSaintsPageReturnPraysToTheSaintChosen()
    {
        using var files = Watchfire();
        // On the card's lines F4 opens Ebhard's sheet, S its saints page, Return prays to the first
        // (saint 3); M offers one favor more than the least, P prays, Escape leaves the sheet.
        var host = new TestHost().Press(Keys.ForCharacter('q'), Keys.Enter, Keys.F4, Keys.ForCharacter('s'), Keys.Enter,
            Keys.ForCharacter('m'), Keys.ForCharacter('p'), Keys.Escape, Keys.AltQ, Keys.ForCharacter('y'));
        var game = new JallerenGame(host, files.Files()) { ShowStartUp = false, PlayOpening = false, QuickstartCard = 320, Seed = () => 7 };
        (int Before, int Stake, int After) favor = default;
        host.Taking = key =>
        {
            if (key == Keys.ForCharacter('m'))
                favor = (game.Playing.Party.Members[3][Attribute.DivineFavor], new SaintPrayer(game.Playing, 3, 3, PrayerMode.Normal).Favor + 1, 0);
            if (key == Keys.AltQ) favor.After = game.Playing.Party.Members[3][Attribute.DivineFavor];
        };
        game.Run();

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        Assert.True(favor.After <= favor.Before - favor.Stake, $"{favor}");
    }

    [Fact]
    public void AClickOnTheFirstListedMemberPraysForThatMemberWhenAnEmptySlotComesBeforeHim()
    {
        using var files = Watchfire();
        // In the prayer to saint 3 (a boost of Woodwise for the member chosen) M offers one favor
        // more, and slot 0 is then left empty. A click on the pray row followed by M again (the key
        // taken instead of the click's P) leaves the pointer on the row, which opens the member
        // list: its first row shows member 1, and a click there prays for him. The card's text
        // after the prayer flushes Return; Alt-Q then quits.
        var line = CardScriptTests.Line(3);
        var host = new TestHost().Press(Keys.ForCharacter('q'), Keys.Enter).Click(line.X, line.Y).Click(250, 61).Click(250, 61)
            .Press(Keys.ForCharacter('m')).Click(200, 176).Press(Keys.ForCharacter('m')).Click(270, 146).Press(Keys.Enter, Keys.AltQ, Keys.ForCharacter('y'));
        var game = new JallerenGame(host, files.Files()) { ShowStartUp = false, PlayOpening = false, QuickstartCard = 320, Seed = () => 7 };
        (int Before, int After) woodwise = default;
        host.Taking = key =>
        {
            if (key == Keys.ForCharacter('m'))
                (game.Playing.Party.Members[0].Status, woodwise.Before) = (CharacterStatus.Empty, game.Playing.Party.Members[1][Skill.Woodwise]);
            if (key == Keys.AltQ) woodwise.After = game.Playing.Party.Members[1][Skill.Woodwise];
        };
        game.Run();

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        Assert.True(woodwise.After >= woodwise.Before + 25, $"{woodwise}");
    }
}
