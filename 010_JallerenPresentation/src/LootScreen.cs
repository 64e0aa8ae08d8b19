using System.Globalization;
using Jalleren.Core;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Items;
using Jalleren.Core.Rules;
using Jalleren.Platform;

namespace Jalleren.Presentation;

/// <summary>
/// The pile left after a fight, on the buy/sell page in the way of the item store: the found items
/// above, the shown member's pack below, four rows each. G takes the lit piece of the pile into the
/// member's pack, P lays the lit piece of the pack on the pile, C shows the next member, the arrows
/// move and switch the lists, L or Escape leaves. The coin found goes to the purse first
/// (<see cref="LootSharing"/> keeps the rules).
/// </summary>
public sealed class LootScreen(BuySellPage page, GameState state, IList<ItemStack> pile)
{
    private const string GetLine = "\u008C G\u00FFet an item from the pile";
    private const string PutLine = "\u008C P\u00FFut an item on the pile";
    private static readonly int[] MenuKeys = [0x2247, 0x1950, 0x2E43, Keys.Escape];

    private int _member, _pileTop, _pileRow, _packTop, _packRow;
    private bool _usingPile = true;

    /// <summary>The visibility gate asked before a member is shown; <c>null</c> lets every party member see.</summary>
    public Func<int, bool>? CannotView { get; init; }

    private Party Party => state.Party;
    private Pack Pack => Party.Slot(_member).Pack;

    /// <summary>Takes the coin, then lets the player share out the pile until leaving.</summary>
    public void Run(Money money)
    {
        LootSharing.ReplaceFallenLeader(state);
        LootSharing.PrepareFoundItems(pile);
        LootSharing.TakeCash(state, ref money);
        _member = Party.LeaderIndex;
        _usingPile = pile.Count != 0;
        Redraw();
        page.WaitForRelease();
        using var selections = page.Ui.UseSelectionList(() => true);
        var lit = -1;
        while (true)
        {
            var key = page.KeyAfterTheMouse(MouseStep(ref lit));
            if (key == Keys.Escape || BuySellPage.Is(key, 'L')) break;
            if (key == Keys.AltQ) throw new QuitGameException();
            if (BuySellPage.Is(key, 'G')) Get();
            else if (BuySellPage.Is(key, 'P')) Put();
            else if (BuySellPage.Is(key, 'C')) ShowTheNextMember();
            else if (key == Keys.Up) Move(-1);
            else if (key == Keys.Down) Move(1);
            else if (key is Keys.Left or Keys.Right) { _usingPile = !_usingPile && pile.Count != 0; Redraw(); }
        }
    }

    /// <summary>The menu, a press on a row of either list, and the four list arrows.</summary>
    private int MouseStep(ref int lit)
    {
        var key = page.MenuStep(ref lit, MenuKeys, BuySellPage.RowHeight);
        if (page.HeldRow(BuySellPage.UpperRowAt) is { } upper && _pileTop + upper < pile.Count)
        { _usingPile = true; _pileRow = upper; Redraw(); page.WaitForRelease(); }
        if (page.HeldRow(BuySellPage.LowerRowAt) is { } lower && _packTop + lower < Pack.Count)
        { _usingPile = false; _packRow = lower; Redraw(); page.WaitForRelease(); }
        if (page.Held(BuySellPage.OnUpperUpArrow)) { page.WaitForRelease(); _usingPile = true; key = Keys.Up; }
        if (page.Held(BuySellPage.OnUpperDownArrow)) { page.WaitForRelease(); _usingPile = true; key = Keys.Down; }
        if (page.Held(BuySellPage.OnLowerUpArrow)) { page.WaitForRelease(); _usingPile = false; key = Keys.Up; }
        if (page.Held(BuySellPage.OnLowerDownArrow)) { page.WaitForRelease(); _usingPile = false; key = Keys.Down; }
        if (page.HeldRow(BuySellPage.MemberAt) is { } member) { page.WaitForRelease(); Show(member); }
        return key;
    }

    private void Get()
    {
        if (!_usingPile || pile.Count == 0) return;
        LootSharing.Get(state, pile, _member, _pileTop + _pileRow);
        if (pile.Count == 0) _usingPile = false;
        Redraw();
    }

    private void Put()
    {
        if (_usingPile || Pack.Count == 0) return;
        LootSharing.Put(state, pile, _member, _packTop + _packRow);
        Redraw();
    }

    /// <summary>The next present member the gate lets be seen.</summary>
    private void ShowTheNextMember()
    {
        var count = Math.Max(1, Party.Members.Count);
        for (var step = 1; step <= count; step++)
        {
            var next = (_member + step) % count;
            if (Party.PresentMember(next) is not null && CannotView?.Invoke(next) != true) { Show(next); return; }
        }
    }

    private void Show(int member)
    {
        if (member >= Party.Members.Count || !Party.Slot(member).IsPresent || CannotView?.Invoke(member) == true) return;
        _member = member;
        _packTop = _packRow = 0;
        Redraw();
    }

    /// <summary>Moves the lit row of the list in use, scrolling at its ends.</summary>
    private void Move(int step)
    {
        ref int top = ref _usingPile ? ref _pileTop : ref _packTop;
        ref int row = ref _usingPile ? ref _pileRow : ref _packRow;
        var count = _usingPile ? pile.Count : Pack.Count;
        var index = Math.Clamp(top + row + step, 0, Math.Max(0, count - 1));
        if (index < top) top = index;
        else if (index >= top + BuySellPage.Rows) top = index - BuySellPage.Rows + 1;
        row = index - top;
        Redraw();
    }

    private void Redraw()
    {
        // Rows past a shrunken list are pulled back onto its last item.
        _pileTop = Math.Min(_pileTop, Math.Max(0, pile.Count - BuySellPage.Rows));
        _pileRow = Math.Min(_pileRow, Math.Max(0, pile.Count - 1 - _pileTop));
        _packTop = Math.Min(_packTop, Math.Max(0, Pack.Count - BuySellPage.Rows));
        _packRow = Math.Min(_packRow, Math.Max(0, Pack.Count - 1 - _packTop));
        page.DrawBackground(Party);
        var purse = Party.Purse;
        page.Text(73, 9, Invariant($"{Party.Slot(Party.LeaderIndex).ShortName} holds the purse of {purse.Florins}fl, {purse.Groschen}gr, {purse.Pfennigs}pf."), BuySellPage.Ink);
        page.Text(BuySellPage.MenuX, 27, GetLine, _usingPile ? BuySellPage.Ink : BuySellPage.Faded);
        page.Text(BuySellPage.MenuX, 35, PutLine, _usingPile ? BuySellPage.Faded : BuySellPage.Ink);
        page.Text(BuySellPage.MenuX, 43, "\u008C C\u00FFhoose another person", BuySellPage.Ink);
        page.Text(BuySellPage.MenuX, 51, "\u008C L\u00FFeave", BuySellPage.Ink);
        page.Text(107, 69, "The pile contains...", BuySellPage.Ink);
        page.Text(119, 131, Party.Slot(_member).ShortName + " currently has...", BuySellPage.Ink);
        for (var i = _pileTop; i < _pileTop + BuySellPage.Rows && i < pile.Count; i++)
            page.Text(BuySellPage.UpperX, (i - _pileTop) * BuySellPage.RowHeight + BuySellPage.UpperY, ItemLine(pile[i]), BuySellPage.Ink);
        for (var i = _packTop; i < _packTop + BuySellPage.Rows && i < Pack.Count; i++)
            page.Text(BuySellPage.LowerX, (i - _packTop) * BuySellPage.RowHeight + BuySellPage.LowerY, ItemLine(Pack[i]), BuySellPage.Ink);
        if (_usingPile && pile.Count != 0) page.Light(BuySellPage.UpperX - 3, _pileRow * BuySellPage.RowHeight + BuySellPage.UpperY, 185);
        else if (!_usingPile && Pack.Count != 0) page.Light(BuySellPage.LowerX - 3, _packRow * BuySellPage.RowHeight + BuySellPage.LowerY, 185);
    }

    private string ItemLine(ItemStack stack)
        => Invariant($"{state.Item(stack.Code & 0xFFF).Name}  ({stack.Count,3}) {stack.Quality,2}q");

    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
