using Jalleren.Core;
using Jalleren.Platform;
using Jalleren.Presentation;
using Jalleren.Tests.Content;

namespace Jalleren.Tests.Presentation;

public class MenuBarTests
{
    /// <summary>A card number the card table does not know: the game tells so and waits for a key.</summary>
    private const int NoSuchCard = 999;

    /// <summary>
    /// A quickstart on a card that waits, the keys given pressed there, then Alt-Q and yes; returns
    /// the difficulty, music and sound effects as they were at Alt-Q, and the tunes started since
    /// the first of the keys, by number.
    /// </summary>
    private static (Difficulty, bool, bool, string) AfterKeys(params int[] keys)
    {
        using var files = TitleMenuTests.Title(new ContentFiles()).World();
        var host = new TestHost().Press([Keys.ForCharacter('q'), .. keys, Keys.AltQ, Keys.ForCharacter('y')]);
        var game = new JallerenGame(host, files.Files()) { ShowStartUp = false, PlayOpening = false, QuickstartCard = NoSuchCard, Seed = () => 7 };
        (Difficulty, bool, bool, string) seen = default;
        int tunes = 0;
        host.Taking = key =>
        {
            if (key == keys[0]) tunes = host.Music.Count;
            if (key == Keys.AltQ) seen = (game.Playing.Difficulty, game.Options.Music, game.Options.SoundEffects, string.Join(",", host.Music.Skip(tunes)));
        };
        game.Run();

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        return seen;
    }

    [Fact]
    public void F10OpensTheMenuBarWhoseDifficultySubmenuSetsTheGamesDifficulty()
    {
        // Game menu: down to its third item, Difficulty, right into the submenu's first row, Basic.
        var (difficulty, music, effects, _) = AfterKeys(Keys.F10, Keys.Down, Keys.Down, Keys.Down, Keys.Right, Keys.Enter);

        Assert.Equal((Difficulty.Basic, true, true), (difficulty, music, effects));
    }

    [Theory]
    [InlineData(Keys.AltD, Difficulty.Expert, true, true, "")]
    [InlineData(Keys.AltM, Difficulty.Standard, false, true, "1")]
    [InlineData(Keys.AltF, Difficulty.Standard, true, false, "")]
    public void TheMenusHotKeysStepTheDifficultyAndSwitchTheMusicAndTheSoundEffects(int key, Difficulty difficulty, bool music, bool effects, string tunes)
    {
        Assert.Equal((difficulty, music, effects, tunes), AfterKeys(key));
    }
}
