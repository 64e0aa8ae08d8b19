using Jalleren.Platform;
using Jalleren.Presentation;
using Jalleren.Tests.Content;

namespace Jalleren.Tests.Presentation;

public class SaveAndLoadTests
{
    /// <summary>A card number the card table does not know: the game tells so and waits for a key.</summary>
    private const int NoSuchCard = 999;

    private static readonly int Yes = Keys.ForCharacter('y');

    private static ContentFiles Game() => TitleMenuTests.Title(new ContentFiles()).World().Picture("textback", 4, 4, 6);

    [Fact]
    public void AGameSavedWithAltSIsLoadedBackFromTheTitleMenuAtItsCard()
    {
        using var files = Game();
        var used = new List<(string Name, bool Loading)>();
        JallerenGame Start(TestHost host, uint seed) => new(host, files.Files())
        {
            ShowStartUp = false, PlayOpening = false, QuickstartCard = NoSuchCard, Seed = () => seed,
            SaveUsed = (_, name, loading) => used.Add((name.ToUpperInvariant(), loading)),
        };

        // Quickstart, then Alt-S on the card: the comment box comes prefilled; a '1' is added.
        string? saved = null;
        var first = new TestHost().Press(Keys.ForCharacter('q'), Keys.AltS, Keys.ForCharacter('1'), Keys.Enter, Keys.AltQ, Yes);
        var game = Start(first, 7);
        first.Taking = key => { if (key == Keys.AltS) saved = Summary(game); };
        game.Run();

        // T on the title menu, Return on the only saved game.
        string? loaded = null;
        var second = new TestHost().Press(Keys.ForCharacter('t'), Keys.Enter, Keys.AltQ, Yes);
        var again = Start(second, 8);
        second.Taking = key => { if (key == Keys.AltQ) loaded = Summary(again); };
        again.Run();

        Assert.Equal((0, false, 0, false), (first.StepsLeft, first.Closed, second.StepsLeft, second.Closed));
        var name = used[0].Name;
        Assert.Equal([(name, false), (name, true)], used);
        Assert.Equal("Jalleren1", new Jalleren.Persistence.SaveFolder(game.SaveDirectory) { Mods = null }.Summary(name).Comment);
        Assert.Equal(saved, loaded);
        Assert.EndsWith($"at {NoSuchCard}", loaded);
    }

    /// <summary>The party, the place and the card of the game being played.</summary>
    private static string Summary(JallerenGame game)
        => $"{string.Join(", ", game.Playing.Party.Members.Select(m => m.Name))} in {game.Playing.CurrentLocation} at {game.Playing.CurrentCard}";
}
