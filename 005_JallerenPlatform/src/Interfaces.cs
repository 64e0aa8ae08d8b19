namespace Jalleren.Platform;

/// <summary>
/// Video service. The game draws a 320x200 indexed screen; Present shows it
/// with the active palette applied.
/// </summary>
public interface IVideo
{
    /// <summary>Presents the off-area the game writes mode-13h graphics onto.</summary>
    void Present(Screen screen);

    /// <summary>
    /// Presents the text-mode screen. Hosts without such a screen ignore it.
    /// </summary>
    void PresentText(TextScreen screen) { }
}

/// <summary>
/// Input service: the BIOS key buffer TryReadKey reports, key codes being the
/// BIOS scan/ASCII numbers, the polled mouse block, and the shift state.
/// </summary>
public interface IInput
{
    /// <summary>Pumps pending events into the buffers.</summary>
    void Pump();

    /// <summary>True when the player closed the window (maps to the exit path).</summary>
    bool QuitRequested { get; }

    /// <summary>
    /// Reads the next key code from the BIOS ASCII buffer (scan code in the high byte,
    /// ASCII in the low byte); false when empty.
    /// </summary>
    bool TryReadKey(out int key);

    /// <summary>The polled mouse block.</summary>
    MouseState Mouse { get; }

    /// <summary>Whether a shift key is held.</summary>
    bool ShiftHeld { get; }

    /// <summary>
    /// Whether control is held.
    /// </summary>
    bool CtrlHeld => false;

    /// <summary>
    /// The next scan-code transition: a key's code on press, the same code
    /// with released set on release. Only transitions since the previous call
    /// are reported.
    /// </summary>
    bool TryReadKeyTransition(out int scanCode, out bool released)
    {
        // The default for hosts with no scan-code stream: always empty, with both outs cleared as
        // C# requires.
        scanCode = 0;
        released = false;
        return false;
    }

    /// <summary>
    /// Whether a Ctrl-Break was pressed and not yet taken.
    /// </summary>
    bool TakeCtrlBreak() => false;

    /// <summary>Moves the pointer to (X, Y).</summary>
    void MovePointer(int x, int y) { }

    /// <summary>
    /// Whether the pointer is over the game window. A host with no pointer at
    /// all reports it always inside.
    /// </summary>
    bool PointerInWindow => true;

    /// <summary>
    /// Whether a selection list is up.
    /// </summary>
    bool SelectionListActive { get => false; set { } }
}

/// <summary>The polled mouse position and buttons.</summary>
public readonly record struct MouseState(
    int X,
    int Y,
    MouseButtons Buttons)
{
    /// <summary>
    /// Buttons is a flag set, so Left and Right can both be true at once.
    /// </summary>
    public bool Left => Buttons.HasFlag(MouseButtons.Left);

    public bool Right => Buttons.HasFlag(MouseButtons.Right);
}

/// <summary>Audio service.</summary>
public interface IAudio
{
    /// <summary>Starts a tune now.</summary>
    void PlayMusic(int tune);

    /// <summary>
    /// Starts a tune at a given tick. Hosts without a scheduler can play at once.
    /// </summary>
    void PlayMusicAt(int tune, long tick) => PlayMusic(tune);

    /// <summary>Stops the music.</summary>
    void StopMusic();

    /// <summary>Plays a sound effect.</summary>
    void PlaySound(int effect);

    /// <summary>Starts a tune and returns its position; -1 when the host cannot tell.</summary>
    int PlayMusicNow(int tune) { PlayMusic(tune); return -1; }

    /// <summary>Returns the music position, starting tune 5.</summary>
    int RequestCurrentPiece() => PlayMusicNow(5);

    /// <summary>A card was shown.</summary>
    void CardShown(int card) { }
}

/// <summary>
/// An audio service with nothing behind it: every cue is accepted and nothing
/// sounds. For hosts whose output is not the player's loudspeaker (headless
/// oracles) and as the null object.
/// </summary>
public sealed class SilentAudio : IAudio
{
    /// <summary>
    /// Every cue is ignored. The members left to the interface defaults route through these:
    /// PlayMusicAt and RequestCurrentPiece end in PlayMusic, so nothing starts. PlayMusicNow and
    /// RequestCurrentPiece return -1, as from a host that cannot tell.
    /// </summary>
    public void PlayMusic(int tune) { }

    public void StopMusic() { }

    public void PlaySound(int effect) { }
}
