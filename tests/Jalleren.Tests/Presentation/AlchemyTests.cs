using Jalleren.Core.Rules;
using Jalleren.Platform;
using Jalleren.Presentation;
using Jalleren.Tests.Content;
using static Jalleren.Tests.Content.ContentFiles;

namespace Jalleren.Tests.Presentation;

public class AlchemyTests
{
    /// <summary>An ingredient (codes 72 to 94 are), two of which formula 1 takes.</summary>
    private const int Ingredient = 80;

    [Fact]
    public void InTheCampAOnTheAlchemistSetsABatchThatTheDaySpentMakesAPotion()
    {
        // DARKLAND.ALC: formula 0 takes nothing, formula 1 (one the quickstart's Hans knows) two of the ingredient.
        var formula = new byte[104];
        Join(Word(2), Word(Ingredient)).CopyTo(formula, 84);
        using var files = CampScreenTests.Map(new ContentFiles()).Goods().With("DARKLAND.ALC", Join([2], new byte[104], formula));
        // C on the map camps; 3 chooses Hans, A opens his bench, Right sets a batch and L leaves it; S spends
        // the day and L leaves the camp.
        var host = new TestHost().Press(Keys.ForCharacter('q'), Keys.ForCharacter('c'), Keys.ForCharacter('3'), Keys.ForCharacter('a'),
            Keys.Right, Keys.ForCharacter('l'), Keys.ForCharacter('s'), Keys.ForCharacter('l'), Keys.AltQ, Keys.ForCharacter('y'));
        var game = new JallerenGame(host, files.Files()) { ShowStartUp = false, PlayOpening = false, QuickstartCard = 12, Seed = () => 7 };
        (int Batches, int Left) brewing = default;
        int potions = 0;
        host.Taking = key =>
        {
            // Hans carries three of the ingredient; the bench's brew is read as the day is spent, and
            // formula 1's potion (code 96) back on the map.
            if (key == Keys.ForCharacter('c')) game.Playing.Party.Members[2].Pack.Add(new(Ingredient, 0, 25, 3, 1));
            if (key == Keys.ForCharacter('s')) brewing = (Brewing.BatchesBrewing(game.Playing, 2), Inventory.Count(game.Playing, 2, Ingredient));
            if (key == Keys.AltQ) potions = Inventory.Count(game.Playing, 2, 96);
        };
        game.Run();

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        Assert.Equal((1, 1, 1), (brewing.Batches, brewing.Left, potions));
    }
}
