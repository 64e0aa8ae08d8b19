/*
 * Runs the shop screen. It draws the shop's stock in an upper four-row list and the chosen
 * member's pack in a lower one, then loops over keys and mouse until Esc or Leave. MouseStep turns
 * clicks into the same key codes the keyboard gives, and HandleKey sends each code to purchase,
 * sell, scroll, leader or member actions. Buying and selling go through Trading, which returns the
 * pack's new length, or a negative value that leaves the screen as it was. The leader chosen while
 * bartering is put back when Run ends, even if an exception ends it.
 */
using System.Globalization;
using Jalleren.Cards;
using Jalleren.Content.Formats.Graphics;
using Jalleren.Core;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Items;
using Jalleren.Core.Rules;
using Jalleren.Platform;

namespace Jalleren.Presentation;

// The shopping screen: the shop's stock above, the chosen member's pack
// below, and the menu down the left of the panel.
public sealed class BarterScreen
{
    // A colour code, the hot letter, then the code back to the ordinary colour.
    const string PurchaseLine = "\u008C P\u00FFurchase an item";
    const string SellLine = "\u008C S\u00FFell an item";
    /// <summary>
    /// A single space, printed faded under the sell entry each time the menu is drawn.
    /// </summary>
    const string BlankLine = " ";

    // Menu order down the left of the panel.
    static readonly int[] MenuKeys =
        [0x1950, 0x1F53, 0x1E41, 0x3042, 0x011B];

    readonly BuySellPage _page;
    readonly GameState _state;
    readonly IGameScreens _screens;
    readonly Shop _shop;
    /// <summary>
    /// Snapshot taken in the constructor and written back in Run's finally block.
    /// </summary>
    readonly int _leaderBefore;

    // The mode, the pack list's scroll and cursor and the pack's length are
    // kept per party member; the shop list's scroll and cursor are shared.
    int _member;
    int _shopTop;
    int _shopRow;
    /// <summary>
    /// Empty until DrawScreen fills it from Trading.Stock, so Purchase and MoveDown see zero items
    /// before the first draw.
    /// </summary>
    ShopStock _stock = new([], []);   // the full list, once it is opened
    /// <summary>
    /// Every member starts in purchase mode; each entry switches independently as lists are clicked
    /// or swapped.
    /// </summary>
    readonly bool[] _buying = [true, true, true, true, true];
    /// <summary>
    /// Indexed by party slot 0 to 4, like _packTop and _packRow; a row plus its top gives the index
    /// into that member's pack.
    /// </summary>
    readonly int[] _packCount = new int[5];
    readonly int[] _packTop = new int[5];
    readonly int[] _packRow = new int[5];

    public BarterScreen(BuySellPage page, GameState state,
        IGameScreens screens, int shop, string name, long categories)
    {
        _page = page;
        _state = state;
        _screens = screens;
        _shop = Trading.Open(state, shop, name, categories);
        _leaderBefore = state.Party.LeaderIndex;
        // Bartering starts on behalf of the current leader.
        _member = state.Party.LeaderIndex;
    }

    Party Party => _state.Party;
    int Leader => Party.LeaderIndex;
    Pack PackOf(int member) => Party.Slot(member).Pack;

    public void Run()
    {
        DrawScreen();
        _page.WaitForRelease();

        // The using declaration disposes the selection list when Run returns, whichever way it
        // leaves.
        using var selections = _page.Ui.UseSelectionList(() => true);
        // Passed by reference to MouseStep each frame so the lit menu line carries over between
        // frames; -1 means none is lit.
        int mouseLit = -1;
        try
        {
            while (true)
            {
                // Redraw is handed over so the page can repaint the whole screen when it needs to;
                // a key of 0 means nothing was pressed or clicked.
                int key = _page.KeyAfterTheMouse(MouseStep(ref mouseLit), Redraw);
                if (key == 0x011B || BuySellPage.Is(key, 'L')) break;   // Esc or Leave
                if (key != 0) HandleKey(key);
            }
        }
        finally
        {
            // The leader picked while bartering is put back on leaving.
            Party.LeaderIndex = _leaderBefore;
        }
    }

    // One mouse frame: the menu, a click on a row of either list, the four
    // list arrows, then the portraits.
    int MouseStep(ref int lit)
    {
        // The menu result is the default; a later arrow click in this frame overwrites it.
        int key = _page.MenuStep(ref lit, MenuKeys, 9);

        var lowerRow = _page.HeldRow(BuySellPage.LowerRowAt);
        if (lowerRow is { } packRow)
        {
            // Clicking a pack row switches this member to selling and puts the cursor on that row
            // before the menu and highlight are redrawn.
            _buying[_member] = false;
            _packRow[_member] = packRow;
            ShowSelling();
            _page.Recolor(60, 85, 250, 120, BuySellPage.Lit, BuySellPage.Ink);
            _page.Light(BuySellPage.LowerX - 3, _packRow[_member] * 8 + 147, 250);
            _page.WaitForRelease();
        }

        var upperRow = _page.HeldRow(BuySellPage.UpperRowAt);
        if (upperRow is { } shopRow)
        {
            _buying[_member] = true;
            _shopRow = shopRow;
            ShowBuying();
            _page.Recolor(60, 85, 250, 120, BuySellPage.Lit, BuySellPage.Ink);
            _page.Light(BuySellPage.UpperX - 3, _shopRow * 8 + 85, 250);
            _page.WaitForRelease();
        }

        // Each arrow sets the mode first and then returns the same key HandleKey sends to MoveUp
        // or MoveDown, so the move applies to the list whose arrow was clicked.
        if (_page.Held(BuySellPage.OnLowerUpArrow))
        {
            _page.WaitForRelease();
            key = 0x4800;
            _buying[_member] = false;
            ShowSelling();
        }
        if (_page.Held(BuySellPage.OnLowerDownArrow))
        {
            _page.WaitForRelease();
            key = 0x5000;
            _buying[_member] = false;
            ShowSelling();
        }
        if (_page.Held(BuySellPage.OnUpperUpArrow))
        {
            _page.WaitForRelease();
            key = 0x4800;
            _buying[_member] = true;
            ShowBuying();
        }
        if (_page.Held(BuySellPage.OnUpperDownArrow))
        {
            _page.WaitForRelease();
            key = 0x5000;
            _buying[_member] = true;
            ShowBuying();
        }

        var member = _page.HeldRow(BuySellPage.MemberAt);
        if (member is { } portrait)
        {
            // The sheet draws over this screen, so everything is repainted after it returns.
            _screens.CharacterSheet(portrait);
            Redraw();
            _page.WaitForRelease();
        }

        return key;
    }

    void HandleKey(int key)
    {
        // Thrown from inside Run's try, so the finally still restores the leader.
        if (key == 0x1000) throw new QuitGameException();

        if (BuySellPage.Is(key, 'P')) Purchase();
        else if (BuySellPage.Is(key, 'S')) Sell();
        else if (BuySellPage.Is(key, 'D')) DropFromLeader();
        else if (BuySellPage.Is(key, 'B')) BarterForTheNextMember();
        else if (key == 0x4800) MoveUp();
        else if (key == 0x5000) MoveDown();
        else if (key is >= 0x5E00 and <= 0x6200 && (key & 0xff) == 0)
            ChooseLeader((key >> 8) - 0x5e);
        else if (key is 0x4b00 or 0x4d00) SwitchLists();
    }

    void Purchase()
    {
        // Ignored in sell mode or when the shop has nothing listed.
        if (!_buying[_member] || _stock.Codes.Count == 0) return;
        int item = _shopTop + _shopRow;
        // An index past the stock list is looked up in the page's shared listing instead.
        int code = item < _stock.Codes.Count
            ? _stock.Codes[item]
            : _page.BarterListing[item];
        int newCount = Trading.Buy(_state, _shop, _member, code);
        // A negative result means no sale took place; purse and pack are left undrawn.
        if (newCount < 0) return;
        RedrawPurse();
        _packCount[_member] = newCount;
        DrawPackItems();
        _page.Light(BuySellPage.UpperX - 3, _shopRow * 8 + 85, 95);
    }

    void Sell()
    {
        if (_buying[_member] || _packCount[_member] == 0) return;
        int index = _packRow[_member] + _packTop[_member];
        int newCount = Trading.Sell(_state, _member, index);
        if (newCount < 0) return;
        RedrawPurse();
        _packCount[_member] = newCount;
        // When the sold stack was the last line and is now gone, the view steps back. Example: 5
        // stacks, top 1, row 3 gives index 4; after it sells out 4 remain, so top becomes 0 and
        // row 3 now points at index 3.
        if (index >= newCount)
        {
            if (_packTop[_member] != 0) _packTop[_member]--;
            else if (_packRow[_member] != 0) _packRow[_member]--;
        }
        DrawPackItems();
        _page.Light(BuySellPage.LowerX - 3, _packRow[_member] * 8 + 147, 185);
    }

    void DropFromLeader()
    {
        // Works on the lower list's cursor; nothing happens in purchase mode.
        int index = _packRow[_member] + _packTop[_member];
        if (_buying[_member]) return;
        _packCount[_member] = Inventory.TakeAt(_state, _member, index);
        DrawPackItems();
        _page.Light(BuySellPage.UpperX - 5, _packRow[_member] * 8 + 27, 95);
    }

    void BarterForTheNextMember()
    {
        _page.DrawParty(Party);
        // Steps through slots 0 to 4 with wrap-around, skipping empty ones: from slot 4 the next
        // tried is (4+1)%5 = 0.
        do _member = (_member + 1) % 5; while (Party.PresentMember(_member) is null);
        Redraw();
        _page.Recolor(BuySellPage.UpperX - 5, 51, 200, 9, BuySellPage.Ink, BuySellPage.Lit);
    }

    void MoveUp()
    {
        if (_buying[_member]) _shopRow--;
        else _packRow[_member]--;

        // At the top row with lines scrolled off above, the row is put back to 0 and the list
        // scrolls one line up instead.
        if (_buying[_member] && _shopRow < 0 && _shopTop > 0)
        {
            _shopRow++;
            _shopTop--;
            DrawShopItems();
            _page.Light(BuySellPage.UpperX - 3, _shopRow * 8 + 85, 185);
            return;
        }
        if (!_buying[_member] && _packRow[_member] < 0 && _packTop[_member] > 0)
        {
            _packRow[_member]++;
            _packTop[_member]--;
            DrawPackItems();
            _page.Light(BuySellPage.LowerX - 3, _packRow[_member] * 8 + 147, 185);
            return;
        }
        // Otherwise both cursors are clamped at 0; clamping the list not in use changes nothing,
        // since it was not moved.
        _shopRow = Math.Max(_shopRow, 0);
        _packRow[_member] = Math.Max(_packRow[_member], 0);
        _page.Recolor(60, 85, 259, 105, BuySellPage.Lit, 8);
        if (_buying[_member]) _page.Light(BuySellPage.UpperX - 3, _shopRow * 8 + 85, 195);
        else _page.Light(BuySellPage.LowerX - 3, _packRow[_member] * 8 + 147, 185);
    }

    void MoveDown()
    {
        if (_buying[_member]) _shopRow++;
        else _packRow[_member]++;

        // Moving past row 3 scrolls only while items remain below. Example: 6 items, top 0, row 3
        // becomes row 4; 0+4 < 6, so row returns to 3 and top becomes 1.
        if (_buying[_member] && _shopRow >= 4 && _shopTop + _shopRow < _stock.Codes.Count)
        {
            _shopRow--;
            _shopTop++;
            DrawShopItems();
            _page.Light(BuySellPage.UpperX - 3, _shopRow * 8 + 85, 185);
            return;
        }
        if (!_buying[_member] && _packRow[_member] >= 4
            && _packRow[_member] + _packTop[_member] < _packCount[_member])
        {
            _packRow[_member]--;
            _packTop[_member]++;
            DrawPackItems();
            _page.Light(BuySellPage.LowerX - 3, _packRow[_member] * 8 + 147, 185);
            return;
        }
        // On a list shorter than four lines the cursor is kept on the last item shown.
        if (_shopRow >= _stock.Codes.Count) _shopRow--;
        // The pack's row is kept at 0 or above, so an empty pack still leaves row 0.
        if (_packRow[_member] >= _packCount[_member] && _packRow[_member] > 0) _packRow[_member]--;
        _shopRow = Math.Min(_shopRow, 3);
        _packRow[_member] = Math.Min(_packRow[_member], 3);
        _page.Recolor(60, 85, 259, 110, BuySellPage.Lit, 8);
        if (_buying[_member]) _page.Light(BuySellPage.UpperX - 3, _shopRow * 8 + 85, 200);
        else _page.Light(BuySellPage.LowerX - 3, _packRow[_member] * 8 + 147, 200);
    }

    void ChooseLeader(int member)
    {
        // A key for an empty slot does nothing; a valid pick also flips the list in use.
        if (Party.PresentMember(member) is null) return;
        Party.LeaderIndex = member;
        _page.DrawParty(Party);
        SwitchLists();
    }

    // Left/right arrow: the lit row moves to the other list and the menu
    // shows the new mode.
    void SwitchLists()
    {
        // The mode flag is flipped only after the old row is unlit and the new one lit, since both
        // branches read it to choose the list.
        if (_buying[_member])
        {
            ShowSelling();
            _page.Unlight(BuySellPage.UpperX - 3, _shopRow * 8 + 85, 185);
            _page.Light(BuySellPage.LowerX - 3, _packRow[_member] * 8 + 147, 185);
            _buying[_member] = false;
        }
        else
        {
            ShowBuying();
            _page.Unlight(BuySellPage.LowerX - 3, _packRow[_member] * 8 + 147, 185);
            _page.Light(BuySellPage.UpperX - 3, _shopRow * 8 + 85, 185);
            _buying[_member] = true;
        }
    }

    void ShowBuying()
    {
        // The sell entry goes faded and the purchase one is inked.
        _page.Text(BuySellPage.MenuX, 35, SellLine, BuySellPage.Faded);
        _page.Text(BuySellPage.MenuX, BuySellPage.MenuY, PurchaseLine, BuySellPage.Ink);
        _page.Text(BuySellPage.MenuX, 43, BlankLine, BuySellPage.Faded);
    }

    void ShowSelling()
    {
        // The purchase entry goes faded and the sell one is inked.
        _page.Text(BuySellPage.MenuX, BuySellPage.MenuY, PurchaseLine, BuySellPage.Faded);
        _page.Text(BuySellPage.MenuX, 43, BlankLine, BuySellPage.Faded);
        _page.Text(BuySellPage.MenuX, 35, SellLine, BuySellPage.Ink);
    }

    // The whole screen laid out when it opens, with the shop's stock read.
    void DrawScreen()
    {
        _page.DrawBackground(Party);
        _page.Text(73, 9, PurseLine(), 8);
        _page.Text(73, 18, BartersLine(), 8);

        _page.Text(BuySellPage.MenuX, BuySellPage.MenuY, PurchaseLine, BuySellPage.Ink);
        _page.Text(BuySellPage.MenuX, 35, SellLine, BuySellPage.Faded);
        _page.Text(BuySellPage.MenuX, 43, BlankLine, BuySellPage.Faded);
        DrawMenuTail();

        _page.Text(129, 131, Party.Slot(_member).ShortName + " currently has...", BuySellPage.Ink);
        var pack = PackOf(_member);
        for (int row = 0; row < 4 && row < pack.Count; row++)
            _page.Text(117, 147 + row * 8, PackLine(pack[row]), BuySellPage.Ink);

        // The stock is read here only; later redraws reuse _stock and ask Trading for current
        // prices instead of the listed ones.
        _stock = Trading.Stock(_state, _shop);
        // Copies no more codes than the shared listing holds.
        for (int i = 0; i < _stock.Codes.Count && i < _page.BarterListing.Length; i++)
            _page.BarterListing[i] = _stock.Codes[i];
        for (int i = _shopTop; i < _shopTop + 4 && i < _stock.ListedPrices.Count; i++)
        {
            int code = _stock.Codes[i];
            _page.Text(85, (i - _shopTop) * 8 + 85,
                ShopLine(code, _stock.ListedPrices[i], wide: true), BuySellPage.Ink);
        }
        _page.Light(83, 85, 184);
        // Purchase, Sell and the arrows rely on this length until Trading returns a new one.
        _packCount[_member] = pack.Count;   // the length the arrows clamp to
    }

    void Redraw()
    {
        _page.DrawBackground(Party);
        _page.Text(73, 9, PurseLine(), 8);
        _page.Text(78, 18, BartersLine(), 8);
        // Unlike DrawScreen, the menu and highlight follow the member's current mode and scroll
        // position.
        _page.Text(BuySellPage.MenuX, BuySellPage.MenuY, PurchaseLine,
            _buying[_member] ? BuySellPage.Ink : BuySellPage.Faded);
        _page.Text(BuySellPage.MenuX, 35, SellLine,
            _buying[_member] ? BuySellPage.Faded : BuySellPage.Ink);
        _page.Text(BuySellPage.MenuX, 43, BlankLine, BuySellPage.Faded);
        DrawMenuTail();

        _page.Text(129, 131, Party.Slot(_member).ShortName + " has...", BuySellPage.Ink);
        var pack = PackOf(_member);
        for (int row = _packTop[_member]; row < _packTop[_member] + 4 && row < pack.Count; row++)
            _page.Text(117, (row - _packTop[_member]) * 8 + 147, PackLine(pack[row]), BuySellPage.Ink);

        for (int row = _shopTop; row < _shopTop + 4 && row < _stock.Codes.Count; row++)
        {
            int code = _stock.Codes[row];
            _page.Text(85, (row - _shopTop) * 8 + 85,
                ShopLine(code, Trading.BuyPrice(_state, _shop, code), wide: true), BuySellPage.Ink);
        }
        // The lit row follows whichever list the member is using.
        if (_buying[_member]) _page.Light(82, _shopRow * 8 + 85, 185);
        else _page.Light(114, _packRow[_member] * 8 + 147, 185);
        _packCount[_member] = pack.Count;   // the length the arrows clamp to
    }

    void DrawMenuTail()
    {
        _page.Text(BuySellPage.MenuX, 51, "\u008C B\u00FFarter for another person", BuySellPage.Ink);
        _page.Text(BuySellPage.MenuX, 59, "\u008C L\u00FFeave", BuySellPage.Ink);
        _page.Text(122, 69, $"The {_shop.Name} offers...", BuySellPage.Ink);
    }

    void DrawPackItems()
    {
        // Text paints glyphs without erasing, so the old four rows (4 × 8 = 32 pixels high) are
        // restored from the picture first.
        _page.Restore(BuySellPage.LowerX - 3, 147, 182, 32);
        var pack = PackOf(_member);
        for (int row = _packTop[_member]; row < _packTop[_member] + 4 && row < pack.Count; row++)
            _page.Text(117, (row - _packTop[_member]) * 8 + 147, PackLine(pack[row]), BuySellPage.Ink);
    }

    void DrawShopItems()
    {
        _page.Restore(BuySellPage.UpperX - 3, 85, 185, 32);
        for (int row = _shopTop; row < _shopTop + 4 && row < _stock.Codes.Count; row++)
        {
            int code = _stock.Codes[row];
            _page.Text(85, (row - _shopTop) * 8 + 85,
                ShopLine(code, Trading.BuyPrice(_state, _shop, code), wide: false), BuySellPage.Ink);
        }
    }

    void RedrawPurse()
    {
        // Clears the old purse line before the new total is printed over it.
        _page.Restore(73, 9, 238, 9);
        _page.Text(73, 9, PurseLine(), 8);
    }

    // "X holds the purse of ...": the party's money in each coin and in
    // pfennigs altogether.
    string PurseLine()
    {
        var gold = Party.Purse;
        // The total is cast to uint before formatting, and Invariant keeps digits free of
        // locale-specific formatting.
        return Invariant($"{Party.Slot(Leader).ShortName} holds the purse of {gold.Florins}fl, {gold.Groschen}gr, {gold.Pfennigs}pf ({(uint)gold.TotalPfennigs}pf).");
    }

    // The leader barters for themself, or for the member named.
    string BartersLine()
    {
        var leader = Party.Slot(Leader);
        string who = Party.Slot(_member).ShortName;
        // The pronoun comes from the leader, who does the bartering, while the name is the member
        // bartered for.
        return Leader == _member
            ? $"{who} barters for {(leader.IsFemale ? "herself" : "himself")} to the {_shop.Name}"
            : $"{(leader.IsFemale ? "She" : "He")} barters for {who} to the {_shop.Name}";
    }

    // A pack row: the sell price each, the name, the count and the quality.
    string PackLine(ItemStack stack)
    {
        // Only the low 12 bits of the stack's code are used for the price and item lookups.
        int code = stack.Code & 0xfff;
        // The sell price is cut to 16 bits and printed five wide.
        ushort each = (ushort)Trading.SellPrice(_state, code, stack.Quality);
        return Invariant(
            $"{each,5}pf  {_state.Item(code).Name}  ({stack.Count,3}) {stack.Quality,2}q");
    }

    // A shop row: the price, the name, the quality offered and the weight.
    string ShopLine(int code, int price, bool wide)
    {
        var record = _state.Item(code);
        string amount = wide
            ? Invariant($"{(ushort)price,5}")
            : Invariant($"{(short)price,3}");
        // The weight is cast to a signed byte before printing three wide.
        return Invariant($"{amount}pf  {record.Name}  {Trading.OfferedQuality(_state, _shop, code),3}q  {(sbyte)record.Weight,3}lbs");
    }

    /// <summary>
    /// Formats every embedded value with the invariant culture, so output is the same on any
    /// machine locale.
    /// </summary>
    static string Invariant(System.FormattableString text)
        => text.ToString(CultureInfo.InvariantCulture);
}
