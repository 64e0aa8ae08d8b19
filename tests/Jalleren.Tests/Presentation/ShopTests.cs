using Jalleren.Cards;
using Jalleren.Content;
using Jalleren.Core;
using Jalleren.Core.Economy;
using Jalleren.Core.Items;
using Jalleren.Platform;
using Jalleren.Presentation;
using Jalleren.Simulation;
using Jalleren.Tests.Content;

namespace Jalleren.Tests.Presentation;

public class ShopTests
{
    /// <summary>
    /// A quickstart party in a town with the game's screens and a card context, joined as the game
    /// joins them for its cards (the context hands the state its world).
    /// </summary>
    internal static (GameScreens2 Screens, GameState State, CardContext Cards, GameUi Ui, PartyPanel Panel) Town(ContentFiles files, TestHost host)
    {
        var ui = new JallerenGame(host, files.Files()).Ui;
        var world = WorldData.Load(files.Files());
        var state = NewGame.Quickstart(world, 7);
        var panel = new PartyPanel(ui);
        var screens = new GameScreens2(ui, panel, state, world, new GameScreens(ui, panel, state, null!));
        return (screens, state, new CardContext(state, world, null!) { Screens = screens }, ui, panel);
    }

    [Fact]
    public void AtTheBarterTheLeaderBuysTheShopsFirstItemForItsPrice()
    {
        using var files = new ContentFiles().Screens().World().Goods().Picture("buysell", 4, 4, 6);
        var host = new TestHost().Press(Keys.ForCharacter('p'), Keys.Escape);
        var (screens, state, _, _, _) = Town(files, host);
        state.Party.Purse = Money.From(1);
        var pack = state.Party.Slot(0).Pack;
        int before = pack.Count;

        screens.Barter(0, null!, 1);

        Assert.Equal(0, host.StepsLeft);
        // The rope (code 1) went into the leader's pack, and the purse paid its price.
        Assert.Equal(before + 1, pack.Count);
        Assert.Contains(pack, stack => (stack.Code & 0xFFF) == 1);
        Assert.True(state.Party.Purse < Money.From(1));
    }

    [Fact]
    public void AtTheInnsCacheAnItemPutFromThePackIsKeptForThePlace()
    {
        using var files = new ContentFiles().Screens().World().Goods().Picture("buysell", 4, 4, 6);
        var host = new TestHost().Press(Keys.ForCharacter('p'), Keys.Escape);
        var (screens, state, _, _, _) = Town(files, host);
        var pack = state.Party.Slot(0).Pack;
        var (count, first) = (pack.Count, pack[0].Code & 0xFFF);

        screens.ItemStore();

        Assert.Equal(0, host.StepsLeft);
        Assert.Equal(count - 1, pack.Count);
        var cache = state.ItemStores.Open(state.Here.CacheHandle, new StoreTable());
        Assert.Equal([first], cache.Select(line => line.Code));
    }
}
