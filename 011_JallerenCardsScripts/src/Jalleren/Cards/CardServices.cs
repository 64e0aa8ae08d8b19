using System.Collections.Generic;
using System.Linq;
using Jalleren.Content.Formats.Characters;

namespace Jalleren.Cards;

/// <summary>
/// A name source with no names: every lookup is empty.
/// </summary>
public sealed class NoPersonalNames : IPersonalNames
{
    public static readonly NoPersonalNames Instance = new();

    public string Name(NameTable table, int index) => "";
    public int Count(NameTable table) => 0;
}

/// <summary>
/// The given names, the surnames, the patrician families and the other name
/// tables, served from the shared lookup data.
/// </summary>
public sealed class TablePersonalNames(PersonalNameData data) : IPersonalNames
{
    /// <summary>
    /// Any table not matched above, Titles included, is served from the titles list.
    /// </summary>
    private IReadOnlyList<string> Table(NameTable table) => table switch
    {
        NameTable.MenFirstNames => data.People.MaleNames,
        NameTable.WomenFirstNames => data.People.FemaleNames,
        NameTable.Surnames => data.People.Surnames,
        NameTable.MerchantFamilies => data.People.PatricianSurnames,
        NameTable.Dragons => data.Dragons,
        NameTable.Dwarfs => data.Dwarfs,
        _ => data.Titles,
    };

    public string Name(NameTable table, int index)
    {
        IReadOnlyList<string> names = Table(table);
        if (index >= 0 && index < names.Count)
        {
            return names[index];
        }

        // An index outside the list falls back to a pointed read, but only for Dragons, Dwarfs and
        // Titles. Every other table answers empty.
        int staff = table switch
        {
            NameTable.Dragons => 8103,
            NameTable.Dwarfs => 8167,
            NameTable.Titles => 8455,
            _ => -1,
        };
        if (staff < 0 || data.PointedString is not { } read)
        {
            return "";
        }

        // Each entry is four apart from the table's base. For example, Dwarfs index 3 reads at
        // 8167 + 12 = 8179.
        int at = staff + (4 * index);
        // Only addresses 0 to 65535 are read; anything outside answers empty.
        if (at < 0 || at >= 65536)
        {
            return "";
        }

        // A read that finds nothing answers empty, never null.
        return read(at) ?? "";
    }

    /// <summary>
    /// Counts only the list. Names reached through the pointed fallback are not included.
    /// </summary>
    public int Count(NameTable table) => Table(table).Count;
}

/// <summary>
/// One selectable line in a card menu: the action to run when the player
/// picks it, its hint and its popup.
/// </summary>
public sealed class MenuLine
{
    /// <summary>
    /// A plain action ignores the chance. TakesTheChance is false, so Choose is sent -1.
    /// </summary>
    public MenuLine(Action choose, Func<OptionHint>? hint = null, Func<OptionHint>? popup = null)
        : this(_ => choose(), hint, popup, takesTheChance: false)
    {
    }

    public MenuLine(Action<int> choose, Func<OptionHint>? hint = null, Func<OptionHint>? popup = null)
        : this(choose, hint, popup, takesTheChance: true)
    {
    }

    private MenuLine(Action<int> choose, Func<OptionHint>? hint, Func<OptionHint>? popup, bool takesTheChance)
    {
        _choose = choose;
        Hint = hint;
        Popup = popup;
        TakesTheChance = takesTheChance;
    }

    private readonly Action<int> _choose;

    /// <summary>
    /// Whether <see cref="Choose"/> is sent the success chance — only lines
    /// built with an action taking it are.
    /// </summary>
    public bool TakesTheChance { get; }

    /// <summary>
    /// The hint this line shows.
    /// </summary>
    public Func<OptionHint>? Hint { get; }

    /// <summary>
    /// The line's own popup hint, ahead of the menu's.
    /// </summary>
    public Func<OptionHint>? Popup { get; }

    /// <summary>
    /// The answer a line without a handler gets.
    /// </summary>
    internal static OptionHint ScrewedUp() => OptionHint.Say("screwed up.", -2);

    /// <summary>
    /// A line with no hint rates as assured, with chance -2.
    /// </summary>
    internal OptionHint AskHint() => Hint?.Invoke() ?? OptionHint.Say("Success is assured.", -2);

    internal void Choose(int chance) => _choose(chance);

    /// <summary>The line a pick beyond the given lines gets: a no-op.</summary>
    internal static readonly MenuLine Missing = new(_ => { }, ScrewedUp);
}

public sealed class CardMenu
{
    /// <summary>
    /// The number of option lines a menu holds.
    /// </summary>
    public const int MaxLines = 20;

    private readonly CardContext _c;
    private readonly int _stayOn;
    private readonly int _copied;
    private readonly bool _onOptionsBlock;
    private int _block;
    private readonly OptionState[] _states = new OptionState[20];

    /// <summary>
    /// Whether the screen draws the option surface; otherwise the choice is
    /// made on the last layout.
    /// </summary>
    public bool DrawsOptions { get; set; } = true;

    /// <summary>
    /// Per-line states that take the place of the line's own state when the
    /// option window is read.
    /// </summary>
    private readonly OptionState?[] _overrides = new OptionState?[MaxLines];

    public CardMenu(
        CardContext c, int stayOn, int? block = 0,
        int copiedFlags = 0, int staleFlags = 0,
        bool resetsHandlers = true, bool onOptionsBlock = false)
    {
        _c = c;

        if (resetsHandlers)
        {
            // Every handler is reset so that a line left over from an earlier menu answers
            // "screwed up." instead of its old hint.
            Array.Fill(c.OptionHandlers, MenuLine.ScrewedUp);
        }
        _stayOn = stayOn;

        _copied = copiedFlags & 0x3ff;
        _onOptionsBlock = onOptionsBlock;

        if (block is { } to)
        {
            // A null block leaves Block as it is. With onOptionsBlock, that means the context's
            // current block.
            Block = to;
        }

        // Copied lines that are not stale start cleared.
        for (int i = 0; i < 10; i++)
        {
            if ((((_copied & ~staleFlags) >> i) & 1) != 0)
            {
                c.State.OptionFlags[i] = 0;
            }
        }
    }

    public int Block
    {
        get => _onOptionsBlock ? _c.OptionsBlock : _block;
        set
        {
            if (_onOptionsBlock)
            {
                _c.OptionsBlock = value;
            }
            else
            {
                _block = value;
            }
        }
    }

    /// <summary>
    /// One line's state: the shared option flags where the line is copied,
    /// the menu's own store elsewhere.
    /// </summary>
    public OptionState this[int line]
    {
        // A copied line's state is kept as a byte in the shared flags.
        get => IsGlobal(line) ? (OptionState)_c.State.OptionFlags[line] : _states[line];
        set
        {
            if (IsGlobal(line))
            {
                _c.State.OptionFlags[line] = (byte)value;
            }
            else
            {
                _states[line] = value;
            }
        }
    }

    private bool IsGlobal(int line) => ((_copied >> line) & 1) != 0;

    /// <summary>
    /// Sets the state a line shows in the option window in place of its own.
    /// </summary>
    public void Override(int line, OptionState state) => _overrides[line] = state;

    /// <summary>
    /// An override changes only what the window shows. The line's stored state stays as it was.
    /// </summary>
    private OptionState OverriddenState(int line) => _overrides[line] ?? this[line];

    public void Set(OptionState state, params int[] lines)
    {
        foreach (int line in lines)
        {
            this[line] = state;
        }
    }

    public void Enable(params int[] lines) => Set(OptionState.Enabled, lines);

    /// <summary>
    /// Every line hidden.
    /// </summary>
    public void HideAll()
    {
        for (int i = 0; i < MaxLines; i++)
        {
            this[i] = OptionState.Hidden;
        }
    }

    /// <summary>
    /// The canonical block frame: mark the block, hide every line, enable
    /// the block's choices.
    /// </summary>
    public void Offer(int block, params int[] enabled)
    {
        Block = block;
        HideAll();
        Enable(enabled);
    }

    /// <summary>
    /// The menu's popup hint, used for a line without one of its own.
    /// </summary>
    public Func<OptionHint>? Popup { get; set; }

    /// <summary>
    /// Run at the start of every trip of <see cref="Run"/>.
    /// </summary>
    public Action? EachRound { get; set; }

    /// <summary>
    /// Handed to the screen's chooser, run after the options are set up.
    /// </summary>
    public Action? AfterOptions { get; set; }

    /// <summary>
    /// Run once a pick is made, before its hint is rated.
    /// </summary>
    public Action? OnChoice { get; set; }

    /// <summary>
    /// The hint source while the item box is open.
    /// </summary>
    public Func<OptionHint>? ItemBox { get; set; }

    /// <summary>
    /// The hint source while the saint box is open.
    /// </summary>
    public Func<OptionHint>? SaintBox { get; set; }

    /// <summary>
    /// Whether a popup pick is rated through the item box.
    /// </summary>
    public bool PopupRatedByItems { get; set; }

    private OptionHint Handler(int line)
    {
        Func<OptionHint> handler = _c.OptionHandlers[line] ?? MenuLine.ScrewedUp;
        return handler();
    }

    /// <summary>
    /// The screen's input handler as a driver: while the card stays on this
    /// screen, present the option page, read the pick, rate it and run the
    /// picked line.
    /// </summary>
    public int Run(params MenuLine[] lines)
    {
        // A pick beyond the given lines runs the no-op Missing line.
        MenuLine LineAt(int k) => k < lines.Length ? lines[k] : MenuLine.Missing;

        while (_c.Next == _stayOn)
        {
            EachRound?.Invoke();
            // EachRound may move the card off this screen, so the check repeats before anything is
            // shown.
            if (_c.Next != _stayOn)
            {
                break;
            }

            // The window is re-read every trip.
            OptionState[] window = Enumerable.Range(0, MaxLines).Select(OverriddenState).ToArray();

            // Only the first MaxLines lines get handlers. The rest keep whatever they held, which
            // is "screwed up." after a reset.
            for (int i = 0; i < lines.Length && i < MaxLines; i++)
            {
                _c.OptionHandlers[i] = lines[i].AskHint;
            }

            // Cleared first, so only a box the player opens during this pick is seen afterwards.
            _c.MenuBox = PopupBox.None;
            int chosen = !DrawsOptions
                ? _c.Screen.ChooseOnLastLayout(
                    window,
                    Handler,
                    k => BoxHint(_c.MenuBox, LineAt(k)))
                : _c.Screen.Choose(
                    Block, window,
                    Handler,
                    k => BoxHint(_c.MenuBox, LineAt(k)),
                    AfterOptions);
            MenuLine line = LineAt(chosen);

            if (_c.MenuBox != PopupBox.None)
            {
                // With a box open, every line rates through the box's slots
                // and takes the box's states.
                PopupBox box = _c.MenuBox;
                MenuLine boxLine = line;
                for (int i = 0; i < MaxLines; i++)
                {
                    int slot = i % 4;
                    // The box and the line are captured here, so later changes to MenuBox do not
                    // alter these handlers.
                    _c.OptionHandlers[i] = () => SlotHint(box, boxLine, slot);
                    if (!IsGlobal(i))
                    {
                        // Copied lines keep the shared flags; only the menu's own lines take the
                        // box's states.
                        _states[i] = _c.MenuBoxStates[i];
                    }
                }
            }

            OnChoice?.Invoke();
            OptionHint hint;
            // Set only while the pick is rated, and cleared again even if the handler throws.
            _c.RatingTheChoice = true;
            try
            {
                hint = !_c.MenuPopup
                    ? Handler(chosen)
                    : PopupRatedByItems
                        ? SlotHint(PopupBox.Items, line, _c.MenuSlot)
                        : BoxHint(_c.MenuBox, line);
            }
            finally
            {
                _c.RatingTheChoice = false;
            }

            // Lines built from a plain action are sent -1 rather than the rated chance.
            line.Choose(line.TakesTheChance ? hint.Chance : -1);
        }

        // The box is closed on leaving, so the next menu starts with none.
        _c.MenuBox = PopupBox.None;
        return _c.Next;
    }

    /// <summary>
    /// A line's hint through the open box: the box's hook wins, then the
    /// line's own popup, then the menu's popup, then the line's hint.
    /// </summary>
    private OptionHint BoxHint(PopupBox box, MenuLine line)
    {
        Func<OptionHint>? hook = box == PopupBox.Saints
            ? SaintBox
            : box == PopupBox.Items ? ItemBox : null;
        // Used only when the box has no hook, so the box's hook always wins.
        hook ??= line.Popup ?? Popup;
        return hook is null ? line.AskHint() : hook();
    }

    /// <summary>
    /// Rate a line through another of the box's slots, restoring the current
    /// slot afterwards.
    /// </summary>
    private OptionHint SlotHint(PopupBox box, MenuLine line, int slot)
    {
        int saved = _c.MenuSlot;
        // The entry slot records the slot that was current while another slot is being rated.
        _c.MenuEntrySlot = saved;
        _c.MenuSlot = slot;
        try
        {
            return BoxHint(box, line);
        }
        finally
        {
            // Restored in finally, so a throwing hint cannot leave the menu on the wrong slot.
            _c.MenuSlot = saved;
            _c.ClearMenuEntrySlot();
        }
    }

    /// <summary>
    /// The option-0 continuation the transport cards share: show the first
    /// text (unless the caller already showed it) and end.
    /// </summary>
    public static void ShowFirstTextAndEnd(CardContext c, bool showFirstText = true)
    {
        if (showFirstText)
        {
            c.Screen.Text(0, TextFrame.OnPicture);
        }

        c.PassHours(0);
        // This ends Run's loop unless the menu stays on 98.
        c.Next = 98;
    }

    /// <summary>
    /// Ten identical lines that show the first text and end.
    /// </summary>
    public static MenuLine[] FirstTextAndEndTable(CardContext c, string hint = "You can always encounter the unknown", bool showFirstText = true)
    {
        var lines = new MenuLine[10];
        for (int i = 0; i < lines.Length; i++)
        {
            lines[i] = new MenuLine(
                _ => ShowFirstTextAndEnd(c, showFirstText),
                OptionHint.Saying(hint, -2),
                () => c.MemberPopupHint(hint));
        }
        return lines;
    }
}

public readonly record struct CardInfo(int Number, string Name, int Picture);
