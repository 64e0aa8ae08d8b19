namespace Jalleren.Host.Sdl;

/// <summary>
/// SDL3 key event → the engine's DOS-style BIOS key value (scan code in the high byte,
/// ASCII in the low byte), a pure function.
/// </summary>
internal static class SdlKeyMap
{
    /// <summary>
    /// Each mask covers the left and right key's bit, so either Shift, Ctrl or Alt key counts.
    /// </summary>
    private const int ModShift = 0x3;
    private const int ModCtrl = 0xC0;
    private const int ModAlt = 0x300;

    /// <summary>SDL scancode → extended ASCII, for keys with no character.</summary>
    private static readonly Dictionary<int, int> Special = new()
    {
        [40] = 0x1C0D,  // Return
        [41] = 0x011B,  // Escape
        [42] = 0x0E08,  // Backspace
        [43] = 0x0F09,  // Tab
        [44] = 0x3920,  // Space
        [82] = 0x4800,  // Up
        [81] = 0x5000,  // Down
        [80] = 0x4B00,  // Left
        [79] = 0x4D00,  // Right
        [74] = 0x4700,  // Home
        [77] = 0x4F00,  // End
        [75] = 0x4900,  // Page Up
        [78] = 0x5100,  // Page Down
        [88] = 0x1C0D,  // Keypad Enter
        [96] = 0x4800, [90] = 0x5000, [92] = 0x4B00, [94] = 0x4D00, [95] = 0x4700,
        [89] = 0x4F00, [97] = 0x4900, [91] = 0x5100, [93] = 0x4C35
    };

    public static int ToGameKey(int scancode, int sym, int mod, int shifted = 0)
    {
        // Keypad minus and plus → their BIOS values; with Alt only the scan code is kept.
        if (scancode is 0x56 or 0x57)
        {
            var keypad = scancode == 0x56 ? 0x4A2D : 0x4E2B;
            // With Alt the ASCII byte is dropped, so keypad minus gives 0x4A00 rather than 0x4A2D.
            return (mod & ModAlt) != 0 ? keypad & 0xFF00 : keypad;
        }

        // F1–F10 → the BIOS value F1–F10; Ctrl+F1–F5 → their Ctrl values.
        if (scancode is >= 58 and <= 67)
        {
            var f = scancode - 58;
            // The code steps by one per key: F3 is scancode 60, so f = 2, giving 0x3D00, or 0x6000
            // with Ctrl. Ctrl on F6–F10 has no effect.
            return (mod & ModCtrl) != 0 && f < 5 ? 0x5E00 + (f << 8) : 0x3B00 + (f << 8);
        }

        // F11–F12 → the BIOS F11/F12.
        if (scancode is 68 or 69) return scancode == 68 ? 0x8500 : 0x8600;

        if (Special.TryGetValue(scancode, out var special)) return special;

        // A printable key. sym is the unshifted glyph; SDL leaves Shift in the modifiers.
        if (sym is < 32 or > 126) return 0;
        char ch = (char)sym;
        // Alt keeps only the scan code, as with the keypad keys above.
        if ((mod & ModAlt) != 0) return Platform.Keys.ForCharacter(ch) & 0xFF00;

        if ((mod & ModShift) != 0)
        {
            // Letters ignore shifted. For other keys, digits included, shifted is used only when
            // it is printable; otherwise the unshifted glyph stands.
            ch = char.IsAsciiLetter(ch) || shifted is < 32 or > 126
                ? char.ToUpperInvariant(ch)
                : (char)shifted;
        }

        return Platform.Keys.ForCharacter(ch);
    }
}
