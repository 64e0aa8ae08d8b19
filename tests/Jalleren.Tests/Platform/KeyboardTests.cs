/*
 * Tests PcKeyboard by feeding it presses and releases (a key, a scan code and an id), moving time
 * on with Tick, and draining the typed keys and scan transitions it queued. Also checks how
 * characters map to BIOS key codes and how the SDL key map applies Shift.
 */
using Jalleren.Platform;

namespace Jalleren.Tests.Platform;

public class KeyboardTests
{
    /// <summary>
    /// Reads until TryReadKey fails, so the buffer is left empty and keys come back in the order
    /// typed.
    /// </summary>
    private static List<int> Drain(PcKeyboard keyboard)
    {
        var keys = new List<int>();
        while (keyboard.TryReadKey(out int key)) keys.Add(key);
        return keys;
    }

    [Fact]
    public void HeldKeyReachesTheBufferThenRepeatsAfterTheDelay()
    {
        var keyboard = new PcKeyboard();
        keyboard.KeyDown(Keys.Enter, 0x1c, 40, 0);
        keyboard.Tick(499);
        Assert.Equal([Keys.Enter], Drain(keyboard));

        keyboard.Tick(600);
        keyboard.KeyUp(0x1c, 40);
        keyboard.Tick(2000);

        // The first drain already took the press's own Enter, so these four are repeats counted up
        // to the release.
        Assert.Equal([Keys.Enter, Keys.Enter, Keys.Enter, Keys.Enter], Drain(keyboard));
        // Transitions are queued apart from typed keys: one press, then one release, for scan
        // 0x1c.
        Assert.True(keyboard.TryReadTransition(out int scan, out bool released) && scan == 0x1c && !released);
        Assert.True(keyboard.TryReadTransition(out scan, out released) && scan == 0x1c && released);
        Assert.False(keyboard.TryReadTransition(out _, out _));
    }

    [Fact]
    public void BufferHoldsFifteenKeysAndDropsTheRest()
    {
        var keyboard = new PcKeyboard();
        for (int i = 0; i < 20; i++)
        {
            keyboard.KeyDown(Keys.ForCharacter((char)('a' + i)), 0, i, 0);
            keyboard.KeyUp(0, i);
        }

        Assert.Equal(Enumerable.Range(0, 15).Select(i => Keys.ForCharacter((char)('a' + i))), Drain(keyboard));
    }

    [Fact]
    public void CtrlBreakClearsTheBufferStopsTheRepeatAndIsTakenOncePerBreak()
    {
        var keyboard = new PcKeyboard();
        keyboard.KeyDown(Keys.Space, 0x39, 1, 0);
        keyboard.CtrlBreak();
        keyboard.CtrlBreak();
        keyboard.Tick(5000);

        Assert.Empty(Drain(keyboard));
        Assert.True(keyboard.TakeCtrlBreak());
        Assert.True(keyboard.TakeCtrlBreak());
        Assert.False(keyboard.TakeCtrlBreak());
    }

    [Fact]
    public void KeyWithNoCodeBuffersNothingAndAReleaseUnderAnotherIdKeepsTheRepeat()
    {
        var keyboard = new PcKeyboard(new KeyTypematic(100, 50));
        keyboard.KeyDown(0, 0x2a, 1, 0);
        keyboard.KeyDown(Keys.Up, 0x48, 2, 0);
        keyboard.KeyUp(0x2a, 1);
        keyboard.Tick(150);

        // One Up from the press and two repeats by tick 150.
        Assert.Equal([Keys.Up, Keys.Up, Keys.Up], Drain(keyboard));
    }

    [Theory]
    [InlineData('a', 0x1e61)]
    [InlineData('Z', 0x2c5a)]
    [InlineData('1', 0x0231)]
    [InlineData('0', 0x0b30)]
    [InlineData('+', 0x0d2b)]
    [InlineData('é', 0xe9)]
    public void CharactersCarryTheirBiosScanCode(char c, int key) => Assert.Equal(key, Keys.ForCharacter(c));

    [Fact]
    public void ShiftOnADigitKeyTypesTheLayoutsShiftedSymbol()
    {
        // SDL scancode 30 is the main row's 1 key; left Shift is held, and the layout shifts it to '!'.
        Assert.Equal('!', Keys.CharacterOf(Jalleren.Host.Sdl.SdlKeyMap.ToGameKey(30, '1', 0x1, '!')));
    }
}
