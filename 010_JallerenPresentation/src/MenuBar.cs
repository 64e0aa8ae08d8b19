using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jalleren.Core;
using Jalleren.Presentation.Graphics;

namespace Jalleren.Presentation;

/**
 * The ingame menu bar: the pulldown strip along the top of the ingame screen
 * plus its dropdowns, drawn over the framed ingame view.  The bar stays up
 * while the right button is held or the keyboard drives it; when it closes,
 * the item under the cursor runs.
 */
public sealed class MenuBar
{
	const int WindowX = 60, BarWidth = 260, BarHeight = 12, RowHeight = 8;
	const byte BoxColor = 128, Enabled = 0, Disabled = 7, Lit = 9;

	private readonly GameUi _ui;
	private readonly Canvas _canvas;
	private readonly int[] _x0, _x1;
	private bool _drawn;
	private int _lit = -1, _litX0, _litX1, _itemRow = -1;
	private bool _dropdownOpen = false, _submenuOpen = false;
	/// <summary>
	/// NoRow differs from -1 and fails every &gt;= 0 check.
	/// </summary>
	private int _subRow = NoRow, _subParent = NoRow;   // _subParent is in item units
	private bool _overItem = false;   // The cursor is over a dropdown item; RMB chooses.
	private bool _overSub = false;    //  ...or over the open submenu.
	// The open dropdown: its rows span [_ddX.._ddRight], _ddWidth wide in all,
	// from y=11 down to Bottom (its shadow included).
	private int _ddX, _ddRight, _ddKeyX, _ddWidth, _ddBottom, _ddCount;
	// The open submenu: its rows span [_sX.._sRight], _sWidth wide in all, from
	// y=_sY down to Bottom (its shadow included).
	private int _sX, _sRight, _sCountWidth, _sTextX, _sKeyX, _sWidth, _sY, _sBottom, _sCount;
	private SavedRegion? _underBar, _underDropdown, _underSubmenu;
  // Keyboard driving, while _keyboard is on.
	private bool _keyboard = false;
	private int _kbMenu = 0, _kbItem = -1, _kbSub = -1;
	private bool _running = false;
	private int _unfold = 0;
	private int _itemFont = 3;

	/** True while the menu bar is on screen. */
	public bool Shown => _drawn;

  /**
   * Runs the bar keyboard-driven from the given menu, walking into it first:
   * its title, then its first item, then that item's first submenu row.
   */
	public void RunUnfolded(int menu)
	{
		// Each of the next three Pointer calls unfolds one level before the arrows act.
		_keyboard = true; _kbMenu = menu; _kbItem = -1; _kbSub = -1; _unfold = 3;
		Run(false);
	}

  // The cursor's position codes.
	const int NoRow = -99;   // No submenu row is lit.

	/**
	 * The menus.  `HasItems` says whether the menu opens a dropdown at all.
	 */
	public sealed record Menu(string Title, bool HasItems,
		IReadOnlyList<Item> Items, Func<int>? HasItemsState = null,
		Func<int>? BeforeItems = null)
	{
		// How moving onto the menu opens it: a dropdown (1), or nothing (2).
		public int Opens => HasItemsState?.Invoke() ?? (HasItems ? 1 : 2);
	}

	/**
	 * A dropdown item.  An empty `Key` draws nothing in that column.  `On` is 1
	 * for an enabled item and 2 for a disabled one, drawn dim and inert; a
	 * `State` overrides it.  `SubMenu` is the rows `Subs` builds, else `Sub`.
	 */
	public sealed record Item(Func<string> Text, bool Enabled, string Key,
		Action Run, IReadOnlyList<SubItem>? Sub = null, Func<int>? State = null,
		Func<IReadOnlyList<SubItem>>? Subs = null)
	{
		/// <summary>
		/// State overrides Enabled. The keyboard and Choose treat only 1 as enabled and only 2 as
		/// skippable.
		/// </summary>
		public int On => State?.Invoke() ?? (Enabled ? 1 : 2);

		/// <summary>
		/// Subs, when given, is called on every read.
		/// </summary>
		public IReadOnlyList<SubItem>? SubMenu => Subs != null ? Subs() : Sub;
	}
	/** A submenu row: its text, key and count. */
	public sealed record SubItem(Func<string> Text, bool Enabled, string Key,
		int Count, Action Run, Func<int>? State = null)
	{
		public int On => State?.Invoke() ?? (Enabled ? 1 : 2);
	}

	public MenuBar(GameUi ui, IReadOnlyList<Menu> menus)
	{
		_ui = ui;
		_canvas = ui.Canvas;
		Menus = menus;
		_x0 = new int[menus.Count];
		_x1 = new int[menus.Count];
	}

	public IReadOnlyList<Menu> Menus { get; }

	public static MenuBar ForGame(GameUi ui, GameState state, GameOptions options,
		HotKeys keys)
	{
		var difficulty = new List<SubItem>
		{
			new(() => $"{Gc(state.Difficulty == Difficulty.Basic)}Basic",
				true, "", 0, () => keys.SetDifficulty(Difficulty.Basic)),
			new(() => $"{Gc(state.Difficulty == Difficulty.Standard)}Standard",
				true, "", 0, () => keys.SetDifficulty(Difficulty.Standard)),
			new(() => $"{Gc(state.Difficulty == Difficulty.Expert)}Expert",
				true, "", 0, () => keys.SetDifficulty(Difficulty.Expert)),
		};

		var game = new List<Item>
		{
			new(() => "\u0002Save Game", true, "\x0FS", () => keys.Save?.Invoke(),
				State: () => keys.SaveGameItem),
			new(() => "\u0002Load Saved Game", true, "\x0FL", keys.LoadGame,
				State: () => keys.LoadGameItem),
			new(() => "\u0002Difficulty", true, "\u000FD", () => { }, difficulty),
			new(() => $"{Gc(state.ShowSaintlyChanges)}Show Changes", true, "\u000FC",
				keys.ToggleSaintlyChanges),
			new(() => $"{Gc(options.Music)}Music", true, "\x0FM", keys.ToggleMusic),
			new(() => $"{Gc(options.SoundEffects)}Sound FX", true, "\u000FF",
				keys.ToggleSoundEffects),
			new(() => "\u0002Pause", true, "\x0FP", keys.Pause),
			new(() => "\u0002Quit to DOS", true, "\x0FQ", keys.QuitToDos),
		};
		var party = new List<Item>
		{
			new(() => "Party Info", true, "\x0A", keys.ShowPartyInfo),
			new(() => "Change Marching Order", true, "\x0FO", () => keys.ChoosePartyOrder?.Invoke()),
		};

		// Declared first so the Party lambda can capture it. The lambda runs only after
		// construction, when bar is set.
		MenuBar? bar = null;
		bar = new MenuBar(ui, new[]
		{
			new Menu("Game", true, game, BeforeItems: () => BeforeGameItems(state)),

			new("Orders", false, System.Array.Empty<Item>()),
			new("Attack", false, System.Array.Empty<Item>()),

			new("Party", true, party,
				BeforeItems: () => bar!.DropdownRight),
		})
		{ QuitToDos = keys.QuitToDos };
		return bar;
	}

	/// <summary>
	/// Nonzero exactly when the last member's low byte is nonzero: 0x1234 gives 0x3400. Keyboard
	/// Right on the Game title enters a submenu only then.
	/// </summary>
	public static int BeforeGameItems(GameState state)
		=> (state.Party.Last.Member & 0xFF) << 8;

	internal static string Gc(bool on) => on ? "\x01" : "\x02";
	/// <summary>
	/// N0 with the invariant culture gives thousands separators and no decimals: 1234 becomes
	/// "1,234".
	/// </summary>
	internal static string Gi(SubItem s) => s.Count.ToString("N0",
		System.Globalization.CultureInfo.InvariantCulture);

  /** The right edge of the open dropdown, in window pixels. */
	public int DropdownRight => _ddRight;

	public void Run(bool keyboard)
	{
		// A call made while the bar is running, including one from an item run on close, returns
		// at once.
		if (_running) return;
		_running = true;
		using var _ = _ui.UseSelectionList(() => _keyboard);

    // Titles and items draw in font 1; the caller's font comes back for the
    // chosen item.
		var font = _ui.CardWindowFont;
		_ui.CardWindowFont = 1;
		_itemFont = font;
		try
		{
			if (keyboard) { _keyboard = true; _kbMenu = 0; _kbItem = -1; _kbSub = -1; }
			while (true)
			{
				_ui.Present();
				if (_keyboard)
				{
					// While keyboard-driven, each key read steps the bar; a held
					// right button hands it back to the mouse.
					if (_ui.TryReadKey(out var key) || _ui.Mouse.Right)
						KeyboardStep(key);
				}
				// Esc and Enter clear _keyboard, so with the right button up the loop ends this
				// pass. Esc also clears _overItem and _overSub, so Choose then runs nothing.
				if (!_ui.Mouse.Right && !_keyboard) break;
				DrawBar();
				var (mx, my) = Pointer();
				Track(mx, my);
				_ui.Idle();
			}
			// If the right button was up before the first pass, the bar was never drawn and
			// nothing is chosen.
			if (_drawn) Choose();
			return;
		}
		finally { _running = false; _ui.CardWindowFont = font; }
	}

  // Closing the bar takes the item under the cursor: the one the dropdown or
  // submenu lit.  Disabled items show but don't fire.
	void Choose()
	{
		using var _ = _ui.UseSelectionList(null);
		_drawn = false;
		// CloseDropdown resets _lit, _itemRow and _subRow, so the selection is captured first.
		int litMenu = _lit, litItem = _itemRow, litSub = _subRow, litParent = _subParent;
		CloseDropdown();
		_ui.Present();
		// The caller's font is back before the item runs, so a chosen item draws with it.
		_ui.CardWindowFont = _itemFont;
		if (_overItem)
		{
			_overItem = false;
			// Rows are hit down to _ddBottom, which includes the bottom margin, so _itemRow can
			// equal _ddCount.
			if (litMenu >= 0 && litItem >= 0 && litItem < _ddCount)
			{
				var item = Menus[litMenu].Items[litItem];
				// Only On == 1 runs; a State returning any other value shows but never fires.
				if (item is { On: 1 }) item.Run();
			}
		}
		if (_overSub)
		{
			_overSub = false;
			if (litMenu >= 0 && litParent >= 0 && litParent < Menus[litMenu].Items.Count)
			{
				var sub = Menus[litMenu].Items[litParent].SubMenu;
				// SubMenu may rebuild its rows on each read, so the row is checked against both
				// the count drawn and the list returned now.
				if (sub != null && litSub >= 0 && litSub < _sCount && litSub < sub.Count
					&& sub[litSub].On == 1)
					sub[litSub].Run();
			}
		}
	}

  // Which menu and row the cursor is over: the mouse's, or the keyboard's.
	(int X, int Y) Pointer()
	{
		if (!_keyboard)
			return (_ui.Mouse.X, _ui.Mouse.Y);
		// Three calls at the bar before the arrows are obeyed: revealed, items,
		// first item.
		if (_unfold == 3)
			_unfold--;
		else if (_unfold == 2) { _unfold--; _kbItem = 0; }
		else if (_unfold == 1) { _unfold--; _kbSub = 0; }
		int x = 15;
		for (int i = 0; i < _kbMenu; i++) x += _ui.Text.Measure(Menus[i].Title)
			+ 8;
		// Turns the keyboard position into a screen point for Track. A lit item adds BarHeight
		// plus 8 per row, and the +4 lands mid-row: item 2 gives y = 2*8 + 12 + 4 = 32. A submenu
		// row moves x past the dropdown's width and adds 8 per row below the parent.
		int y = _kbSub == -1 ? 0 : (_kbSub * RowHeight),
			w = _kbSub == -1 ? 0 : DropdownWidth(Menus[_kbMenu].Items);
		y += (_kbItem == -1 ? 0 : (_kbItem * RowHeight) + BarHeight);
		return (w + x + WindowX, y + 4);
	}

	/// <summary>
	/// Equals an open dropdown's right edge minus its left edge. This lets the keyboard pointer
	/// step past the dropdown into the submenu. An empty list gives 9.
	/// </summary>
	int DropdownWidth(IReadOnlyList<Item> items)
		=> items.Count == 0 ? 9 : items.Max(i => _ui.Text.Measure(i.Text())) +
			items.Max(i => _ui.Text.Measure(i.Key)) + 9;

	void DrawBar()
	{
		if (_drawn) return;
		_underBar = _canvas.Save(WindowX, 0, BarWidth, BarHeight);
    // The window frame, fill and all.
		ScreenDrawing.FrameBox(_canvas, _ui.Assets.CommonSprites,
			WindowX, 0, BarWidth, BarHeight, 128);
		int x = 3;
		for (int i = 0; i < Menus.Count; i++)
		{
			int width = _ui.Text.Measure(Menus[i].Title);
			_x0[i] = x;
			_ui.Text.Draw(_canvas, WindowX + x + 4, 3, Menus[i].Title,
				Menus[i].Opens == 1 ? Enabled : Disabled);
			// Each title takes its width plus 8, and _x1 sits one short of the next _x0, so the
			// hit ranges leave no gap. A 20-wide title at x=3 spans 3..30, and the next title
			// starts at 31.
			x += width + 8;
			_x1[i] = x - 1;
		}
		_dropdownOpen = _submenuOpen = false;
		_drawn = true; _lit = -1;
	}

	void Track(int mx, int my)
	{
    // The cursor's position within the window.
		int dx = mx - WindowX, y = my;
		if (y < BarHeight)
		{
			_overItem = false;
			for (int i = 0; i < Menus.Count; i++) if (dx >= _x0[i] && _x1[i] >= dx)
			{
				if (_lit != i)
				{
          // Restore the old title's colours.
					if (_lit >= 0 && _lit < Menus.Count)
						Recolor(_litX0, 0, _litX1 - _litX0 + 1, BarHeight, Lit, Enabled);
					// The submenu was saved over the dropdown, so it is restored first. Restoring
					// in the reverse order of saving keeps each saved region's pixels right.
					if (_submenuOpen) { CloseSubmenu(); _subParent = NoRow; }
					if (_dropdownOpen) { _canvas.Restore(_underDropdown); _dropdownOpen = false; _itemRow = -1; }
					int i1 = i, lx0 = _x0[i], lx1 = _x1[i];
					_lit = i1; _litX0 = lx0; _litX1 = lx1;
					Recolor(_litX0, 0, _litX1 - _litX0 + 1, BarHeight, Enabled, Lit);
					if (Menus[i].Opens == 1) OpenDropdown(Menus[i].Items, _x0[i], y);
				}
				else if (_itemRow >= 0 && _itemRow < _ddCount)
				{
					Recolor(_ddX, _itemRow * RowHeight + BarHeight,
						_ddWidth, RowHeight, Lit, Enabled);
					_itemRow = -1;
				}
			}
			return;
		}
    // The cursor over the open dropdown lights the row it is on, opening that
    // row's submenu.
		if (_dropdownOpen && dx >= _ddX && dx <= _ddRight && y >= BarHeight && _ddBottom >= y)
		{
			_overItem = true;
			int row = (y - BarHeight) / RowHeight;
			if (row != _itemRow)
			{
        // The cursor moved to another item: restore the old row's colours and light this one.
				if (_itemRow >= 0 && _itemRow < _ddCount)
					Recolor(_ddX, _itemRow * RowHeight + BarHeight,
						_ddWidth, RowHeight, Lit, Enabled);
				if (_submenuOpen) { CloseSubmenu(); _subParent = NoRow; }
				_itemRow = row;
				if (_itemRow < _ddCount)
				{
					Recolor(_ddX, _itemRow * RowHeight + BarHeight, _ddWidth, RowHeight,
						Enabled, Lit);
					var item = Menus[_lit].Items[_itemRow];
					var sub = item.SubMenu;
					// A submenu opens only for an enabled item, level with its row and just right
					// of the dropdown. OpenSubmenu moves it up and left by one.
					if (sub != null && !_submenuOpen && item.On == 1)
					{
						OpenSubmenu(sub, _ddRight + 1, _itemRow * RowHeight + BarHeight);
						_subParent = _itemRow;
					}
				}
			}
			else if (_subRow != NoRow)
			{
				Recolor(_sX, _subRow * RowHeight + _sY + 1,
					_sWidth, RowHeight, Lit, Enabled);
				_subRow = NoRow;
			}
			return;
		}
		if (_submenuOpen && dx >= _sX && dx <= _sRight && _sY <= y && _sBottom >= y)
		{
			_overSub = true;
			// The submenu's top lines up with its parent row, so the dropdown's row grid minus the
			// parent gives the submenu row: parent 2 and y=40 give (40-12)/8 - 2 = 1.
			int sub = (y - BarHeight) / RowHeight - _subParent;
			if (sub != _subRow)
			{
				if (_subRow >= 0 && _subRow < _sCount)
					Recolor(_sX, _subRow * RowHeight + _sY + 1,
						_sWidth, RowHeight, Lit, Enabled);
				_subRow = sub;
				if (_subRow >= 0 && _subRow < _sCount)
					Recolor(_sX, _subRow * RowHeight + _sY + 1,
						_sWidth, RowHeight, Enabled, Lit);
			}
			return;
		}
		if (_overItem)
		{
			Recolor(_ddX, _itemRow * RowHeight + BarHeight, _ddWidth, RowHeight, Lit,
				Enabled);
			_overItem = false; _itemRow = -1;
		}
		else if (_overSub)
		{
			Recolor(_sX, _subRow * RowHeight + _sY + 1, _sWidth, RowHeight,
				Lit, Enabled);
			_overSub = false; _subRow = NoRow;
		}
	}

	void OpenDropdown(IReadOnlyList<Item> items, int x, int y)
	{
		_ddCount = items.Count;
    // The widest item's text sets where the key column starts.
		int textW = items.Max(i => _ui.Text.Measure(i.Text()));
		int buttonW = items.Max(i => _ui.Text.Measure(i.Key));
		_ddX = x;
		_ddRight = _ddX + buttonW + textW + 9;
		_ddKeyX = _ddX + textW + 6;
		_ddWidth = _ddRight - _ddX + 1;
		// The 12-pixel bar, 8 pixels per item, and 2 more: eight items give 78.
		_ddBottom = _ddCount * RowHeight + 14;
		_underDropdown = _canvas.Save(WindowX + _ddX, BarHeight, _ddWidth,
			_ddCount * RowHeight + 3);
		ScreenDrawing.FrameBox(_canvas, _ui.Assets.CommonSprites,
			WindowX + _ddX, BarHeight - 1, _ddWidth, _ddCount * RowHeight + 4, 128);
		for (int i = 0; i < _ddCount; i++)
		{
			var color = items[i].On == 1 ? Enabled : Disabled;
			_ui.Text.Draw(_canvas, WindowX + x + 3, 14 + i * RowHeight,
				items[i].Text(), color);
			_ui.Text.Draw(_canvas, WindowX + _ddKeyX, 14 + i * RowHeight,
				items[i].Key, color);
		}
		_itemRow = (y - 14) / RowHeight;
		if (_itemRow >= 0 && _itemRow < _ddCount)
			Recolor(_ddX, _itemRow * RowHeight + BarHeight,
				_ddWidth, RowHeight, Enabled, Lit);
		_dropdownOpen = true;
	}

	void OpenSubmenu(IReadOnlyList<SubItem> subs, int x, int y)
	{
		_sCount = subs.Count;
    // The submenu measures THREE columns: the count when a row has one, past
    // it the text, and the key past that.
		int countW = subs.Where(s => s.Count >= 2).Select(s => _ui.Text.Measure(Gi(s)))
			.DefaultIfEmpty(0).Max();
		int textW = subs.Max(s => _ui.Text.Measure(s.Text()));
		int buttonW = subs.Max(s => _ui.Text.Measure(s.Key));
		_sCountWidth = countW == 0 ? 0 : countW + 3;
		_sX = x - 1;
		_sRight = _sX + buttonW + _sCountWidth + textW + 9;
		_sTextX = _sX + _sCountWidth + 3;
		_sKeyX = _sX + _sCountWidth + textW + 6;
		_sWidth = _sRight - _sX + 1;
		_sY = y - 1;
		// Example: _sY = 27 with three rows gives 27 + 24 - 1 = 50.
		_sBottom = _sY + _sCount * RowHeight - 1;
		_underSubmenu = _canvas.Save(WindowX + _sX, _sY, _sWidth, _sCount * RowHeight + 4);
		ScreenDrawing.FrameBox(_canvas, _ui.Assets.CommonSprites,
			WindowX + _sX, _sY, _sWidth, _sCount * RowHeight + 4, 128);
		for (int i = 0; i < _sCount; i++)
		{
			var color = subs[i].On == 1 ? Enabled : Disabled;
			int ty = _sY + i * RowHeight + 3;
			if (subs[i].Count > 1)
			{
				var count = Gi(subs[i]);
				_ui.Text.Draw(_canvas, WindowX + (_sCountWidth - _ui.Text.Measure(count)) / 2
					+ _sX + 3, ty, count, color);
			}
			_ui.Text.Draw(_canvas, WindowX + _sTextX, ty, subs[i].Text(), color);
			_ui.Text.Draw(_canvas, WindowX + _sKeyX, ty, subs[i].Key, color);
		}
		_subRow = NoRow;
		_submenuOpen = true;
	}
	void CloseDropdown()
	{
		// Same reverse order: submenu, then dropdown, then the bar's strip.
		CloseSubmenu();
		if (_dropdownOpen) { _canvas.Restore(_underDropdown); _itemRow = -1; }
		if (_underBar != null) _canvas.Restore(_underBar);   // The bar's strip.
		_lit = -1;
	}
	void CloseSubmenu()
	{
		if (_submenuOpen) { _canvas.Restore(_underSubmenu); _subRow = NoRow; _submenuOpen = false; }
	}

  // One keyboard step.  A held right button hands the bar back to the mouse.
  // Up/Down move within the dropdown or submenu; Right/Left step into and out
  // of a submenu or between menus, passing those that open nothing; Enter takes
  // the lit item as the bar closes; Esc closes it choosing nothing.
	void KeyboardStep(int key)
	{
		// Checked before the key, so a held right button wins over a key read in the same pass.
		if (_ui.Mouse.Right)
		{
			_keyboard = false; _overItem = _overSub = false;
			return;
		}
		var items = Menus[_kbMenu].Items;
		switch (key)
		{
			case 0x011B: case 0x4400:   // Esc/F10: close the bar, choosing nothing.
				_keyboard = false; _overItem = _overSub = false; break;
			// This key runs QuitToDos straight away, without closing the bar.
			case 0x1000:
				QuitToDos?.Invoke(); break;
			case 0x1C0D:   // Enter: the lit item runs as the bar closes; a disabled
				           //  item runs nothing.
				_keyboard = false; break;
			case 0x4800:   // Up.
				// Up skips items that aren't enabled. Stepping above the first item leaves _kbItem
				// at -1, back on the title.
				if (_kbSub != -1) { if (_kbSub > 0) _kbSub--; }
				else while (_kbItem != -1)
				{
					_kbItem--;
					if (_kbItem >= 0 && items[_kbItem].On == 1) break;
				}
				break;
			case 0x5000:   // Down.
				if (_kbSub != -1) { if (_kbItem >= 0 && _kbSub + 1 < (items[_kbItem].SubMenu?.Count ?? 0)) _kbSub++; }
				else
				{
					// Down skips only items with On == 2 and moves only onto one with On == 1, so
					// an item whose State returns anything else stops it.
					int n = _kbItem;
					for (; n + 1 < items.Count && items[n + 1].On == 2; n++) ;
					if (n + 1 < items.Count && items[n + 1].On == 1) _kbItem = n + 1;
				}
				break;
			case 0x4B00:   // Left: out of the submenu, else the previous menu.
				if (_kbSub != -1) _kbSub = -1;
				else if (_kbMenu > 0)
				{
					_kbItem = _kbSub = -1;
					while (_kbMenu != 0) if (Menus[--_kbMenu].Opens == 1) break;
				}
				break;
			case 0x4D00:   // Right: the submenu's first item, else the next menu.
				// The ternary binds looser than &&. On an item, Right enters that item's submenu
				// if it has one. On the title (-1), it enters only when BeforeItems returns
				// nonzero. Any other row moves on to the next menu.
				if (_kbItem >= 0 && _kbItem < items.Count ? items[_kbItem].SubMenu != null : _kbItem == -1
					&& (Menus[_kbMenu].BeforeItems?.Invoke() ?? 0) != 0)
					_kbSub = 0;
				else
				{
					int i = _kbMenu + 1;
					// If the next menu whose Opens isn't 2 also isn't 1, Right stays put.
					for (; i < Menus.Count && Menus[i].Opens == 2; i++) ;
					if (i < Menus.Count && Menus[i].Opens == 1) { _kbMenu = i; _kbItem = _kbSub = -1; }
				}
				break;
		}

	}
	public Action? QuitToDos { get; set; }

	void Recolor(int x, int y, int width, int height, byte from, byte to)
		=> _canvas.Recolor(WindowX + x, y, width, height, from, to);
}
