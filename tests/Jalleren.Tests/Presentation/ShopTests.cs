using Jalleren.Core;
using Jalleren.Core.Economy;
using Jalleren.Core.Items;
using Jalleren.Platform;
using Jalleren.Presentation;
using Jalleren.Tests.Content;

namespace Jalleren.Tests.Presentation;

public class ShopTests
{
    /// <summary>
    /// A quickstart through its first card (41, the party at the inn: four texts of the pact, then
    /// the menu in block 6, whose first line goes in) to the inn by day (29, its menu in block 0),
    /// where the line given is taken and the keys given pressed; then Alt-Q and yes. A line is
    /// taken by its number, as the program's card menu keys let the player. Returns the leader's
    /// pack, the purse and the game as they were at Alt-Q.
    /// </summary>
    private static (List<int> Pack, Money Purse, GameState State) AtTheInn(char line, params int[] keys)
    {
        using var files = TitleMenuTests.Title(new ContentFiles()).World().Goods().Picture("buysell", 4, 4, 6)
            .Card("$Party02", [.. Enumerable.Repeat("Text", 6), GameFolder.Menu]).Card("$Urban00", [GameFolder.Menu, .. Enumerable.Repeat("Text", 7)]);
        int enter = Keys.Enter;
        var host = new TestHost().Press([Keys.ForCharacter('q'), enter, enter, enter, enter, enter, Keys.ForCharacter('1'),
            enter, Keys.ForCharacter(line), enter, .. keys, enter, Keys.AltQ, Keys.ForCharacter('y')]);
        var game = new JallerenGame(host, files.Files()) { ShowStartUp = false, PlayOpening = false, Seed = () => 7, PartyTicks = () => 7 };
        game.Ui.KeyboardCardMenus = true;
        (List<int>, Money, GameState) seen = default;
        host.Taking = key =>
        {
            if (key == Keys.AltQ) seen = ([.. game.Playing.Party.Leader.Pack.Select(s => s.Code & 0xFFF)], game.Playing.Party.Purse, game.Playing);
        };
        game.Run();

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        return seen;
    }

    [Fact]
    public void AtTheInnsStablesTheLeaderBuysTheFirstItemForItsPrice()
    {
        // Line 3, the stables: their text, then the barter, where P buys the rope (code 1, of the
        // stables' category) into the leader's pack, and Escape leaves.
        var (pack, purse, _) = AtTheInn('4', Keys.Enter, Keys.ForCharacter('p'), Keys.Escape);

        // The quickstart's leader carries three stacks; of the 12 florins and 8 groschen the inn's
        // first card gave, the rope took 6 groschen and 3 pfennigs.
        Assert.Equal([5, 43, 51, 1], pack);
        Assert.Equal(Money.From(12, 1, 9), purse);
    }

    [Fact]
    public void AtTheInnsStablesTheCursorRunningPastThePackStaysOnItsLastItemWhichIsSold()
    {
        // Right turns to the leader's pack of three, four Downs run past its end, and S sells the
        // last stack.
        var (pack, _, _) = AtTheInn('4', Keys.Enter, Keys.Right, Keys.Down, Keys.Down, Keys.Down, Keys.Down,
            Keys.ForCharacter('s'), Keys.Escape);

        Assert.Equal([5, 43], pack);
    }

    [Fact]
    public void AtTheInnsBackRoomAnItemPutFromThePackIsKeptForThePlace()
    {
        // Line 4, the back room's store: its text, then the store, where P puts the pack's first
        // item into the place's cache, and L leaves.
        var (pack, _, state) = AtTheInn('5', Keys.Enter, Keys.ForCharacter('p'), Keys.ForCharacter('l'));

        Assert.Equal([43, 51], pack);
        Assert.Equal([5], state.ItemStores.Open(state.Here.CacheHandle, new StoreTable()).Select(line => line.Code));
    }

    [Fact]
    public void AtTheInnsBackRoomDDropsFromThePackOfThePersonShown()
    {
        // C shows the next person's pack, D drops its first stack (code 15), and L leaves.
        var (pack, _, state) = AtTheInn('5', Keys.Enter, Keys.ForCharacter('c'), Keys.ForCharacter('d'), Keys.ForCharacter('l'));

        Assert.Equal([5, 43, 51], pack);
        Assert.Equal([43, 49], state.Party.Members[1].Pack.Select(stack => stack.Code & 0xFFF));
    }
}
