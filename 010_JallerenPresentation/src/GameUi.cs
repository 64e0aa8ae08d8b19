/*
 * Connects the engine to the host's screen and input. Drawing goes into _screen through Canvas,
 * and Present builds _shown from _screen or from a held snapshot, applies palette cycling and the
 * pointer, and hands _shown to the host video. Every Present first pumps host input and records
 * key transitions and left-button releases. Keys go through a one-key lookahead in which a
 * Ctrl-Break takes precedence. Poll turns queued commands, keys and newly pressed buttons into a
 * PlayerAction, and handles the screenshot and menu-bar keys. The wait and delay helpers are loops
 * of Poll or Present followed by a sleep of one frame.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Jalleren.Content;
using Jalleren.Content.Formats.Battles;
using Jalleren.Content.Formats.Graphics;
using Jalleren.Presentation.Commands;
using Jalleren.Presentation.Graphics;
using Jalleren.Audio;
using Jalleren.Platform;

namespace Jalleren.Presentation;

/// <summary>
/// What the engine talks to instead of the screen or keyboard: the game's logical
/// 320x200 image (with its palette), and one step that presents the image, picks up
/// the input, and waits out the frame.
/// </summary>
public sealed class GameUi
{
    /// <summary>
    /// Sleep between loop passes; 16 ms gives about 62 passes a second.
    /// </summary>
    private const int FrameMilliseconds = 16;
    /// <summary>
    /// Key code that Poll and PollWithoutBar turn into a screenshot, but only when ScreenshotFolder
    /// is set.
    /// </summary>
    private const int ScreenshotKey = 0x8600;
    /// <summary>
    /// Key code that makes Poll run the menu bar in keyboard mode, Run(true), when a MenuBar is
    /// set.
    /// </summary>
    private const int MenuBarKey = 0x4400;

    private readonly IHost _host;
    /// <summary>
    /// Buttons seen at the last button check, so that only bits that are new since then count as
    /// presses and a held button yields one action.
    /// </summary>
    private MouseButtons _previousButtons;
    // Remembered since last taken, so a release between two readings is not lost (see TakeLeftReleases).
    private bool _leftWasDown;
    /// <summary>
    /// Count of left releases and the pointer position at the latest one, kept until
    /// TakeLeftReleases clears the count.
    /// </summary>
    private int _leftReleases;
    private int _lastReleaseX;
    private int _lastReleaseY;
    private int _leftReleasesSeen; // never reset: Poll compares it around the menu bar's run
    private TextPainter? _text;
    private TextPainter? _cardText;

    /// <summary>
    /// Timer frame up to which the cycles have been advanced; ApplyCycles runs the frames between
    /// this and now.
    /// </summary>
    private long _cycleFrame;
    /// <summary>
    /// Nesting depth of ReadKey, PollKeyOnly's Present and WaitForKey; while it is above zero,
    /// SelectionListActive is false.
    /// </summary>
    private int _anyKeyWait;
    /// <summary>
    /// One-key lookahead; 0 means empty, so a key code of 0 can't be buffered.
    /// </summary>
    private int _peeked;
    /// <summary>
    /// A Ctrl-Break has been seen but not yet handed out; KeyWaiting reports no key until TakeKey
    /// delivers it as key 0.
    /// </summary>
    private bool _breakWaiting;
    /// <summary>
    /// Set when a break was delivered as key 0. Cleared by TakeBreakKeyRead and at the start of
    /// each Poll.
    /// </summary>
    private bool _breakRead;
    /// <summary>
    /// Snapshot presented instead of _screen while set; drawing continues into _screen meanwhile.
    /// </summary>
    private Screen? _held;
    /// <summary>
    /// Makes the next Present resend the previous composite without rebuilding it.
    /// </summary>
    private bool _keepShownOnce;

    public const int PressedButtonFloor = 100;

    /// <summary>
    /// _screen is the drawing target. _shown is the composite rebuilt by Present, so the pointer
    /// and cycled colours never land in _screen.
    /// </summary>
    private readonly Screen _screen = new();
    private readonly Screen _shown = new();

    public System.Action<string>? Trace { get; set; }

    public int CardWindowFont { get; set; } = 3;

    public PaletteCycles Cycles { get; } = new();
    /// <summary>
    /// 256 entries of three 6-bit channels, filled by TakeCycle and advanced in place by
    /// Cycles.Frame.
    /// </summary>
    private readonly byte[] _dac = new byte[768];

    /// <summary>Player options: sound effects and music.</summary>
    public GameOptions Options { get; set; } = new();

    public StrongBox<int> SavedMusic { get; } = new();

    /// <summary>Whether the pointer is drawn.</summary>
    public bool PointerVisible { get; set; } = true;

    public CommandQueue Commands { get; } = new();

    public KeyboardDirections Directions { get; } = new();

    public int[] BarterListing { get; } = new int[200];

    public bool[] PanelSelection { get; } = new bool[5];
    public (bool Removing, int Index) PanelOrderMode { get; set; } = (false, -1);

    /// <summary>
    /// Loads the default VGA palette, then overwrites its first entries with the startup colours.
    /// </summary>
    public GameUi(IHost host, GameAssets assets)
    {
        _host = host;
        Assets = assets;
        Canvas = new Canvas(_screen);
        Canvas.UsePalette(Palette256.DefaultVga);
        UseStartupColors();
    }

    /// <summary>
    /// Only the first StartupColors.Count entries change; all later palette entries keep their
    /// values.
    /// </summary>
    public void UseStartupColors()
    {
        for (var i = 0; i < Graphics.Palette.StartupColors.Count; i++)
            Canvas.SetColor(i, Graphics.Palette.StartupColors[i]);
    }

    /// <summary>Resets the in-game state to its defaults when a game starts.</summary>
    public void ProgramStart()
    {
        Options.SoundEffects = true;
        Options.Music = true;
        CardWindowFont = 3;
        PicturePage = null;
        _held = null;
        SavedMusic.Value = 0;
        Cycles.Reset();
        System.Array.Clear(BarterListing);
        System.Array.Clear(PanelSelection);
        PanelOrderMode = (false, -1);
        PartyIconsDirty = false;
        _leftReleases = 0;
        _lastReleaseX = _lastReleaseY = 0;

        // Same palette setup as the constructor, so a new game starts from the startup colours
        // whatever the previous game left.
        Canvas.UsePalette(Palette256.DefaultVga);
        UseStartupColors();
    }

    public Canvas Canvas { get; }

    /// <summary>What is on screen right now: the held picture while one is held, otherwise the drawing in progress.</summary>
    public Canvas ShownCanvas => _held is null ? Canvas : new Canvas(_held);
    public GameAssets Assets { get; }
    /// <summary>
    /// Built from font 1 on first use and reused afterwards; CardText does the same with font 3.
    /// </summary>
    public TextPainter Text => _text ??= new TextPainter(Assets.Font(1));

    public TextPainter CardText => _cardText ??= new TextPainter(Assets.Font(3));

    /// <summary>
    /// Runs a loop with the card window font set to 1, restoring the previous font afterwards.
    /// </summary>
    public T InMenuBarLoop<T>(Func<T> run)
    {
        // The finally block restores the font even when run throws, for example QuitGameException
        // from Present.
        int saved = CardWindowFont;
        CardWindowFont = 1;
        try { return run(); }
        finally { CardWindowFont = saved; }
    }

    /// <summary>
    /// Fonts 1 and 3 reuse the cached painters; any other number builds a new painter on every
    /// read.
    /// </summary>
    public TextPainter CardWindowText => CardWindowFont switch { 1 => Text, 3 => CardText, _ => new TextPainter(Assets.Font(CardWindowFont)) };

    public IAudio Audio => _host.Audio;

    public IClock Clock => _host.Clock;
    public IGameTimer Timer => _host.Timer;

    /// <summary>
    /// Converts the current 8-bit palette to 6-bit triples before handing it to the cycle slot. For
    /// entry 0xFFFC8040, red 0xFC becomes 0x3F, green 0x80 becomes 0x20 and blue 0x40 becomes 0x10.
    /// </summary>
    public void TakeCycle(int slot, int reload, int first, int last)
    {
        for (var i = 0; i < 256; i++)
        {
            var e = _screen.Palette[i];
            _dac[3 * i + 0] = (byte)((e >> 18) & 0x3F);
            _dac[3 * i + 1] = (byte)((e >> 10) & 0x3F);
            _dac[3 * i + 2] = (byte)((e >> 2) & 0x3F);
        }

        Cycles.Take(slot, reload, first, last, _dac);
    }

    /// <summary>
    /// Restarting the frame mark means frames that pass while cycling is stopped are not replayed
    /// by the next Present.
    /// </summary>
    public void RunCycles(bool run)
    {
        Cycles.Running = run;
        _cycleFrame = Timer.Frames;
    }

    public void PaletteSet() => Cycles.PaletteSet();

    /// <summary>Catch up the frames elapsed since the last repaint, then write every cycle slot's
    /// colours over the presented palette.</summary>
    private void ApplyCycles(uint[] palette)
    {
        if (Cycles.Running)
        {
            // The catch-up is capped, so a 10000-frame gap advances the cycles only 4096 times.
            long now = Timer.Frames, frames = Math.Min(now - _cycleFrame, 4096);
            for (; frames > 0; frames--)
                Cycles.Frame(_dac);
            _cycleFrame = now;
        }
        for (int slot = 1; slot <= 8; slot++)
        {
            // A slot with nothing written yields null and is skipped.
            if (Cycles.Written(slot) is { } step)
            {
                var (offset, values) = step;
                var span = values.Span;
                // Only complete triples are copied, and the index wraps, so offset 254 with three
                // triples writes entries 254, 255 and 0.
                for (var i = 0; i + 2 < span.Length; i += 3)
                    palette[(offset + i / 3) & 255] = 0xFF00_0000u | ((uint)Expand(span[i]) << 16) | ((uint)Expand(span[i + 1]) << 8) | Expand(span[i + 2]);
            }
        }
    }

    /// <summary>
    /// Widens 6 bits to 8 by repeating the top two bits at the bottom: 0x3F gives 0xFF, 0x20 gives
    /// 0x82, and 0 stays 0.
    /// </summary>
    private static byte Expand(byte value) => (byte)(((value & 0x3F) << 2) | ((value & 0x3F) >> 4));

    public Func<int, char?>? BattleStatusLetter { get; set; }

    public Action<string>? SoundLog { get; set; }

    public (bool Removing, int Index) CurrentOrderMode
        => BattleOrderMode?.Invoke() ?? PanelOrderMode;

    public Func<(bool Removing, int Index)>? BattleOrderMode { get; set; }

    /// <summary>
    /// The log records the requested tune; MusicNumber receives the music option and decides what
    /// is actually played.
    /// </summary>
    public void PlayMusic(int tune)
    {
        SoundLog?.Invoke($"music {tune}");
        Audio.PlayMusic(GameSounds.MusicNumber(tune, Options.Music));
    }

    /// <summary>
    /// Passes -1 instead of the card when music is off.
    /// </summary>
    public void CardShown(int card) => Audio.CardShown(Options.Music ? card : -1);

    public int MusicPlaying()
    {
        SoundLog?.Invoke("music 5");
        return GameSounds.RequestCurrentPiece(Audio, Options.Music);
    }

    /// <summary>
    /// Together with RestoreMusic this keeps one slot; a second SaveMusic overwrites the first, and
    /// ProgramStart resets it to 0.
    /// </summary>
    public void SaveMusic() => SavedMusic.Value = MusicPlaying();

    public void RestoreMusic() => PlayMusic(SavedMusic.Value);

    public void PlayMusicAt(int tune, long tick)
    {
        SoundLog?.Invoke($"music {tune}");
        Audio.PlayMusicAt(GameSounds.MusicNumber(tune, Options.Music), tick);
    }

    public Action? Redraw { get; set; }

    /// <summary>
    /// Stops when the buffer is empty, a key 0 is read, or a Ctrl-Break is pending, because
    /// KeyWaiting then reports false; a pending break is therefore not drained.
    /// </summary>
    public void FlushKeys()
    {
        while (ReadHostKey(out _))
        {
        }
    }

    public MouseState Mouse => _host.Input.Mouse;

    public bool ShiftHeld => _host.Input.ShiftHeld;

    public bool CtrlHeld => _host.Input.CtrlHeld;

    public void MovePointer(int x, int y) => _host.Input.MovePointer(x, y);

    public bool PointerInWindow => _host.Input.PointerInWindow;

    public (int X, int Y) PointerHotSpot { get; set; }

    public RowRunSprite? PointerShape { get; set; }

    public bool KeyboardCardMenus { get; set; }

    public int EdgeScrollMilliseconds { get; set; }

    public Func<bool>? SelectionList { get; private set; }

    /// <summary>
    /// Dispose the returned scope, usually with using, to put back the list that was active before;
    /// nested scopes unwind in reverse order.
    /// </summary>
    public SelectionListScope UseSelectionList(Func<bool>? active)
    {
        var scope = new SelectionListScope(this, SelectionList);
        SelectionList = active;
        return scope;
    }

    private bool SelectionListActive => _anyKeyWait == 0 && (SelectionList?.Invoke() ?? false);

    public Func<int, bool>? GameKey { get; set; }

    public bool SheetKeys { get; set; }

    public PlayerAction? PollWithSheetKeys()
    {
        bool saved = SheetKeys;
        SheetKeys = true;
        try { return Poll(); }
        finally { SheetKeys = saved; }
    }

    public PlayerAction WaitForActionWithSheetKeys()
    {
        bool saved = SheetKeys;
        SheetKeys = true;
        try { return WaitForAction(); }
        finally { SheetKeys = saved; }
    }

    public MenuBar? MenuBar { get; set; }

    public bool TryReadKey(out int key) => ReadHostKey(out key);

    /// <summary>
    /// A peek with a side effect: it moves one host key into _peeked so that the next TakeKey
    /// returns it. A pending break hides any key.
    /// </summary>
    public bool KeyWaiting
    {
        get
        {
            if (_peeked == 0)
                TakeCtrlBreak();
            if (_breakWaiting)
                return false;
            if (_peeked == 0 && _host.Input.TryReadKey(out var key))
                _peeked = key;
            return _peeked != 0;
        }
    }

    /// <summary>
    /// Blocks, presenting a frame between tries. It returns 0 when a Ctrl-Break is delivered, and
    /// callers can tell that case apart with TakeBreakKeyRead.
    /// </summary>
    public int ReadKey()
    {
        _anyKeyWait++;
        try
        {
            int key;
            while (!TakeKey(out key))
            {
                Present();
                if (TakeKey(out key))
                    break;
                _host.Clock.Sleep(FrameMilliseconds);
            }
            return key;
        }
        finally
        {
            _anyKeyWait--;
        }
    }

    /// <summary>
    /// Replaces any key already in the lookahead, and pushing 0 empties it.
    /// </summary>
    public void PushBackKey(int key) => _peeked = key;

    public bool CtrlBreakPressed { get; private set; }

    public bool TakeBreakKeyRead()
    {
        bool read = _breakRead;
        _breakRead = false;
        return read;
    }

    /// <summary>
    /// A break drops the key in the lookahead so the break is what comes next. Nothing in this
    /// class clears CtrlBreakPressed, so QuitCheck throws from then on.
    /// </summary>
    private void TakeCtrlBreak()
    {
        if (_host.Input.TakeCtrlBreak())
        {
            _peeked = 0;
            _breakWaiting = true;
            CtrlBreakPressed = true;
        }
    }

    public void QuitCheck()
    {
        TakeCtrlBreak();
        if (CtrlBreakPressed)
            throw new ProgramExitException("", 0);
    }

    /// <summary>
    /// Order: pending break, then lookahead, then host. A break detected just after a host read
    /// replaces that key with 0, and the host key is dropped.
    /// </summary>
    private bool TakeKey(out int key)
    {
        TakeCtrlBreak();
        if (_breakWaiting)
        {
            _breakWaiting = false;
            _breakRead = true;
            key = 0;
            return true;
        }
        if (_peeked != 0)
        {
            key = _peeked;
            _peeked = 0;
            return true;
        }
        if (!_host.Input.TryReadKey(out key))
            return false;
        TakeCtrlBreak();
        if (_breakWaiting)
        {
            _breakWaiting = false;
            _breakRead = true;
            key = 0;
        }
        return true;
    }

    /// <summary>
    /// Returns false for key 0, so a break found inside TakeKey is reported here as no key, with
    /// _breakRead set.
    /// </summary>
    private bool ReadHostKey(out int key)
    {
        if (!KeyWaiting)
        {
            key = 0;
            return false;
        }
        TakeKey(out key);
        return key != 0;
    }

    public string? ScreenshotFolder { get; set; }

    public void Present()
    {
        // Input is pumped before drawing, so a quit request throws QuitGameException before
        // anything is presented.
        _host.Input.SelectionListActive = SelectionListActive;
        _host.Input.Pump();
        CountReleases();
        if (_host.Input.QuitRequested)
            throw new QuitGameException();
        // A kept frame is resent as it was, with no new pointer position or cycle step.
        if (_keepShownOnce)
        {
            _keepShownOnce = false;
            _host.Video.Present(_shown);
            return;
        }
        var source = _held ?? _screen;
        source.Pixels.CopyTo(_shown.Pixels, 0);
        source.Palette.CopyTo(_shown.Palette, 0);
        // Cycles are applied to the copy, so the palette in _screen or _held stays unchanged.
        ApplyCycles(_shown.Palette);
        source.CopyOwnershipTo(_shown);
        if (PointerVisible && PointerInWindow)
            SpriteDrawing.Draw(new Canvas(_shown), PointerShape ?? Assets.CommonSprites.Pointer, Mouse.X - PointerHotSpot.X, Mouse.Y - PointerHotSpot.Y);
        _host.Video.Present(_shown);
    }

    public SavedScreen? PicturePage { get; set; }

    /// <summary>
    /// The first snapshot wins until ReleaseScreen. Poll releases it on every call, so a hold lasts
    /// only until the next Poll.
    /// </summary>
    public void HoldScreen()
    {
        if (_held is not null)
            return;
        _held = new Screen();
        _screen.Pixels.CopyTo(_held.Pixels, 0);
        _screen.Palette.CopyTo(_held.Palette, 0);
        _screen.CopyOwnershipTo(_held);
    }

    public void ReleaseScreen() => _held = null;

    public void KeepShownFrameOnce() => _keepShownOnce = true;

    /// <summary>
    /// Pumps input like Present but bypasses _shown, palette cycling and the pointer.
    /// </summary>
    public void PresentText(TextScreen screen)
    {
        _host.Input.Pump();
        CountReleases();
        if (_host.Input.QuitRequested)
            throw new QuitGameException();
        _host.Video.PresentText(screen);
    }

    public PlayerAction? Poll()
    {
        ReleaseScreen();
        Present();
        _breakRead = false;
        // While commands are queued, host keys and the mouse are not read in this pass. A PressKey
        // command goes through the same key handling as a typed key.
        bool fromCommand = Commands.Count > 0;
        int key = 0;
        if (fromCommand && CarryOutCommand(out key) is { } commanded)
            return commanded;

        if (fromCommand ? key != 0 : ReadHostKey(out key))
        {
            if (key == ScreenshotKey && ScreenshotFolder != null)
            {
                SaveScreenshot();
                return null;
            }
            if (key == MenuBarKey && MenuBar != null)
            {
                // A left release during the menu, with the button now up, is returned as a left
                // click at the release point. _previousButtons is updated so the current buttons
                // don't count as a new press.
                int releases = _leftReleasesSeen;
                MenuBar.Run(true);
                if (_leftReleasesSeen != releases && !Mouse.Left)
                {
                    _previousButtons = Mouse.Buttons;
                    return new PlayerAction(0, _lastReleaseX, _lastReleaseY, MouseButtons.Left);
                }
                return null;
            }
            var gameKey = GameKey;
            // GameKey returning true means the key was handled and no action is returned; keys
            // from the hot-key table are handled with the card window font set to 1.
            if (gameKey != null && (HotKeys.InHotKeyTable(key) ? InMenuBarLoop(() => gameKey(key)) : gameKey(key)))
                return null;
            return new PlayerAction(key, Mouse.X, Mouse.Y, MouseButtons.None);
        }
        if (fromCommand)
            return null;

        var buttons = Mouse.Buttons;
        // Only newly pressed bits: going from Left to Left|Right gives Right.
        var pressed = buttons & ~_previousButtons;
        _previousButtons = buttons;
        // The check is on the right button being held, not only newly pressed. Afterwards Left is
        // left out of the previous state, so a left button still down counts as a new press on the
        // next Poll.
        if ((buttons & MouseButtons.Right) != 0 && MenuBar != null)
        {
            MenuBar.Run(false);
            _previousButtons = Mouse.Buttons & ~MouseButtons.Left;
            return null;
        }
        if (pressed != MouseButtons.None)
            return new PlayerAction(0, Mouse.X, Mouse.Y, pressed);
        return null;
    }

    public Func<int, (int X, int Y)?>? CommandTargets { get; set; }

    /// <summary>
    /// Carries out one queued command. ChooseLine asks CommandTargets for the line's position; when
    /// it gets one, it moves the pointer there and queues a ClickAt at the front, so the click
    /// comes on the next Poll. An unknown line does nothing.
    /// </summary>
    private PlayerAction? CarryOutCommand(out int key)
    {
        key = 0;
        if (!Commands.TryTake(out var command))
            return null;

        switch (command)
        {
            case PressKey press:
                key = press.Key;
                return null;
            case PointAt point:
                _host.Input.MovePointer(OnScreenX(point.X), OnScreenY(point.Y));
                return null;
            case ClickAt click:
            {
                int x = OnScreenX(click.X);
                int y = OnScreenY(click.Y);
                _host.Input.MovePointer(x, y);
                return new PlayerAction(0, x, y, MouseButtons.Left);
            }
            case ChooseLine choose:
                if (CommandTargets?.Invoke(choose.Line) is { } target)
                {
                    _host.Input.MovePointer(OnScreenX(target.X), OnScreenY(target.Y));
                    Commands.PutFirst(new ClickAt(target.X, target.Y));
                }
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Keeps command coordinates inside the 320x200 screen.
    /// </summary>
    private static int OnScreenX(int x) => Math.Clamp(x, 0, 319);

    private static int OnScreenY(int y) => Math.Clamp(y, 0, 199);

    /// <summary>
    /// Ignores commands, the menu bar and GameKey. The right button is still recorded in
    /// _previousButtons even when it is masked out, so a right press ignored here is not reported
    /// later by Poll.
    /// </summary>
    public PlayerAction? PollWithoutBar(bool rightPresses = false)
    {
        Present();
        if (ReadHostKey(out var key))
        {
            if (key == ScreenshotKey && ScreenshotFolder != null)
            {
                SaveScreenshot();
                return null;
            }
            return new PlayerAction(key, Mouse.X, Mouse.Y, MouseButtons.None);
        }
        var buttons = Mouse.Buttons;
        var pressed = buttons & ~_previousButtons & (rightPresses ? MouseButtons.Left | MouseButtons.Right : MouseButtons.Left);
        _previousButtons = buttons;
        if (pressed == MouseButtons.None)
            return null;
        return new PlayerAction(0, Mouse.X, Mouse.Y, pressed);
    }

    public PlayerAction WaitForActionWithoutBar()
    {
        while (true)
        {
            if (PollWithoutBar() is { } action)
                return action;
            _host.Clock.Sleep(FrameMilliseconds);
        }
    }

    /// <summary>
    /// Sleeps only when no action came, so a caller that gets an action can act on it at once.
    /// </summary>
    public PlayerAction? PollFrame()
    {
        if (Poll() is { } action)
            return action;
        _host.Clock.Sleep(FrameMilliseconds);
        return null;
    }

    public void Idle() => _host.Clock.Sleep(FrameMilliseconds);

    public PlayerAction WaitForAction()
    {
        while (true)
        {
            if (Poll() is { } action)
                return action;
            _host.Clock.Sleep(FrameMilliseconds);
        }
    }

    public int PressedButtonMilliseconds { get; set; }
    public void PresentPressedButton()
    {
        Present();
        if (PressedButtonMilliseconds > 0)
            Wait(PressedButtonMilliseconds, skippable: false);
    }

    /// <summary>
    /// When skippable, any action from Poll ends the wait early, and Poll may run the menu bar
    /// meanwhile. When not skippable, it only presents frames.
    /// </summary>
    public void Wait(int milliseconds, bool skippable = true)
    {
        long until = _host.Clock.Milliseconds + milliseconds;
        while (_host.Clock.Milliseconds < until)
        {
            if (!skippable)
                Present();
            else if (Poll().HasValue)
                return;
            _host.Clock.Sleep(FrameMilliseconds);
        }
    }

    /// <summary>
    /// Clears the count but keeps the position, so the last release point remains readable.
    /// </summary>
    public (int Count, int X, int Y) TakeLeftReleases()
    {
        var taken = (_leftReleases, _lastReleaseX, _lastReleaseY);
        _leftReleases = 0;
        return taken;
    }

    /// <summary>
    /// Key transitions are timestamped into Directions. A release is found by comparing the left
    /// button with its state at the previous pump, so a press and release that both fall between
    /// two pumps are not seen.
    /// </summary>
    private void CountReleases()
    {
        int code = 0;
        bool down = false;
        while (_host.Input.TryReadKeyTransition(out code, out down))
            Directions.Feed(code, down, _host.Clock.Milliseconds);

        var mouse = _host.Input.Mouse;
        if (_leftWasDown && !mouse.Left)
        {
            _leftReleases++;
            _leftReleasesSeen++;
            _lastReleaseX = mouse.X;
            _lastReleaseY = mouse.Y;
        }
        _leftWasDown = mouse.Left;
    }

    /// <summary>
    /// Polls once. A pending party-icon redraw clears the flag, and it zeroes mouseKey unless
    /// redrawKeepsTheKey is set. A key wins over mouseKey and sets KeyTaken; mouse actions from
    /// Poll are dropped.
    /// </summary>
    public int KeyAfterTheMouse(int mouseKey, Action? redrawIfDirty = null, bool redrawKeepsTheKey = false)
    {
        KeyTaken = false;
        var action = Poll();
        if (redrawIfDirty != null && PartyIconsDirty)
        {
            PartyIconsDirty = false;
            redrawIfDirty();
            if (!redrawKeepsTheKey)
                mouseKey = 0;
        }
        if (action is { IsKey: true } pressed)
        {
            KeyTaken = true;
            return pressed.Key;
        }
        _host.Clock.Sleep(FrameMilliseconds);
        return mouseKey;
    }

    public bool KeyTaken { get; private set; }

    public bool PartyIconsDirty { get; set; }

    /// <summary>
    /// The nesting counter covers only Present, so the pump sees selection-list mode off. Returns 0
    /// after sleeping a frame when no key came.
    /// </summary>
    public int PollKeyOnly()
    {
        _anyKeyWait++;
        try
        {
            Present();
        }
        finally
        {
            _anyKeyWait--;
        }
        if (ReadHostKey(out var key))
            return key;
        _host.Clock.Sleep(FrameMilliseconds);
        return 0;
    }

    /// <summary>
    /// The do-while presents at least once, even for 0 ms, and sleeps at most the requested time
    /// per pass.
    /// </summary>
    public void Delay(int milliseconds)
    {
        long until = _host.Clock.Milliseconds + milliseconds;
        do
        {
            Present();
            _host.Clock.Sleep(Math.Min(FrameMilliseconds, milliseconds));
        } while (_host.Clock.Milliseconds < until);
    }

    /// <summary>
    /// Counts in DosClock units. Each pass sleeps until the next tick, clamped to 1 to 16 ms, and
    /// the check after Present avoids one extra sleep once time is up.
    /// </summary>
    public void DelayClock(int units)
    {
        long until = DosClock.Milliseconds(_host.Clock.Milliseconds) + units;
        do
        {
            Present();
            long now = _host.Clock.Milliseconds;
            if (DosClock.Milliseconds(now) >= until)
                break;
            _host.Clock.Sleep((int)Math.Clamp(DosClock.NextTickAt(now) - now, 1L, 16L));
        } while (DosClock.Milliseconds(_host.Clock.Milliseconds) < until);
    }

    public void WaitForButtonRelease()
    {
        while (Mouse.Left)
        {
            Present();
            _host.Clock.Sleep(FrameMilliseconds);
        }
        // Records the buttons at release time so buttons still held don't show up as new presses.
        _previousButtons = Mouse.Buttons;
    }

    /// <summary>
    /// Only keys end the wait early; clicks that Poll reports are consumed and ignored.
    /// </summary>
    public bool WaitForKey(int milliseconds)
    {
        long until = _host.Clock.Milliseconds + milliseconds;
        _anyKeyWait++;
        try
        {
            do
            {
                if (Poll() is { IsKey: true })
                    return true;
                _host.Clock.Sleep(Math.Min(FrameMilliseconds, milliseconds));
            } while (_host.Clock.Milliseconds < until);
            return false;
        }
        finally
        {
            _anyKeyWait--;
        }
    }

    public void SaveScreenshot(string? path = null)
    {
        // Saves _screen, so the pointer, cycled colours and any held picture are left out. The
        // default name is stamped to the millisecond, in ScreenshotFolder or else the current
        // directory.
        path ??= Path.Combine(ScreenshotFolder ?? ".", $"jalleren-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
        PngWriter.Write(_screen, path);
    }

    /// <summary>Restores the previous selection list when disposed.</summary>
    public readonly struct SelectionListScope(GameUi ui, Func<bool>? below) : IDisposable
    {
        public void Dispose() => ui.SelectionList = below;
    }
}
