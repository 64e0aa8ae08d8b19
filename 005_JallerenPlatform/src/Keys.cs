/*
 * Key codes put the BIOS scan code in the high byte and the ASCII character in the low byte.
 * ForCharacter builds such a code from a character, and CharacterOf and IsLetter read the low byte
 * back.
 */
namespace Jalleren.Platform;

/// <summary>Scan/ASCII combinations issued by the game's code and data.</summary>
public static class Keys
{
    public const int None = 0;
    public const int Escape = 283;
    public const int Backspace = 3592;
    public const int Tab = 3849;
    public const int Enter = 7181;
    public const int Space = 14624;
    public const int Up = 18432;
    public const int Down = 20480;
    public const int Left = 19200;
    public const int Right = 19712;
    public const int Home = 18176;
    public const int End = 20224;
    public const int PageUp = 18688;
    public const int PageDown = 20736;
    public const int Center = 19509;
    public const int F1 = 0x3b00;
    public const int F2 = 0x3c00;
    public const int F3 = 0x3d00;
    public const int F4 = 0x3e00;
    public const int F5 = 0x3f00;
    public const int F6 = 0x4000;
    public const int F7 = 0x4100;
    public const int F8 = 0x4200;
    public const int F9 = 0x4300;
    public const int F10 = 0x4400;
    public const int F11 = 0x8500;
    public const int F12 = 0x8600;
    public const int CtrlF1 = 0x5e00;
    public const int CtrlF5 = 0x6200;
    public const int AltO = 0x1800;
    public const int AltQ = 0x1000;
    public const int AltS = 0x1f00;
    public const int AltL = 0x2600;
    public const int AltP = 0x1900;
    public const int AltD = 0x2000;
    public const int AltF = 0x2100;
    public const int AltC = 0x2e00;
    public const int AltM = 0x3200;

    /// <summary>BIOS scan codes by lower-case alphabetic index, not by keyboard glyph.</summary>
    private static readonly byte[] LetterScanCodes =
    [
        0x1e, 0x30, 0x2e, 0x20, 0x12, 0x21, 0x22, 0x23, 0x17, 0x24, 0x25, 0x26,
        0x32, 0x31, 0x18, 0x19, 0x10, 0x13, 0x1f, 0x14, 0x16, 0x2f, 0x11, 0x2d,
        0x15, 0x2c,
    ];

    /// <summary>
    /// Letters look up their scan code by lower-case alphabet offset but keep their own case in the
    /// low byte. For example, 'A' gives 0x1e &lt;&lt; 8 | 0x41 = 0x1E41. Digits 1 to 9 take scan
    /// codes 2 to 10: '5' gives (4 + 2) &lt;&lt; 8 | 0x35 = 0x0635. '+' shares the '=' scan code.
    /// Unlisted characters come back with a zero scan byte.
    /// </summary>
    public static int ForCharacter(char c)
        => char.IsAsciiLetter(c)
            ? LetterScanCodes[char.ToLowerInvariant(c) - 'a'] << 8 | c
            : c switch
            {
                >= '1' and <= '9' => c - '1' + 0x02 << 8 | c,
                '0' => 0x0b << 8 | c,
                ' ' => Space,
                '-' => 0x0c << 8 | c,
                '=' => 0x0d << 8 | c,
                '+' => 0x0d << 8 | c,
                '\'' => 0x28 << 8 | c,
                '.' => 0x34 << 8 | c,
                ',' => 0x33 << 8 | c,
                _ => c,
            };

    /// <summary>
    /// Only the low byte is kept, so codes with no ASCII part, such as F1 or AltS, yield '\0'.
    /// </summary>
    public static char CharacterOf(int key) => (char)(key & 0xff);

    /// <summary>
    /// The comparison ignores case. An Alt code has a zero low byte and never matches a letter.
    /// </summary>
    public static bool IsLetter(int key, char letter)
        => char.ToLowerInvariant(CharacterOf(key)) == char.ToLowerInvariant(letter);
}
