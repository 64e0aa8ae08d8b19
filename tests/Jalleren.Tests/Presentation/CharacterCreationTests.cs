using Jalleren.Platform;
using Jalleren.Presentation;
using Jalleren.Tests.Content;

namespace Jalleren.Tests.Presentation;

public class CharacterCreationTests
{
    private static readonly int B = Keys.ForCharacter('b');

    /// <summary>
    /// In the generator, B five times: start the childhood, take the first background, be done with
    /// the attributes, take the first career (the only one open at 15) and begin adventuring at 20.
    /// </summary>
    private static readonly int[] MakeARecruit = [B, B, B, B, B];

    /// <summary>The creation, generator and roster screens' pictures.</summary>
    private static ContentFiles Creation(ContentFiles game) => game
        .Picture("cretscrn", 8, 8, 2).Picture("cretscr3", 8, 8, 2).Picture("buttnCR2", 4, 4, 3)
        .Picture("chargen", 8, 8, 4).Picture("buttona", 4, 4, 5).Picture("bublback", 4, 4, 6)
        .Picture("bubble01", 4, 4, 7).Picture("bubble02", 4, 4, 7).Picture("bubble03", 4, 4, 7)
        .Picture("bubble04", 4, 4, 7).Picture("bubble05", 4, 4, 7);

    [Fact]
    public void FromTheTitleACharacterMadeInTheGeneratorJoinsThePartyAndBeginsTheGame()
    {
        using var files = Creation(TitleMenuTests.Title(new ContentFiles()).World().Goods());
        // The list holds the four ready-made characters first; the recruit is row 4.
        var host = new TestHost().Press([Keys.ForCharacter('c'), Keys.ForCharacter('c'), .. MakeARecruit]).Click(250, 20 + 4 * 8 + 4)
            .Press(Keys.ForCharacter('a'), B, Keys.AltQ, Keys.ForCharacter('y'));
        var game = new JallerenGame(host, files.Files()) { ShowStartUp = false, PlayOpening = false, Seed = () => 7 };
        (int Members, int Age, int Card) begun = default;
        host.Taking = key =>
        {
            if (key == Keys.AltQ) begun = (game.Playing.Party.Members.Count, game.Playing.Party.Members[0].Age, game.Playing.CurrentCard);
        };
        game.Run();

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        // The new party is the one recruit, at the inn card a new game starts at.
        Assert.Equal((1, 20, 41), begun);
    }

    [Fact]
    public void AtTheInnsRosterACharacterMadeThereIsListedAndTakenIntoTheParty()
    {
        // Card 170, the inn's companions: its block 0 lists finding somebody (shown but not open
        // while four are in the party), retiring each of the four, and leaving.
        using var files = CardScriptTests.Texts(Creation(TitleMenuTests.Title(new ContentFiles()).World()), "$Party00",
            "\u0015Find\n\u0015Retire\n\u0015Retire\n\u0015Retire\n\u0015Retire\n\u0015\n\u0015\n\u0015\n\u0015\n\u0015Leave",
            "", "", "", "", "", "Found", "Retired");
        var (retire, find) = (CardScriptTests.Line(1), CardScriptTests.Line(0));
        // Gretchen retires, then somebody is looked for: the roster, where the new record is row 4.
        var host = new TestHost().Press(Keys.ForCharacter('q'), Keys.Enter).Click(retire.X, retire.Y).Press(Keys.Enter, Keys.Enter)
            .Click(find.X, find.Y).Press([Keys.Enter, Keys.ForCharacter('c'), .. MakeARecruit]).Click(250, 20 + 4 * 8 + 4)
            .Press(Keys.ForCharacter('a'), Keys.Escape, Keys.AltQ, Keys.ForCharacter('y'));
        var game = new JallerenGame(host, files.Files()) { ShowStartUp = false, PlayOpening = false, QuickstartCard = 170, Seed = () => 7 };
        (int Listed, string Ages) joined = default;
        host.Taking = key =>
        {
            if (key == Keys.AltQ) joined = (game.Playing.Roster.Characters.Count, string.Join(",", game.Playing.Party.Members.Select(m => m.Age)));
        };
        game.Run();

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        // The recruit is listed with the four, and takes the retired Gretchen's place.
        Assert.Equal((5, "20,40,40,45"), joined);
    }

    [Fact]
    public void TakingABackgroundClearsTheBackgroundButtonsTheAttributeStageDoesNotHave()
    {
        using var files = Creation(TitleMenuTests.Title(new ContentFiles()).World().Goods());
        // B starts the childhood, B takes the first background; x is a key the stage ignores.
        var host = new TestHost().Press(Keys.ForCharacter('c'), Keys.ForCharacter('c'), B, B, Keys.ForCharacter('x'));
        var game = new JallerenGame(host, files.Files()) { ShowStartUp = false, PlayOpening = false, Seed = () => 7 };
        int second = -1;
        host.Taking = key =>
        {
            if (key == Keys.ForCharacter('x')) second = host.Shown.Pixels[57 * 320 + 65];
        };
        game.Run();

        // The attribute stage has one button, at 45; the background list's second one, at 56, is gone.
        Assert.Equal(0, second);
    }
}
