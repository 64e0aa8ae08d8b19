/*
 * Maps hot-key codes to game actions and runs them one at a time. Handle asks ActionFor for a
 * delegate. That delegate is a method of this class, a callback from the init-only properties, or
 * a closure over a party index; a null result means the key is left to the caller. While an action
 * runs, table keys set _busy to block further hot keys and the UI's SheetKeys flag is switched
 * off, and both are restored even when the action throws. The toggles, difficulty changes and quit
 * prompt report through a MessageBox built on the same GameUi.
 */
namespace Jalleren.Presentation;

public sealed class HotKeys(GameUi ui, Jalleren.Core.GameState state, GameOptions options)
{
    private GameUi _ui = ui;
    private Jalleren.Core.GameState _state = state;
    private GameOptions _options = options;
    public System.Action? Save
    {
        get;
        init;
    }
    public System.Action? Load
    {
        get;
        init;
    }
    public System.Action<int>? CharacterSheet
    {
        get;
        init;
    }
    public System.Action? PartyInfo
    {
        get;
        init;
    }
    public System.Action? ChoosePartyOrder
    {
        get;
        init;
    }
    /// <summary>
    /// Only the value 1 lets the save key act; any other value makes ActionFor return the no-op
    /// Refused, so the key is consumed but nothing happens. LoadGameItem gates the load key the
    /// same way.
    /// </summary>
    public int SaveGameItem
    {
        get;
        set;
    } = 1;
    public int LoadGameItem
    {
        get;
        set;
    } = 1;
    /// <summary>
    /// Any non-zero value disables the character-sheet and leader-choice key ranges in ActionFor.
    /// </summary>
    public int ScreensUp
    {
        get;
        set;
    }
    private readonly MessageBox _box = new(ui);
    private bool _busy;
    /// <summary>
    /// Returns true when the key became an action and ran. Returns false when a hot key is already
    /// running or the key has no action, so the caller can treat it as an ordinary key. Exceptions
    /// from the action, such as QuitGameException, pass through after the finally block restores
    /// _busy and SheetKeys.
    /// </summary>
    public bool Handle(int key)
    {
        if (_busy)
        {
            return false;
        }
        System.Action? action = ActionFor(key);
        if (action == null)
        {
            return false;
        }
        bool outer = _busy;
        // Only codes listed in InHotKeyTable block nested hot keys; actions from the sheet and
        // leader ranges leave _busy false.
        _busy = InHotKeyTable(key);
        bool sheetKeys = _ui.SheetKeys;
        // While the action runs, a nested Handle call cannot resolve sheet or leader keys, because
        // ActionFor requires SheetKeys for both ranges.
        _ui.SheetKeys = false;
        try
        {
            action();
        }
        finally
        {
            _busy = outer;
            _ui.SheetKeys = sheetKeys;
        }
        return true;
    }
    /// <summary>
    /// True for the eleven codes tested here; Handle uses it to decide whether a running action
    /// blocks other hot keys.
    /// </summary>
    public static bool InHotKeyTable(int key)
    {
        if ((((key != 4096 && key != 6144) && key != 6400) && key != 7936) && key != 8192)
        {
            if (((key != 8448 && key != 9728) && key != 11776) && key != 12800)
            {
                if (key != 16384)
                {
                    return key == 17408;
                }
                return true;
            }
            return true;
        }
        return true;
    }
    private System.Action? ActionFor(int key)
    {
        switch (key)
        {
            case 4096:
                return QuitToDos;
            case 6144:
                // Returning null rather than a no-op lets Handle report the key as unhandled when
                // no callback was supplied.
                if (ChoosePartyOrder == null)
                {
                    return null;
                }
                return ChoosePartyOrder;
            case 6400:
                return Pause;
            case 7936:
            case 9728:
                {
                    int item = (key == 7936) ? SaveGameItem : LoadGameItem;
                    if (item != 1)
                    {
                        return Refused;
                    }
                    // Save is returned even if null, and Handle then reports the key unhandled;
                    // Load is wrapped by LoadGame only when set.
                    if (key == 7936)
                    {
                        return Save;
                    }
                    if (Load == null)
                    {
                        return null;
                    }
                    return LoadGame;
                }
            case 8192:
                return NextDifficulty;
            case 8448:
                return ToggleSoundEffects;
            case 12800:
                return ToggleMusic;
            case 11776:
                return ToggleSaintlyChanges;
            case 16384:
                if (PartyInfo == null)
                {
                    return null;
                }
                return ShowPartyInfo;
        }
        // Member keys come in steps of 256: MemberOf maps 15104 to member 0, 15360 to 1, and so on
        // up to 16128 for member 4.
        if (key >= 15104 && key <= 16128)
        {
            if (!_ui.SheetKeys || ScreensUp != 0 || CharacterSheet == null)
            {
                return null;
            }
            int? member = MemberOf(_state, key);
            if (!member.HasValue)
            {
                return null;
            }
            int sheetMember = member.Value;
            return delegate
            {
                // The property is read again when the delegate runs, and the UI is redrawn once
                // CharacterSheet returns.
                CharacterSheet?.Invoke(sheetMember);
                _ui.Redraw?.Invoke();
            };
        }
        // Uses the same 256-wide scheme starting at 24064, but only a member whose status is Able
        // can be made leader; anything else falls through to null.
        if ((key >= 24064 && key <= 25088) && _ui.SheetKeys && ScreensUp == 0)
        {
            int? member = AbleMemberOf(key);
            if (member.HasValue)
            {
                int leader = member.Value;
                return delegate
                {
                    MakeLeader(leader);
                };
            }
        }
        return null;
    }
    private static void Refused()
    {
    }
    public void LoadGame()
    {
        Load?.Invoke();
    }
    /// <summary>
    /// PartyIconsDirty stays set when there is no Redraw callback, leaving the icons marked for a
    /// later repaint; when there is one, the flag is cleared just before the redraw.
    /// </summary>
    public void ShowPartyInfo()
    {
        if (PartyInfo != null)
        {
            PartyInfo();
            _ui.PartyIconsDirty = true;
            System.Action? redraw = _ui.Redraw;
            if (redraw != null)
            {
                _ui.PartyIconsDirty = false;
                redraw();
            }
        }
    }
    public void ToggleSoundEffects()
    {
        _options.SoundEffects = Toggle("Sound effects ", _options.SoundEffects);
    }
    public void ToggleSaintlyChanges()
    {
        _state.ShowSaintlyChanges = Toggle("Show saintly changes ", _state.ShowSaintlyChanges);
    }
    /// <summary>
    /// Subtraction binds tighter than the shift, so 15616 gives 512 &gt;&gt; 8 = 2. Returns null
    /// for an index past the party or for a member who is not present. ActionFor only calls this
    /// with keys in 15104..16128, so the index is never negative.
    /// </summary>
    internal static int? MemberOf(Jalleren.Core.GameState state, int key)
    {
        int index = key - 15104 >> 8;
        if (index >= state.Party.Members.Count || !state.Party.Members[index].IsPresent)
        {
            return null;
        }
        return index;
    }
    /// <summary>
    /// _box.Pause returns before the second PlayMusic call, so music 3 starts only once the pause
    /// ends.
    /// </summary>
    public void Pause()
    {
        _ui.Audio.PlayMusic(2);
        _box.Pause();
        _ui.Audio.PlayMusic(3);
    }
    private int? AbleMemberOf(int key)
    {
        int index = key - 24064 >> 8;
        if (index >= _state.Party.Members.Count || _state.Party.Members[index].Status != Jalleren.Core.Characters.CharacterStatus.Able)
        {
            return null;
        }
        return index;
    }
    private void MakeLeader(int member)
    {
        _state.Party.LeaderIndex = member;
        _ui.Redraw?.Invoke();
    }
    public void QuitToDos()
    {
        // The exception propagates out of Handle, whose finally block still restores _busy and
        // SheetKeys.
        if (_box.Ask("Quit to DOS?"))
        {
            throw new QuitGameException();
        }
    }
    public void NextDifficulty()
    {
        // Cycles Basic to Standard, Standard to Expert, and any other value to Basic.
        SetDifficulty((_state.Difficulty != Jalleren.Core.Difficulty.Basic) ? ((_state.Difficulty != Jalleren.Core.Difficulty.Standard) ? Jalleren.Core.Difficulty.Basic : Jalleren.Core.Difficulty.Expert) : Jalleren.Core.Difficulty.Standard);
    }
    public void SetDifficulty(Jalleren.Core.Difficulty difficulty)
    {
        _state.Difficulty = difficulty;
        _box.Show(DifficultyText(_state.Difficulty), 1000);
    }
    public static string DifficultyText(Jalleren.Core.Difficulty difficulty)
    {
        // A difficulty whose number lies in 0..2 is named by its enum name; any other value leaves
        // the sentence with an empty tail.
        return "Difficulty is now set to " + ((((int)difficulty >= 0) && (int)difficulty <= 2) ? difficulty.ToString() : "");
    }
    /// <summary>
    /// Music is flipped first, so passing !Music gives Toggle the old value and the message names
    /// the new state; Toggle's return value is discarded here. Turning music off also calls
    /// PlayMusic(1).
    /// </summary>
    public void ToggleMusic()
    {
        _options.Music = !_options.Music;
        if (!_options.Music)
        {
            _ui.Audio.PlayMusic(1);
        }
        Toggle("Music ", !_options.Music);
    }
    /// <summary>
    /// on is the value before the change: true shows OFF and returns false, and false shows ON and
    /// returns true, so the message always names the new state.
    /// </summary>
    private bool Toggle(string what, bool on)
    {
        _box.Show(what + (on ? "OFF" : "ON"), 1000);
        return !on;
    }
}
