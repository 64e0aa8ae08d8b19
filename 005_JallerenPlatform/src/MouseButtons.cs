/*
 * Bit flags for held mouse buttons, so Left and Right together make 3.
 */
using System;

namespace Jalleren.Platform;

[Flags]
public enum MouseButtons
{
    None = 0,
    Left = 1,
    Right = 2,
}
