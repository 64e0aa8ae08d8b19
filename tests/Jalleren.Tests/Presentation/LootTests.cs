using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Platform;
using Jalleren.Tests.Content;

namespace Jalleren.Tests.Presentation;

public class LootTests
{
    [Fact]
    public void AfterABattleTheCoinGoesToThePurseAndGTakesAPieceOfThePileIntoTheLeadersPack()
    {
        // The battle's end hands its pile and coin to the screens, as the game's loop joins them.
        using var files = new ContentFiles().Screens().World().Goods().Picture("buysell", 4, 4, 6);
        var host = new TestHost().Press(Keys.ForCharacter('g'), Keys.ForCharacter('l'));
        var (screens, state, _, _, _) = ShopTests.Town(files, host);
        var pack = state.Party.Slot(state.Party.LeaderIndex).Pack;
        var (count, purse) = (pack.Count, state.Party.Purse);
        // Two ropes (type 64) of quality 50, and 3 florins, 15 groschen and 4 pfennigs.
        List<ItemStack> pile = [new(1, 64, 50, 2, 20)];

        screens.Loot(pile, Money.From(3, 15, 4));

        Assert.Equal(0, host.StepsLeft);
        // Florins are left and groschen capped at ten; a rope is found at quality 25.
        Assert.Equal(purse.Add(0, 10, 4), state.Party.Purse);
        Assert.Equal([(1, 25, 1)], pile.Select(s => (s.Code, s.Quality, s.Count)));
        Assert.Equal(count + 1, pack.Count);
        Assert.Contains(pack, s => (s.Code & 0xFFF, s.Quality) == (1, 25));
    }
}
