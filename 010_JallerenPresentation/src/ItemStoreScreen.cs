/*
 * Runs the screen where items move between a party member's pack and the cache at the current
 * location. Run opens the cache through DrawScreen and loops on keys from KeyAfterTheMouse;
 * MouseStep turns clicks into keys or direct cursor moves, and HandleKey dispatches the keys. When
 * the loop ends, Run closes the cache and restores the leader. Each member keeps its own cursor
 * state in parallel arrays. Both lists show four rows at a time, and Put, Get and the Move methods
 * keep row plus top inside the lists and repaint only what they change.
 */
namespace Jalleren.Presentation;

public sealed class ItemStoreScreen
{
    private BuySellPage _page;
    private Jalleren.Core.GameState _state;
    private Jalleren.Cards.IGameScreens _screens;
    private const string GetLine = "\u008C Gÿet an item from cache";
    private const string PutLine = "\u008C Pÿut an item into cache";
    /// <summary>
    /// Indexed by party member, indices 0 to 4. The entries persist when ShowTheNextMember switches
    /// members, so each member keeps its own scroll position and cursor.
    /// </summary>
    private readonly int[] _packCount = new int[5];
    /// <summary>
    /// True when the cache list is the active one for that member, false when the pack list is.
    /// </summary>
    private readonly bool[] _usingStore = new bool[5];
    /// <summary>
    /// Index of the first visible item; the matching _packRow value is the highlighted row within
    /// the window, 0 to 3, so the item under the cursor is top plus row.
    /// </summary>
    private readonly int[] _packTop = new int[5];
    private readonly int[] _storeTop = new int[5];
    private readonly int[] _packRow = new int[5];
    private readonly int[] _storeRow = new int[5];
    /// <summary>
    /// Replaced in DrawScreen by the table from ItemStores.Open, and handed back to
    /// ItemStores.Close when Run ends.
    /// </summary>
    private Jalleren.Core.Items.StoreTable _store = new Jalleren.Core.Items.StoreTable();
    private int _member;
    public ItemStoreScreen(BuySellPage page, Jalleren.Core.GameState state, Jalleren.Cards.IGameScreens screens)
    {
        _page = page;
        _state = state;
        _screens = screens;
    }
    private Jalleren.Core.Characters.Party Party => _state.Party;
    private int Member => _member;
    private Jalleren.Core.Characters.Pack PackOf(int member)
    {
        return Party.Slot(member).Pack;
    }
    public void Run()
    {
        Jalleren.Core.World.Location here = _state.Here;
        if (here == null)
        {
            return;
        }
        // The leader index is saved here and put back in the finally block.
        int leaderIndex = Party.LeaderIndex;
        _member = Party.LeaderIndex;
        DrawScreen(here);
        _page.WaitForRelease();
        using GameUi.SelectionListScope selectionListScope = _page.Ui.UseSelectionList(() => true);
        int lit = -1;
        try
        {
            while (true)
            {
                // A key of 0 means nothing happened on this pass and is skipped below.
                int key = _page.KeyAfterTheMouse(MouseStep(ref lit), null);
                // 283 (Esc, the last entry in MenuKeys) or L leaves the screen, as the Leave line shows.
                if (key == 283 || BuySellPage.Is(key, 'L'))
                {
                    break;
                }
                if (key != 0)
                {
                    HandleKey(key);
                }
            }
        }
        finally
        {
            // Runs even when a QuitGameException leaves the loop, so the cache is closed and the
            // leader restored before the exception propagates.
            _state.ItemStores.Close(here, _store, _state.Behaviour, _state.Locations);
            Party.LeaderIndex = leaderIndex;
        }
    }
    /// <summary>
    /// Starts from the key that MenuStep derives from menu clicks, then checks row clicks, arrows
    /// and member clicks in that order. A held arrow replaces the key with 18432 or 20480, the
    /// codes HandleKey treats as MoveUp and MoveDown, and also sets which list moves. Row clicks
    /// act directly and leave the key unchanged.
    /// </summary>
    private int MouseStep(ref int lit)
    {
        int key = _page.MenuStep(ref lit, MenuKeys, 8);
        int? row = _page.HeldRow(BuySellPage.LowerRowAt);
        if (row.HasValue)
        {
            int packRow = row.GetValueOrDefault();
            _usingStore[Member] = false;
            _packRow[Member] = packRow;
            ShowPacking();
            // Recolor resets the list area before Light marks the clicked row.
            _page.Recolor(60, 85, 250, 120, 9, 8);
            _page.Light(114, _packRow[Member] * 8 + 147, 250, 8);
            _page.WaitForRelease();
        }
        row = _page.HeldRow(BuySellPage.UpperRowAt);
        if (row.HasValue)
        {
            int storeRow = row.GetValueOrDefault();
            _usingStore[Member] = true;
            _storeRow[Member] = storeRow;
            ShowGetting();
            _page.Recolor(60, 85, 250, 120, 9, 8);
            _page.Light(82, _storeRow[Member] * 8 + 85, 250, 8);
            _page.WaitForRelease();
        }
        if (_page.Held(BuySellPage.OnLowerUpArrow))
        {
            _page.WaitForRelease();
            key = 18432;
            _usingStore[Member] = false;
        }
        if (_page.Held(BuySellPage.OnLowerDownArrow))
        {
            _page.WaitForRelease();
            key = 20480;
            _usingStore[Member] = false;
        }
        if (_page.Held(BuySellPage.OnUpperUpArrow))
        {
            _page.WaitForRelease();
            key = 18432;
            _usingStore[Member] = true;
        }
        if (_page.Held(BuySellPage.OnUpperDownArrow))
        {
            _page.WaitForRelease();
            key = 20480;
            _usingStore[Member] = true;
        }
        // Clicking a member opens that member's sheet and then repaints the whole screen; the
        // shown member does not change.
        row = _page.HeldRow(BuySellPage.MemberAt);
        if (row.HasValue)
        {
            int member = row.GetValueOrDefault();
            _screens.CharacterSheet(member);
            Redraw();
            _page.WaitForRelease();
        }
        return key;
    }
    private void HandleKey(int key)
    {
        // Unlike the other keys, 4096 ends the game here at once, with no prompt.
        if (key == 4096)
        {
            throw new QuitGameException();
        }
        if (BuySellPage.Is(key, 'P'))
        {
            Put();
        }
        else if (BuySellPage.Is(key, 'D'))
        {
            DropFromLeader();
        }
        else if (BuySellPage.Is(key, 'G'))
        {
            Get();
        }
        else if (BuySellPage.Is(key, 'C'))
        {
            ShowTheNextMember();
        }
        else if (key == 18432)
        {
            MoveUp();
        }
        else if (key == 19200 || key == 19712)
        {
            SwitchLists();
        }
        else if (key == 20480)
        {
            MoveDown();
        }
    }
    private void Put()
    {
        // Absolute pack index: the visible row plus the scroll top.
        int index = _packRow[Member] + _packTop[Member];
        if (!_usingStore[Member] && PackOf(Member).Stacks != 0)
        {
            if (!Jalleren.Core.Rules.Storing.CanPut(_state, _state.Here, _store, Member, index))
            {
                _page.ShowMessage("The innkeeper has no room for more.");
                return;
            }
            // Storing.Put returns the pack's new count. If the item removed was the last one,
            // index now equals that count, and the cursor steps back by scrolling first, otherwise
            // by moving the row. For example, count 3, top 0 and row 2 becomes count 2 and row 1.
            _packCount[Member] = Jalleren.Core.Rules.Storing.Put(_state, _store, Member, index);
            if (index >= _packCount[Member])
            {
                if (_packTop[Member] != 0)
                {
                    _packTop[Member]--;
                }
                else if (_packRow[Member] != 0)
                {
                    _packRow[Member]--;
                }
            }
            DrawStoreItems();
            DrawPackItems();
            _page.Light(114, _packRow[Member] * 8 + 147, 185, 8);
        }
    }
    private void DropFromLeader()
    {
        int index = _packRow[Member] + _packTop[Member];
        if (!_usingStore[Member])
        {
            // Uses the shown member's pack with the shown member's cursor index. TakeAt returns the
            // new count.
            _packCount[Member] = Jalleren.Core.Rules.Inventory.TakeAt(_state, Member, index);
            DrawPackItems();
            _page.Light(80, _packRow[Member] * 8 + 27, 95, 8);
        }
    }
    private void Get()
    {
        int index = _storeTop[Member] + _storeRow[Member];
        if (_usingStore[Member] && _store.Count != 0)
        {
            // Storing.Get returns the new pack count. The cursor correction below compares against
            // the cache count after removal, just as Put does for the pack.
            _packCount[Member] = Jalleren.Core.Rules.Storing.Get(_state, _store, Member, index);
            if (index >= _store.Count)
            {
                if (_storeTop[Member] != 0)
                {
                    _storeTop[Member]--;
                }
                else if (_storeRow[Member] != 0)
                {
                    _storeRow[Member]--;
                }
            }
            DrawStoreItems();
            DrawPackItems();
            _page.Light(82, _storeRow[Member] * 8 + 85, 95, 8);
        }
    }
    private void ShowTheNextMember()
    {
        _page.DrawParty(Party);
        // Max(1, …) avoids a modulo by zero when the member list is empty. The search starts at
        // the member after the current one: with 4 members and current member 3, member 0 is tried
        // next. Members who are not present are skipped.
        int count = System.Math.Max(1, Party.Members.Count);
        do
        {
            _member = (_member + 1) % count;
        }
        while (Party.PresentMember(_member) == null);
        Redraw();
        _page.Recolor(80, 51, 200, 9, 8, 9);
    }
    /// <summary>
    /// Moves the active cursor one row up. If that leaves the window while earlier items exist, the
    /// row is restored and the list scrolls up instead. Otherwise both rows are clamped at 0 and
    /// the highlight is redrawn.
    /// </summary>
    private void MoveUp()
    {
        if (_usingStore[Member])
        {
            _storeRow[Member]--;
        }
        else
        {
            _packRow[Member]--;
        }
        if (_usingStore[Member] && _storeRow[Member] < 0 && _storeTop[Member] > 0)
        {
            _storeRow[Member]++;
            _storeTop[Member]--;
            DrawStoreItems();
            _page.Light(82, _storeRow[Member] * 8 + 85, 185, 8);
            return;
        }
        if (!_usingStore[Member] && _packRow[Member] < 0 && _packTop[Member] > 0)
        {
            _packRow[Member]++;
            _packTop[Member]--;
            DrawPackItems();
            _page.Light(114, _packRow[Member] * 8 + 147, 185, 8);
            return;
        }
        _storeRow[Member] = System.Math.Max(_storeRow[Member], 0);
        _packRow[Member] = System.Math.Max(_packRow[Member], 0);
        _page.Recolor(60, 85, 259, 105, 9, 8);
        if (_usingStore[Member])
        {
            _page.Light(82, _storeRow[Member] * 8 + 85, 195, 8);
        }
        else
        {
            _page.Light(114, _packRow[Member] * 8 + 147, 185, 8);
        }
    }
    /// <summary>
    /// Mirrors MoveUp. A row of 4 scrolls when more items follow; otherwise the row is stepped back
    /// from past the list end and capped at 3. For example, 6 pack items with top 2 and row 3 gives
    /// row 4; 2 + 4 is not below 6, so there is no scroll, and the cap returns the row to 3.
    /// </summary>
    private void MoveDown()
    {
        if (_usingStore[Member])
        {
            _storeRow[Member]++;
        }
        else
        {
            _packRow[Member]++;
        }
        if (_usingStore[Member] && _storeRow[Member] >= 4 && _storeTop[Member] + _storeRow[Member] < _store.Count)
        {
            _storeRow[Member]--;
            _storeTop[Member]++;
            DrawStoreItems();
            _page.Light(82, _storeRow[Member] * 8 + 85, 185, 8);
            return;
        }
        if (!_usingStore[Member] && _packRow[Member] >= 4 && _packTop[Member] + _packRow[Member] < _packCount[Member])
        {
            _packRow[Member]--;
            _packTop[Member]++;
            DrawPackItems();
            _page.Light(114, _packRow[Member] * 8 + 147, 185, 8);
            return;
        }
        // These corrections apply to both lists, not only the active one.
        if (_storeRow[Member] >= _store.Count)
        {
            _storeRow[Member]--;
        }
        if (_packCount[Member] <= _packRow[Member])
        {
            _packRow[Member]--;
        }
        _storeRow[Member] = System.Math.Min(_storeRow[Member], 3);
        _packRow[Member] = System.Math.Min(_packRow[Member], 3);
        _page.Recolor(60, 85, 259, 110, 9, 8);
        if (_usingStore[Member])
        {
            _page.Light(82, _storeRow[Member] * 8 + 85, 200, 8);
        }
        else
        {
            _page.Light(114, _packRow[Member] * 8 + 147, 200, 8);
        }
    }
    /// <summary>
    /// The cache list can become active only when it holds items; switching back to the pack is
    /// always allowed.
    /// </summary>
    private void SwitchLists()
    {
        if (_usingStore[Member])
        {
            ShowPacking();
            _page.Unlight(82, _storeRow[Member] * 8 + 85, 185, 8);
            _page.Light(114, _packRow[Member] * 8 + 147, 185, 8);
            _usingStore[Member] = false;
        }
        else if (_store.Count != 0)
        {
            ShowGetting();
            _page.Unlight(114, _packRow[Member] * 8 + 147, 185, 8);
            _page.Light(82, _storeRow[Member] * 8 + 85, 185, 8);
            _usingStore[Member] = true;
        }
    }
    /// <summary>
    /// Swaps the colour arguments of the two lines: 7 on Get and 8 on Put here, and the reverse in
    /// ShowGetting.
    /// </summary>
    private void ShowPacking()
    {
        _page.Text(80, 27, GetLine, 7);
        _page.Text(80, 35, PutLine, 8);
    }
    private void ShowGetting()
    {
        _page.Text(80, 35, PutLine, 7);
        _page.Text(80, 27, GetLine, 8);
    }
    /// <summary>
    /// Must run before anything reads _store, because the cache is opened here. The pack is listed
    /// from its first item, the highlight starts on the top pack row, and _packCount is
    /// initialised.
    /// </summary>
    private void DrawScreen(Jalleren.Core.World.Location place)
    {
        _page.DrawBackground(Party, true);
        _page.Text(73, 9, PurseLine(), 8);
        _page.Text(80, 27, GetLine, 7);
        _page.Text(80, 35, PutLine, 8);
        DrawMenuTail();
        _page.Text(107, 69, "The cache contains...", 8);
        _page.Text(119, 131, Party.Slot(Member).ShortName + " currently has...", 8);
        Jalleren.Core.Characters.Pack pack = PackOf(Member);
        for (int i = 0; i < 4 && i < pack.Count; i++)
        {
            // Item codes are masked to their low 12 bits before the lookup; cache entries passed
            // through StoreLine are not masked.
            _page.Text(117, 147 + i * 8, ItemLine(pack[i].Code & 0xFFF, pack[i].Count, pack[i].Quality, "-Qual"), 8);
        }
        _store = _state.ItemStores.Open(place.CacheHandle, _state.StoreTable);
        for (int j = 0; j < _store.Count && j < 4; j++)
        {
            _page.Text(85, (j - _storeTop[Member]) * 8 + 85, StoreLine(_store[j]), 8);
        }
        _page.Light(115, 147, 183, 8);
        _packCount[Member] = pack.Count;
    }
    /// <summary>
    /// Full repaint for the current member using its saved scroll and cursor, called after a member
    /// switch or a sheet click. It also re-reads _packCount from the pack.
    /// </summary>
    private void Redraw()
    {
        _page.DrawBackground(Party, true);
        _page.Text(73, 9, PurseLine(), 8);
        _page.Text(80, 27, GetLine, _usingStore[Member] ? ((byte)8) : ((byte)7));
        _page.Text(80, 35, PutLine, _usingStore[Member] ? ((byte)7) : ((byte)8));
        DrawMenuTail();
        _page.Text(87, 69, "The cache contains...", 8);
        _page.Text(119, 131, Party.Slot(Member).ShortName + " has...", 8);
        Jalleren.Core.Characters.Pack pack = PackOf(Member);
        for (int i = _packTop[Member]; i < _packTop[Member] + 4 && i < pack.Count; i++)
        {
            _page.Text(117, (i - _packTop[Member]) * 8 + 147, ItemLine(pack[i].Code & 0xFFF, pack[i].Count, pack[i].Quality, "-Qual"), 8);
        }
        for (int j = _storeTop[Member]; j < _store.Count && j < _storeTop[Member] + 4; j++)
        {
            _page.Text(85, (j - _storeTop[Member]) * 8 + 85, StoreLine(_store[j]), 8);
        }
        if (_usingStore[Member])
        {
            _page.Light(82, _storeRow[Member] * 8 + 85, 183, 8);
        }
        else
        {
            _page.Light(114, _packRow[Member] * 8 + 147, 183, 8);
        }
        _packCount[Member] = pack.Count;
    }
    private void DrawMenuTail()
    {
        _page.Text(80, 43, "\u008C Cÿache another person's items", 8);
        _page.Text(80, 51, "\u008C Lÿeave", 8);
    }
    private void DrawPackItems()
    {
        // Restores the pack area, 32 high for four rows of 8, before writing the visible items.
        _page.Restore(114, 147, 182, 32);
        Jalleren.Core.Characters.Pack pack = PackOf(Member);
        for (int i = _packTop[Member]; i < _packTop[Member] + 4 && i < pack.Count; i++)
        {
            _page.Text(117, (i - _packTop[Member]) * 8 + 147, ItemLine(pack[i].Code & 0xFFF, pack[i].Count, pack[i].Quality, "q"), 8);
        }
    }
    private void DrawStoreItems()
    {
        _page.Restore(82, 85, 182, 32);
        for (int i = _storeTop[Member]; i < _storeTop[Member] + 4 && i < _store.Count; i++)
        {
            _page.Text(85, (i - _storeTop[Member]) * 8 + 85, StoreLine(_store[i]), 8);
        }
    }
    private string PurseLine()
    {
        // Names the leader, not the member currently shown.
        Jalleren.Core.Economy.Money purse = Party.Purse;
        return Invariant($"{Party.Slot(Party.LeaderIndex).ShortName} holds the purse of {purse.Florins}fl, {purse.Groschen}gr, {purse.Pfennigs}pf.");
    }
    private string StoreLine(Jalleren.Core.Items.StoredItem entry)
    {
        // Count and quality are cast to sbyte, so a stored 200 shows as -56.
        return ItemLine(entry.Code, (sbyte)entry.Count, (sbyte)entry.Quality, "-Qual");
    }
    private string ItemLine(int code, int count, int quality, string qualityWord)
    {
        // Count is right-aligned in 3 places and quality in 2: a name Rope with 5, 3 and "-Qual"
        // gives "Rope  (  5)  3-Qual".
        return Invariant($"{_state.Item(code).Name}  ({count,3}) {quality,2}{qualityWord}");
    }
    /// <summary>
    /// Formats with the invariant culture, so the numbers look the same whatever the system culture
    /// is.
    /// </summary>
    private static string Invariant(System.FormattableString text)
    {
        return text.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
    private static readonly int[] MenuKeys = [8775, 6480, 11843, 283];
}
