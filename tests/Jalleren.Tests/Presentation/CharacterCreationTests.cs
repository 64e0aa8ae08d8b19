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
        using var files = Creation(new ContentFiles().Screens().World());
        // The quickstart's four are rows 0 to 3; the new record, staying in this town, is row 4.
        var host = new TestHost().Press([Keys.ForCharacter('c'), .. MakeARecruit]).Click(250, 20 + 4 * 8 + 4)
            .Press(Keys.ForCharacter('a'), Keys.Escape);
        var (screens, state, _, _, _) = ShopTests.Town(files, host);

        screens.PartyRoster(2);

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        Assert.Equal(5, state.Roster.Characters.Count);
        Assert.Equal((5, 20), (state.Party.Members.Count, state.Party.Members[4].Age));
    }
}
