/*
 * Checks how mods are found, loaded and played. Each test writes a mod.json under mods/<name> in a
 * temporary game folder, and Load reads the named folders into a ModSet. The set's Cards then go
 * to a CardDispatcher, and its Log says why a mod was left out. Cards run against a quickstart
 * state, with a scripted screen whose numbers choose menu lines in turn, counting from 0.
 */
using System.Reflection;
using Jalleren.Cards;
using Jalleren.Simulation;
using Jalleren.Simulation.Mods;

namespace Jalleren.Tests.Simulation;

/// <summary>Mods: found by name, loaded into the registry, and run by the dispatcher in the game's place.</summary>
public class ModTests
{
    /// <summary>
    /// A new card 400 saved as 41, with one page whose only option adds 2 florins and leads to card
    /// 41.
    /// </summary>
    private const string Tale = """
        { "name": "Tale", "version": "1.0", "cards": [ { "number": 400, "name": "$Tale", "savesAs": 41,
          "pages": [ { "text": "A purse.", "options": [ { "text": "Take it", "do": { "florins": 2 }, "next": 41 } ] } ] } ] }
        """;

    /// <summary>
    /// Each name is looked up in the game folder, then in "/nowhere"; the ! makes an unfound name
    /// fail at once. isGameMessageFile, when given, tells which text names are taken by the game's
    /// messages.
    /// </summary>
    private static ModSet Load(SimulationFiles files, Func<string, bool>? isGameMessageFile, params string[] mods)
        => ModSet.Load(mods.Select(name => ModFolders.Read(ModFolders.Find(name, files.Folder, "/nowhere")!)), null, isGameMessageFile);

    [Fact]
    public void AModFoundInTheGameFoldersModsIsPlayedAndItsNewCardRuns()
    {
        using var files = new SimulationFiles().With("mods/tale/mod.json", Tale);
        // A name with no folder under mods gives null, even when both places searched are the game
        // folder.
        Assert.Null(ModFolders.Find("other", files.Folder, files.Folder));
        var mods = Load(files, null, "tale");
        Assert.Equal(["$Tale"], mods.Texts.Select(t => t.Name));
        Assert.Equal(41, mods.Cards.SavedNumberOf(400));

        var world = files.World();
        var state = NewGame.Quickstart(world, 1);
        state.CurrentCard = 400;
        // Choice 0 is "Take it", so the card ends on 41 and its florins reach the party's purse.
        Assert.Equal(41, new CardDispatcher(mods.Cards).RunCard(new CardContext(state, world, new SimulationFiles.Screen(0))));
        Assert.Equal(2, state.Party.Purse.Florins);
    }

    [Fact]
    public void AModCardOverridingAGameCardRunsInItsPlaceAndThenTheOriginal()
    {
        using var files = new SimulationFiles().With("mods/inn/mod.json", """
            { "cards": [ { "number": 41, "name": "$Inn", "overrides": true, "pages": [ { "text": "Before the inn.", "next": "original" } ] } ] }
            """);
        var world = files.World();
        var mods = Load(files, null, "inn");
        var screen = new SimulationFiles.Screen(2);
        // The override's page leads to "original", so the game's card 41 runs next, and choice 2
        // takes its third menu line to card 6, as in GameTests.
        Assert.Equal(6, new CardDispatcher(mods.Cards).RunCard(new CardContext(NewGame.Quickstart(world, 1), world, screen)));
        Assert.Equal("Text 0", screen.Log[1]);
        Assert.Contains(mods.Log, l => l.Contains("overrides the game's card"));
    }

    [Theory]
    [InlineData("{ not json", "mod.json cannot be read")]
    [InlineData("""{ "cards": [ { "number": 400, "pages": [ { "next": 41 } ] } ] }""", "a new card needs \"savesAs\"")]
    [InlineData("""{ "cards": [ { "number": 400, "savesAs": 41, "pages": [ { "next": 500 } ] } ] }""", "leads to card 500, which no script")]
    public void AModThatCannotBePlayedIsLeftOutWithWhy(string json, string why)
    {
        using var files = new SimulationFiles().With("mods/bad/mod.json", json);
        var mods = Load(files, null, "bad");
        // A rejected mod adds no cards at all, so the dispatcher is left with none from mods.
        Assert.Empty(mods.Played);
        Assert.Contains(mods.Log, l => l.Contains(why));
        Assert.False(mods.Cards.HasModCards);
    }

    [Fact]
    public void AModLeadingIntoALeftOutModsCardIsLeftOutInTheNextPass()
    {
        // The tale's card takes a name of the game's messages; the sequel leads into it.
        using var files = new SimulationFiles().With("mods/tale/mod.json", Tale).With("mods/sequel/mod.json", """
            { "cards": [ { "number": 401, "savesAs": 41, "pages": [ { "next": 400 } ] } ] }
            """);
        // The predicate claims "$Tale" for the game, so the tale is left out. The sequel's card
        // 401 then leads to a card no played mod has, and the sequel is dropped in the next pass.
        var mods = Load(files, name => name == "$Tale", "tale", "sequel");
        Assert.Empty(mods.Played);
        Assert.Contains(mods.Log, l => l.Contains("(sequel): card 401 leads to card 400"));
    }

    [Fact]
    public void APageLeadingToPreviousGoesBackToThePageWhoseTextIsShown()
    {
        // The first try fails (chance 0) and goes back to the menu; the second choice leaves.
        using var files = new SimulationFiles().With("mods/dice/mod.json", """
            { "cards": [ { "number": 400, "savesAs": 41, "pages": [
              { "id": "menu", "text": "Dice.", "options": [ { "text": "Throw", "next": "throw" }, { "text": "Leave", "next": 41 } ] },
              { "id": "throw", "chance": 0, "next": 41, "otherwise": "previous" } ] } ] }
            """);
        var world = files.World();
        var state = NewGame.Quickstart(world, 1);
        state.CurrentCard = 400;
        // Choice 0 is Throw. Its chance of 0 fails, and "previous" goes back to the menu page,
        // where choice 1 is Leave and gives 41.
        var screen = new SimulationFiles.Screen(0, 1);
        Assert.Equal(41, new CardDispatcher(Load(files, null, "dice").Cards).RunCard(new CardContext(state, world, screen)));
    }
}
