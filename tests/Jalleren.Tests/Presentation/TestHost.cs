using System.Text;
using Jalleren.Platform;

namespace Jalleren.Tests.Presentation;

/// <summary>
/// The window the game joins in a test: a clock that moves only when the game sleeps, the last
/// frame and text page shown, and a script of keys and clicks. Each step is handed over only after
/// the game has looked for a key, found none, slept and pumped its input again, as a screen
/// waiting for the player does, and stays due through further sleeps (a map's step delay) until
/// the game takes it; so a screen's key flush does not eat the keys meant for it. When the script runs out (or the clock passes ten minutes)
/// the window is closed, which ends any run that went astray.
/// </summary>
internal sealed class TestHost : IHost, IVideo, IInput, IAudio, IClock
{
    private readonly Queue<(int Key, int X, int Y, long At)> _steps = new();
    private int _pumpsSinceTaken;
    private bool _missed, _slept, _waiting, _clickUp;

    public IVideo Video => this;
    public IInput Input => this;
    public IAudio Audio => this;
    public IClock Clock => this;

    /// <summary>Keys to press in turn.</summary>
    public TestHost Press(params int[] keys) { foreach (int k in keys) _steps.Enqueue((k, 0, 0, 0)); return this; }

    /// <summary>A key held back until the clock has passed a time, as a player who watches a while first.</summary>
    public TestHost PressAt(long milliseconds, int key) { _steps.Enqueue((key, 0, 0, milliseconds)); return this; }

    /// <summary>A left click at a point.</summary>
    public TestHost Click(int x, int y) { _steps.Enqueue((0, x, y, 0)); return this; }

    /// <summary>How many steps the game has not taken yet.</summary>
    public int StepsLeft => _steps.Count;

    /// <summary>Called with each key as the game takes it.</summary>
    public Action<int>? Taking { get; set; }

    public Screen Shown { get; } = new();
    public TextScreen? ShownText { get; private set; }

    /// <summary>A row of the last text page shown, trimmed.</summary>
    public string TextRow(int row) => Encoding.Latin1.GetString(ShownText!.Characters, row * 80, 80).TrimEnd();

    public long Milliseconds { get; private set; }
    public void Sleep(int milliseconds)
    {
        Milliseconds += Math.Max(1, milliseconds);
        (_slept, _missed, _waiting) = (_missed || _waiting || _slept, false, false);
    }

    public void Present(Screen screen)
    {
        screen.Pixels.CopyTo(Shown.Pixels, 0);
        screen.Palette.CopyTo(Shown.Palette, 0);
    }

    public void PresentText(TextScreen screen)
    {
        ShownText ??= new TextScreen();
        screen.Characters.CopyTo(ShownText.Characters, 0);
    }

    public void Pump()
    {
        _pumpsSinceTaken++;
        (_waiting, _slept) = (_slept || _waiting, false);
        if (_clickUp) { Mouse = Mouse with { Buttons = MouseButtons.None }; _clickUp = false; }
        else if (_waiting && _steps.TryPeek(out var step) && step.Key == 0)
        {
            _steps.Dequeue();
            Mouse = new MouseState(step.X, step.Y, MouseButtons.Left);
            (_clickUp, _waiting, _pumpsSinceTaken) = (true, false, 0);
        }
    }

    public bool QuitRequested => Closed = Closed || (_steps.Count == 0 && _pumpsSinceTaken > 50) || Milliseconds > 600_000;

    /// <summary>Whether the window was closed on the game (the script ran out or time ran over).</summary>
    public bool Closed { get; private set; }

    public bool TryReadKey(out int key)
    {
        key = 0;
        if (!_waiting || !_steps.TryPeek(out var step) || step.Key == 0 || Milliseconds < step.At) return !(_missed = true);
        key = _steps.Dequeue().Key;
        (_waiting, _pumpsSinceTaken) = (false, 0);
        Taking?.Invoke(key);
        return true;
    }

    public MouseState Mouse { get; private set; }
    public bool ShiftHeld => false;
    public bool PointerInWindow => false;

    public List<int> Music { get; } = [];
    public void PlayMusic(int tune) => Music.Add(tune);
    public void StopMusic() { }
    public void PlaySound(int effect) { }
}
